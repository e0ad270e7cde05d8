// Stand-in for the Unity engine: the frame loop (stand-in only: EngineLoop), Time, Input,
// Application, Debug and GUI.Label. The example and the tests drive the loop.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    // Stand-in only: what the engine's player loop does.
    public static class EngineLoop
    {
        // Exceptions thrown by Awake/Start/Update/OnGUI/OnDestroy; logged, and the loop goes on.
        public static readonly List<Exception> Exceptions = new List<Exception>();

        // Time and input advance; then Start (once) and Update of every live, enabled behaviour on
        // an active object; then the OnGUI pass.
        public static void RunFrame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            Time.frameCount++;
            Input.BeginFrame();
            List<MonoBehaviour> all;
            lock (MonoBehaviour.All) all = MonoBehaviour.All.FindAll(b => !b.Destroyed);
            foreach (MonoBehaviour b in all)
            {
                if (Runs(b) && !b.Started)
                {
                    b.Started = true;
                    Call(b, b.Calls.Start);
                }
                if (Runs(b)) Call(b, b.Calls.Update);
            }
            GUI.Drawn.Clear();
            foreach (MonoBehaviour b in all)
            {
                if (Runs(b)) Call(b, b.Calls.OnGUI);
            }
            Compact();
        }

        // Destroys every object but those in keep (with their components and children); resets
        // time, input, GUI.Drawn and Exceptions.
        public static void Reset(params Object[] keep)
        {
            var kept = new HashSet<Object>();
            foreach (Object k in keep)
            {
                GameObject go = k as GameObject ?? (k as Component)?.gameObject;
                kept.Add(k);
                if (go != null) foreach (Component c in go.GetComponentsInChildren<Component>(true)) kept.Add(c.gameObject);
            }
            foreach (Object o in Object.Snapshot())
            {
                if (!kept.Contains(o) && !(o is Component c && kept.Contains(c.gameObject))) Object.Destroy(o);
            }
            Compact();
            Time.time = Time.deltaTime = Time.unscaledTime = 0f;
            Time.frameCount = 0;
            Input.Reset();
            GUI.Drawn.Clear();
            Exceptions.Clear();
        }

        private static void Compact()
        {
            Object.CompactLive();
            Collider.Compact();
            lock (MonoBehaviour.All) MonoBehaviour.All.RemoveAll(b => b.Destroyed);
        }

        internal static void Call(MonoBehaviour b, MethodInfo m)
        {
            try
            {
                m?.Invoke(b, null);
            }
            catch (TargetInvocationException e)
            {
                lock (Exceptions) Exceptions.Add(e.InnerException);
                Debug.LogException(e.InnerException);
            }
        }

        private static bool Runs(MonoBehaviour b) { return !b.Destroyed && b.enabled && b.gameObject.activeInHierarchy; }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public enum KeyCode
    {
        None = 0,
        Escape = 27,
        Delete = 127,
        Home = 278,
        PageUp = 280,
        PageDown = 281,
        F3 = 284, F4 = 285,
        RightShift = 303,
        LeftShift = 304,
        LeftControl = 306,
        LeftAlt = 308,
        Mouse0 = 323,
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> _held = new HashSet<KeyCode>(), _pressed = new HashSet<KeyCode>();
        private static HashSet<KeyCode> _now = new HashSet<KeyCode>(), _down = new HashSet<KeyCode>();

        public static Vector3 mousePosition { get; private set; }

        public static bool GetKey(KeyCode key) { return _now.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return _down.Contains(key); }
        public static bool GetMouseButtonDown(int button) { return GetKeyDown(KeyCode.Mouse0 + button); }

        // Stand-in only: hold (true) or release (false) a key from the next frame on.
        public static void SetKey(KeyCode key, bool held)
        {
            if (held) _held.Add(key);
            else _held.Remove(key);
        }

        // Stand-in only: the key goes down in the next frame and up after it.
        public static void Press(KeyCode key) { _pressed.Add(key); }

        // Stand-in only: the mouse position in pixels from the bottom left.
        public static void SetMouse(Vector3 position) { mousePosition = position; }

        // Stand-in only: a click of button (0 left, 1 right, 2 middle) in the next frame.
        public static void ClickMouse(int button) { Press(KeyCode.Mouse0 + button); }

        internal static void BeginFrame()
        {
            var now = new HashSet<KeyCode>(_held);
            now.UnionWith(_pressed);
            _down = new HashSet<KeyCode>(_pressed);
            foreach (KeyCode k in now)
            {
                if (!_now.Contains(k)) _down.Add(k);
            }
            _now = now;
            _pressed.Clear();
        }

        internal static void Reset()
        {
            _held.Clear();
            _pressed.Clear();
            _now.Clear();
            _down.Clear();
            mousePosition = Vector3.zero;
        }
    }

    public enum LogType
    {
        Error = 0,
        Warning = 2,
        Log = 3,
        Exception = 4,
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        // Raised for every Debug.Log* message, on the thread that logged it.
        public static event LogCallback logMessageReceivedThreaded;

        internal static void Raise(string condition, string stackTrace, LogType type) { logMessageReceivedThreaded?.Invoke(condition, stackTrace, type); }
    }

    public static class Debug
    {
        public static void LogWarning(object message) { Write(message, LogType.Warning, ""); }
        public static void LogException(Exception e) { Write(e.GetType().Name + ": " + e.Message, LogType.Exception, e.StackTrace ?? ""); }

        private static void Write(object message, LogType type, string stackTrace)
        {
            string text = message?.ToString() ?? "Null";
            Console.WriteLine((type == LogType.Log ? "" : type == LogType.Warning ? "[warning] " : "[error] ") + text);
            Application.Raise(text, stackTrace, type);
        }
    }

    public static class GUI
    {
        // Stand-in only: the labels drawn in this frame's OnGUI pass.
        public static readonly List<string> Drawn = new List<string>();

        public static void Label(Rect position, string text) { Drawn.Add(text); }
    }
}
