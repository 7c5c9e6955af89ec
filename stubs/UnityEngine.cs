// Stand-in for the Unity engine (UnityEngine): game objects, components and the frame loop that
// calls their Awake, Start, Update and OnGUI by name, real-time clock, and the few IMGUI types
// the plug-in draws its menu line with (GUI.Label prints its text when it changes).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates the Unity objects, player loop, clock and IMGUI calls the tests need, with
    /// EngineLoop.Frame standing in for the engine's loop; unlike Unity, GUI.Label draws nothing
    /// and only prints its text to the console when it changes.
    /// </summary>
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        public string name = "";
        public HideFlags hideFlags;
        internal bool destroyed;

        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>
        /// This stub marks the object destroyed at once, so it compares equal to null right away;
        /// Unity waits until the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go) { go.destroyed = true; foreach (Component c in go.Components) c.destroyed = true; }
            else if ((object)obj != null) obj.destroyed = true;
        }

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object x, Object y)
        {
            bool xn = (object)x == null || x.destroyed, yn = (object)y == null || y.destroyed;
            return xn || yn ? xn && yn : ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) { return !(x == y); }
        public override bool Equals(object other) { return other is Object o ? this == o : other == null && this == null; }
        public override int GetHashCode() { return base.GetHashCode(); }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        internal bool started;
    }

    public class MonoBehaviour : Component { }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        private bool _active = true;

        public GameObject(string name) { this.name = name; }

        public bool activeSelf { get { return _active; } }
        public bool activeInHierarchy { get { return _active && !destroyed; } }
        public void SetActive(bool value) { _active = value; }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        /// <summary>Awake runs at once; Start runs before the component's first Update.</summary>
        public Component AddComponent(Type componentType)
        {
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.gameObject = this;
            c.name = name;
            Components.Add(c);
            EngineLoop.Live.Add(c);
            // Awake runs here even when the GameObject is inactive; Unity holds it back until the
            // object is first active.
            EngineLoop.Call(c, "Awake");
            return c;
        }
    }

    /// <summary>The engine's player loop: the host calls Frame about 60 times a second.</summary>
    public static class EngineLoop
    {
        internal static readonly List<Component> Live = new List<Component>();

        public static void Frame()
        {
            Time.frameCount++;
            Live.RemoveAll(c => c.destroyed);
            var now = new List<Component>(Live);
            foreach (Component c in now)
            {
                if (c.destroyed || !c.gameObject.activeInHierarchy) continue;
                if (!c.started) { c.started = true; Call(c, "Start"); }
                Call(c, "Update");
            }
            foreach (Component c in now)
                if (!c.destroyed && c.gameObject.activeInHierarchy) Call(c, "OnGUI");
        }

        internal static void Call(Component c, string method)
        {
            MethodInfo m = c.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (m == null) return;
            // Like Unity, an exception is logged and the loop goes on.
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { Console.WriteLine("Exception in " + c.GetType().Name + "." + method + ": " + e.InnerException); }
        }
    }

    public static class Time
    {
        private static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();
        public static float realtimeSinceStartup { get { return (float)Clock.Elapsed.TotalSeconds; } }
        public static int frameCount { get; internal set; }
    }

    public static class Application
    {
        public static string unityVersion { get { return "2022.3.0f1-stand-in"; } }
    }

    public static class Screen
    {
        /// <summary>
        /// The size is fixed here; Unity returns the real screen or window size.
        /// </summary>
        public static int width { get { return 1920; } }
        public static int height { get { return 1080; } }
    }

    public static class Mathf
    {
        public static float Min(float a, float b) { return a < b ? a : b; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public class GUIContent
    {
        public string text;
        public GUIContent(string text) { this.text = text; }
    }

    public class GUIStyleState
    {
        public Color textColor;
    }

    public class GUIStyle
    {
        public int fontSize = 12;
        public bool wordWrap;
        public GUIStyleState normal = new GUIStyleState();

        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { fontSize = other.fontSize; wordWrap = other.wordWrap; normal = new GUIStyleState { textColor = other.normal.textColor }; }

        /// <summary>Lines times line height, with characters about half the font size wide.</summary>
        public float CalcHeight(GUIContent content, float width)
        {
            int perLine = wordWrap ? Math.Max(1, (int)(width / (fontSize * 0.5f))) : int.MaxValue;
            int lines = 0;
            foreach (string l in (content.text ?? "").Split('\n')) lines += Math.Max(1, (l.Length + perLine - 1) / perLine);
            return lines * (fontSize + 4f);
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    public static class GUI
    {
        public static GUISkin skin { get; } = new GUISkin();
        private static string _last;

        /// <summary>Prints the text when it differs from the last text drawn.</summary>
        public static void Label(Rect position, string text, GUIStyle style)
        {
            if (text == _last) return;
            _last = text;
            Console.WriteLine("[screen] " + text);
        }
    }
}
