/*
 * Gives each test a fresh copy of src/Assets in its own temp folder and points the working
 * directory and Application.dataPath at that copy. It also resets the mutable static fields of
 * four game types and sends Debug output into a list the test can search. The helpers drive the
 * Host by command strings and frames, read UI text, and wait within a frame budget. StartServer
 * starts a web app on a free loopback port and publishes its URL in GAME_SERVER. Dispose undoes
 * these process-wide settings and deletes the copy, and tests run one at a time because all of
 * that state is shared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Each test works in a copy of src/Assets, drives the host unpaced and collects the console.</summary>
public abstract class GameTest : IDisposable
{
    /// <summary>
    /// The "N" format gives bare hex digits, so each test instance gets a folder name no other
    /// instance uses.
    /// </summary>
    protected readonly string project = Path.Combine(Path.GetTempPath(), "program-test-" + Guid.NewGuid().ToString("N"));
    protected readonly List<string> log = new List<string>();

    protected GameTest()
    {
        // Climbs from the test binary's folder, one parent at a time, until a parent contains
        // src/Assets.
        string dir = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "src", "Assets"))) dir = Path.GetDirectoryName(dir);
        Copy(Path.Combine(dir, "src", "Assets"), Path.Combine(project, "Assets"));
        Directory.SetCurrentDirectory(project);
        Application.dataPath = Path.Combine(project, "Assets");
        // Statics outlive a test in the same process, so they are reset before each test body
        // runs.
        foreach (Type t in new[] { typeof(GameData), typeof(SaveDataManager), typeof(StoryController), typeof(NoteJudgement) }) ResetStatics(t);
        Debug.sink = log.Add;
        // Unpaced frames don't wait for real time, so Until's budget counts virtual seconds rather
        // than wall time.
        Host.paced = false;
    }

    /// <summary>
    /// Holds each field's value from the first time ResetStatics sees it, for the life of the
    /// process.
    /// </summary>
    static readonly Dictionary<FieldInfo, object> initial = new Dictionary<FieldInfo, object>();

    // スクリプトの static な状態を起動時の値に戻す (参照型は新しいインスタンスで)
    static void ResetStatics(Type t)
    {
        // Constants and readonly statics are skipped; only fields that can be reassigned are
        // reset.
        foreach (FieldInfo f in t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Where(f => !f.IsLiteral && !f.IsInitOnly))
        {
            // Records the value on first sight only, so later resets go back to that value and not
            // to what a test left behind.
            if (!initial.ContainsKey(f)) initial[f] = f.GetValue(null);
            object v = initial[f];
            // An array becomes a new zeroed array of the same element type and length. Null,
            // strings and value types are reused as they are. Any other reference type becomes a
            // new instance from its parameterless constructor, so a filled List<string> comes back
            // empty.
            f.SetValue(null, v is Array a ? Array.CreateInstance(a.GetType().GetElementType(), a.Length) : v == null || v is string || v.GetType().IsValueType ? v : Activator.CreateInstance(v.GetType()));
        }
    }

    static void Copy(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (string f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
        // Folders whose names end in SaveData or Download are skipped, so each test starts with no
        // saved progress and no downloaded charts.
        foreach (string d in Directory.GetDirectories(from).Where(d => !d.EndsWith("SaveData") && !d.EndsWith("Download"))) Copy(d, Path.Combine(to, Path.GetFileName(d)));
    }

    protected string Asset(string path) => Path.Combine(project, "Assets", path);
    protected static void Run(params string[] commands) { foreach (string c in commands) Host.Run(c); }
    protected static T Find<T>() => Engine.FindAll<T>().First();
    protected static string Text(string name)
    {
        GameObject go = Host.Find(name);
        // Tries TMP_Text, then TMP_InputField, then the legacy UI Text, and returns the first one
        // present.
        return go.GetComponent<TMPro.TMP_Text>()?.text ?? go.GetComponent<TMPro.TMP_InputField>()?.text ?? go.GetComponent<UnityEngine.UI.Text>().text;
    }
    protected bool Logged(string part) => log.Any(l => l.Contains(part));

    /// <summary>Runs frames until the condition holds, at most the given seconds of the virtual clock.</summary>
    protected static void Until(Func<bool> done, double seconds = 30)
    {
        // Uses 60 frames per virtual second, so the default 30 seconds allows 1800 frames; the
        // condition is checked before each frame and again for the assert.
        for (int i = 0; i < seconds * 60 && !done(); i++) Host.Frame();
        Assert.True(done(), "timed out");
    }

    Microsoft.AspNetCore.Builder.WebApplication server;

    /// <summary>Starts the server stand-in on a loopback port and points the game at it.</summary>
    protected string StartServer()
    {
        // Port 0 lets the OS pick a free port; the listener is stopped right away so the server
        // can bind that port.
        System.Net.Sockets.TcpListener probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        string url = "http://127.0.0.1:" + ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        server = GameServer.Create(new[] { "--urls", url, "--Logging:LogLevel:Default=Warning" });
        server.StartAsync().Wait();
        Environment.SetEnvironmentVariable("GAME_SERVER", url);
        return url;
    }

    public void Dispose()
    {
        // Only a test that called StartServer has a server to stop.
        server?.StopAsync().Wait();
        Environment.SetEnvironmentVariable("GAME_SERVER", null);
        Debug.sink = Console.WriteLine;
        Input.Reset();
        // Leaves the project folder first so the folder being deleted isn't the current directory.
        Directory.SetCurrentDirectory(Path.GetTempPath());
        // A file still held open only leaves the temp copy behind; it doesn't fail a test that
        // already passed.
        try { Directory.Delete(project, true); } catch (IOException) { }
    }
}
