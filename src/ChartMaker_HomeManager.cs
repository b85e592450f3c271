/*
 * Drives the chart maker home screen. Button arguments either switch scenes or show and hide the
 * test-play panel. TestPlay reads the header fields of the chart file named in the input field
 * into a new Chart, fills GameData for a test run and loads GameScene3D. The same path is stored
 * as chartFile, so the game scene reopens that file to read the notes. Nothing happens when the
 * path field is empty.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.SceneManagement;
using System.IO;
using System.Globalization;

public class ChartMaker_HomeManager : MonoBehaviour
{
    public TMP_InputField ifChartPath;
    public GameObject testPlayPanel;

    /// <summary>
    /// The position of each name is its slot in Chart.level: EASY is 0, NORMAL 1 and HARD 2.
    /// </summary>
    string[] difficulties = { "EASY", "NORMAL", "HARD" };

    void Start()
    {
        
    }

    // Update is called once per frame
    void Update()
    {
        
    }

    //ボタンを押したときの処理
    public void OnClick(string arg)
    {
        // Arguments come from UI button bindings; an unknown string does nothing.
        switch (arg)
        {
            case "BPM":
                SceneManager.LoadScene("BPM_Counter");
                break;

            case "MakeChart":
                SceneManager.LoadScene("ChartMakerScene");
                break;

            case "TestPlay":
                testPlayPanel.SetActive(true);
                break;

            case "TestPlay_Cancel":
                testPlayPanel.SetActive(false);
                break;
        }
    }

    public void TestPlay(string difficulty)
    {
        if (ifChartPath.text != "")
        {
            Chart _chart = new Chart();

            //ファイルの参照パスを取得
            _chart.chartFile = ifChartPath.text;

            //ファイルを開く
            using StreamReader sr = new StreamReader(ifChartPath.text);

            //譜面データの取得
            while (!sr.EndOfStream)
            {
                //1行取得
                string line = sr.ReadLine();
                // Any line containing "//" anywhere is skipped as a comment, including any header
                // value that contains that text.
                while (line != null && line.Contains("//"))
                {
                    line = sr.ReadLine();
                }
                // End of file can be reached while comment lines are being skipped, so a null line
                // ends parsing here.
                if (line == null)
                {
                    break;
                }
                
                //#STARTの行だったら#ENDまでスキップ
                if (line == "#START")
                {
                    // Note data between #START and #END is not needed for the header, so it is
                    // read past. Afterwards line holds the #END line, which matches no case below.
                    while (!sr.EndOfStream)
                    {
                        line = sr.ReadLine();
                        if (line == "#END")
                        {
                            break;
                        }
                    }
                }

                //1行を:で分割して配列に格納
                string[] _line = line.Split(':');

                // Each line is keyed by the text before its first colon; unknown keys are ignored.
                switch (_line[0])
                {
                    case "ID":
                        //曲IDを入力
                        _chart.songID = _line[1];
                        break;

                    case "TITLE":
                        //曲名を入力
                        _chart.songTitle = _line[1];
                        break;

                    case "COMPOSE":
                        //作曲者を入力
                        _chart.composer = _line[1];
                        break;

                    case "CHARTEDIT":
                        //譜面制作者を入力
                        _chart.chartEditor = _line[1];
                        break;

                    case "ILLUST":
                        //ジャケットイラストレーターを入力
                        _chart.illustrator = _line[1];
                        break;

                    case "DIFFICULTY":
                        //難易度選択から難易度と難易度の数字を取り出してlevelに格納
                        string[] _level = _line[1].Split(',');
                        // "DIFFICULTY:NORMAL,8" splits into NORMAL and 8 and sets level[1] = 8. A
                        // name not in the list leaves level unchanged.
                        for (int j = 0; j < 3; j++)
                        {
                            if (_level[0] == difficulties[j])
                            {
                                _chart.level[j] = int.Parse(_level[1]);
                            }
                        }
                        break;

                    case "BPM":
                        //BPMを入力
                        _chart.bpm = float.Parse(_line[1], CultureInfo.InvariantCulture);
                        break;

                    case "OFFSET":
                        //オフセットを入力
                        _chart.offset = float.Parse(_line[1], CultureInfo.InvariantCulture);
                        break;

                    case "BEAT":
                        //拍子を入力
                        _chart.beat = int.Parse(_line[1]);
                        break;

                    case "WAVE":
                        //音楽ファイルの参照パスを入力
                        _chart.wav = line.Replace("WAVE:", "");
                        break;

                    case "SONGVOL":
                        //BGM音量を入力
                        _chart.songVol = float.Parse(_line[1], CultureInfo.InvariantCulture) / 100f;
                        break;

                    case "UNLOCK":
                        _chart.unlock = _line[1];
                        break;
                }
            }

            // With these flags, GameDirector reads the chart from this path, takes the music from
            // chart.wav, and returns to ChartMaker_Home when the song ends or on Quit.
            GameData.debugMode = true;
            GameData.editMode = false;
            GameData.testPlay = true;
            GameData.startMeasure = 0;
            GameData.bgmStartTime = 0f;
            GameData.chart = _chart;
            GameData.difficulty = difficulty;

            SceneManager.LoadScene("GameScene3D");
        }
    }
}
