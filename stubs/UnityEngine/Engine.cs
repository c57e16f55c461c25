// Stand-in for the Unity engine's player loop, time, input, screen and log, written for this
// project's host example and tests. Engine.Frame() runs one frame: Start, Update, coroutines,
// LateUpdate, the cameras' pre-cull and pre-render callbacks, OnGUI (an input pass when inputs are
// queued, then the repaint), then the deferred destroys.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        internal static readonly List<Object> pendingDestroy = new List<Object>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly Dictionary<Type, Dictionary<string, MethodInfo>> messages = new Dictionary<Type, Dictionary<string, MethodInfo>>();
        static readonly Dictionary<Coroutine, int> steppedAt = new Dictionary<Coroutine, int>();

        /// <summary>Exceptions thrown by the project's messages, logged and kept, as the engine does.</summary>
        public static readonly List<Exception> Exceptions = new List<Exception>();

        /// <summary>Runs n frames.</summary>
        public static void Frames(int n) { for (int i = 0; i < n; i++) Frame(); }

        public static void Frame()
        {
            Time.Advance();
            Input.BeginFrame();
            foreach (MonoBehaviour b in Running())
            {
                if (b.started || !b.Running) continue;
                b.started = true;
                if (Send(b, "Start") is IEnumerator routine) b.StartCoroutine(routine);
            }
            // This stub never sends FixedUpdate, unlike Unity, which calls it on a fixed timestep
            // before Update.
            foreach (MonoBehaviour b in Running()) if (b.started && b.Running) Send(b, "Update");
            ResumeCoroutines();
            foreach (MonoBehaviour b in Running()) if (b.started && b.Running) Send(b, "LateUpdate");
            foreach (Camera cam in Camera.allCameras)
            {
                Invoke(Camera.onPreCull, cam);
                Invoke(Camera.onPreRender, cam);
            }
            // With inputs queued, OnGUI runs for the input event, then for the repaint, which is recorded.
            if (GUIRecording.BeginFrame())
            {
                foreach (MonoBehaviour b in Running()) if (b.started && b.Running) Send(b, "OnGUI");
                GUIRecording.BeginRepaint();
            }
            foreach (MonoBehaviour b in Running()) if (b.started && b.Running) Send(b, "OnGUI");
            FlushDestroys();
        }

        /// <summary>Destroys every root object that was not kept with DontDestroyOnLoad, as a scene change does.</summary>
        public static void UnloadScene()
        {
            FlushDestroys();
            foreach (Object o in Object.Live.ToArray())
                if (o is GameObject go && !go.destroyed && go.transform.parent == null && !go.keepOnLoad) go.DestroyNow();
        }

        /// <summary>Destroys everything, kept objects included, for a fresh start of the game.</summary>
        public static void Reset()
        {
            FlushDestroys();
            foreach (Object o in Object.Live.ToArray())
                if (o is GameObject go && !go.destroyed && go.transform.parent == null) go.DestroyNow();
            foreach (Object o in Object.Live.ToArray()) o.DestroyNow();
            coroutines.Clear();
            steppedAt.Clear();
            Camera.onPreCull = null;
            Camera.onPreRender = null;
            Exceptions.Clear();
            Time.timeScale = 1f;
            Input.Clear();
        }

        static List<MonoBehaviour> Running()
        {
            var list = new List<MonoBehaviour>();
            foreach (Object o in Object.Live.ToArray())
                if (o is MonoBehaviour b && b.Running) list.Add(b);
            return list;
        }

        static void Invoke(Camera.CameraCallback cb, Camera cam)
        {
            if (cb == null) return;
            foreach (Camera.CameraCallback one in cb.GetInvocationList())
            {
                try { one(cam); }
                catch (Exception e) { Report(e); }
            }
        }

        internal static void FlushDestroys()
        {
            while (pendingDestroy.Count > 0)
            {
                Object[] batch = pendingDestroy.ToArray();
                pendingDestroy.Clear();
                foreach (Object o in batch) o.DestroyNow();
            }
        }

        /// <summary>Calls a message method by name, as the engine does; exceptions are logged and kept.</summary>
        internal static object Send(Component c, string message)
        {
            MethodInfo m = Find(c.GetType(), message);
            if (m == null) return null;
            try { return m.Invoke(c, null); }
            catch (TargetInvocationException e) { Report(e.InnerException); return null; }
        }

        static void Report(Exception e)
        {
            Exceptions.Add(e);
            Debug.LogError(e.GetType().Name + ": " + e.Message + "\n" + e.StackTrace);
        }

        static MethodInfo Find(Type type, string message)
        {
            if (!messages.TryGetValue(type, out var byName)) messages[type] = byName = new Dictionary<string, MethodInfo>();
            if (byName.TryGetValue(message, out MethodInfo found)) return found;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (found != null) break;
            }
            return byName[message] = found;
        }

        internal static void Awaken(Behaviour b)
        {
            if (b.awoken) return;
            b.awoken = true;
            Send(b, "Awake");
            Enable(b);
        }

        internal static void Enable(Behaviour b)
        {
            if (b.enableSent || !b.Running) return;
            b.enableSent = true;
            Send(b, "OnEnable");
        }

        internal static void Disable(Component c)
        {
            if (!(c is Behaviour b) || !b.enableSent) return;
            b.enableSent = false;
            Send(b, "OnDisable");
        }

        internal static void ActivationChanged(GameObject go, bool nowActive)
        {
            foreach (Component c in go.components.ToArray())
                if (c is Behaviour b)
                {
                    if (!nowActive) Disable(b);
                    else if (!b.awoken) Awaken(b);
                    else Enable(b);
                }
            foreach (Transform child in go.transform.children.ToArray())
                if (child.gameObject.activeSelf) ActivationChanged(child.gameObject, nowActive);
        }

        internal static void Step(Coroutine c)
        {
            steppedAt[c] = Time.frameCount;
            try
            {
                if (!c.routine.MoveNext()) c.done = true;
            }
            catch (Exception e) { Report(e); c.done = true; }
            if (c.done) steppedAt.Remove(c);
        }

        static void ResumeCoroutines()
        {
            foreach (Coroutine c in coroutines.ToArray())
            {
                if (c.host.destroyed || !c.host.gameObject.activeInHierarchy) c.done = true;
                if (c.done) { coroutines.Remove(c); steppedAt.Remove(c); continue; }
                if (steppedAt.TryGetValue(c, out int frame) && frame == Time.frameCount) continue;
                object wait = c.routine.Current;
                // In this stub only an unfinished AsyncOperation or Coroutine holds a routine
                // back, and any other yielded value resumes it the next frame. Unity waits out
                // yields such as WaitForSeconds.
                if (wait is AsyncOperation op && !op.isDone) continue;
                if (wait is Coroutine inner && !inner.done) continue;
                Step(c);
                if (c.done) coroutines.Remove(c);
            }
        }
    }

    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;
        /// <summary>
        /// This stub fixes it at one sixtieth of a second, unlike Unity, where it is the measured
        /// length of the last frame. So 60 frames add about one second to unscaledTime, while
        /// realtimeSinceStartup still follows the wall clock.
        /// </summary>
        public static float unscaledDeltaTime { get { return 1f / 60f; } }
        public static float deltaTime { get { return unscaledDeltaTime * timeScale; } }
        public static float unscaledTime { get; private set; }
        public static float realtimeSinceStartup { get { return (float)clock.Elapsed.TotalSeconds; } }

        internal static void Advance()
        {
            frameCount++;
            unscaledTime += unscaledDeltaTime;
        }
    }

    public static class Application
    {
        public static bool isPlaying { get { return true; } }
    }

    public static class Screen
    {
        /// <summary>
        /// This stub fixes the screen at 1920 by 1080, unlike Unity, where width and height follow
        /// the actual window or display.
        /// </summary>
        public static int width { get { return 1920; } }
        public static int height { get { return 1080; } }
    }

    public static class SystemInfo
    {
        // Direct3D 11, the game's renderer on its main platform, uses a reversed depth buffer.
        public static bool usesReversedZBuffer { get { return true; } }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var list = new List<T>();
            foreach (Object o in Object.Live.ToArray()) if (o is T t) list.Add(t);
            return list.ToArray();
        }
    }

    public static class Debug
    {
        static readonly object gate = new object();

        /// <summary>Where the log is appended as well (the game's KSP.log), or null.</summary>
        public static string LogFilePath { get; set; }

        /// <summary>Every line logged since the last Clear, kind first.</summary>
        public static readonly List<string> Lines = new List<string>();

        public static void Log(object message) { Write("LOG", message); }
        public static void LogWarning(object message) { Write("WRN", message); }
        public static void LogError(object message) { Write("ERR", message); }

        static void Write(string kind, object message)
        {
            string line = "[" + kind + "] " + message;
            lock (gate)
            {
                Lines.Add(line);
                Console.WriteLine(line);
                if (LogFilePath != null) File.AppendAllText(LogFilePath, line + Environment.NewLine);
            }
        }
    }

    public static class Input
    {
        static HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), next = new HashSet<KeyCode>();

        /// <summary>Pixels, origin bottom-left; the host and tests move the mouse by setting it.</summary>
        public static Vector3 mousePosition { get; set; }

        /// <summary>
        /// In this stub keys are held only through HoldNextFrame, unlike Unity, which reads the
        /// keyboard. A key counts as down only in the first of a run of frames that hold it.
        /// </summary>
        public static bool GetKey(KeyCode key) { return held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return down.Contains(key); }

        /// <summary>Holds these keys during the next frame (those not held in the frame before go down in it).</summary>
        public static void HoldNextFrame(params KeyCode[] keys) { next.UnionWith(keys); }

        internal static void BeginFrame()
        {
            down = new HashSet<KeyCode>(next);
            down.ExceptWith(held);
            held = next;
            next = new HashSet<KeyCode>();
        }

        internal static void Clear() { held.Clear(); down.Clear(); next.Clear(); }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308
    }
}
