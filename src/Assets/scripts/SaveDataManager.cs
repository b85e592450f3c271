/*
 * Keeps the current player's save (scores, results, story progress, settings and player charts)
 * and the list of known players in two static objects. It moves both to and from JSON files under
 * Application.dataPath/Data/SaveData. Load reads or creates <name>_data.json, then calls
 * LoadPlayers and registers the name in players.json. Callers read and change saveData through
 * GetScore, GetResult, UpdateScore and UpdatePlayerChart, and must call Save to persist the
 * changes. Both save methods write only when GameData.onlineMode is true, so offline changes live
 * in memory only.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using UnityEngine;

public static class SaveDataManager
{


    //プレイヤー個人のデータ
    public static PlayerData playerData = new PlayerData();

    /// <summary>
    /// スコアやストーリームービーの視聴状況などのセーブデータを保持するためのクラス。
    /// </summary>
    public static SaveData saveData = new SaveData();


    /// <summary>
    /// Contents of players.json: each player name that Load has registered.
    /// </summary>
    public class PlayerData
    {
        public string last_login {  get; set; }
        public List<string> players { get; set; }
    }

    /// <summary>
    /// Serialized as a whole to the per-player file. The property names are the JSON keys, so
    /// renaming one stops existing files from filling it.
    /// </summary>
    public class SaveData
    {
        //プレイヤーのユーザー名
        public string player_name { get; set; }
        public string password { get; set; }

        public string last_check_date { get; set; }

        //スコアデータ
        public Dictionary<string, ScoreData> score_data { get; set; } = new Dictionary<string, ScoreData>();
        //読んだストーリー一覧
        public List<string> storyRead { get; set; } = new List<string>();
        //解放されたストーリー一覧
        public List<string> storyUnlocked { get; set; } = new List<string> { "11" };
        public Settings settings { get; set; } = new Settings();
        public List<PlayerChart> playerCharts { get; set; } = new List<PlayerChart>();
    }

    /// <summary>
    /// Per-song entry in score_data, keyed by song ID. A score of -1 and a result of "" mark a
    /// difficulty that has not been played.
    /// </summary>
    public class ScoreData
    {
        /// <summary>
        /// Starts false. The selection screen clears it once the song's UNLOCK story has been read.
        /// </summary>
        public bool isLocked { get; set; }
        /// <summary>
        /// Only these three keys exist, so indexing score or result with any other difficulty name
        /// throws KeyNotFoundException.
        /// </summary>
        public Dictionary<string, int> score { get; set; } = new Dictionary<string, int> { { "EASY", -1 }, { "NORMAL", -1 }, { "HARD", -1 } };
        public Dictionary<string, string> result { get; set; } = new Dictionary<string, string> { { "EASY", "" }, { "NORMAL", "" }, { "HARD", "" } };
    }

    //UIとか音楽とか
    public class Settings
    {
        public float judgeCalibration { get; set; }
        public float scrollSpeed { get; set; } = 1.0f;
        public float bgmVol { get; set; } = 1.0f;
        public float seVol { get; set; } = 1.0f;

    }



    /// <summary>
    /// Fills playerData from players.json. If the file is missing, it creates an empty one and
    /// writes it.
    /// </summary>
    public static void LoadPlayers()
    {
        string loadPath = Application.dataPath + "/Data/SaveData/players.json";
        //セーブデータが存在している場合は開く
        if (File.Exists(loadPath))
        {
            StreamReader reader = new StreamReader(loadPath);
            string readStr = reader.ReadToEnd();

            reader.Close();

            PlayerData data = new PlayerData();

            // On malformed JSON, data is still the fresh PlayerData. That empty object is saved
            // over the unreadable file and then kept.
            try
            {
                data = JsonSerializer.Deserialize<PlayerData>(readStr);
            }
            catch
            {
                playerData = data;
                SavePlayers();
            }

            playerData = data;
        }
        else //無い場合は生成
        {


            playerData = new PlayerData();
            SavePlayers();
        }
    }

    public static void SavePlayers()
    {
        // A null playerData or offline mode skips the write and only logs.
        if (playerData != null && GameData.onlineMode)
        {
            string saveDir = Application.dataPath + "/Data/SaveData/";
            string savePath = saveDir + "players.json";
            // CreateDirectory does nothing when the folder already exists, so the first save on a
            // fresh install also works.
            Directory.CreateDirectory(saveDir);

            //セーブデータをjson文字列に変換
            string jsonstr = JsonSerializer.Serialize(playerData);
            //テキストファイル生成
            StreamWriter writer = new StreamWriter(savePath);
            //文の書き込み
            writer.Write(jsonstr);
            //ここでファイルを閉じる
            writer.Close();
        }
        else
        {
            Debug.Log("プレイヤーデータは保存されませんでした。");
        }
    }


    /// <summary>
    /// Loads &lt;player_name&gt;_data.json into saveData and makes sure the name is listed in
    /// players.json. Both the selection and result scenes call it before touching scores.
    /// </summary>
    public static void Load(string player_name)
    {
        //セーブデータのファイルパス
        string loadPath = Application.dataPath + "/Data/SaveData/Players/" + player_name + "_data.json";

        //セーブデータが存在している場合は開く
        if (File.Exists(loadPath))
        {
            //ファイルを開いて文字列を読み込む
            StreamReader reader = new StreamReader(loadPath);
            string readStr = reader.ReadToEnd();

            reader.Close();

            //読み込んだJSON形式の文字をdataに入れる
            SaveData data = new SaveData();
            
            // If the JSON cannot be parsed, the save becomes a default one for this name. It is
            // written out, which replaces the unreadable file when online.
            try
            {
                data = JsonSerializer.Deserialize<SaveData>(readStr);
            }
            catch
            {
                data.player_name = player_name;
                saveData = data;
                Save(player_name);
            }

            // An explicit null score_data in the file would otherwise make GetScore and
            // UpdateScore throw.
            if (data.score_data == null)
            {
                data.score_data = new Dictionary<string, ScoreData>();
            }

            //セーブデータ変数に格納
            saveData = data;
        }
        else //無い場合は生成
        {

            // With no file yet, a new save for this name is created and written (only when
            // online).
            saveData = new SaveData();
            saveData.player_name = player_name;
            Save(player_name);
        }

        // The player list is reloaded on every call, so the name check below sees players.json as
        // it is on disk.
        LoadPlayers();

        // A players.json without a players array leaves this list null, because PlayerData has no
        // default for it.
        if (playerData.players == null)
        {
            playerData.players = new List<string>();
        }
        // Each name is stored only once.
        if(!playerData.players.Contains(player_name))
        {
            
            playerData.players.Add(player_name);
            SavePlayers();

        }

    }

    /// <summary>
    /// Writes the entire saveData to &lt;player_name&gt;_data.json, replacing the file. The
    /// argument only picks the file name and is not compared with saveData.player_name.
    /// </summary>
    public static void Save(string player_name)
    {
        //オンラインでない場合はセーブの必要なし
        if (saveData != null && GameData.onlineMode)
        {
            string saveDir = Application.dataPath + "/Data/SaveData/Players/";
            //jsonファイルのパス、名前を指定
            string savePath = saveDir + player_name + "_data.json";
            Directory.CreateDirectory(saveDir);

            //セーブデータをjson文字列に変換
            string jsonstr = JsonSerializer.Serialize(saveData);
            //テキストファイル生成
            StreamWriter writer = new StreamWriter(savePath);
            //文の書き込み
            writer.Write(jsonstr);
            //ここでファイルを閉じる
            writer.Close();
        }
        else
        {
            Debug.Log("セーブデータは保存されませんでした");
        }
    }


    //スコアを取得
    public static int GetScore(string song_id, string difficulty)
    {
        // Returns -1 for a song with no entry, the same value stored for an unplayed difficulty.
        // Callers can therefore compare any real score against it.
        if(saveData.score_data.ContainsKey(song_id))
        {
            return saveData.score_data[song_id].score[difficulty];
        }
        else
        {
            //まだプレイしてない場合
            return -1;
        }
    }

    //リザルトを取得
    public static string GetResult(string song_id, string difficulty)
    {
        if (saveData.score_data.ContainsKey(song_id))
        {
            // Returns "" for an unknown song, the same as for an unplayed difficulty.
            return saveData.score_data[song_id].result[difficulty];
        }
        else
        {
            //まだプレイしてない場合
            return "";
        }
    }

    /// <summary>
    /// Overwrites without comparing, so callers decide whether the new score is better. For a song
    /// with no entry, a fresh ScoreData gets only this difficulty set; for example ("5", "HARD",
    /// 800000, "CLEAR") leaves EASY and NORMAL at -1 and "".
    /// </summary>
    public static void UpdateScore(string song_id, string difficulty, int score, string result)
    {
        if (saveData.score_data.ContainsKey(song_id))
        {
            saveData.score_data[song_id].score[difficulty] = score;
            saveData.score_data[song_id].result[difficulty] = result;
        }
        else
        {
            ScoreData scoreData = new ScoreData();
            scoreData.score[difficulty] = score;
            scoreData.result[difficulty] = result;
            saveData.score_data.Add(song_id, scoreData);
        }        
    }

    /// <summary>
    /// One player-made chart entry in the save. wavPath serves as its identity.
    /// </summary>
    public class PlayerChart
    {
        public string wavPath { get; set; } = "";
        public string chartPath { get; set; } = "";
        public string title { get; set; } = "";
    }

    /// <summary>
    /// Matches entries by wavPath. An entry with the same audio path gets the new title and chart
    /// path; otherwise a new entry is appended. The caller must call Save to persist the change.
    /// </summary>
    public static void UpdatePlayerChart(string title, string wavPath, string chartPath)
    {
        foreach(PlayerChart chart in saveData.playerCharts)
        {
            if (chart.wavPath == wavPath)
            {
                chart.title = title;
                chart.chartPath = chartPath;
                return;
            }
        }


        PlayerChart pc = new PlayerChart();
        pc.title = title;
        pc.wavPath = wavPath;
        pc.chartPath = chartPath;
        saveData.playerCharts.Add(pc);

    }
    
}
