/*
 * Runs the player chart selection screen. Start sets GameData mode flags, loads save data and
 * posts the token to a web endpoint, and the JSON reply becomes the charts list. Update ignores
 * input until that list arrives; then arrow keys or the mouse wheel move selectedChart with
 * wrap-around, and Return or Z runs StartPlaying. StartPlaying caches the chart file locally,
 * reads its header values into the selected Chart, stores it in GameData.chart and loads the game
 * scene. The scroll field tracks the uiManager animation so that only one runs at a time.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using System.Linq;
using System.IO;
using System;
using System.Globalization;

public class PlayerChartSelectManager : MonoBehaviour
{
    public List<Chart> charts = new List<Chart>();
    public int selectedChart;
    /// <summary>
    /// Starts at -1 so the first frame with charts logs the selected title.
    /// </summary>
    int preSelectedChart=-1;
    public AudioSource bgm;
    public PlayerChart_SS_UIManager uiManager;

    Coroutine scroll;

    void Start()
    {
        GameData.playerChartMode = true;
        GameData.onlineMode = true;
        GameData.difficulty = "NORMAL";
        // An empty name or token gets a fixed default, so the save load and the request still have
        // values.
        if (GameData.player_name == "")
        {
            GameData.player_name = "developer";
        }
        if (GameData.token == "")
        {
            GameData.token = "YOUR_API_TOKEN";
        }

        SaveDataManager.Load(GameData.player_name);

        Dictionary<string, string> d = new Dictionary<string, string>();
        d.Add("token", GameData.token);
        StartCoroutine(POST(d));
    }

    void Update()
    {
        if (charts.Count > 0)
        {
            float scroll = Input.GetAxis("Mouse ScrollWheel");
            if (Input.GetKeyDown(KeyCode.DownArrow) || scroll < 0f)
            {
                // Presses made while uiManager is busy are dropped, not queued.
                if (!uiManager.busy)
                {
                    selectedChart = (selectedChart + 1) % charts.Count;
                    if (this.scroll != null)
                    {
                        StopCoroutine(this.scroll);
                    }
                    this.scroll = StartCoroutine(uiManager.ScrolltoNext(true));
                    bgm.Stop();//止めてから始まらないといけないのでStoppingではだめ
                }
            }
            else if (Input.GetKeyDown(KeyCode.UpArrow) || scroll > 0f)
            {
                if (!uiManager.busy)
                {
                    // C# % keeps the dividend's sign, so with 5 charts going up from 0 gives -1,
                    // which the next step turns into 4. Going down from 4 wraps to 0.
                    selectedChart = (selectedChart - 1) % charts.Count;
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

            if (preSelectedChart != selectedChart)
            {
                preSelectedChart = selectedChart;
                Debug.Log(charts[selectedChart].songTitle);
            }

            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.Z)) Play();

        }
    }
    public void Jump(int num)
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

    IEnumerator POST(Dictionary<string, string> dic)
    {
        WWWForm form = new WWWForm(); //formを作る
        foreach (KeyValuePair<string, string> kv in dic)
        {
            form.AddField(kv.Key, kv.Value);//keyとvalueをセットで追加する
        }
        Debug.Log("プレイヤー譜面を取得中");
        //POSTを投げて返ってくるまで待機
        using (UnityWebRequest www = UnityWebRequest.Post("https://charts.example/upload/players-song.php", form))
        {
            yield return www.SendWebRequest();

            // Network and HTTP errors are only logged, which leaves charts empty and the screen
            // inert.
            if (www.result == UnityWebRequest.Result.ConnectionError || www.result == UnityWebRequest.Result.ProtocolError)
            {
                Debug.Log(www.error);
            }
            else
            {
                string info = www.downloadHandler.text;
                // The server reports failure with these plain-text bodies instead of an HTTP
                // error.
                if (info == "invalid request" || info == "something went wrong")
                {
                    Debug.Log("プレイヤー譜面の取得に失敗しました:" + info);
                }
                else
                {
                    //json
                    charts = System.Text.Json.JsonSerializer.Deserialize<List<Chart>>(info);

                    Debug.Log("プレイヤー譜面一覧を取得しました。\n"+info);
                    foreach(Chart c in charts)
                    {
                        Debug.Log(c.songTitle);
                    }


                    // Reselects the chart played last if its songID is in the new list; otherwise
                    // selectedChart keeps its value.
                    for (int i = 0; i < charts.Count; i++)
                    {
                        if (GameData.chart.songID == charts[i].songID)
                        {
                            Debug.Log($"前にプレイ:{charts[i].songID},{i}番目");
                            selectedChart = i;
                            break;
                        }
                    }

                    StartCoroutine(uiManager.Init());
                    
                }
                    
            }
        }
    }

    public void Play()
    {
        StartCoroutine(StartPlaying());
    }

    public void BacktoHome()
    {
        SceneManager.LoadScene("HomeScene");
    }

    IEnumerator StartPlaying()
    {
        //ダウンロードして譜面情報取得
        string path = Application.dataPath + "/Data/Download/" + charts[selectedChart].songID + ".chart";
        // A chart file already on disk is reused as is and is not downloaded again.
        if (!File.Exists(path))
        {
            Debug.Log("譜面をダウンロード中");
            using (UnityWebRequest www = UnityWebRequest.Get(charts[selectedChart].chartURL))
            {
                // DownloadHandlerFile writes the response body straight to the cache path.
                www.downloadHandler = new DownloadHandlerFile(path);
                www.SendWebRequest();
                while (!www.isDone) yield return null;
                if (www.result != UnityWebRequest.Result.Success)
                {
                    Debug.Log(www.error);
                    // A failed download removes any partial file, so a later attempt downloads
                    // again instead of reading a broken file.
                    if (File.Exists(path)) File.Delete(path);
                    yield break;
                }
            }
        }
        using StreamReader sr = new StreamReader(path);
        while (!sr.EndOfStream)
        {
            string line = sr.ReadLine();
            // Any line containing // anywhere is skipped as a comment.
            while (line != null && line.Contains("//"))
            {
                line = sr.ReadLine();
            }
            if (line == null)
            {
                break;
            }

            // The block from #START to #END holds no header values. After it, line holds #END,
            // which matches no case below.
            if (line == "#START")
            {
                while (!sr.EndOfStream)
                {
                    line = sr.ReadLine();
                    if (line == "#END")
                    {
                        break;
                    }
                }
            }

            // Header lines have the form KEY:value, and keys not listed below are ignored.
            string[] data = line.Split(new char[] { ':' });

            switch (data[0])
            {
                case "COMPOSE":
                    charts[selectedChart].composer = data[1];
                    break;
                case "BPM":
                    // InvariantCulture makes the period the decimal separator on every system
                    // locale.
                    charts[selectedChart].bpm = float.Parse(data[1], CultureInfo.InvariantCulture);
                    break;
                case "OFFSET":
                    charts[selectedChart].offset = float.Parse(data[1], CultureInfo.InvariantCulture);
                    break;
                case "BEAT":
                    charts[selectedChart].beat = int.Parse(data[1]);
                    break;
                case "SONGVOL":
                    // SONGVOL is given out of 100, so SONGVOL:80 becomes 0.8.
                    charts[selectedChart].songVol = float.Parse(data[1], CultureInfo.InvariantCulture) / 100;
                    break;
            }
        }

        charts[selectedChart].level[1] = 0;
        GameData.chart = charts[selectedChart];
        SceneManager.LoadScene("GameScene3D");
    }

    /// <summary>
    /// Must be started as a coroutine. It stops the current preview, fetches the URL as MPEG audio
    /// and then calls Play with the clip it got, which is null on failure.
    /// </summary>
    public IEnumerator PlayBGM(string URL)
    {
        bgm.Stop();
        using (UnityWebRequest www = UnityWebRequestMultimedia.GetAudioClip(URL, AudioType.MPEG))
        {
            yield return www.SendWebRequest();
            if (www.result != UnityWebRequest.Result.Success)
            {
                Debug.Log(www.error);
                bgm.clip = null;
            }
            else
            {
                bgm.clip = DownloadHandlerAudioClip.GetContent(www);
            }
        }
        bgm.Play();
    }

}
