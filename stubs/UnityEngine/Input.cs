// Stand-in for Unity's Input: the host says which keys go down in a frame and which are held.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow, DownArrow, RightArrow, LeftArrow,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt,
        Mouse0, Mouse1, Mouse2
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>(), held = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> nextDown = new HashSet<KeyCode>(), nextUp = new HashSet<KeyCode>(), holding = new HashSet<KeyCode>();
        static float scroll, nextScroll;

        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyUp(KeyCode key) => up.Contains(key);
        public static bool GetKeyDown(string name) => GetKeyDown(Key(name));
        public static bool GetKey(string name) => GetKey(Key(name));
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static float GetAxis(string axisName) => axisName == "Mouse ScrollWheel" ? scroll : 0f;
        public static Vector2 mouseScrollDelta => new Vector2(0, scroll);
        public static Vector3 mousePosition { get; set; }

        /// <summary>A key name as the scripts and the host write it ("d", "Return", "F11").</summary>
        public static KeyCode Key(string name) => (KeyCode)Enum.Parse(typeof(KeyCode), name, true);

        /// <summary>The key goes down on the next frame and comes up on the one after.</summary>
        public static void Press(KeyCode key) => nextDown.Add(key);
        /// <summary>The key goes down on the next frame and stays held until Release.</summary>
        public static void Hold(KeyCode key) { nextDown.Add(key); holding.Add(key); }
        public static void Release(KeyCode key) { nextUp.Add(key); holding.Remove(key); }
        /// <summary>The mouse wheel turns by this much on the next frame.</summary>
        public static void Scroll(float amount) => nextScroll = amount;

        internal static void BeginFrame()
        {
            down.Clear(); down.UnionWith(nextDown);
            up.Clear(); up.UnionWith(nextUp);
            held.ExceptWith(up); held.UnionWith(down);
            nextDown.Clear(); nextUp.Clear();
            scroll = nextScroll; nextScroll = 0;
        }

        internal static void EndFrame()
        {
            foreach (KeyCode key in down) if (!holding.Contains(key)) nextUp.Add(key);
        }

        /// <summary>Releases everything (a new test or run).</summary>
        public static void Reset()
        {
            down.Clear(); up.Clear(); held.Clear(); nextDown.Clear(); nextUp.Clear(); holding.Clear();
            scroll = nextScroll = 0;
        }
    }
}
