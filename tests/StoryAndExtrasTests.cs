/*
 * Covers the story scene, a standalone judgement prototype, key sounds in GameScene3D,
 * SoundManager's pool of audio sources and the save-data check scene. Field reads private fields
 * by reflection, and Typed waits for both the full paragraph text and the private isTextReading
 * flag. The story and prototype tests turn pacing on, because their timing depends on real time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

// The story, the judgement prototype, key sounds, SoundManager and the save-data check.
public class StoryAndExtrasTests : GameTest
{
    /// <summary>
    /// Looks up non-public fields on the object's runtime type only; private fields declared in a
    /// base class are not found.
    /// </summary>
    static object Field(object o, string name) => o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic).GetValue(o);

    /// <summary>Waits until the paragraph is typed out and its typing has ended.</summary>
    static void Typed(StoryController story, string paragraph)
    {
        // Matching text can appear before typing has ended, so the flag is awaited separately;
        // each wait has 5 seconds.
        Until(() => story.text.text == paragraph, 5);
        Until(() => !(bool)Field(story, "isTextReading"), 5);
    }

    [Fact]
    public void StoryIsReadFromTheMapToTheBossSong()
    {
        Host.paced = true;   // 文字送りは実時間 (Task.Delay)
        Host.Start("StoryScene");
        Host.Wait(0.3);
        StoryController story = Find<StoryController>();
        List<string> songs = Find<SongSelectionManager>().charts.Select(c => c.songTitle).ToList();
        // The first background sprite is kept so a later step can check that it was replaced.
        Sprite map = story.backGround.sprite;
        Assert.Equal(16, map.texture.width);

        Run("call StoryController.OnClick 11", "key DownArrow");   // 文字送りの途中で全文を出す
        Typed(story, "目を覚ますと、知らない街にいた。\n遠くでリズムが鳴っている。\n");
        // Once a paragraph has been fully typed, DownArrow moves to the next one.
        Run("key DownArrow");
        Typed(story, "音のするほうへ歩いていく。\n");
        Run("key DownArrow");
        Assert.NotSame(map, story.backGround.sprite);
        Typed(story, "広場では、誰かが踊っていた。\n");
        Run("key DownArrow");
        // After the last paragraph the text is cleared, episode 11 is marked read and episode 12
        // is unlocked.
        Assert.Equal("", story.text.text);
        Assert.Contains("11", SaveDataManager.saveData.storyRead);
        Assert.Contains("12", SaveDataManager.saveData.storyUnlocked);

        // Episode 13 is still locked, so clicking it only logs and shows no text.
        Run("call StoryController.OnClick 13");
        Assert.Contains("13 is Locked!!", log);
        Assert.Equal("", story.text.text);

        Run("call StoryController.OnClick 12");
        Typed(story, "広場の奥に、大きな扉がある。\n");
        Run("key DownArrow");
        // The movie step sets the video URL under chapter/1/movie and makes movieAlpha fully
        // opaque.
        UnityEngine.Video.VideoPlayer video = story.GetComponent<UnityEngine.Video.VideoPlayer>();
        Assert.EndsWith("/Data/Story/chapter/1/movie/1.mp4", video.url);
        Assert.Equal(1f, ((CanvasGroup)Field(story, "movieAlpha")).alpha);
        Run("wait 0.1");
        Assert.False(video.isPlaying);   // loopPointReached の後
        Run("key DownArrow");
        Typed(story, "扉の向こうから、挑戦者を呼ぶ声がする。\n");
        // The final paragraph launches the boss song: GameScene3D on HARD with the first chart
        // from the song selection list.
        Run("key DownArrow");
        Assert.Equal("GameScene3D", Engine.activeScene);
        Assert.Equal("HARD", GameData.difficulty);
        Assert.Equal(songs[0], GameData.chart.songTitle);

        File.Delete(Asset("Data/Story/chapter/1/2"));
        // Marks the log position, so only lines written after the restart are checked for
        // exceptions.
        int before = log.Count;
        Host.Start("StoryScene");                                   // ボス戦の後でストーリーに戻る
        Host.Wait(0.3);
        story = Find<StoryController>();
        SaveDataManager.saveData.storyUnlocked.Add("12");
        Run("call StoryController.OnClick 12", "key DownArrow");    // ファイルの無い話はすぐ終わる
        Assert.DoesNotContain(log.Skip(before), l => l.Contains("Exception"));
        Run("call StoryController.OnClick 11");
        Typed(story, "目を覚ますと、知らない街にいた。\n遠くでリズムが鳴っている。\n");
    }

    [Fact]
    public void StoryChapterIsReadIntoParagraphsAndTagsWithoutComments()
    {
        Directory.CreateDirectory(Asset("Data/Story/chapter/2"));
        // Lines starting with // are dropped and consecutive lines are joined, each keeping its
        // \n. A blank line ends a paragraph, each tag line becomes its own entry, and nothing
        // after <end> is read. That yields exactly the six entries asserted below.
        File.WriteAllText(Asset("Data/Story/chapter/2/1"), "// 注釈\n一行目\n二行目\n\n<img>3\n// 画像の注釈\n次の段落\n<mov>2\n<boss>1\n<end>\n書かれない\n");
        Host.Start("StoryScene");
        Host.Frame();
        StoryController story = Find<StoryController>();
        SaveDataManager.saveData.storyUnlocked.Add("21");
        Directory.SetCurrentDirectory(Path.GetTempPath());          // ビルドしたプレイヤーはプロジェクトの外で動く
        Run("call StoryController.OnClick 21");
        Assert.Equal(new[] { "一行目\n二行目\n", "<img>3", "次の段落\n", "<mov>2", "<boss>1", "<end>" }, (List<string>)Field(story, "storyData"));
    }

    [Fact]
    public void JudgementPrototypeJudgesReturnByItsTiming()
    {
        Host.paced = true;   // DateTime.Now で判定する
        Host.Start("JudgementPrototype");
        Host.Frame();
        JudgementSystem_Prototype prototype = Find<JudgementSystem_Prototype>();
        UnityEngine.UI.Text judge = GameObject.Find("JudgeText").GetComponent<UnityEngine.UI.Text>();
        // Milliseconds since the prototype's startTime, on the same clock the prototype uses.
        double Now() => (DateTime.Now - (DateTime)Field(prototype, "startTime")).TotalMilliseconds;
        double target = (double)Field(prototype, "shootTarget");
        while (Now() < target - 8) Host.Frame();
        // The loop stopped 8 ms before the target, and a PelrelioController exists by then.
        Assert.NotEmpty(Engine.FindAll<PelrelioController>());
        int before = log.Count;
        Run("key Return");
        // Takes the first new log line that parses as a number in the current culture; this is the
        // timing difference the prototype logged for the press.
        double difference = log.Skip(before).Select(l => double.TryParse(l, NumberStyles.Float, CultureInfo.CurrentCulture, out double d) ? d : double.NaN).First(d => !double.IsNaN(d));
        // Below 30 ms is Excellent, below 60 ms is Good, otherwise Bad; a press 8 ms early, for
        // example, gives Excellent.
        Assert.Equal(Math.Abs(difference) < 30 ? "Excellent" : Math.Abs(difference) < 60 ? "Good" : "Bad", judge.text);
        // A press moves the target 500 ms later.
        Assert.Equal(target + 500, (double)Field(prototype, "shootTarget"));

        // Clears the label, then waits up to 2 seconds for the next note to go unpressed and show
        // Bad.
        judge.text = "";
        Until(() => judge.text == "Bad", 2);
        Assert.Equal(2, (int)Field(prototype, "noteCounter"));
    }

    [Fact]
    public void KeySoundsAndSoundManager()
    {
        GameData.chart = new Chart { songID = "0" };
        Host.Start("GameScene3D");
        // F and J play dong.wav, and K and D play ka.wav; "key J D" logs them in that order.
        Run("key F");
        Assert.Contains("SoundPlayer.Play: dong.wav", log);
        Run("key K");
        Assert.Contains("SoundPlayer.Play: ka.wav", log);
        log.Clear();
        Run("key J D");
        Assert.Equal(new[] { "SoundPlayer.Play: dong.wav", "SoundPlayer.Play: ka.wav" }, log.Where(l => l.StartsWith("SoundPlayer")));

        SoundManager sound = Find<SoundManager>();
        // A one-second mono clip at 44100 Hz.
        AudioClip clip = AudioClip.Create("se", 44100, 1, 44100, false);
        for (int i = 0; i < 21; i++) sound.Play(clip);
        AudioSource[] sources = Engine.FindAll<AudioSource>().Where(s => s.gameObject == sound.gameObject).ToArray();
        // Twenty-one plays leave only 20 sources playing on the SoundManager's object.
        Assert.Equal(20, sources.Count(s => s.isPlaying));
        // After 1.1 seconds every clip has ended, so one new play leaves exactly one source
        // playing.
        Host.Wait(1.1);
        sound.Play(clip);
        Assert.Equal(1, sources.Count(s => s.isPlaying));
    }

    [Fact]
    public void SaveDataCheckLogsTheStoredScores()
    {
        Host.Start("SaveDataCheck");
        Host.Frame();
        // Reads the four log lines that start at the first "-1": with no saved scores they are -1,
        // empty, -1, empty.
        Assert.Equal(new[] { "-1", "", "-1", "" }, log.SkipWhile(l => l != "-1").Take(4));

        // Stores 912345 and FULL_COMBO for song 1 on NORMAL and saves; the rerun shows them as the
        // third and fourth lines.
        GameData.onlineMode = true;
        SaveDataManager.UpdateScore("1", "NORMAL", 912345, "FULL_COMBO");
        SaveDataManager.Save("");
        log.Clear();
        Host.Start("SaveDataCheck");
        Host.Frame();
        Assert.Equal(new[] { "-1", "", "912345", "FULL_COMBO" }, log.SkipWhile(l => l != "-1").Take(4));
    }
}
