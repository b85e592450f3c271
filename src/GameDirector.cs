/*
 * Runs one play of a chart. Start reads the chart chosen in GameData and parses the block for the
 * selected difficulty into Note objects with times in seconds. It builds an inactive object for
 * each note and schedules the music on the audio DSP clock. Update then launches note groups as
 * their launch times arrive, steps past notes for the auto-play click, and changes scene once
 * every note has launched and the music has stopped. Every timing check compares
 * AudioSettings.dspTime with initialNoteTime plus a chart time, so pausing and resuming move
 * initialNoteTime rather than the notes. Judgments come back through UpdateScore.
 */
using System.Collections;
using System.Collections.Generic;
using System.Media;
using UnityEngine;
using UnityEngine.Networking;
using System.IO;
using System;
using System.Linq;
using UnityEngine.UI;
using TMPro;
using UnityEngine.SceneManagement;
using System.Globalization;

/// <summary>
/// One parsed note. time and launchTime are seconds on the chart clock and become DSP times by
/// adding initialNoteTime.
/// </summary>
[Serializable]
public class Note
{
    [SerializeField] public int type;              //種類 0:フリック(右) 1:フリック(左) 2:ロング 3:縦上
    [SerializeField] public float longBeatNum;     //ロングノートの持続時間
    [SerializeField] public int gate;              //レーン番号(0-3ゆか 4-7そら)
    [SerializeField] public double time;             //時間
    [SerializeField] public double launchTime;             //出現時刻
    [SerializeField] public float scrollTime;      //レーン終端通過までの時間
    /// <summary>
    /// Path points for notes written with a brace block, always ending at the gate's spawn point
    /// moved to z minus 100; plain notes leave it unset.
    /// </summary>
    [SerializeField] public Vector3[] motionProperty;  //運動関数
    /// <summary>
    /// Chart times of a long note's extra ticks, one every eighth note after its start.
    /// </summary>
    [SerializeField] public double[] longNoteTimes;
    [SerializeField] public GameObject instance;
    [SerializeField] public bool judge;              //判定済みか
    [SerializeField] public string fast_or_late = "";  //fast か late か
}

public class GameDirector : MonoBehaviour
{

    public string songID;
    public string title;
    public string composer;
    public string chartEditor;
    public string illustrator;
    public string difficulty;
    public int level;
    public string pngPath;

    public int score;
    public int combo;
    public int maxCombo;
    int totalscore;
    int actualScore;
    int perfectCount;
    int greatCount;
    int goodCount;
    int missCount;
    int badCount;
    int fastCount;
    int lateCount;
    

    public float bpm;
    int beat;
    float offset;
    float songVol;

    string waveFile;

    string[] measures;
    /// <summary>
    /// Notes grouped by gate: the row is the gate and the columns hold that gate's notes in parse
    /// order. Unused cells stay null.
    /// </summary>
    public Note[,] notes;

    public GameObject floorNote1;
    public GameObject skyNote1;
    
    public GameObject floorNote2;
    public GameObject skyNote2;

    public GameObject longNote;

    public GameObject upNote;
    public GameObject downNote;

    /// <summary>
    /// Spawn point for each of the 8 gates: x runs from -1.5 to 1.5, y is -0.89 for gates 0-3 and
    /// 0.89 for gates 4-7, and z is 100. Its length also bounds the valid gates.
    /// </summary>
    Vector3[] instantiatePos = new Vector3[8];

    /// <summary>
    /// The DSP time that corresponds to chart time 0.
    /// </summary>
    public double initialNoteTime;

    public float fps;

    AudioSource bgm;

    public double audioTimer;

    double initialdspTime;

    public string chart;

    public float defaultJudgeCalibration;

    public bool autoPlay;

    int perfectScore = 100;

    int greatScore = 98;

    int goodScore = 50;

    public List<Note> notesList = new List<Note>();

    SoundPlayer[] se = new SoundPlayer[2];

    

    /// <summary>
    /// Notes not yet launched. GetNextNotes searches only this list, and Update removes each note
    /// as it launches.
    /// </summary>
    List<Note> notesList_notLaunched = new List<Note>();
    Note[] nextNotes;

    public GameObject pausePanel;

    public bool pause = false;

    public bool play = false;
    public bool finished = false;

    public bool isStoryMode = false;

    /// <summary>
    /// Advances through notesList in parse order, by at most one note per frame, once that note's
    /// hit time has passed.
    /// </summary>
    int passedNoteCounter;

    // Start is called before the first frame update

    void Start()
    {
        // A fixed calibration that is added to the chart offset together with the player's own
        // calibration setting.
        defaultJudgeCalibration = -0.12f;

        se[0] = new SoundPlayer(Application.dataPath + "/ChartMaker/Woodblock.wav");
        se[1] = new SoundPlayer(Application.dataPath + "/ChartMaker/Woodblock.wav");
        instantiatePos[0] = new Vector3(-1.5f, -0.89f, 100f);
        instantiatePos[1] = new Vector3(-0.5f, -0.89f, 100f);
        instantiatePos[2] = new Vector3(0.5f, -0.89f, 100f);
        instantiatePos[3] = new Vector3(1.5f, -0.89f, 100f);
        instantiatePos[4] = new Vector3(-1.5f, 0.89f, 100f);
        instantiatePos[5] = new Vector3(-0.5f, 0.89f, 100f);
        instantiatePos[6] = new Vector3(0.5f, 0.89f, 100f);
        instantiatePos[7] = new Vector3(1.5f, 0.89f, 100f);

        perfectScore = 100;
        greatScore = 98;
        goodScore = 50;

        pause = false;
        play = false;
        finished = false;

        // Song ID "0" selects a built-in sample chart. It replaces whatever chart was set and
        // forces NORMAL at level 8.
        if (GameData.chart.songID == "0")
        {
            GameData.chart = new Chart
            {
                songID = "0",
                songTitle = "トロピカル無職",
                composer = "甘茶の音楽工房",
                chartEditor = "サンプル譜面師",
                illustrator = "sample_artist",
                chartFile = "0.chart",
                bpm = 120,
                offset = -0.64f,
                beat = 4,
                songVol = 0.8f
            };
            GameData.chart.level[1] = 8;
            GameData.difficulty = "NORMAL";
        }


        songID = GameData.chart.songID;
        title = GameData.chart.songTitle;
        composer = GameData.chart.composer;
        chartEditor = GameData.chart.chartEditor;
        illustrator = GameData.chart.illustrator;
        string[] difficulties = { "EASY", "NORMAL", "HARD" };
        difficulty = GameData.difficulty;
        // The difficulty name picks the level slot; for example, HARD reads level[2].
        level = GameData.chart.level[System.Array.IndexOf(difficulties, difficulty)];
        bpm = GameData.chart.bpm;
        // offset shifts only the music, not the notes, because PlayBGM schedules playback at
        // initialNoteTime + offset.
        offset = GameData.chart.offset + defaultJudgeCalibration + SaveDataManager.saveData.settings.judgeCalibration;
        beat = GameData.chart.beat;
        songVol = GameData.chart.songVol;
        chart = GameData.chart.chartFile;

        Debug.Log(chart);

        waveFile = Application.dataPath + "/Data/Songs/" + songID +  ".mp3";
        pngPath = Application.dataPath + "/Data/Songs/" + songID + ".png";
        if (!File.Exists(pngPath))
        {
            pngPath = Application.dataPath + "/Data/Songs/NoImage.png";
        }

        // Edit runs and test runs take the music path from the chart rather than from the song
        // folder.
        if (GameData.editMode || GameData.testPlay)
        {
            waveFile = GameData.chart.wav;
        }

        Debug.Log(GameData.chart.offset);
        Debug.Log(defaultJudgeCalibration);
        Debug.Log(SaveDataManager.saveData.settings.judgeCalibration);

        //ファイルの参照パスを取得
        string _path = "";
        if (GameData.editMode || GameData.testPlay)
        {
            _path = chart;
        }
        else
        {
            _path = Application.dataPath + "/Data/Songs/" + chart;
        }

        // Player charts are always read from the download folder, overriding both paths above.
        if (GameData.playerChartMode)
        {
            _path = Application.dataPath + "/Data/Download/" + GameData.chart.songID + ".chart";
        }

        //ファイルを開く
        using StreamReader sr = new StreamReader(_path);
        // Skips lines until the one for the chosen difficulty and level, such as
        // DIFFICULTY:NORMAL,8, and skips comment lines along the way. Note data is read from the
        // line after it.
        while (!sr.EndOfStream)
        {
            string line = sr.ReadLine();
            while (line != null && line.Contains("//"))
            {
                line = sr.ReadLine();
            }


            //難易度が選択されたか、ファイルが終わるまで飛ばし続ける
            if (line == null || line.Contains(string.Format("DIFFICULTY:{0},{1}", difficulty, level)))
            {
                break;
            }
        }
        //デバッグ時は開始小節まで読み飛ばす
        if (GameData.debugMode)
        {
            // In debug runs the line right after the difficulty line is discarded, then
            // startMeasure measure lines are skipped. Each skip also reads past the comment or
            // directive lines before that measure, so those directives are never applied, and the
            // first kept measure starts at chart time 0.
            sr.ReadLine();
            for (int i = 0; i < GameData.startMeasure; i++)
            {
                if (!sr.EndOfStream)
                {
                    Debug.Log("hello");
                    string line = sr.ReadLine();
                    while (line.Contains("//") || line.Contains("#"))
                    {
                        line = sr.ReadLine();
                    }
                }
            }
        }


        //譜面データの取得
        float delay = 0f;
        // delay is the start time of the current measure in seconds and grows by one measure per
        // data line. scrollTime is the base travel time, which the player's speed setting later
        // divides.
        float scrollTime = 1f;
        while (!sr.EndOfStream)
        {
            //1行取得
            string line = sr.ReadLine();
            while (line.Contains("//"))
            {
                line = sr.ReadLine();
            }

            //#ENDの行だったら終了
            if (line == "#END")
            {
                break;
            }

            // A directive affects every later measure: #DELAY adds seconds to delay, #SCROLLSPEED
            // x sets the travel time to 1/x, and #BEAT and #BPMCHANGE change the measure length.
            if (line.Contains("#"))
            {
                if (line.Contains("#DELAY"))
                {
                    delay += float.Parse(line.Replace("#DELAY ", ""), CultureInfo.InvariantCulture);
                }
                else if (line.Contains("#SCROLLTIME"))
                {
                    scrollTime = float.Parse(line.Replace("#SCROLLTIME ", ""), CultureInfo.InvariantCulture);
                }
                else if (line.Contains("#SCROLLSPEED"))
                {
                    scrollTime = 1f / float.Parse(line.Replace("#SCROLLSPEED ", ""), CultureInfo.InvariantCulture);
                }
                else if (line.Contains("#BEAT"))
                {
                    beat = int.Parse(line.Replace("#BEAT ", ""));
                }
                else if (line.Contains("#BPMCHANGE"))
                {
                    bpm = float.Parse(line.Replace("#BPMCHANGE ", ""), CultureInfo.InvariantCulture);
                }
            }
            else
            {
                // Every non-directive line is one measure; at 120 BPM with 4 beats it lasts
                // 60/120*4 = 2 seconds.
                float oneMeasureTime = 60f / bpm * beat;
                float relativeTime = 0;//譜面ごとの時刻

                //iは拍番号




                if (line.Contains("{") && line.Contains("}"))
                {
                    // Commas inside braces become semicolons so that the split on commas below
                    // cuts only between slots, never inside motion vectors.
                    string[] strInBrackets = extract(line, "{}");
                    for (int j = 0; j < strInBrackets.Length; j++)
                    {
                        line = line.Replace("{" + strInBrackets[j] + "}", "{" + strInBrackets[j].Replace(",", ";") + "}");
                    }
                }
                // The measure is divided evenly among its comma-separated slots. With 4 slots in a
                // 2-second measure, each slot starts 0.5 s after the previous one.
                string[] EachData = line.Split(',');
                for (int i = 0; i < EachData.Length; i++)
                {
                    //0か空を代入しているときはスルー
                    if (EachData[i] != "0" && EachData[i] != "")
                    {
                        //&で延長されてないなら1つかロングなのでそのまま格納
                        //延長されてるなら分割していろんな時刻に同時に格納
                        string[] _notes = EachData[i].Split('&');

                        // Notes joined by & share one time. Each part is written type:gate, both
                        // 1-based in the file, so 1:5 gives type 0 on gate 4.
                        for (int j = 0; j < _notes.Length; j++)
                        {
                            Note note = new Note();
                            //_notes[j]が3で始まる数字かつ{}を含んでいる、つまりロングノートならば
                            if (_notes[j][0] == '3' && _notes[j].Contains("{") && _notes[j].Contains("}"))
                            {
                                // A long note is written 3:gate{beats}. The braces hold its length
                                // in beats and are removed before the type and gate are read.
                                string strInBrackets = extract(_notes[j], "{}")[0];
                                float beatNum = float.Parse(strInBrackets, CultureInfo.InvariantCulture);
                                note.longBeatNum = beatNum;
                                _notes[j] = _notes[j].Replace("{" + strInBrackets + "}", "");
                                string[] info = _notes[j].Split(':');
                                note.time = delay + relativeTime;
                                note.type = int.Parse(info[0]) - 1;
                                note.gate = int.Parse(info[1]) - 1;
                                // A note on an unknown gate is dropped here and never added to any
                                // list.
                                if (!IsValidGate(note.gate))
                                {
                                    continue;
                                }
                                // A player scroll speed of 2 halves the travel time; for example,
                                // 1 s becomes 0.5 s.
                                note.scrollTime = scrollTime / SaveDataManager.saveData.settings.scrollSpeed;

                                //各拍の時刻を記録する予定のリスト
                                List<double> _times = new List<double>();
                                //実際に拍ごとに時刻を入れていく変数
                                //たとえば2拍目なら30/BPMが入る
                                double _t = 0;
                                //2分音符を8分音符として記録するので、実際は2 * beatNum - 1 - 1拍分記録すればよい
                                for (int num = 0; num < (int)(2 * beatNum) - 2; num++)
                                {
                                    // Ticks are 30/bpm apart. A 2-beat long note gives (int)(2*2)
                                    // - 2 = 2 ticks, at 0.25 s and 0.5 s after its start at 120
                                    // BPM, and each tick adds one perfect score to the total.
                                    _t += 30f / bpm;
                                    _times.Add(note.time + _t);
                                    //スコア計算用の総得点加算
                                    totalscore += perfectScore;
                                }
                                note.longNoteTimes = _times.ToArray();
                            }

                            //配置場所が後ろかそれ以外か
                            //_notes[j]が{}で囲まれているなら
                            else if (_notes[j].Contains("{") && _notes[j].Contains("}"))
                            {
                                // Other braced notes carry a motion path written as (x;y;z)
                                // groups; an empty () is filled in by interpolation.
                                string strInBrackets = extract(_notes[j], "{}")[0];
                                _notes[j] = _notes[j].Replace("{" + strInBrackets + "}", "");
                                string[] info = _notes[j].Split(':');
                                note.time = delay + relativeTime;
                                note.type = int.Parse(info[0]) - 1;
                                note.gate = int.Parse(info[1]) - 1;
                                if (!IsValidGate(note.gate))
                                {
                                    continue;
                                }
                                note.scrollTime = scrollTime / SaveDataManager.saveData.settings.scrollSpeed;

                                //()ごとに取り出す
                                string[] vectors = extract(strInBrackets, "()");
                                //ベクトルを記録していくリスト
                                List<Vector3> _motion = new List<Vector3>();
                                //直前のノーツの座標
                                Vector3 previousVector = instantiatePos[note.gate];
                                for (int k = 0; k < vectors.Length; k++)
                                {
                                    int num = 0;
                                    //補間か否か
                                    if (vectors[k] == "")
                                    {
                                        // This is the target used if no explicit point follows:
                                        // the gate's end point at z minus 100.
                                        Vector3 _vec = instantiatePos[note.gate] + new Vector3(0, 0, -100);
                                        while (num + k < vectors.Length)
                                        {
                                            //補間されていない部分のベクトルの値
                                            if (vectors[num + k] != "")
                                            {
                                                string[] _ = vectors[num + k].Split(';');
                                                _vec = new Vector3(float.Parse(_[0], CultureInfo.InvariantCulture), float.Parse(_[1], CultureInfo.InvariantCulture), float.Parse(_[2], CultureInfo.InvariantCulture));
                                                break;
                                            }
                                            num++;
                                        }
                                        // num counts this empty group and the following empty
                                        // groups up to the next explicit point, so the gap is
                                        // filled in equal steps. Starting from (0,0,0) with two
                                        // empties before (3,0,0), the points become (1,0,0), then
                                        // (2,0,0), then (3,0,0).
                                        Vector3 newVector = (num * previousVector + _vec) / (num + 1);
                                        previousVector = newVector;
                                        _motion.Add(newVector);
                                    }
                                    else
                                    {
                                        string[] _ = vectors[k].Split(';');
                                        Vector3 newVector = new Vector3(float.Parse(_[0], CultureInfo.InvariantCulture), float.Parse(_[1], CultureInfo.InvariantCulture), float.Parse(_[2], CultureInfo.InvariantCulture));
                                        previousVector = newVector;
                                        _motion.Add(newVector);
                                    }
                                }
                                // Every path ends at the gate's end point.
                                _motion.Add(instantiatePos[note.gate] + new Vector3(0, 0, -100));
                                Vector3[] motion = _motion.ToArray();
                                note.motionProperty = motion;
                            }
                            else
                            {
                                string[] info = _notes[j].Split(':');
                                note.time = delay + relativeTime;
                                note.type = int.Parse(info[0]) - 1;
                                note.gate = int.Parse(info[1]) - 1;
                                if (!IsValidGate(note.gate))
                                {
                                    continue;
                                }
                                note.scrollTime = scrollTime / SaveDataManager.saveData.settings.scrollSpeed;
                            }

                            //ノーツの種類3 4の割当
                            if (notesList.Count > 0)
                            {
                                //直前のノーツより上のレーン群に移った時
                                if ((notesList[notesList.Count - 1].gate / 4) < (note.gate / 4))
                                {
                                    //直前と同じ時刻のノーツを後ろから探索してtype==3に
                                    double t = notesList[notesList.Count - 1].time;
                                    // Going from a floor gate (0-3) to a sky gate (4-7) relabels
                                    // the previous note, and any earlier notes with the same time,
                                    // as type 3. Going down relabels them as type 4.
                                    // Instantiate_Note uses these types to pick the up or down
                                    // prefab.
                                    for (int k = notesList.Count - 1; k >= 0; k--)
                                    {
                                        if (notesList[k].time != t)
                                        {
                                            break;
                                        }
                                        notesList[k].type = 3;
                                    }
                                }
                                //直前のノーツより下のレーン群に移った時
                                else if ((notesList[notesList.Count - 1].gate / 4) > (note.gate / 4))
                                {
                                    //直前と同じ時刻のノーツを後ろから探索してtype==4に
                                    double t = notesList[notesList.Count - 1].time;
                                    for (int k = notesList.Count - 1; k >= 0; k--)
                                    {
                                        if (notesList[k].time != t)
                                        {
                                            break;
                                        }
                                        notesList[k].type = 4;
                                    }
                                }
                            }
                            notesList.Add(note);
                        }
                    }

                    // relativeTime advances for every slot, empty or not, so slot i always starts
                    // i/slots of the way through the measure.
                    relativeTime += oneMeasureTime / EachData.Length;
                }



                delay += oneMeasureTime;
            }
        }
        sr.Close();


        

        //スコア計算用の総得点計算
        for (int i = 0; i < notesList.Count; i++)
        {
            // The total becomes 100 per note plus the 100 per long-note tick already counted
            // during parsing.
            totalscore += perfectScore;
        }

        //各レーンのノーツの数を調べる
        int[] num_eachgate = new int[8];
        for (int i = 0; i < notesList.Count; i++)
        {
            for (int j = 0; j < 8; j++)
            {
                if (notesList[i].gate == j)
                {
                    num_eachgate[j]++;
                }
            }
        }

        //レーンごとのノーツの最大数を調べて、それを横幅としたリストを作る
        int widthNotesArr = num_eachgate.Max();
        // The width is the largest per-gate count plus one spare column.
        notes = new Note[8, widthNotesArr + 1];

        //0で初期化
        num_eachgate = new int[8];
        for (int i = 0; i < notesList.Count; i++)
        {
            notes[notesList[i].gate, num_eachgate[notesList[i].gate]] = notesList[i];
            num_eachgate[notesList[i].gate]++;
        }

        // Chart time 0 is placed 3 s from now, plus -offset when offset is negative, so the music
        // start at initialNoteTime + offset is never earlier than 3 s from now. With offset -0.5,
        // notes start at now+3.5 and the music at now+3.
        if (offset < 0)
        {
            initialNoteTime = AudioSettings.dspTime - offset + 3.0f;
        }
        else
        {
            initialNoteTime = AudioSettings.dspTime + 3.0f;
        }

        //生成する
        for (int i = 0; i < notesList.Count; i++)
        {
            // All note objects are created up front and stay inactive until they launch.
            notesList[i].instance = Instantiate_Note(notesList[i]);
        }

        for (int i = 0; i < notesList.Count; i++)
        {
            // A note starts moving scrollTime seconds before its hit time.
            notesList[i].launchTime = notesList[i].time - notesList[i].scrollTime;
        }

        for(int i = 0; i < notesList.Count; i++)
        {
            notesList_notLaunched.Add(notesList[i]);
        }

        nextNotes = GetNextNotes();
        // A chart with no notes counts as finished at once and leaves as soon as the music is not
        // playing.
        finished = nextNotes.Length == 0;

        // If the first launch already lies in the past, the whole chart clock is moved later so
        // that this note launches 1 s from now. For example, a note 1 s overdue gives a delta of 2
        // s.
        if (!finished && nextNotes[0].launchTime + initialNoteTime - AudioSettings.dspTime < 0)
        {
            double delta = -nextNotes[0].launchTime - initialNoteTime + AudioSettings.dspTime + 1.0f;
            initialNoteTime += delta;
            //出現時刻を再計算する
            for (int i = 0; i < notesList.Count; i++)
            {
                notesList[i].launchTime = notesList[i].time - notesList[i].scrollTime;
            }
        }

        StartCoroutine(PlayBGM(waveFile));
        play = true;
    }

    IEnumerator PlayBGM(string path)
    {
        bgm = GameObject.Find("Audio").GetComponent<AudioSource>();

        // Player charts stream their music from chart.wavURL; other modes load the local file.
        string uri = "file:///" + path;
        if (GameData.playerChartMode)
        {
            uri = GameData.chart.wavURL;
        }
        using (UnityWebRequest www = UnityWebRequestMultimedia.GetAudioClip(uri, AudioType.MPEG))
        {
            yield return www.SendWebRequest();

            if (www.result != UnityWebRequest.Result.Success)
            {
                Debug.Log(www.error);
            }
            else
            {
                bgm.clip = DownloadHandlerAudioClip.GetContent(www);
            }
        }

        if (GameData.debugMode)
        {
            bgm.time = GameData.bgmStartTime;
        }

        // Playback starts on the DSP clock at initialNoteTime + offset. In debug runs it starts
        // bgmStartTime seconds into the track.
        bgm.PlayScheduled(initialNoteTime + offset);

        // The chart volume scales the player's BGM volume setting; for example, 0.8 × 0.5 = 0.4.
        bgm.volume = songVol * SaveDataManager.saveData.settings.bgmVol;
    }

    // Update is called once per frame
    void Update()
    {
        fps = 1.0f / Time.deltaTime;

        if (pause)
        {
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                Resume();
            }
        }
        else 
        {
            // finished means only that every note has launched. Results are copied into GameData
            // and the scene changes once the music has also stopped.
            if (!bgm.isPlaying && finished)
            {
                GameData.score = score;
                GameData.combo = maxCombo;
                GameData.perfectCount = perfectCount;
                GameData.greatCount = greatCount;
                GameData.goodCount = goodCount;
                GameData.badCount = badCount;
                GameData.missCount = missCount;
                GameData.fastCount = fastCount;
                GameData.lateCount = lateCount;

                Debug.Log("debug=" + GameData.debugMode.ToString());
                Debug.Log("edit=" + GameData.editMode.ToString());
                Debug.Log("testPlay=" + GameData.testPlay.ToString());

                // Debug runs return to the chart editor or to the chart maker home, depending on
                // the mode; other runs show the results.
                if (GameData.debugMode)
                {
                    if (GameData.editMode)
                    {
                        if (GameData.restricted_ChartEditor)
                        {
                            SceneManager.LoadScene("ChartMakerScene_restricted");
                        }
                        else
                        {
                            SceneManager.LoadScene("ChartMakerScene");
                        }
                    }
                    else if (GameData.testPlay)
                    {
                        SceneManager.LoadScene("ChartMaker_Home");
                    }
                    else
                    {
                        SceneManager.LoadScene("ResultScene");
                    }
                }
                else
                {
                    SceneManager.LoadScene("ResultScene");
                }
            }

            // Pausing stops only the music. Resume later realigns the note clock to the point
            // where the music stopped.
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                bgm.Pause();
                pausePanel.SetActive(true);
                pause = true;
            }


            // When the earliest group's launch time is reached, each note in it is shown and its
            // Go coroutine started; at most one group launches per frame.
            if (!finished && nextNotes[0].launchTime + initialNoteTime - AudioSettings.dspTime <= 0)
            {
                for (int i = 0; i < nextNotes.Length; i++)
                {
                    nextNotes[i].instance.SetActive(true);
                    nextNotes[i].instance.GetComponent<NoteController>().StartCoroutine("Go");
                    notesList_notLaunched.Remove(nextNotes[i]);
                }
                nextNotes = GetNextNotes();
                if (nextNotes.Length == 0)
                {
                    finished = true;
                }
            }

            // The condition holds once the current note's hit time has passed, and auto play then
            // plays the click sound for that note.
            if (passedNoteCounter < notesList.Count && (initialNoteTime + notesList[passedNoteCounter].time > AudioSettings.dspTime ? initialNoteTime + notesList[passedNoteCounter].time - AudioSettings.dspTime : 0) == 0)
            {
                if (autoPlay)
                {
                    se[0].Play();
                }
                passedNoteCounter++;
            }

            if (Input.GetKeyDown(KeyCode.F11))
            {
                autoPlay = !autoPlay;
                Debug.Log(string.Format("autoPlay:{0}", autoPlay));
            }
        }
    }

    //ノーツ生成処理
    GameObject Instantiate_Note(Note note)
    {
        // Type 2 always uses the long-note prefab. Otherwise the floor or sky set is chosen by
        // gate, with type 3 matched only on floor gates and type 4 only on sky gates.
        GameObject notePrefab = null;

        //ノーツの種類で分岐
        if (note.type == 2)
        {
            notePrefab = longNote;
        }
        else
        {
            if (note.gate < 4)
            {
                if (note.type == 0)
                {
                    notePrefab = floorNote1;
                }
                else if (note.type == 1)
                {
                    notePrefab = floorNote2;
                }
                else if (note.type == 3)
                {
                    notePrefab = upNote;
                }
            }
            else
            {
                if (note.type == 0)
                {
                    notePrefab = skyNote1;
                }
                else if (note.type == 1)
                {
                    notePrefab = skyNote2;
                }
                else if (note.type == 4)
                {
                    notePrefab = downNote;
                }
            }
        }
        // Any other combination uses an empty object with a NoteController as the template, so the
        // setup below still finds that component.
        if (notePrefab == null)
        {
            notePrefab = new GameObject();
            notePrefab.AddComponent<NoteController>();
        }



        GameObject _prefab = Instantiate(notePrefab, instantiatePos[note.gate], Quaternion.identity);
        _prefab.GetComponent<NoteController>().sec = note.scrollTime;
        _prefab.GetComponent<NoteController>().motionProperty = note.motionProperty;
        _prefab.GetComponent<NoteController>().gameDirector = gameObject.GetComponent<GameDirector>();
        // Long notes also get their timing, with judgeTiming as the hit time on the DSP clock.
        // Their prefab must carry a LongNoteController.
        if (note.type == 2)
        {
            _prefab.GetComponent<NoteController>().type = note.type;
            _prefab.GetComponent<LongNoteController>().beat = note.longBeatNum;
            _prefab.GetComponent<LongNoteController>().gate = note.gate;
            _prefab.GetComponent<LongNoteController>().scrollTime = note.scrollTime;
            _prefab.GetComponent<LongNoteController>().gameDirector = gameObject.GetComponent<GameDirector>();
            _prefab.GetComponent<LongNoteController>().judgeTiming = note.time + initialNoteTime;
        }

        // Instances stay hidden until Update launches them.
        _prefab.SetActive(false);

        return _prefab;
    }

    Note[] GetNextNotes()
    {
        // Returns every unlaunched note that shares the smallest remaining launch delay. The first
        // loop seeds minTime with the first positive delay, and the second lowers it to the
        // overall minimum, so overdue notes come first. Equality is exact, so only identical
        // launch times are grouped. An empty list gives an empty array.
        double minTime = 0;
        double dspTime = AudioSettings.dspTime;

        List<Note> res = new List<Note>();

        for (int i = 0; i < notesList_notLaunched.Count; i++)
        {
            double buff = notesList_notLaunched[i].launchTime + initialNoteTime - dspTime;
            if (buff > 0)
            {
                minTime = buff;
                break;
            }
        }
        for (int i = 0; i < notesList_notLaunched.Count; i++)
        {
            double buff = notesList_notLaunched[i].launchTime + initialNoteTime - dspTime;
            if (buff < minTime)
            {
                minTime = buff;
            }
        }
        for (int i = 0; i < notesList_notLaunched.Count; i++)
        {
            if(notesList_notLaunched[i].launchTime + initialNoteTime - dspTime == minTime)
            {
                res.Add(notesList_notLaunched[i]);
            }
        }

        Note[] arr = new Note[res.Count];
        for (int i = 0; i < res.Count; i++)
        {
            arr[i] = res[i];
        }

        return arr;
    }

    //スコアの更新処理
    public void UpdateScore(string judge, string timing)
    {
        // Perfect, great and good add 100, 98 and 50 points and extend the combo, while bad and
        // miss reset it. An unknown judge string changes only the timing counts.
        if (judge == "perfect")
        {
            actualScore += perfectScore;
            perfectCount++;
            combo++;
        }
        else if (judge == "great")
        {
            actualScore += greatScore;
            greatCount++;
            combo++;
        }
        else if (judge == "good")
        {
            actualScore += goodScore;
            goodCount++;
            combo++;
        }
        else if (judge == "bad")
        {
            badCount++;
            combo = 0;
        }
        else if (judge == "miss")
        {
            missCount++;
            combo = 0;
        }

        if (timing == "fast")
        {
            fastCount++;
        }
        else if (timing == "late")
        {
            lateCount++;
        }

        if (combo > maxCombo)
        {
            maxCombo = combo;
        }

        // The score scales to 1,000,000: with a total of 1000 and 998 points earned, the score is
        // 998,000. The long literal keeps 1,000,000 × points from overflowing int.
        score = (int)(1000000L * actualScore / totalscore);
    }

    private bool IsValidGate(int gate)
    {
        // Valid gates are 0 to 7.
        return gate >= 0 && gate < instantiatePos.Length;
    }

    /// <summary>
    /// Returns the text between each open and close symbol pair, in order: extract("a{1}b{2}",
    /// "{}") gives 1 and 2, and an empty pair gives an empty string. Nesting is not tracked, and an
    /// opening symbol with no closing symbol adds nothing.
    /// </summary>
    string[] extract(string str, string symbol)
    {
        // A symbol string of any other length yields a single empty entry.
        if (symbol.Length != 2)
        {
            return new string[] { "" };
        }

        List<string> tmp = new List<string>();

        for (int i = 0; i < str.Length; i++)
        {
            if (str[i] == symbol[0])
            {
                i++;
                string buff = "";
                for (int j = i; j < str.Length; j++)
                {
                    if (str[j] == symbol[1])
                    {
                        tmp.Add(buff);
                        break;
                    }
                    buff += str[j].ToString();
                    i++;
                }
            }

        }
        return tmp.ToArray();
    }

    public void Resume()
    {
        double currentTime = AudioSettings.dspTime;
        // Sets initialNoteTime so that chart time t comes due when the music reaches t + S -
        // offset. Here S = 60 × beat × startMeasure / bpm; for example, beat 4, bpm 120 and
        // startMeasure 2 give S = 4 s. This matches the start schedule when bgmStartTime equals S.
        initialNoteTime += currentTime - (initialNoteTime + offset) - bgm.time + 60f * beat * GameData.startMeasure / bpm;

        bgm.Play();

        pausePanel.SetActive(false);

        pause = false;
    }
    public void Retry()
    {
        SceneManager.LoadScene("GameScene3D");
    }
    public void Quit()
    {
        // Returns to the scene the run came from, using the same mode flags as the end-of-song
        // path but without checking debugMode.
        if (GameData.editMode)
        {
            if (GameData.restricted_ChartEditor)
            {
                SceneManager.LoadScene("ChartMakerScene_restricted");
            }
            else
            {
                SceneManager.LoadScene("ChartMakerScene");
            }
        }
        else if (GameData.testPlay)
        {
            SceneManager.LoadScene("ChartMaker_Home");
        }
        else if (GameData.playerChartMode)
        {
            SceneManager.LoadScene("PlayerChartSelectScene");
        }
        else
        {
            SceneManager.LoadScene("SongSelectionScene");
        }
    }
}
