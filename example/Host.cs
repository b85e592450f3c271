// The host: what the Unity player does around the scripts. It builds scenes (Scenes.cs), runs frames
// at 60 a second and reads commands, one a line, from standard input. See README for the commands.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public static class Host
{
    /// <summary>Frames keep to 60 a second of real time (a test may run unpaced).</summary>
    public static bool paced = true;
    /// <summary>
    /// Real time since start, used only for pacing; the game's own clock is Engine's virtual clock,
    /// which moves a fixed step each Engine.Frame.
    /// </summary>
    static readonly Stopwatch clock = Stopwatch.StartNew();
    /// <summary>
    /// Real time, in milliseconds, at which the last paced frame was due; each paced frame adds
    /// 1000/60 to it.
    /// </summary>
    static double nextFrameAt;

    public static int Main(string[] args)
    {
        // Climbs from the working directory until a folder holds src/Assets or Assets; starting in
        // repo/example/bin, for instance, stops at repo once repo/src/Assets exists.
        string dir = Directory.GetCurrentDirectory();
        while (dir != null && !Directory.Exists(Path.Combine(dir, "src", "Assets")) && !Directory.Exists(Path.Combine(dir, "Assets")))
            dir = Path.GetDirectoryName(dir);
        if (dir == null) { Console.Error.WriteLine("src/Assets not found"); return 1; }
        // When src/Assets was found, the project folder is src, so the working directory and
        // dataPath both point at the folder that holds Assets.
        if (Directory.Exists(Path.Combine(dir, "src", "Assets"))) dir = Path.Combine(dir, "src");
        Directory.SetCurrentDirectory(dir);
        Application.dataPath = Path.Combine(dir, "Assets");

        // Standard input is read on a background thread so the main loop keeps running frames
        // while no line is typed; CompleteAdding at end of input lets the loop end once the queued
        // commands are done, and the background flag keeps a blocked ReadLine from holding the
        // process open.
        BlockingCollection<string> commands = new BlockingCollection<string>();
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null) commands.Add(line);
            commands.CompleteAdding();
        }) { IsBackground = true }.Start();

        GameData.onlineMode = Environment.GetEnvironmentVariable("GAME_SERVER") != null;
        Start(args.Length > 0 ? args[0] : "SongSelectionScene");
        // Each pass runs either one queued command, which runs its own frame, or one frame;
        // IsCompleted turns true only after input has ended and the queue is empty.
        while (!commands.IsCompleted)
        {
            if (commands.TryTake(out string command)) Run(command);
            else Frame();
        }
        // Prints the count of any repeats of the last logged line still held back.
        UnityEngine.Debug.Flush();
        return 0;
    }

    /// <summary>Builds the scene the game starts at.</summary>
    public static void Start(string scene)
    {
        Input.Reset();
        // Set before LoadScene, which calls sceneBuilder at once to build the scene's objects.
        Engine.sceneBuilder = Scenes.Build;
        Engine.LoadScene(scene);
    }

    public static void Frame()
    {
        if (paced)
        {
            double now = clock.Elapsed.TotalMilliseconds;
            // The target moves one 1000/60 ms step from the last one, but never from more than 100
            // ms behind now, so after a stall only a few frames run unslept: last target 1000 and
            // now 1600 give max(1000, 1500) + 16.7 = 1516.7, with no sleep, and about six frames
            // later the loop sleeps again.
            nextFrameAt = Math.Max(nextFrameAt, now - 100) + 1000 / 60.0;
            if (nextFrameAt > now) Thread.Sleep((int)(nextFrameAt - now));
        }
        Engine.Frame();
    }

    public static void Wait(double seconds)
    {
        // Runs seconds / deltaTime frames, rounded: wait 0.5 runs 30 frames, and zero or a
        // negative number runs none.
        for (int i = 0; i < Math.Round(seconds / Time.deltaTime); i++) Frame();
    }

    /// <summary>Does one typed command; a frame runs after it (wait runs its frames).</summary>
    public static void Run(string line)
    {
        // Splits at the first space only, so the rest keeps inner spaces, as in "song_plate
        // (3)/Button".
        string[] words = line.Trim().Split(' ', 2);
        string rest = words.Length > 1 ? words[1].Trim() : "";
        try
        {
            switch (words[0])
            {
                // Blank lines, wait, show and unknown commands return here and skip the frame at
                // the end.
                case "": return;
                case "wait": Wait(double.Parse(rest, CultureInfo.InvariantCulture)); return;
                case "key": foreach (string k in rest.Split(' ', StringSplitOptions.RemoveEmptyEntries)) Input.Press(Input.Key(k)); break;
                case "hold": Input.Hold(Input.Key(rest)); break;
                case "release": Input.Release(Input.Key(rest)); break;
                case "scroll": Input.Scroll(float.Parse(rest, CultureInfo.InvariantCulture)); break;
                case "call": Call(rest); break;
                case "click": Find(rest).GetComponent<Button>().onClick.Invoke(); break;
                case "set": Set(rest); break;
                case "point": Point(rest.Split(' ')); break;
                case "show": Show(); return;
                default: Console.WriteLine("unknown command: " + words[0]); return;
            }
        }
        catch (Exception e)
        {
            // Exceptions from Call arrive wrapped by reflection, so the script's own exception is
            // shown instead; the frame below still runs after a failed command.
            if (e is TargetInvocationException t) e = t.InnerException;
            UnityEngine.Debug.Log(e.GetType().Name + ": " + e.Message);
        }
        // Counting loads rather than comparing names also catches a reload of the same scene.
        int scenes = Engine.scenesLoaded;
        Frame();
        if (Engine.scenesLoaded != scenes) Frame();   // 新しいシーンの Start まで進める
    }

    // "Component.Method arg": UI のボタンの OnClick がすること
    static void Call(string text)
    {
        // "X.M 3" gives type name X, method M and argument "3"; the first active component of type
        // X is used, with its first public method M that takes one parameter, or none when no
        // argument is given. A missing match throws, and Run reports it.
        string[] parts = text.Split(' ', 2);
        string[] target = parts[0].Split('.');
        MonoBehaviour component = Engine.FindAll<MonoBehaviour>().First(c => c.GetType().Name == target[0]);
        int argc = parts.Length > 1 ? 1 : 0;
        MethodInfo method = component.GetType().GetMethods().First(m => m.Name == target[1] && m.GetParameters().Length == argc);
        object[] args = argc == 0 ? null : new[] { Convert(parts[1], method.GetParameters()[0].ParameterType) };
        method.Invoke(component, args);
    }

    /// <summary>
    /// Strings pass through unchanged; other types are parsed with the invariant culture, so "0.5"
    /// reads the same on any locale and "3" gives the int 3.
    /// </summary>
    static object Convert(string value, Type type) =>
        type == typeof(string) ? value : System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);

    /// <summary>An object of the scene by name, or by path ("song_plate (3)/Button"); active ones first.</summary>
    public static GameObject Find(string path)
    {
        string[] parts = path.Split('/', 2);
        // OrderBy is stable and false sorts first, so an active object of that name wins over an
        // inactive one; no match throws.
        GameObject go = Engine.SceneObjects().OrderBy(o => !o.activeInHierarchy).First(o => o.name == parts[0]);
        // A missing child gives null from Transform.Find and so a NullReferenceException here.
        return parts.Length > 1 ? go.transform.Find(parts[1]).gameObject : go;
    }

    static void Set(string text)
    {
        // The value is the last word, so the path may hold spaces but the value may not:
        // "song_plate (3)/X 0.5" sets X to 0.5.
        int cut = text.LastIndexOf(' ');
        GameObject go = Find(text.Substring(0, cut));
        string value = text.Substring(cut + 1);
        // The first of these components present gets the value; an object with none is left as it
        // was.
        if (go.GetComponent<TMP_InputField>() is TMP_InputField field) field.text = value;
        else if (go.GetComponent<Toggle>() is Toggle toggle) toggle.isOn = bool.Parse(value);
        else if (go.GetComponent<Slider>() is Slider slider) slider.value = float.Parse(value, CultureInfo.InvariantCulture);
        else if (go.GetComponent<Scrollbar>() is Scrollbar bar) bar.value = float.Parse(value, CultureInfo.InvariantCulture);
        else if (go.GetComponent<TMP_Dropdown>() is TMP_Dropdown dropdown) dropdown.value = int.Parse(value);
    }

    static void Point(string[] args)
    {
        // Arguments are x, y and a button word; any word but "right" clicks left, and a missing
        // third word throws.
        Input.mousePosition = new Vector3(float.Parse(args[0], CultureInfo.InvariantCulture), float.Parse(args[1], CultureInfo.InvariantCulture), 0);
        PointerEventData data = new PointerEventData(null) { button = args[2] == "right" ? PointerEventData.InputButton.Right : PointerEventData.InputButton.Left };
        // The click goes to the first active click handler in the scene, whatever lies at the
        // point; the handler can read the point from mousePosition.
        Engine.FindAll<IPointerClickHandler>().First().OnPointerClick(data);
    }

    static void Show()
    {
        Console.WriteLine("scene: " + Engine.activeScene);
        foreach (GameObject go in Engine.SceneObjects().Where(o => o.activeInHierarchy))
        {
            // Takes the text of the first of Text, TMP_Text or TMP_InputField; objects with none
            // are not listed.
            string text = go.GetComponent<Text>()?.text ?? go.GetComponent<TMP_Text>()?.text ?? go.GetComponent<TMP_InputField>()?.text;
            string name = go.transform.parent == null ? go.name : go.transform.parent.name + "/" + go.name;
            // Newlines are escaped so each object takes exactly one output line.
            if (text != null) Console.WriteLine($"  {name}: {text.Replace("\n", "\\n")}");
        }
    }
}
