// A plain stand-in for the Unity engine: the host's handle on it (frames, time, screen, device identity, reset).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace UnityEngine.StandIn
{
    public static class Engine
    {
        static string prefsFile;
        internal static readonly Stopwatch Clock = Stopwatch.StartNew();
        internal static readonly HashSet<Object> Objects = new HashSet<Object>(ReferenceEqualityComparer.Instance);
        internal static readonly List<GameObject> GameObjects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        internal static readonly List<Object> PendingDestroy = new List<Object>();
        internal static Touch[] Touches = new Touch[0];
        internal static int ScreenWidth = 1080, ScreenHeight = 1920;

        public static string ResourcesPath { get; set; } = System.IO.Path.Combine(AppContext.BaseDirectory, "Resources");
        public static string PrefsFile
        {
            get => prefsFile ?? System.IO.Path.Combine(AppContext.BaseDirectory, "playerprefs.json");
            set { prefsFile = value; PlayerPrefs.Load(); }
        }
        public static void SetScreen(int width, int height) { ScreenWidth = width; ScreenHeight = height; }
        public static string DeviceId { get; set; } = "stand-in-device";
        public static string Version { get; set; } = "1.0";
        public static string Identifier { get; set; } = "com.standin.app";
        public static List<string> OpenedUrls { get; } = new List<string>();
        public static bool QuitRequested { get; internal set; }
        public static int FrameCount { get; private set; }
        public static List<Exception> Exceptions { get; } = new List<Exception>();
        public static event Action OnReset;
        internal static event Action FrameEnd;

        /// <summary>
        /// A frame here sends only Start, Update, one step of each coroutine not started this
        /// frame, and LateUpdate, then settles rect sizes and destroys pending objects; Unity's
        /// player loop also runs FixedUpdate, physics, animation and rendering, and none of these
        /// happens here.
        /// </summary>
        public static void Frame()
        {
            FrameCount++;
            Time.Advance();
            var list = Behaviours.ToArray();
            foreach (var b in list)
                if (b && !b.started && b.isActiveAndEnabled) { b.started = true; b.Send("Start"); }
            foreach (var b in list)
                if (b && b.started && b.isActiveAndEnabled) b.Send("Update");
            foreach (var c in Coroutines.ToArray())
                if (!c.done && c.frame != FrameCount) c.Step();
            Coroutines.RemoveAll(c => c.done);
            foreach (var b in list)
                if (b && b.started && b.isActiveAndEnabled) b.Send("LateUpdate");
            foreach (var g in GameObjects.ToArray())
                if (g && g.transform is RectTransform rt) rt.CheckDimensions();
            DestroyPending();
            FrameEnd?.Invoke();
        }

        public static bool RunUntil(Func<bool> condition, float seconds)
        {
            var end = Clock.Elapsed.TotalSeconds + seconds;
            while (true)
            {
                if (condition()) return true; // asked once per frame, so a condition that acts (a tap) acts once
                if (Clock.Elapsed.TotalSeconds >= end) return false;
                Frame(); Thread.Sleep(5);
            }
        }

        public static void Run(float seconds) => RunUntil(() => false, seconds);

        public static void SetTouches(params Touch[] touches) { Touches = touches ?? new Touch[0]; }

        public static void Pause(bool paused) { foreach (var b in Behaviours.ToArray()) if (b) b.Send("OnApplicationPause", paused); }

        public static void Focus(bool focused) { foreach (var b in Behaviours.ToArray()) if (b) b.Send("OnApplicationFocus", focused); }

        public static void Reset()
        {
            foreach (var g in GameObjects.ToArray()) if (g && g.transform.parent == null) Object.DestroyNow(g);
            foreach (var o in Objects.ToArray()) Object.DestroyNow(o);
            PendingDestroy.Clear(); Coroutines.Clear(); Behaviours.Clear(); GameObjects.Clear(); Objects.Clear();
            Touches = new Touch[0];
            OnReset?.Invoke();
            PlayerPrefs.Load();
            OpenedUrls.Clear(); QuitRequested = false;
            Exceptions.Clear();
        }

        internal static void DestroyPending()
        {
            while (PendingDestroy.Count > 0)
            {
                var batch = PendingDestroy.ToArray(); PendingDestroy.Clear();
                foreach (var o in batch) Object.DestroyNow(o);
            }
        }
    }
}
