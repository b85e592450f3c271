/*
 * Tests the online features against the local web app from StartServer: posting a result from
 * ResultScene, listing and playing uploaded player charts, and uploading a chart from the
 * restricted chart editor. Form posts and uploads go through one shared HttpClient, and each
 * upload pairs the PlayerChart text with the copied song 0 audio. ShowResult presets GameData so
 * ResultScene starts with a chosen score. Each test starts the server first, so GAME_SERVER names
 * it before any scene makes a request.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using UnityEngine;
using Xunit;

// The game server stand-in, score posting, player charts and chart upload.
public class OnlineTests : GameTest
{
    static readonly HttpClient http = new HttpClient();
    /// <summary>
    /// A format string where {0} is the title and {1} the composer; both are repeated in the header
    /// and in the upload's form fields.
    /// </summary>
    const string PlayerChart = "TITLE:{0}\nCOMPOSE:{1}\nBPM:120\nSONGVOL:80\nOFFSET:0\nBEAT:4\n\nDIFFICULTY:NORMAL,0\n#START\n1:1,0,1:2,0\n#END\n// おわり\n";

    /// <summary>
    /// Blocks on .Result and returns the body text whatever the status code.
    /// </summary>
    string Post(string url, Dictionary<string, string> fields) =>
        http.PostAsync(url, new FormUrlEncodedContent(fields)).Result.Content.ReadAsStringAsync().Result;

    void Upload(string server, string title, string composer)
    {
        MultipartFormDataContent form = new MultipartFormDataContent
        {
            { new StringContent("uploader"), "token" }, { new StringContent(title), "title" }, { new StringContent(composer), "compose" },
            { new ByteArrayContent(System.Text.Encoding.UTF8.GetBytes(string.Format(PlayerChart, title, composer))), "chart", "playerchart.chart" },
            { new ByteArrayContent(File.ReadAllBytes(Asset("Data/Songs/0.mp3"))), "mp3", "music.mp3" },
        };
        // The upload endpoint answers with the plain body "succeeded" when it accepts a chart.
        Assert.Equal("succeeded", http.PostAsync(server + "/upload/upload.php", form).Result.Content.ReadAsStringAsync().Result);
    }

    /// <summary>
    /// Counts the entries of the JSON array that lists uploaded player charts.
    /// </summary>
    int Uploaded(string server) => JsonDocument.Parse(Post(server + "/upload/players-song.php", new Dictionary<string, string> { { "token", "t" } })).RootElement.GetArrayLength();

    void ShowResult(int score, int bad, int great = 0)
    {
        // The GameData values are set before the scene starts, and the log is cleared, so the
        // assertions see only this result's output.
        GameData.onlineMode = true;
        GameData.chart = new Chart { songID = "0", songTitle = "トロピカル無職" };
        GameData.difficulty = "NORMAL";
        GameData.score = score;
        GameData.badCount = bad;
        GameData.greatCount = great;
        log.Clear();
        Host.Start("ResultScene");
        // One twentieth of a virtual second gives the scene's startup work time to finish.
        Host.Wait(0.05);
    }

    [Fact]
    public void ScorePostingLogsTheRankingAndKeepsTheBestScore()
    {
        StartServer();
        ShowResult(700000, 1);
        Assert.Contains("1位: YOUR_API_TOKEN, 700000pt", log);
        Assert.Contains("YOUR_API_TOKENさんのベストスコアは700000ptで、1人中1位でした。", log);
        // Swaps in an empty SaveData before loading, so the asserted values come from the saved
        // file and not from memory.
        SaveDataManager.saveData = new SaveDataManager.SaveData();
        SaveDataManager.Load("developer");
        Assert.Equal(700000, SaveDataManager.GetScore("0", "NORMAL"));
        Assert.Equal("CLEAR", SaveDataManager.GetResult("0", "NORMAL"));

        // A lower score with no bad notes keeps the best score at 700000 but raises the stored
        // result from CLEAR to FULL_COMBO.
        ShowResult(650000, 0, 1);
        Assert.Contains("YOUR_API_TOKENさんのベストスコアは700000ptで、1人中1位でした。", log);
        SaveDataManager.Load("developer");
        Assert.Equal(700000, SaveDataManager.GetScore("0", "NORMAL"));
        Assert.Equal("FULL_COMBO", SaveDataManager.GetResult("0", "NORMAL"));
        // A later, lower play without a great still leaves the stored result at FULL_COMBO.
        ShowResult(500000, 0);
        SaveDataManager.Load("developer");
        Assert.Equal("FULL_COMBO", SaveDataManager.GetResult("0", "NORMAL"));

        // Points GAME_SERVER at a loopback port where this test starts no server, so the post
        // fails; the score must still appear in ScoreUI.
        System.Environment.SetEnvironmentVariable("GAME_SERVER", "http://127.0.0.1:9");
        ShowResult(800000, 0);
        Assert.Contains("Cannot connect to destination host", log);
        Assert.Equal("800000", Text("ScoreUI"));
    }

    [Fact]
    public void PlayerChartsAreListedPlayedAndCounted()
    {
        string server = StartServer();
        Upload(server, "曲A", "作曲A");
        Upload(server, "曲B", "作曲B");
        Host.Start("PlayerChartSelectScene");
        Host.Wait(2);
        PlayerChartSelectManager manager = Find<PlayerChartSelectManager>();
        // With two uploads listed, the detail panel starts on the first chart, 曲A, with an empty
        // author, zero plays and its unplayed label.
        Assert.Equal(2, manager.charts.Count);
        Assert.Equal("曲B", Text("song_plate (7)/song_title"));
        Assert.Equal("0 plays", Text("song_plate (7)/plays"));
        Assert.Equal(new[] { "曲A", "作曲A", "", "0", "未プレイ" }, new[] { "title", "composer", "author", "plays", "result" }.Select(t => Text("detail_" + t)));
        Assert.True(manager.bgm.isPlaying);

        // DownArrow selects the second chart and UpArrow returns to index 0. Scrolling by -1
        // selects index 1, and clicking plate (6) selects 曲A again.
        Run("key DownArrow", "wait 4");
        Assert.Equal("曲B", Text("detail_title"));
        Run("key UpArrow", "wait 4");
        Assert.Equal(0, manager.selectedChart);
        Run("scroll -1", "wait 4");
        Assert.Equal(1, manager.selectedChart);
        Run("click song_plate (6)/Button", "wait 4");
        Assert.Equal("曲A", Text("detail_title"));

        // The real URL is saved so it can be restored after the failing download is checked.
        string chartURL = manager.charts[0].chartURL;
        manager.charts[0].chartURL += "x";                    // 譜面を取れなければ始めず、何も残さない
        Run("key Return");
        // The 404 is logged without an exception, and no chart file is written to Data/Download.
        Assert.Contains("HTTP/1.1 404 Not Found", log);
        Assert.DoesNotContain(log, l => l.Contains("Exception"));
        Assert.False(File.Exists(Asset("Data/Download/p1.chart")));
        manager.charts[0].chartURL = chartURL;
        // With the real URL, Return starts GameScene3D and writes p1.chart into Data/Download.
        Run("key Return");
        Assert.Equal("GameScene3D", Engine.activeScene);
        Assert.True(File.Exists(Asset("Data/Download/p1.chart")));
        // No keys are pressed during play, so the posted ranking shows 0pt.
        Until(() => Engine.activeScene == "ResultScene");
        Host.Wait(0.05);
        Assert.Contains("1位: YOUR_API_TOKEN, 0pt", log);
        Run("click SongSelect", "wait 2");
        Assert.Equal("PlayerChartSelectScene", Engine.activeScene);
        // Returning to the list shows the play counted and the result recorded as 0 / FAILED.
        Assert.Equal("1", Text("detail_plays"));
        Assert.Equal("0 / FAILED", Text("detail_result"));
        Run("call PlayerChartSelectManager.BacktoHome");
        Assert.Equal("HomeScene", Engine.activeScene);

        // The server answers a blank token with "invalid request"; the scene logs the failure and
        // the plates stay empty.
        GameData.token = " ";
        Host.Start("PlayerChartSelectScene");
        Host.Wait(2);
        Assert.Contains("プレイヤー譜面の取得に失敗しました:invalid request", log);
        Assert.Equal("", Text("song_plate (6)/song_title"));
    }

    [Fact]
    public void ChartUploadFromTheRestrictedEditor()
    {
        string server = StartServer();
        // The audio file sits outside Assets, and the saved chart is written next to it.
        Directory.CreateDirectory(Path.Combine(project, "music"));
        string mp3 = Path.Combine(project, "music", "song.mp3");
        File.Copy(Asset("Data/Songs/0.mp3"), mp3);
        Host.Start("ChartMakerScene_restricted");
        // Closes the opening panel with newChart, fills every info field including the audio path,
        // and then hides the info panel.
        Run("call ChartMaker.CloseInitialPanel newChart", "set ifTitle 新曲", "set ifCompose 作曲者", "set ifBPM_InfoPanel 120", "set ifVol 80",
            "set ifOffset 0", "set ifBeat_InfoPanel 4", "set ifWav " + mp3, "call ChartMaker.DisplayInfoPanel false");
        ChartUploader uploader = Find<ChartUploader>();
        // Without the agreement box checked, upload leaves the panel open; cancel then closes it.
        Run("call ChartUploader.UploadChart open", "call ChartUploader.UploadChart upload");
        Assert.True(uploader.uploadPanel.activeSelf);
        Run("call ChartUploader.UploadChart cancel");
        Assert.False(uploader.uploadPanel.activeSelf);
        // With agreement given but an empty chart, the dialog reports it and nothing reaches the
        // server.
        Run("call ChartUploader.UploadChart open", "set agree true", "call ChartUploader.UploadChart upload");
        Assert.Equal("譜面が空です", Text("tDialog"));
        Assert.Equal(0, Uploaded(server));

        // A left click at (100, 900) in the editor adds to the chart, after which the same upload
        // steps succeed.
        Run("call ChartMaker.CloseDialog", "point 100 900 left", "call ChartUploader.UploadChart open", "call ChartUploader.UploadChart upload");
        Assert.Equal("譜面のアップロードに成功しました。", Text("tDialog"));
        Assert.True(File.Exists(Path.Combine(project, "music", "song.chart")));
        Assert.Equal(1, Uploaded(server));

        Host.Start("PlayerChartSelectScene");
        Host.Wait(2);
        // The uploaded chart is the only one listed, so it is selected when the scene opens.
        Assert.Equal("新曲", Text("detail_title"));
        Run("key Return");
        Until(() => Engine.activeScene == "ResultScene");
        Host.Frame();
        // The chart's one note is never hit, so the result shows a single miss.
        Assert.Equal("MIss:1", Text("MissUI"));
    }
}
