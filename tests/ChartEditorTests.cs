using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// The chart editor, its home and the BPM counter.
public class ChartEditorTests : GameTest
{
    const string Opened = "ID:9\nTITLE:開く譜面\nCOMPOSE:作曲\nCHARTEDIT:譜面師\nILLUST:絵師\nWAVE:{0}\nBPM:120\nSONGVOL:80\nOFFSET:0\nBEAT:4\n\n" +
        "DIFFICULTY:EASY,2\n#START\n// コメント\n1:1,0,1:5,0\n#BPMCHANGE 150\n3{{2}}:2,0,0,0\n#END\n";
    readonly string music;

    public ChartEditorTests()
    {
        music = Path.Combine(project, "music");
        Directory.CreateDirectory(music);
        File.Copy(Asset("Data/Songs/0.mp3"), Path.Combine(music, "song.mp3"));
    }

    string Mp3 => Path.Combine(music, "song.mp3");
    static ChartMaker Maker => Find<ChartMaker>();

    /// <summary>A click on the chart area at that beat (of lpb) and gate (0-7, from the top).</summary>
    static string Point(int beat, int lpb, int gate, string button = "left") => $"point {50 + 1900 * beat / lpb} {1018 - 119 * gate} {button}";

    void NewChart(string scene = "ChartMakerScene")
    {
        Host.Start(scene);
        Run("call ChartMaker.CloseInitialPanel newChart", "set ifID 5", "set ifTitle 新譜面", "set ifCompose 作曲", "set ifIllust 絵",
            "set ifEdit 譜面師", "set ifBPM_InfoPanel 120", "set ifVol 80", "set ifOffset 0", "set ifBeat_InfoPanel 4", "set ifWav " + Mp3,
            "call ChartMaker.DisplayInfoPanel false");
    }

    string OpenChart()
    {
        string path = Path.Combine(music, "open.chart");
        File.WriteAllText(path, string.Format(Opened, Mp3));
        Host.Start("ChartMakerScene");
        Run("set ifChartPath " + path, "call ChartMaker.CloseInitialPanel openChartFile", "call ChartMaker.DisplayInfoPanel false");
        return path;
    }

    [Fact]
    public void NewChartIsEditedAndWritten()
    {
        NewChart();
        Assert.True(Maker.mainUI.activeSelf);
        Run("key UpArrow", "key UpArrow", "key UpArrow", "key DownArrow", "key UpArrow");
        Assert.Equal(4, Maker.lpb);
        Run(Point(0, 4, 0));
        Assert.Equal("1:5,0,0,0", Text("tMeasureCode"));
        Run(Point(0, 4, 0));
        Assert.Equal("0", Text("tMeasureCode"));
        Run(Point(0, 4, 4), Point(1, 4, 1, "right"));
        Assert.True(Maker.panelLong.activeSelf);
        Run("set ifLong 2", "call ChartMaker.ConfirmLong");
        Assert.False(Maker.panelLong.activeSelf);
        Assert.Equal("1:1,3{2}:6,0,0", Text("tMeasureCode"));
        Assert.Contains(Engine.FindAll<LineRenderer>(), l => l.startColor == Color.magenta);
        Run("key RightArrow", "key RightArrow");
        Assert.Equal("4/4", Text("tBeat"));
        Run("key LeftArrow");
        Assert.Equal("3/4", Text("tBeat"));

        Run("key LeftShift RightArrow");
        Assert.Equal("2小節目(全2小節)", Text("tMeasure"));
        Run(Point(0, 4, 5), "call ChartMaker.OpenAdvanced true", "set toggle_BPM true", "set ifBPM 150", "call ChartMaker.OpenAdvanced false",
            "set ifDelay 0.5", "set iflevel 7", "key M", "key LeftShift LeftArrow", "key LeftShift RightArrow");
        string written = Path.Combine(music, "5.chart");
        Assert.Equal(Path.GetFullPath(written) + "に上書き保存しました", Text("tInfo"));
        string[] lines = File.ReadAllLines(written);
        Assert.Equal("1:2,0,0,0", lines[int.Parse(Text("tLine").Replace("行目", "")) - 1]);
        Assert.Contains("DIFFICULTY:EASY,7", lines);
        Assert.Equal(new[] { "#BPMCHANGE 150", "#DELAY 0.5" }, lines.SkipWhile(l => !l.StartsWith("1:1")).Skip(1).Take(2));

        Run("set dDifficulty 2");
        Assert.Equal("HARDの編集に切り替えました。", Text("tDialog"));
        Run("call ChartMaker.CloseDialog");
        Assert.Equal("1小節目(全1小節)", Text("tMeasure"));

        GameData.testPlay = true;
        GameData.chart = new Chart { songID = "5", chartFile = written, wav = Mp3, bpm = 120, beat = 4 };
        GameData.chart.level[0] = 7;
        GameData.difficulty = "EASY";
        Host.Start("GameScene3D");
        Host.Frame();
        Assert.Equal(new[] { (0, 0.0), (5, 0.5), (1, 2.5) }, Find<GameDirector>().notesList.Select(n => (n.gate, n.time)));
    }

    [Fact]
    public void ChartFileIsOpenedRefusedWhenBrokenAndReloaded()
    {
        string path = OpenChart();
        Assert.Equal("開く譜面", Text("ifTitle"));
        Assert.Equal(Mp3, Text("ifWav"));
        Assert.Equal("1:1,0,1:5,0", Text("tMeasureCode"));
        Assert.Equal(2, Engine.FindAll<NoteMarkerController>().Count());
        Run("key LeftShift RightArrow");
        Assert.Equal("3{2}:2,0,0,0", Text("tMeasureCode"));
        Assert.Equal("150", Text("_tBPM"));

        string broken = Path.Combine(music, "broken.chart");
        File.WriteAllText(broken, "BPM:120\nDIFFICULTY:EASY,x\n#START\n1:1\n#END\n");
        Run("set ifChartPath " + broken, "call ChartMaker.CloseInitialPanel openChartFile");
        Assert.Equal("譜面データに問題があるため読み込めませんでした。", Text("tDialog"));
        Assert.Equal("3{2}:2,0,0,0", Text("tMeasureCode"));

        File.WriteAllText(path, string.Format(Opened, Mp3).Replace("3{2}:2,0,0,0", "1:4,1:3"));
        Run("call ChartMaker.CloseDialog", "set ifChartPath " + path, "call ChartMaker.ReLoadChartFile");
        Assert.Equal("1:4,1:3", Text("tMeasureCode"));

        Run("call ChartMaker.DisplayInfoPanel true", "set ifBPM_InfoPanel 100", "call ChartMaker.DisplayInfoPanel false", "set dDifficulty 1", "call ChartMaker.CloseDialog");
        Assert.Equal("100", Text("_tBPM"));   // 曲の BPM はどの難易度にも
    }

    [Fact]
    public void PreviewFollowsTheMusicAndReturns()
    {
        OpenChart();
        Run("key Space");
        Assert.True(Maker.frontPanel.activeSelf);
        Until(() => Text("tBeat") == "3/4");
        Assert.True(Maker.se.isPlaying);
        Assert.Contains(Engine.FindAll<NoteMarkerController>(), m => m.transform.Find("effect").localScale.x > 1);
        Until(() => Text("tMeasure") == "2小節目(全2小節)");
        Until(() => !Maker.frontPanel.activeSelf);
        Assert.Equal("1小節目(全2小節)", Text("tMeasure"));

        Run("key Space", "wait 0.3", "key Space", "wait 0.1");
        Assert.False(Maker.frontPanel.activeSelf);
        Assert.Equal("1/4", Text("tBeat"));

        Run("call ChartMaker.DisplayInfoPanel true", "set ifWav " + Path.Combine(music, "none.mp3"), "call ChartMaker.DisplayInfoPanel false", "key Space");
        Assert.Equal("有効なmp3ファイルパスを指定してください。", Text("tDialog"));
    }

    [Fact]
    public void TestPlayStartsAtTheMeasureAndComesBack()
    {
        OpenChart();
        Run("key LeftShift RightArrow", "call ChartMaker.TestPlay");
        Assert.Equal("GameScene3D", Engine.activeScene);
        Assert.Equal(new[] { 1 }, Find<GameDirector>().notesList.Select(n => n.gate));
        Until(() => Engine.activeScene == "ChartMakerScene");
        Host.Frame();
        Assert.Equal("2小節目(全2小節)", Text("tMeasure"));
        Assert.False(Maker.initialPanel.activeSelf);
        Run("call ChartMaker.TestPlay", "call GameDirector.Quit");
        Assert.Equal("ChartMakerScene", Engine.activeScene);
    }

    [Fact]
    public void RestrictedEditorWorksOnThePlayersCharts()
    {
        string a = Path.Combine(music, "song.mp3"), b = Path.Combine(music, "b.mp3");
        File.WriteAllText(Path.Combine(music, "song.chart"), string.Format(Opened, ""));
        GameData.onlineMode = true;
        SaveDataManager.saveData.playerCharts.Add(new SaveDataManager.PlayerChart { title = "A", wavPath = a, chartPath = Path.Combine(music, "song.chart") });
        SaveDataManager.saveData.playerCharts.Add(new SaveDataManager.PlayerChart { title = "B", wavPath = b, chartPath = Path.Combine(music, "b.chart") });
        SaveDataManager.Save("");
        Host.Start("ChartMakerScene_restricted");
        Host.Frame();
        Assert.Equal("A\n" + a, Text("tChart"));
        Run("call ChartMaker.NextChart true");
        Assert.Equal("B\n" + b, Text("tChart"));
        Run("call ChartMaker.NextChart true", "call ChartMaker.NextChart false");
        Assert.Equal("B\n" + b, Text("tChart"));

        Run("call ChartMaker.CloseInitialPanel openChartFile_restricted");
        Assert.Equal("B", Text("ifTitle"));
        Run("set ifBPM_InfoPanel 120", "set ifVol 80", "set ifOffset 0", "set ifBeat_InfoPanel 4", "call ChartMaker.DisplayInfoPanel false");
        Assert.True(Maker.infoPanel.activeSelf);
        File.Copy(a, b);
        Run("call ChartMaker.DisplayInfoPanel false");
        Assert.False(Maker.infoPanel.activeSelf);
        SaveDataManager.Load("");
        Assert.Equal(Path.Combine(music, "b.chart"), SaveDataManager.saveData.playerCharts[1].chartPath);
        Run(Point(0, 4, 0), "call ChartMaker.TestPlay");                    // 2つ目の譜面をテストプレイして戻る
        Until(() => Engine.activeScene == "ChartMakerScene_restricted");
        Run("key M");
        Assert.Equal(Path.Combine(music, "b.chart") + "に上書き保存しました", Text("tInfo"));

        Run("call ChartMaker.ReloadScene", "call ChartMaker.CloseInitialPanel openChartFile_restricted");
        Assert.Equal("開く譜面", Text("ifTitle"));
        Assert.Equal(a, Text("ifWav"));
    }

    [Fact]
    public void EditorButtonsHelpDialogsReloadAndHome()
    {
        Host.Start("ChartMakerScene");
        Run("call ChartMaker.Help");
        Assert.Contains("Application.OpenURL: https://help.example/chart-editor#help", log);
        Run("call ChartMaker.CloseInitialPanel newChart", "set ifBPM_InfoPanel 120", "set ifVol 80", "set ifOffset 0", "set ifBeat_InfoPanel 4", "call ChartMaker.DisplayInfoPanel false", "key M");
        Assert.True(File.Exists(Path.Combine(project, "NewChart.chart")));   // 音楽も譜面のパスも無ければ作業フォルダに
        NewChart();
        Run("call ChartMaker.OpenChartFile");
        Assert.True(File.Exists(Path.Combine(music, "5.chart")));
        Assert.Contains(log, l => l.StartsWith("Win32Exception"));
        Run("set ifWav none", "call ChartMaker.DisplayInfoPanel false", "key Space");
        Assert.True(Maker.dialogPanel.activeSelf);
        Run("call ChartMaker.CloseDialog");
        Assert.False(Maker.dialogPanel.activeSelf);
        Assert.True(Maker.editMode);
        ChartMaker before = Maker;
        Run("call ChartMaker.ReloadScene");
        Assert.NotSame(before, Maker);
        Run("call ChartMaker.BackToHome");
        Assert.Equal("ChartMaker_Home", Engine.activeScene);
        Host.Start("ChartMakerScene_restricted");
        Run("call ChartMaker.BackToHome");
        Assert.Equal("HomeScene", Engine.activeScene);
    }

    [Fact]
    public void ChartMakerHomeOpensToolsAndTestPlaysAChart()
    {
        Host.Start("ChartMaker_Home");
        Run("call ChartMaker_HomeManager.OnClick TestPlay");
        Assert.True(Find<ChartMaker_HomeManager>().testPlayPanel.activeSelf);
        Run("call ChartMaker_HomeManager.OnClick TestPlay_Cancel");
        Assert.False(Find<ChartMaker_HomeManager>().testPlayPanel.activeSelf);
        Run("call ChartMaker_HomeManager.TestPlay NORMAL");
        Assert.Equal("ChartMaker_Home", Engine.activeScene);
        Run("call ChartMaker_HomeManager.OnClick BPM");
        Assert.Equal("BPM_Counter", Engine.activeScene);
        Run("call BpmCounter.BackToHome", "call ChartMaker_HomeManager.OnClick MakeChart");
        Assert.Equal("ChartMakerScene", Engine.activeScene);

        string path = Path.Combine(music, "home.chart");
        File.WriteAllText(path, string.Format(Opened, Mp3).Replace("EASY,2", "NORMAL,4") + "// おわり\n");
        Host.Start("ChartMaker_Home");
        Run("call ChartMaker_HomeManager.OnClick TestPlay", "set ifChartPath " + path, "call ChartMaker_HomeManager.TestPlay NORMAL");
        Assert.Equal("GameScene3D", Engine.activeScene);
        Host.Wait(0.1);
        Assert.Equal(3, Find<GameDirector>().notesList.Count);
        Assert.Equal("song", GameObject.Find("Audio").GetComponent<AudioSource>().clip.name);
        Until(() => Engine.activeScene == "ChartMaker_Home");
    }

    [Fact]
    public void BpmCounterCountsBeatsAndResets()
    {
        Host.Start("BPM_Counter");
        for (int i = 0; i < 4; i++) Run("key Return", "wait 0.49");
        Assert.Equal("120.0", Text("tBPM"));
        Run("key R");
        Assert.Equal("-", Text("tBPM"));
        Run("call BpmCounter.BackToHome");
        Assert.Equal("ChartMaker_Home", Engine.activeScene);
    }

    [Fact]
    public void MeasureCodeAndChartRoundTrip()
    {
        System.Globalization.CultureInfo culture = System.Globalization.CultureInfo.CurrentCulture;
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");   // 入力は 1,5、譜面には 1.5
        NewChart();
        Assert.Equal("0", Text("tMeasureCode"));
        Run("key UpArrow", Point(0, 2, 0), Point(0, 2, 1), Point(1, 2, 7));
        Assert.Equal("1:5&1:6,1:4", Text("tMeasureCode"));
        Run("key LeftShift RightArrow", "key UpArrow", Point(1, 3, 6, "right"), "set ifLong 1,5", "call ChartMaker.ConfirmLong");
        Assert.Equal("0,3{1.5}:3,0", Text("tMeasureCode"));
        Run("key LeftShift RightArrow", Point(0, 3, 3), "key M", "call ChartMaker.ReLoadChartFile");
        string[] codes = { "1:5&1:6,1:4", "0,3{1.5}:3,0", "1:8,0,0" };
        Run("key LeftShift LeftArrow", "key LeftShift LeftArrow");
        foreach (string code in codes)
        {
            Assert.Equal(code, Text("tMeasureCode"));
            Run("key LeftShift RightArrow");
        }
        System.Globalization.CultureInfo.CurrentCulture = culture;
    }

    [Fact]
    public void ValidateChartFileRefusesMissingAndBrokenFiles()
    {
        string good = OpenChart();
        string broken = Path.Combine(music, "broken.chart");
        File.WriteAllText(broken, "BPM:fast\n");
        Assert.True(Maker.ValidateChartFile(good));
        Assert.False(Maker.ValidateChartFile(""));
        Assert.False(Maker.ValidateChartFile(Path.Combine(music, "none.chart")));
        Assert.False(Maker.ValidateChartFile(broken));
        File.WriteAllText(broken, "DIFFICULTY:HARD,3\n1:x\n#END\n");
        Assert.False(Maker.ValidateChartFile(broken));
    }

    [Fact]
    public void LongNoteRefusesNotesUnderIt()
    {
        NewChart();
        Run("key UpArrow", "key UpArrow", "key UpArrow", Point(0, 4, 1, "right"), "set ifLong 4", "call ChartMaker.ConfirmLong", "key RightArrow", "key RightArrow");
        Assert.False(Maker.checkLongNotes(1));
        Assert.False(Maker.checkLongNotes(5));
        Assert.True(Maker.checkLongNotes(2));
        Run(Point(2, 4, 1));
        Assert.Equal("3{4}:6,0,0,0", Text("tMeasureCode"));
    }
}
