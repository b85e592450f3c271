/*
 * Drives the song selection scene. Start loads the save and parses each .chart file in Data/Songs
 * into a Chart, reading header lines only. It then sets jacket and audio paths, gives every song a
 * score_data entry, unlocks songs whose UNLOCK condition is met, saves, and starts the UI's Init
 * coroutine. Update turns arrow keys and mouse wheel input into single-step moves of
 * selectedChart, and each move starts an SS_UImanager scroll coroutine. Play hands the chosen
 * chart and difficulty to GameData before loading the game scene, and PlayBGM loads a preview MP3
 * from disk.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using static SaveDataManager;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using System.Globalization;

public class SongSelectionManager : MonoBehaviour
{
    public List<Chart> charts = new List<Chart>();
    public SS_UImanager uiManager;

    /// <summary>
    /// Index into charts. The wrap logic in Update keeps it in the range 0..Count-1.
    /// </summary>
    public int selectedChart;
    /// <summary>
    /// Index into difficulties and Chart.level: 0 is EASY, 1 is NORMAL, 2 is HARD.
    /// </summary>
    public int selectedDifficulty;

    public AudioSource bgm;

    private string[] difficulties = { "EASY", "NORMAL", "HARD" };

    /// <summary>
    /// Wheel travel that must build up for each further step while a scroll burst is in progress.
    /// </summary>
    public float scrollSensitivity;

    /// <summary>
    /// scroll_amount sums wheel input. scroll_up and scroll_down are pending step requests that
    /// stay set until the UI is free. lastScrollTime measures the 0.5 s burst window.
    /// </summary>
    private float scroll_amount;
    private bool scroll_down;
    private bool scroll_up;
    private float lastScrollTime;
    public bool scrolling;

    /// <summary>
    /// Handle of the running scroll or jump coroutine. It is stopped before a new one starts, so
    /// two never animate at the same time.
    /// </summary>
    public Coroutine scroll;



    // Start is called before the first frame update
    void Start()
    {
        // These defaults let the scene be opened directly without a logged-in player.
        if (GameData.player_name == "")
        {
            GameData.player_name = "developer";
        }

        if (GameData.token == "")
        {
            GameData.token = "YOUR_API_TOKEN";
        }

        //まずはセーブデータを読む
        SaveDataManager.Load(GameData.player_name);


        //曲情報をすべて読んでリストに入れる
        string[] allChartFiles = System.IO.Directory.GetFiles(Application.dataPath + "/Data/Songs/", "*.chart");
        // Each file is read line by line. Only KEY:value header lines set fields, and the note
        // block between #START and #END is skipped.
        for (int i = 0; i < allChartFiles.Length; i++)
        {
            Chart chart = new Chart();
            chart.chartFile = Path.GetFileName(allChartFiles[i]);

            using StreamReader reader = new StreamReader(allChartFiles[i]);

            while (!reader.EndOfStream)
            {
                string line = reader.ReadLine();
                // Any line containing // is skipped as a comment, including a header line with //
                // anywhere in its value.
                while (line != null && line.Contains("//"))
                {
                    line = reader.ReadLine();
                }
                if (line == null)
                {
                    break;
                }

                // Reads ahead to #END or the end of the file. The #END line itself then reaches
                // the switch below and matches no case.
                if (line == "#START")
                {
                    while (!reader.EndOfStream)
                    {
                        line = reader.ReadLine();
                        if (line == "#END")
                        {
                            break;
                        }
                    }
                }


                // Only the text between the first and second colon is used, so "TITLE:Re:Start"
                // stores "Re".
                string[] token = line.Split(':');
                switch (token[0])
                {
                    case "ID":
                        chart.songID = token[1];
                        break;
                    case "TITLE":
                        chart.songTitle = token[1];
                        break;
                    case "COMPOSE":
                        chart.composer = token[1];
                        break;
                    case "CHARTEDIT":
                        chart.chartEditor = token[1];
                        break;
                    case "ILLUST":
                        chart.illustrator = token[1];
                        break;


                    // The value has the form NAME,level. For example, DIFFICULTY:HARD,9 sets
                    // level[2] = 9. An unknown name sets nothing, and a level left at 0 is what
                    // Play treats as "no chart".
                    case "DIFFICULTY":
                        string[] difficulty = token[1].Split(',');


                        for (int j = 0; j < 3; ++j)
                        {
                            if (difficulty[0] == difficulties[j])
                            {
                                chart.level[j] = int.Parse(difficulty[1]);
                            }
                        }
                        break;
                    case "BPM":
                        // InvariantCulture makes a value like 128.5 parse the same way regardless
                        // of the machine's locale.
                        chart.bpm = float.Parse(token[1], CultureInfo.InvariantCulture);
                        break;
                    case "OFFSET":
                        chart.offset = float.Parse(token[1], CultureInfo.InvariantCulture);
                        break;
                    case "BEAT":
                        chart.beat = int.Parse(token[1]);
                        break;

                    case "SONGVOL":
                        // The file gives a percentage and Chart stores a fraction: SONGVOL:80
                        // gives 0.8.
                        chart.songVol = float.Parse(token[1], CultureInfo.InvariantCulture) / 100;
                        break;

                    case "UNLOCK":
                        chart.unlock = token[1];
                        break;
                }
            }

            //ジャケットがある場合はそれを、無い場合はNoImageを表示
            string pngPath = Application.dataPath + "/Data/Songs/" + chart.songID + ".png";
            // The jacket is looked up by song ID, not by chart file name; ID:12 looks for 12.png.
            if (File.Exists(pngPath))
            {
                chart.jacketPath = pngPath;
            }
            else
            {
                chart.jacketPath = Application.dataPath + "/Data/Songs/NoImage.png";
            }

            //音楽ファイルのパス
            chart.wav = Application.dataPath + "/Data/Songs/" + chart.songID + ".mp3";
            reader.Close();
            charts.Add(chart);
        }

        //読みとられた曲の情報からハイスコアを収録するようにする
        SaveDataManager.Load(GameData.player_name);
        foreach (var i in charts)
        {
            // Passing -1 and "" matches the ScoreData defaults, so this only creates an empty
            // entry, which keeps the indexing below from throwing.
            if (!saveData.score_data.ContainsKey(i.songID))
            {
                SaveDataManager.UpdateScore(i.songID, "EASY", -1, "");
            }

            // A locked song opens when it has no UNLOCK key or when the story ID it names is in
            // storyRead. Nothing here locks a song again.
            if (saveData.score_data[i.songID].isLocked)
            {
                if (i.unlock == "")
                {
                    saveData.score_data[i.songID].isLocked = false;
                }
                else if (saveData.storyRead.Contains(i.unlock))
                {
                    Debug.Log(i.songTitle + "がアンロックされました");
                    saveData.score_data[i.songID].isLocked = false;
                }
            }
        }
        // Persists the new entries and unlocks, but only when online.
        SaveDataManager.Save(GameData.player_name);

        // Starts once charts and the save are both filled.
        StartCoroutine(uiManager.Init());
        
    }

    // Update is called once per frame
    void Update()
    {
        //もし1曲も曲が無ければ何もしない
        if (charts.Count > 0)
        {
            //1つのスクロールで2回スクロールする問題を解決する
            float scroll = Input.GetAxis("Mouse ScrollWheel");
            // Wheel input is summed every frame and cleared whenever a step is triggered.
            scroll_amount += scroll;
 

            // During a burst, a step needs accumulated travel beyond scrollSensitivity, so one
            // notch reported over several frames moves only once. For example, with a sensitivity
            // of 0.15, wheel deltas of 0.1 and then 0.1 trigger one step on the second frame.
            if (scrolling)
            {
                if (scroll_amount > scrollSensitivity)
                {
                    scroll_up = true;
                    scrolling = true;
                    scroll_amount = 0;
                }
                else if (scroll_amount < -scrollSensitivity)
                {
                    scroll_down = true;
                    scrolling = true;
                    scroll_amount = 0;
                }
            }
            else
            {
                // Outside a burst, any wheel movement triggers a step at once and restarts the 0.5
                // s timer.
                if (scroll > 0)
                {
                    scroll_up = true;
                    scrolling = true;
                    scroll_amount = 0;
                    lastScrollTime = 0f;
                }
                else if (scroll < 0)
                {
                    scroll_down = true;
                    scrolling = true;
                    scroll_amount = 0;
                    lastScrollTime = 0f;
                }
            }


            // Stops down and up from both firing in the same frame; down wins.
            bool scrolledDown = false;
            if (Input.GetKeyDown(KeyCode.DownArrow) || scroll_down)
            {
                // While the UI is busy, a wheel request flag stays set, so the step runs on a
                // later frame once the UI is free.
                if (!uiManager.busy)
                {
                    scroll_down = false;
                    

                    Debug.Log(Input.mouseScrollDelta);

                    selectedChart += 1;
                    // Wraps forward, so the last index plus one returns to 0.
                    selectedChart = selectedChart % charts.Count;

                    if (this.scroll != null)
                    {
                        StopCoroutine(this.scroll);
                    }
                    

                    this.scroll = StartCoroutine(uiManager.ScrolltoNext(true));

                    bgm.Stop();
                    scrolledDown = true;
                }                
            }
            if (!scrolledDown && (Input.GetKeyDown(KeyCode.UpArrow) || scroll_up))
            {
                if (!uiManager.busy)
                {
                    scroll_up = false;

                    Debug.Log(Input.mouseScrollDelta);
                    selectedChart -= 1;

                    // C# % keeps the sign of the dividend. Moving up from 0 with 5 charts gives -1
                    // % 5 = -1, which the next step corrects to 4.
                    selectedChart = selectedChart % charts.Count;

                    if (selectedChart < 0)
                    {
                        selectedChart += charts.Count;
                    }

                    if (this.scroll != null)
                    {
                        StopCoroutine(this.scroll);
                    }


                    this.scroll = StartCoroutine(uiManager.ScrolltoNext(false));
                    bgm.Stop();

                }

            }

            //ゲームを始める
            if (UnityEngine.Input.GetKeyDown(KeyCode.Return) || UnityEngine.Input.GetKeyDown(KeyCode.Z))
            {
                Play();
            }


            //次にスクロールするまでの待機
            if (lastScrollTime < 0.5f)
            {
                // Once 0.5 s have passed, the burst ends and the next wheel movement triggers
                // immediately again.
                lastScrollTime += Time.deltaTime;
            }
            else
            {
                lastScrollTime = 0f;
                scrolling = false;
            }  
        }

    }

    /// <summary>
    /// A level of 0 marks a difficulty the chart file did not define, so nothing happens. For
    /// example, a song with only NORMAL cannot be started on HARD.
    /// </summary>
    public void Play()
    {

        //もしこの曲の指定難易度のチャートが無かったら
        if (charts[selectedChart].level[selectedDifficulty] == 0)
        {
            Debug.Log("There is no " + difficulties[selectedDifficulty] + " chart of this song.");
            return;
        }

        // GameData carries the chosen Chart object and the difficulty name to the game and result
        // scenes.
        GameData.chart = charts[selectedChart];
        GameData.difficulty = difficulties[selectedDifficulty];

        //ゲームシーンに移行
        SceneManager.LoadScene("GameScene3D");

    }

    public void BackToHome()
    {
        SceneManager.LoadScene("HomeScene");
    }

    /// <summary>
    /// Ignored while the UI is busy. Otherwise it replaces any running scroll with the UI's Jump
    /// coroutine for num.
    /// </summary>
    public void _Jump(int num)
    {
        
        if (!uiManager.busy)
        {
            if (this.scroll != null)
            {
                StopCoroutine(this.scroll);
            }

            this.scroll = StartCoroutine(uiManager.Jump(num));
        }
    }

    //次の曲の試聴再生
    public IEnumerator PlayBGM(string path)
    {
        // Stops the current preview first, so the old clip does not keep playing while the new one
        // loads.
        bgm.Stop();
        // Turns the absolute path into a file URI so UnityWebRequest can read the local MP3.
        string uri = "file:///" + path;
        using (UnityWebRequest www = UnityWebRequestMultimedia.GetAudioClip(uri, AudioType.MPEG))
        {
            yield return www.SendWebRequest();

            // On failure the clip is cleared, so the Play below stays silent instead of replaying
            // the previous song.
            if (www.result != UnityWebRequest.Result.Success)
            {
                Debug.Log(www.error);
                bgm.clip = null;
            }
            else
            {
                Debug.Log(path);
                bgm.clip = DownloadHandlerAudioClip.GetContent(www);

            }
        }

        bgm.Play();
    }
}
