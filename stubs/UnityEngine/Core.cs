// Stand-in for the Unity engine (not Unity's code): objects, components, the life cycle, coroutines,
// the frame loop on a virtual clock, and scenes. The host (example/) builds scenes and calls Engine.Frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        string _name = "";
        public virtual string name { get => _name; set => _name = value; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name;

        /// <summary>
        /// Casts the original to GameObject, so instantiating a component throws
        /// InvalidCastException in this stub; Unity clones the component's object and returns the
        /// copied component.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object => (T)(Object)Engine.Instantiate((GameObject)(Object)original, null);
        /// <summary>
        /// The rotation is ignored here; Unity gives the clone that rotation.
        /// </summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)(Object)Engine.Instantiate((GameObject)(Object)original, position);
        public static void Destroy(Object obj) { if (!(obj is null)) Engine.destroyQueue.Add(obj); }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true;
        internal bool prefabRoot;
        public Transform transform { get; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { go = this };
            components.Add(transform);
            Engine.objects.Add(this);
        }

        public GameObject gameObject => this;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        internal bool isPrefab => prefabRoot || (!(transform.parent is null) && transform.parent.gameObject.isPrefab);

        /// <summary>
        /// Neither this nor AddComponent calls OnEnable or OnDisable in this stub; Unity calls them
        /// as a component or object turns active or inactive.
        /// </summary>
        public void SetActive(bool value)
        {
            active = value;
            if (value) Engine.AwakeTree(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type);
            c.go = this;
            components.Add(c);
            if (c is MonoBehaviour mb && activeInHierarchy && !isPrefab) Engine.Awake(mb);
            return c;
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public static GameObject Find(string name) =>
            Engine.objects.FirstOrDefault(o => o.name == name && !o.destroyed && !o.isPrefab && o.activeInHierarchy);
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public override string name { get => go?.name; set => go.name = value; }
        public T GetComponent<T>() => go.GetComponent<T>();
    }

    public class Transform : Component
    {
        internal Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        /// <summary>
        /// Positions are kept per transform only, so moving a parent leaves its children where they
        /// were; in Unity children move with their parent.
        /// </summary>
        public Vector3 position { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => parentTransform; set => SetParent(value); }
        public void SetParent(Transform p)
        {
            parentTransform?.children.Remove(this);
            parentTransform = p;
            p?.children.Add(this);
        }

        public void Translate(Vector3 v) => position += v;
        public void Translate(float x, float y, float z) => position += new Vector3(x, y, z);

        // 子の名前 ("a/b" は孫) で探す。非アクティブな子も対象
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.name == part && !c.destroyed);
                if (t is null) return null;
            }
            return t;
        }
    }

    public class Behaviour : Component { }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object waitingFor;
        internal double resumeAt;
        internal int lastFrame = -1;
        internal bool done;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;

        /// <summary>
        /// Coroutines here run on while the object is inactive and stop only when it is destroyed;
        /// Unity stops an object's coroutines when it is deactivated.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
        public Coroutine StartCoroutine(string methodName)
        {
            MethodInfo m = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return StartCoroutine((IEnumerator)m.Invoke(this, null));
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.done = true; }
    }

    /// <summary>The frame loop and the scene's objects: what the Unity player does around the scripts.</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<Object> destroyQueue = new List<Object>();
        internal static string pendingScene;
        public static int frameCount { get; private set; }
        public static double clock { get; private set; }
        /// <summary>Builds the named scene's objects (set by the host).</summary>
        public static Action<string> sceneBuilder;
        public static string activeScene { get; private set; } = "";
        public static int scenesLoaded { get; private set; }

        /// <summary>Marks an object built outside the scene as a prefab: never updated, never found.</summary>
        public static GameObject Prefab(GameObject go) { go.prefabRoot = true; return go; }

        /// <summary>Destroys every object and builds the named scene.</summary>
        public static void LoadScene(string name)
        {
            foreach (GameObject o in objects) Kill(o);
            objects.Clear();
            coroutines.Clear();
            destroyQueue.Clear();
            pendingScene = null;
            activeScene = name;
            scenesLoaded++;
            sceneBuilder?.Invoke(name);
        }

        public static IEnumerable<GameObject> SceneObjects() => objects.Where(o => !o.destroyed && !o.isPrefab).ToList();
        public static IEnumerable<T> FindAll<T>() => SceneObjects().Where(o => o.activeInHierarchy).SelectMany(o => o.components.OfType<T>()).ToList();

        /// <summary>Runs one frame: input, clock, Start, Update, coroutines, destruction and scene change.</summary>
        public static void Frame()
        {
            frameCount++;
            clock += Time.deltaTime;
            Input.BeginFrame();
            List<MonoBehaviour> behaviours = FindAll<MonoBehaviour>().ToList();
            foreach (MonoBehaviour mb in behaviours)
            {
                if (!mb.started && Live(mb)) { mb.started = true; Call(mb, "Start"); }
            }
            foreach (MonoBehaviour mb in behaviours)
            {
                if (mb.started && Live(mb)) Call(mb, "Update");
            }
            foreach (Coroutine c in coroutines.ToList())
            {
                if (c.lastFrame < frameCount && Ready(c)) Step(c);
            }
            coroutines.RemoveAll(c => c.done);
            foreach (Object o in destroyQueue.ToList()) Kill(o);
            destroyQueue.Clear();
            Input.EndFrame();
            if (pendingScene != null) LoadScene(pendingScene);
        }

        static bool Live(MonoBehaviour mb) => !mb.destroyed && mb.gameObject.activeInHierarchy;

        internal static void Awake(MonoBehaviour mb)
        {
            if (mb.awoken) return;
            mb.awoken = true;
            Call(mb, "Awake");
        }

        internal static void AwakeTree(GameObject go)
        {
            if (!go.activeInHierarchy || go.isPrefab) return;
            foreach (MonoBehaviour mb in go.components.OfType<MonoBehaviour>().ToList()) Awake(mb);
            foreach (Transform child in go.transform.children.ToList()) AwakeTree(child.gameObject);
        }

        static void Call(MonoBehaviour mb, string method)
        {
            MethodInfo m = mb.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (m == null) return;
            try { m.Invoke(mb, null); }
            catch (TargetInvocationException e) { Report(e.InnerException); }
        }

        /// <summary>Prints an exception as Unity's console does: type and message.</summary>
        internal static void Report(Exception e) => Debug.Log(e.GetType().Name + ": " + e.Message);

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine c = new Coroutine { owner = owner };
            c.stack.Push(routine);
            coroutines.Add(c);
            Step(c);
            return c;
        }

        static bool Ready(Coroutine c)
        {
            switch (c.waitingFor)
            {
                case WaitForSeconds _: return clock >= c.resumeAt - 1e-9;
                case Coroutine other: return other.done;
                case AsyncOperation op: return op.isDone;
                default: return true;
            }
        }

        static void Step(Coroutine c)
        {
            c.lastFrame = frameCount;
            while (!c.done)
            {
                if (c.owner.destroyed || c.owner.gameObject.destroyed) { c.done = true; return; }
                IEnumerator top = c.stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Report(e); c.done = true; return; }
                if (!moved)
                {
                    c.stack.Pop();
                    if (c.stack.Count == 0) c.done = true;
                    continue;
                }
                object current = top.Current;
                if (current is IEnumerator nested) { c.stack.Push(nested); continue; }
                c.waitingFor = current;
                if (current is WaitForSeconds w) c.resumeAt = clock + w.seconds;
                return;
            }
        }

        static void Kill(Object o)
        {
            if (o is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToList()) Kill(child.gameObject);
                foreach (Component c in go.components) c.destroyed = true;
                go.transform.parentTransform?.children.Remove(go.transform);
                go.destroyed = true;
            }
            else if (o is Component comp)
            {
                comp.destroyed = true;
                comp.go?.components.Remove(comp);
            }
            else o.destroyed = true;
        }

        // Unity の Instantiate: 階層を丸ごと複製し、公開・[SerializeField] のフィールドを写す
        internal static GameObject Instantiate(GameObject source, Vector3? position)
        {
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject copy = CopyTree(source, null, map);
            copy.name = source.name + "(Clone)";
            if (position.HasValue) copy.transform.position = position.Value;
            foreach (KeyValuePair<Object, Object> pair in map.ToList())
            {
                if (pair.Key is Component from) CopyFields(from, (Component)pair.Value, map);
            }
            AwakeTree(copy);
            return copy;
        }

        static GameObject CopyTree(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            GameObject copy = new GameObject(source.name) { active = source.active };
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.SetParent(parent);
            foreach (Component c in source.components.Where(c => !(c is Transform)))
            {
                Component n = (Component)Activator.CreateInstance(c.GetType());
                n.go = copy;
                copy.components.Add(n);
                map[c] = n;
            }
            foreach (Transform child in source.transform.children) CopyTree(child.gameObject, copy.transform, map);
            return copy;
        }

        static readonly string[] engineFields = { "go", "awoken", "started", "destroyed", "parentTransform", "children" };

        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != typeof(Object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    bool engineType = t.Assembly == typeof(Object).Assembly;
                    bool serialized = engineType ? !engineFields.Contains(f.Name) : (f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsDefined(typeof(NonSerializedAttribute)) && !f.IsInitOnly;
                    if (serialized) f.SetValue(to, Remap(f.GetValue(from), map));
                }
            }
        }

        static object Remap(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o && map.TryGetValue(o, out Object copy)) return copy;
            if (value is Array a && !(value is string))
            {
                Array clone = (Array)a.Clone();
                for (int i = 0; i < clone.Length; i++) clone.SetValue(Remap(clone.GetValue(i), map), i);
                return clone;
            }
            return value;
        }
    }

    public static class Time
    {
        /// <summary>
        /// A fixed 1/60 second every frame, unlike Unity, where deltaTime is the measured length of
        /// the last frame.
        /// </summary>
        public static float deltaTime { get; } = 1f / 60f;
        public static float time => (float)Engine.clock;
    }

    public static class Application
    {
        /// <summary>&lt;project folder&gt;/Assets; the project folder is the working directory, as in the editor.</summary>
        public static string dataPath { get; set; } = System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "Assets").Replace('\\', '/');
        public static int targetFrameRate { get; set; } = -1;
        /// <summary>
        /// Only logs the address; Unity opens it in the system's browser.
        /// </summary>
        public static void OpenURL(string url) => Debug.Log("Application.OpenURL: " + url);
    }

    public static class Debug
    {
        /// <summary>Where the console's lines go (the host prints them; a test may collect them).</summary>
        public static Action<string> sink = Console.WriteLine;
        static string last;
        static int lastFrame, repeats;

        // Unity のコンソールのように、続くフレームで繰り返された行はまとめて回数を出す
        public static void Log(object message)
        {
            string text = message?.ToString() ?? "Null";
            if (text == last && Engine.frameCount != lastFrame)
            {
                repeats++;
                lastFrame = Engine.frameCount;
                return;
            }
            Flush();
            last = text;
            lastFrame = Engine.frameCount;
            sink(text);
        }

        /// <summary>Prints the count of the last line's repeats, if any.</summary>
        public static void Flush()
        {
            if (repeats > 0) sink($"    (the line above repeated on {repeats} more frames)");
            repeats = 0;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }
}

namespace UnityEngine.Serialization
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class FormerlySerializedAs : Attribute
    {
        /// <summary>
        /// The old name is ignored and never used when values are copied; Unity uses it to load
        /// values saved under the old field name.
        /// </summary>
        public FormerlySerializedAs(string oldName) { }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        /// <summary>At the end of the frame every object is destroyed and the host builds the named scene.</summary>
        public static void LoadScene(string sceneName) => Engine.pendingScene = sceneName;
    }
}
