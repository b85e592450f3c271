/*
 * Loads one story section from a text file into a list of entries and plays them in order: text
 * blocks are typed out character by character, while tag lines swap the background image, play a
 * video, launch a boss chart or end the section. OnClick must run first, because it checks the
 * save data, unlocks the next story id, loads the file and shows the first entry. Update then
 * advances with the down arrow, except while a video is playing. storyChapterNum, the typing and
 * video flags and the text buffer are static, so they keep their values across scene loads.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Video;
using System.Collections.Generic;
using TMPro;

public class StoryController : MonoBehaviour
{
    public SongSelectionManager songSelectionManager;
    private int storyChapterLength = 5;
    private int storyPartNum = 0;
    private static int storyChapterNum = 1;
    static string storytxt = "";
    public int imgID = 0;
    public int movID = 0;
    public int songID = 0;
    public String pngPath = "";
    public String movPath = "";

    // チャート情報格納リスト
    public List<Chart> charts = new List<Chart>();
    private List<string> storyData = new List<string>();

    /// <summary>
    /// Story ids in unlock order. Each id's first character is the chapter folder and its second
    /// the section file.
    /// </summary>
    private List<string> storyList = new List<string>(){
        "11",
        "12",
        "13",
        "21"
    };

    public TextMeshProUGUI text;
    public Image backGround;
    private Sprite background_sprite;

    private bool isStoryReading = false;
    private static bool isMovieWatching = false;
    private static bool isTextReading = false;
    public static  string imgLink = "";
    public static string movLink = "";
    [SerializeField] private VideoPlayer videoPlayer;
    [SerializeField] private CanvasGroup a;
    [SerializeField] private CanvasGroup movieAlpha;

    void Start()
    {
        pngPath = Application.dataPath + $"/Data/Story/maps/{storyChapterNum}.png";
        backGround.sprite = ReadTexture(pngPath);

        videoPlayer = this.gameObject.GetComponent<VideoPlayer>();

        // An empty player name is replaced with a fixed developer identity so later Load and Save
        // calls have a name.
        if (GameData.player_name == "")
        {
            GameData.token = "YOUR_DEVELOPER_TOKEN";
            GameData.player_name = "developer";
        }

        Directory.GetFiles(Application.dataPath + "/Data/Songs/", "*.chart");
    }
    private void Update()
    {
        // isMovieWatching blocks input until FinishPlayingVideo clears it.
        if(isStoryReading && !isMovieWatching)
        {
            // A storyPartNum of 0 also advances without a key press.
            if (Input.GetKeyDown(KeyCode.DownArrow) || storyPartNum == 0)
            {
                StoryProceed();

            }
            else if (Input.GetKeyDown(KeyCode.UpArrow))
            {
            }
        }
    }

    /// <summary>
    /// Acts on the entry at storyPartNum and advances the index. A key press while text is still
    /// typing only ends the typing, leaving the index where it is.
    /// </summary>
    private void StoryProceed()
    {
        movieAlpha.alpha = 0;
        if (storyData[storyPartNum].Contains("<img>"))
        {
            a.alpha = 0;
            // The tag is removed and the rest parsed as an id, so "<img>3" loads image/3.png from
            // the current chapter.
            imgID = Int32.Parse(storyData[storyPartNum].Replace("<img>", ""));
            pngPath = Application.dataPath + $"/Data/Story/chapter/{storyChapterNum}/image/{imgID}.png";
            backGround.sprite = ReadTexture(pngPath);
            storyPartNum += 1;
            // Recurses so the image and the entry after it appear on the same key press.
            StoryProceed();
            return;
        }
        else if (storyData[storyPartNum].Contains("<mov>"))
        {
            a.alpha = 0;
            movieAlpha.alpha = 1;
            isMovieWatching = true;
            movID = Int32.Parse(storyData[storyPartNum].Replace("<mov>", ""));
            videoPlayer.source = VideoSource.Url;
            videoPlayer.url = Application.dataPath + $"/Data/Story/chapter/{storyChapterNum}/movie/{movID}.mp4";
            videoPlayer.Play();
            // Removing the handler before adding it keeps exactly one subscription across repeated
            // movies.
            videoPlayer.loopPointReached -= FinishPlayingVideo;
            videoPlayer.loopPointReached += FinishPlayingVideo;
        }
        else if (storyData[storyPartNum].Contains("<branch>"))
        {
        }
        else if (storyData[storyPartNum].Contains("<boss>"))
        {
            // The number after "<boss>" indexes songSelectionManager.charts. The chart is launched
            // at HARD in the game scene.
            songID = Int32.Parse(storyData[storyPartNum].Replace("<boss>", ""));
            charts = songSelectionManager.charts;
            GameData.difficulty = "HARD";
            GameData.chart = charts[songID];
            SceneManager.LoadScene("GameScene3D");
        }
        else if (storyData[storyPartNum].Contains("<end>"))
        {
            text.text = "";
            isStoryReading = false;
            a.alpha = 0;
            // Restores the chapter map background once the section ends.
            pngPath = Application.dataPath + $"/Data/Story/maps/{storyChapterNum}.png";
            backGround.sprite = ReadTexture(pngPath);
        }
        else
        {
            if(!isTextReading){
                a.alpha = 0.9f;
                // Started without awaiting, so typing runs across frames while Update keeps
                // polling for the skip key.
                CreateScript(storyData[storyPartNum]);
                Debug.Log(storyData[storyPartNum]);
            }else{
                // Ending the typing early makes CreateScript print the whole text at once.
                isTextReading = false;
                return;
            }
        }
        storyPartNum += 1;
    }

    private void StoryBack()
    {
        storyPartNum -= 1;
        if (storyData[storyPartNum].Contains("<img>"))
        {
            //前回の画像を表示
            backGround.sprite = ReadTexture(pngPath);

        }
        else if (storyData[storyPartNum].Contains("<mov>"))
        {
            //前回の動画を再生
            videoPlayer.Play();

        }
        else
        {
            //前回のテキストを表示
            CreateScript(storyData[storyPartNum]);
        }
    }

    /// <summary>
    /// args is a story id such as "12". Only ids already in storyUnlocked can be played.
    /// </summary>
    public void OnClick(string args)
    {
        if (!SaveDataManager.saveData.storyUnlocked.Contains(args))
        {
            Debug.Log(args + " is Locked!!");
            Debug.Log(storyList[SaveDataManager.saveData.storyUnlocked.IndexOf(args) + 1]);
            return;
        }
        a.alpha = 0.9f;
        isStoryReading = true;

        SaveDataManager.Load(GameData.player_name);
        if (SaveDataManager.saveData.storyRead.Contains(args) == false)
        {
            SaveDataManager.saveData.storyRead.Add(args);
        }
        Debug.Log(SaveDataManager.saveData.storyUnlocked.IndexOf(args));
        // The next id is taken from storyList at the clicked id's position in storyUnlocked plus
        // one. Clicking "11" when storyUnlocked holds only "11" adds storyList[1], "12". The id is
        // added only if it is not already there.
        if (SaveDataManager.saveData.storyUnlocked.IndexOf(args) + 1 < storyList.Count
            && SaveDataManager.saveData.storyUnlocked.Contains(storyList[SaveDataManager.saveData.storyUnlocked.IndexOf(args) + 1]) == false)
        {
            SaveDataManager.saveData.storyUnlocked.Add(storyList[SaveDataManager.saveData.storyUnlocked.IndexOf(args) + 1]);
            for (int i = 0; i < SaveDataManager.saveData.storyUnlocked.Count; i++)
            {
                Debug.Log(SaveDataManager.saveData.storyUnlocked[i]);
            }
        }
        // Saves after marking the id read and unlocking the next one, before the story is shown.
        SaveDataManager.Save(GameData.player_name);

        Debug.Log(args + " is clicked!!");

        //ファイルの指定
        LoadText(args[0], args[1]);
        StoryProceed();
    }

    /// <summary>
    /// Parses the section file. Consecutive plain lines build one text entry, and a blank line, a
    /// tag line or the end tag closes it. Lines "Hello", "World" and "&lt;img&gt;2" give the
    /// entries "Hello\nWorld\n" and "&lt;img&gt;2".
    /// </summary>
    private void LoadText(char storyChapter, char storySection)
    {
        try
        {
            using (StreamReader sr = new StreamReader($"{Application.dataPath}/Data/Story/chapter/{storyChapter}/{storySection}", Encoding.GetEncoding("UTF-8")))
            {
                while (sr.EndOfStream == false)
                {
                    string readline = sr.ReadLine();
                    Debug.Log(readline);
                    // Any line containing "//" is dropped entirely, including a tag line.
                    if (!readline.Contains("//"))
                    {

                        // Pending text is flushed before a tag line so the text keeps its place
                        // ahead of the tag.
                        if (readline.Contains("<") && storytxt != "")
                        {
                            storyData.Add(storytxt);
                            storytxt = "";
                        }
                        if (readline.Contains("<end>"))
                        {
                            storyData.Add(readline);
                            break;
                        }
                        if (readline.Contains("<img>"))
                        {
                            storyData.Add(readline);
                        }
                        else if (readline.Contains("<mov>"))
                        {
                            storyData.Add(readline);
                        }
                        else if (readline.Contains("<branch>"))
                        {
                            storyData.Add(readline);
                        }
                        else if (readline.Contains("<boss>"))
                        {
                            storyData.Add(readline);
                        }
                        else if (readline == "")
                        {
                            Debug.Log("hogehoge");
                            // A blank line always adds an entry, even an empty one when nothing is
                            // pending.
                            storyData.Add(storytxt);
                            storytxt = "";
                        }
                        else
                        {
                            readline += "\n";
                            storytxt += readline;
                        }
                    }
                }
            }
        }
        catch (Exception e)
        {
            Debug.Log(e.Message);
            // A read failure adds an end entry, so stepping through ends the section.
            storyData.Add("<end>");
        }
    }


    public void FinishPlayingVideo(VideoPlayer vp)
    {
        videoPlayer.Stop();
        isMovieWatching = false;
    }


    /// <summary>
    /// Same header read and decode as the jacket loader, but with no check that the file exists, so
    /// a missing file throws.
    /// </summary>
    Sprite ReadTexture(String path)
    {
        System.IO.FileStream fs = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read);
        System.IO.BinaryReader bin = new System.IO.BinaryReader(fs);
        byte[] bytes = bin.ReadBytes((int)bin.BaseStream.Length);
        bin.Close();

        int readPos = 16;
        int width = 0;
        for (int i = 0; i < 4; i++)
            width = width * 256 + bytes[readPos++];
        int height = 0;
        for (int i = 0; i < 4; i++)
            height = height * 256 + bytes[readPos++];

        Texture2D tex = new Texture2D(width, height);
        tex.LoadImage(bytes);

        Sprite sp = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), Vector2.zero);
        return sp;
    }

    /// <summary>
    /// Shows x one character at a time, 50 ms per character. Clearing isTextReading from elsewhere
    /// makes it print the rest at once and stop.
    /// </summary>
    private async Task CreateScript(string x)
    {
        isTextReading = true;
        string output = "";
        int waitTimeChar = 50;

        char[] texts = x.ToCharArray();
        foreach (char ch in texts)
        {
            if(!isTextReading){
                output = x;
                text.text = output;
                break;
            }else{
                output += ch;

                text.text = output;
            }
            // 半角の＃だと改行コードになる、、
            if ("＃" != ch.ToString())
            {
                await Task.Delay(waitTimeChar);
            }
        }
        isTextReading = false;
    }
}
