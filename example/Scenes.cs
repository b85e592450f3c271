// The scene builders: what each Unity scene file would hold (objects, components, serialized values,
// references, prefabs), and no more. They set no GameData and call no script method.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class Scenes
{
    /// <summary>
    /// Builds the objects for a scene name: HomeScene is left empty, StoryScene adds its controller
    /// to the song selection objects, and an unknown name builds nothing and logs Unity's message
    /// for a scene missing from the build settings.
    /// </summary>
    public static void Build(string name)
    {
        switch (name)
        {
            case "SongSelectionScene": SongSelection(); break;
            case "GameScene3D": Game(); break;
            case "ResultScene": Result(); break;
            case "HomeScene": break;
            case "PlayerChartSelectScene": PlayerChartSelect(); break;
            case "ChartMakerScene": ChartMakerScene(false); break;
            case "ChartMakerScene_restricted": ChartMakerScene(true); break;
            case "ChartMaker_Home": ChartMakerHome(); break;
            case "StoryScene": Story(); break;
            case "JudgementPrototype": JudgementPrototype(); break;
            case "SaveDataCheck": Add<Test_pelrelio1>("Test_pelrelio1"); break;
            // A counter script plus a separate object holding the tBPM text.
            case "BPM_Counter": Add<BpmCounter>("BpmCounter"); Add<Text>("tBPM"); break;
            default: Debug.Log($"Scene '{name}' couldn't be loaded because it has not been added to the build settings."); break;
        }
    }

    /// <summary>
    /// The object is parented before SetActive, so one made inactive or under an inactive parent is
    /// not active in the hierarchy, and components added to it get Awake only when it becomes
    /// active.
    /// </summary>
    static GameObject Obj(string name, Transform parent = null, bool active = true)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent);
        go.SetActive(active);
        return go;
    }

    /// <summary>
    /// Each call makes a new object holding just this component; on an active, top-level object
    /// AddComponent runs the component's Awake before Add returns.
    /// </summary>
    static T Add<T>(string name, Transform parent = null) where T : Component => Obj(name, parent).AddComponent<T>();

    /// <summary>
    /// The object is marked a prefab before its components are added, so none of them gets Awake,
    /// Start or Update and scene searches skip it; Instantiate copies it into the scene and awakes
    /// the copy.
    /// </summary>
    static GameObject Prefab(string name, params Type[] components)
    {
        GameObject go = Engine.Prefab(new GameObject(name));
        foreach (Type t in components) go.AddComponent(t);
        return go;
    }

    /// <summary>Gives each empty public or [SerializeField] field of a UI type an object named after the field.</summary>
    static T Fill<T>(T component) where T : Component
    {
        // Walks from the component's own type up to, not including, MonoBehaviour, so fields
        // declared in intermediate base classes are filled too; the component must derive from
        // MonoBehaviour for the loop to stop.
        for (Type t = component.GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
        {
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                // UI here means graphics, selectables and CanvasGroup; fields of any other type,
                // GameObject among them, stay as they are.
                bool ui = typeof(Graphic).IsAssignableFrom(f.FieldType) || typeof(Selectable).IsAssignableFrom(f.FieldType) || f.FieldType == typeof(CanvasGroup);
                // Only empty fields are filled, so references set before Fill stay; each new
                // object is active, top-level and named after its field, so a field
                // scrollSensitivity_sl gives an object Host.Find reaches as
                // "scrollSensitivity_sl".
                if (ui && (f.IsPublic || f.IsDefined(typeof(SerializeField))) && f.GetValue(component) == null)
                    f.SetValue(component, Obj(f.Name).AddComponent(f.FieldType));
            }
        }
        return component;
    }

    static void SongSelection()
    {
        SongSelectionManager manager = Add<SongSelectionManager>("SongSelectionManager");
        // Filled at once, so scrollSensitivity_sl already exists for the reparenting below.
        SS_UImanager ui = Fill(Add<SS_UImanager>("SS_UImanager"));
        manager.bgm = manager.gameObject.AddComponent<AudioSource>();
        manager.uiManager = ui;
        manager.scrollSensitivity = 0.3f;
        ui.manager = manager;
        ui.jacket_light_obj = Add<SpriteRenderer>("jacket_light").gameObject;
        ui.easy_btn = DifficultyButton("easy_btn");
        ui.normal_btn = DifficultyButton("normal_btn");
        ui.hard_btn = DifficultyButton("hard_btn");
        ui.SettingPanel = Obj("SettingPanel", null, false);
        // Under the inactive SettingPanel the slider is hidden until the panel is shown, and
        // Host.Find ranks it after active objects of the same name.
        ui.scrollSensitivity_sl.transform.SetParent(ui.SettingPanel.transform);
        // Thirteen plates, song_plate (0) to song_plate (12), each a MeshRenderer with three
        // texts, a Button and four sprites as children, so paths like "song_plate (3)/song_title"
        // resolve.
        for (int i = 0; i < 13; i++)
        {
            Transform plate = Add<MeshRenderer>($"song_plate ({i})").transform;
            foreach (string text in new[] { "song_title", "author", "level" }) Add<TextMeshProUGUI>(text, plate);
            Add<Button>("Button", plate);
            foreach (string sprite in new[] { "level_back", "result_easy", "result_normal", "result_hard" }) Add<SpriteRenderer>(sprite, plate);
        }
    }

    /// <summary>
    /// An Image with a Button, plus an empty child named circle_backlight.
    /// </summary>
    static GameObject DifficultyButton(string name)
    {
        GameObject button = Add<Image>(name).gameObject;
        button.AddComponent<Button>();
        Obj("circle_backlight", button.transform);
        return button;
    }

    static void Game()
    {
        GameDirector director = Add<GameDirector>("GameDirector");
        director.pausePanel = Obj("pausePanel", null, false);
        // Prefabs are never updated themselves; each Instantiate of one copies it, with its
        // serialized fields, into the scene.
        director.floorNote1 = Prefab("floorNote1", typeof(NoteController), typeof(MeshRenderer));
        director.floorNote2 = Prefab("floorNote2", typeof(NoteController), typeof(MeshRenderer));
        director.skyNote1 = Prefab("skyNote1", typeof(NoteController), typeof(MeshRenderer));
        director.skyNote2 = Prefab("skyNote2", typeof(NoteController), typeof(MeshRenderer));
        director.upNote = Prefab("upNote", typeof(NoteController), typeof(MeshRenderer));
        director.downNote = Prefab("downNote", typeof(NoteController), typeof(MeshRenderer));
        director.longNote = Prefab("longNote", typeof(NoteController), typeof(LongNoteController), typeof(MeshFilter), typeof(MeshRenderer));
        // Set on the prefab, so Instantiate, which copies public and [SerializeField] fields, can
        // pass it on to each clone.
        director.longNote.GetComponent<LongNoteController>().originalMatl = new Material();
        Add<AudioSource>("Audio");
        UImanager ui = Add<UImanager>("UImanager");
        // Fills the eight slots UImanager's array already holds, judge (0) to judge (7).
        for (int i = 0; i < 8; i++) ui.judgeText[i] = Add<TextMeshProUGUI>($"judge ({i})");
        NoteJudgement judgement = Add<NoteJudgement>("NoteJudgement");
        judgement.gameDirector = director;
        judgement.uiManager = ui;
        Add<SeHandler>("SeHandler");
        Add<SoundManager>("SoundManager");
    }

    static void Result()
    {
        ResultManager manager = Fill(Add<ResultManager>("ResultManager"));
        RS_UImanager ui = Fill(Add<RS_UImanager>("RS_UImanager"));
        ui.resultManager = manager;
    }

    static void PlayerChartSelect()
    {
        PlayerChartSelectManager manager = Add<PlayerChartSelectManager>("PlayerChartSelectManager");
        PlayerChart_SS_UIManager ui = Add<PlayerChart_SS_UIManager>("PlayerChart_SS_UIManager");
        manager.bgm = manager.gameObject.AddComponent<AudioSource>();
        manager.uiManager = ui;
        ui.pcsm = manager;
        // detail starts inactive, so the five texts made under it stay out of active searches
        // until it is shown.
        ui.detail = Obj("detail", null, false);
        ui.detail_title = Add<TextMeshProUGUI>("detail_title", ui.detail.transform);
        ui.detail_composer = Add<TextMeshProUGUI>("detail_composer", ui.detail.transform);
        ui.detail_author = Add<TextMeshProUGUI>("detail_author", ui.detail.transform);
        ui.detail_plays = Add<TextMeshProUGUI>("detail_plays", ui.detail.transform);
        ui.detail_result = Add<TextMeshProUGUI>("detail_result", ui.detail.transform);
        // Thirteen plates as in song selection, each with four texts and a Button.
        for (int i = 0; i < 13; i++)
        {
            Transform plate = Add<MeshRenderer>($"song_plate ({i})").transform;
            foreach (string text in new[] { "song_title", "composer", "plays", "result" }) Add<TextMeshProUGUI>(text, plate);
            Add<Button>("Button", plate);
        }
    }

    static void ChartMakerScene(bool restricted)
    {
        ChartMaker maker = Add<ChartMaker>("ChartMaker");
        maker.restricted_mode = restricted;
        // eventSystem is a non-public field, so it is set through reflection; if no such instance
        // field exists, GetField gives null and the call throws.
        typeof(ChartMaker).GetField("eventSystem", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(maker, Add<UnityEngine.EventSystems.EventSystem>("EventSystem"));
        maker.line = Prefab("line", typeof(LineRenderer));
        maker.note1 = Marker("note1");
        maker.note2 = Marker("note2");
        maker.note3 = Marker("note3");
        // These public fields are looked up by name and must be set before chartArea below, which
        // is parented under mainUI.
        foreach (string panel in new[] { "panelLong", "frontPanel", "mainUI", "infoPanel", "initialPanel", "advancedPanel", "dialogPanel", "bCancel" })
            typeof(ChartMaker).GetField(panel).SetValue(maker, Obj(panel));
        maker.chartArea = Obj("chartArea", maker.mainUI.transform);
        maker.chartArea.AddComponent<ChartMakerButtonManager>().chartMaker = maker;
        maker.bgm = Add<AudioSource>("bgm");
        maker.se = Add<AudioSource>("se");
        // 4410 samples at 44100 Hz make a 0.1 second mono clip.
        maker.se.clip = AudioClip.Create("Woodblock", 4410, 1, 44100, false);
        // Runs after the panels and audio sources are set, so only the UI fields still empty get
        // new objects.
        Fill(maker);
        ChartUploader uploader = Fill(Add<ChartUploader>("ChartUploader"));
        uploader.chartMaker = maker;
        uploader.uploadPanel = Obj("uploadPanel", null, false);
        // agree is read after Fill, which makes it if it was an empty UI field; under the inactive
        // uploadPanel it stays hidden until the panel is shown.
        uploader.agree.transform.SetParent(uploader.uploadPanel.transform);
    }

    static GameObject Marker(string name)
    {
        // The effect child is not marked itself but counts as a prefab through its parent, so its
        // renderer gets no Awake and searches skip it.
        GameObject marker = Prefab(name, typeof(NoteMarkerController), typeof(SpriteRenderer));
        Obj("effect", marker.transform).AddComponent<SpriteRenderer>();
        return marker;
    }

    static void ChartMakerHome()
    {
        ChartMaker_HomeManager manager = Fill(Add<ChartMaker_HomeManager>("ChartMaker_HomeManager"));
        manager.testPlayPanel = Obj("testPlayPanel", null, false);
        // ifChartPath is read after Fill and hidden under the inactive testPlayPanel.
        manager.ifChartPath.transform.SetParent(manager.testPlayPanel.transform);
    }

    static void Story()
    {
        // Song selection is built first so FindAll below finds its manager.
        SongSelection();
        GameObject story = Obj("StoryController");
        // Added before StoryController, whose Awake runs inside AddComponent, so the video player
        // is already on the object by then.
        story.AddComponent<UnityEngine.Video.VideoPlayer>();
        StoryController controller = Fill(story.AddComponent<StoryController>());
        controller.songSelectionManager = Engine.FindAll<SongSelectionManager>().First();
    }

    static void JudgementPrototype()
    {
        Add<JudgementSystem_Prototype>("JudgementSystem_Prototype").pelrelioPrefab = Prefab("pelrelio", typeof(PelrelioController), typeof(SpriteRenderer));
        Add<Text>("JudgeText");
    }
}
