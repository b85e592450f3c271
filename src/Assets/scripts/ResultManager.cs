/*
 * Runs the result scene. Start reads the finished play from the static GameData, fills in sample
 * data when the scene opens without a play, and grades the run. In online mode it then posts the
 * score to the ranking server and raises the local best through SaveDataManager. Finally it fills
 * the labels and jacket sprite and wires both buttons to scene changes. SaveDataManager.Load runs
 * before GetScore and UpdateScore so that saveData belongs to the current player, and POST runs
 * alongside as a coroutine that only logs the server's reply.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using System.IO;
using System.Text.Json;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

public class ResultManager : MonoBehaviour
{

    public string songID = "";
    public string title = "";
    public string composer = "";
    public string chartEditor = "";
    public string illustrator = "";
    public string difficulty = "";
    public int level = -1;
    public string pngPath = "";
    public int score;
    public int combo;
    public string result;

    int perfectCount;
    int greatCount;
    int goodCount;
    int missCount;
    int badCount;

    int fastCount;
    int lateCount;

    public TextMeshProUGUI ScoreUI;
    public TextMeshProUGUI ResultUI;
    public TextMeshProUGUI TitleUI;
    public TextMeshProUGUI ComposerUI;
    public TextMeshProUGUI IllustratorUI;
    public TextMeshProUGUI ChartEditorUI;
    public Image JacketUI;

    public TextMeshProUGUI PerfectUI;
    public TextMeshProUGUI GreatUI;
    public TextMeshProUGUI GoodUI;
    public TextMeshProUGUI BadUI;
    public TextMeshProUGUI MissUI;

    public Button Retry;
    public Button SongSelect;


    // Start is called before the first frame update
    void Start()
    {
        // An empty songID means no chart was handed over. A sample chart with only a NORMAL level
        // of 8, a score of 11 and online mode switched on is placed in GameData so the rest of
        // Start has data to show and upload.
        if (GameData.chart.songID == "")
        {
            Chart newChart = new Chart();
            newChart.songID = "0";
            newChart.songTitle = "トロピカル無職";
            newChart.composer = "作曲者サンプル";
            newChart.chartEditor = "譜面担当サンプル";
            newChart.illustrator = "sample_artist";
            newChart.level[1] = 8;
            newChart.chartFile = "0.chart";

            GameData.chart = newChart;
            GameData.difficulty = "NORMAL";
            GameData.score = 11;
            GameData.onlineMode = true;
        }

        if (GameData.token == "")
        {
            // Defaults for the token and the player name let Start run when nothing has set them
            // beforehand.
            GameData.token = "YOUR_API_TOKEN";
        }

        if (GameData.player_name == "")
        {
            GameData.player_name = "developer";
        }

        SaveDataManager.Load(GameData.player_name);

        Debug.Log("曲: " + GameData.chart.songTitle);
        Debug.Log("難易度: " + GameData.difficulty);
        Debug.Log(string.Format("スコア: {0}", GameData.score));
        Debug.Log(string.Format("最大コンボ数: {0}", GameData.combo));
        Debug.Log(string.Format("perfect:{0}, great:{1}, good:{2}, bad:{3}, miss:{4}",
            GameData.perfectCount, GameData.greatCount, GameData.goodCount, GameData.badCount, GameData.missCount));

        // Grading uses only the score and the judgement counts. Above 600000 with no great, good,
        // bad or miss is ALL_PERFECT; greats or goods but no bad or miss is FULL_COMBO; anything
        // else above 600000 is CLEAR. A score of exactly 600000 or less is FAILED, even with all
        // perfects.
        if (GameData.score > 600000)
        {
            if (GameData.greatCount == 0 && GameData.goodCount == 0 &&
                GameData.badCount == 0 && GameData.missCount == 0)
            {
                result = "ALL_PERFECT";
            }
            else if (GameData.badCount == 0 && GameData.missCount == 0)
            {
                result = "FULL_COMBO";
            }
            else
            {
                result = "CLEAR";
            }
        }
        else
        {
            result = "FAILED";
        }
        
        //オンラインにスコアを送る
        if (GameData.onlineMode)
        {
            // These keys are the form field names the ranking endpoint receives. The POST
            // coroutine runs concurrently, and its outcome does not change the local save below.
            Dictionary<string, string> dic = new Dictionary<string, string>();
            dic.Add("token", GameData.token);
            dic.Add("song_id", GameData.chart.songID);
            dic.Add("difficulty", GameData.difficulty);
            dic.Add("score", GameData.score.ToString());
            dic.Add("player_chart_mode", GameData.playerChartMode.ToString());
            StartCoroutine(POST(dic));

            //ローカルスコアを更新
            int preScore = SaveDataManager.GetScore(GameData.chart.songID, GameData.difficulty);
            // Local saving happens only in online mode, which matches SaveDataManager.Save writing
            // nothing when offline. Any real score beats the -1 stored for an unplayed difficulty,
            // even 0.
            if (GameData.score > preScore)
            {
                SaveDataManager.UpdateScore(GameData.chart.songID, GameData.difficulty, GameData.score, result);
                SaveDataManager.Save(GameData.player_name);
            }
            else if (SaveDataManager.GetResult(GameData.chart.songID, GameData.difficulty) == "CLEAR" && result == "FULL_COMBO")
            {
                // A run that is not higher but upgrades a stored CLEAR to FULL_COMBO keeps the old
                // score and stores only the better result. For example, a stored 700000/CLEAR and
                // a new 650000/FULL_COMBO save 700000/FULL_COMBO. Other result pairs are not
                // stored when the score is not higher.
                SaveDataManager.UpdateScore(GameData.chart.songID, GameData.difficulty, preScore, result);
                SaveDataManager.Save(GameData.player_name);
            }        
        }


        // Produces text such as "< NORMAL:>Song".
        TitleUI.text = "< " + GameData.difficulty + ":>" + GameData.chart.songTitle;
        ComposerUI.text = GameData.chart.composer;
        IllustratorUI.text = GameData.chart.illustrator;
        ChartEditorUI.text = GameData.chart.chartEditor;
        ScoreUI.text = GameData.score.ToString();
        ResultUI.text = result;

        // Loads synchronously from disk. An empty or missing jacketPath, as in the sample chart
        // above, ends up showing NoImage.png.
        JacketUI.sprite =ReadTexture(GameData.chart.jacketPath);

        PerfectUI.text = "Perfect:" + GameData.perfectCount.ToString();
        GreatUI.text = "Great:" + GameData.greatCount.ToString();
        GoodUI.text = "Good:" + GameData.goodCount.ToString();
        BadUI.text = "Bad:" + GameData.badCount.ToString();
        MissUI.text = "MIss:" + GameData.missCount.ToString();

        // Both handlers only switch scenes. RetryThisSong reloads the game scene with whatever
        // chart and difficulty GameData holds at that moment.
        Retry.onClick.AddListener(RetryThisSong);
        SongSelect.onClick.AddListener(ToSongSelect);
    }

    // Update is called once per frame
    void Update()
    {

    }

    
    //スコアデータを送信
    IEnumerator POST(Dictionary<string, string> dic)
    {
        // Copies every dictionary entry into a URL-encoded form. Values are sent as text, so the
        // score and the player_chart_mode bool arrive as strings like "11" and "True".
        WWWForm form = new WWWForm();

        foreach (KeyValuePair<string, string> item in dic)
        {
            form.AddField(item.Key, item.Value);
        }
        Debug.Log("スコアデータを送信中");

        // The using block disposes the request after the reply is handled or after the early error
        // exit.
        using (UnityWebRequest www = UnityWebRequest.Post("https://scores.example/record/record.php", form))
        {
            yield return www.SendWebRequest();

            // Connection and HTTP errors are only logged. Nothing is retried.
            if (www.result == UnityWebRequest.Result.ConnectionError || www.result == UnityWebRequest.Result.ProtocolError)
            {
                Debug.Log(www.error);
                yield break; // nullを返さず、returnして終了を通知
            }

            string jsonResponse = www.downloadHandler.text;

            // The server reports failure as one of these two plain-text bodies. Any other body is
            // parsed as ranking JSON.
            if (jsonResponse == "invalid request" || jsonResponse == "something went wrong")
            {
                Debug.Log("ランキングデータの取得に失敗しました:" + jsonResponse);
            }
            else
            {
                // System.Text.Json matches property names case-sensitively by default, so the
                // reply keys must be exactly total, my_record, ranking_data, rank, player_name and
                // score.
                Data result = JsonSerializer.Deserialize<Data>(jsonResponse);
                Debug.Log("ランキングデータを取得しました。\n" + jsonResponse);

                foreach (PlayerRecord i in result.ranking_data)
                {
                    Debug.Log(string.Format("{0}位: {1}, {2}pt", i.rank, i.player_name, i.score));
                }
                Debug.Log(string.Format("{0}さんのベストスコアは{1}ptで、{2}人中{3}位でした。",
                    result.my_record.player_name, result.my_record.score, result.total, result.my_record.rank));
            }
        }
    }

    //受信したJSONをデコードするクラス
    class Data
    {
        /// <summary>
        /// Number of ranked players, used as the "out of" figure in the summary line, e.g. rank 3
        /// of total 40.
        /// </summary>
        public int total { get; set; }
        public PlayerRecord my_record { get; set; }
        public PlayerRecord[] ranking_data { get; set; }
    }

    //ジャケットを読み込む
    Sprite ReadTexture(string path)
    {
        // A path that does not exist, including an empty one, falls back to the shared NoImage.png
        // in the songs folder.
        if (!File.Exists(path))
        {
            path = Application.dataPath + "/Data/Songs/NoImage.png";
        }

        // ファイル読み込みバイナリ型
        var bin = new BinaryReader(new FileStream(path, FileMode.Open, FileAccess.Read));
        var rb = bin.ReadBytes((int)bin.BaseStream.Length);
        bin.Close();

        // PNGヘッダから幅と高さを取得
        int pos = 16;
        int width = 0;
        // Width and height are big-endian 32-bit values at PNG bytes 16–23.
        for (int i = 0; i < 4; i++) width = width * 256 + rb[pos++];
        int height = 0;
        for (int i = 0; i < 4; i++) height = height * 256 + rb[pos++];

        // テクスチャの生成
        Texture2D texture = new Texture2D(width, height);
        // LoadImage then resizes the texture to the size actually decoded.
        texture.LoadImage(rb); // 画像を読み込み
        // スプライトに変換
        Sprite sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), Vector2.zero);
        return sprite;
    }


    public void RetryThisSong()
    {
        SceneManager.LoadScene("GameScene3D");

    }

    public void ToSongSelect()
    {
        // Returns to the list the run came from; player-made charts have their own selection
        // scene.
        if(GameData.playerChartMode)
        {
            SceneManager.LoadScene("PlayerChartSelectScene");
        }
        else
        {
            SceneManager.LoadScene("SongSelectionScene");
        }
        
    }
}
