// A plain stand-in for the Unity engine: the platform (application, screen, device, player prefs, resources, touch input, scenes).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public static class Application
    {
        public static string version => Engine.Version;
        public static string identifier => Engine.Identifier;
        /// <summary>
        /// Only records the URL in Engine.OpenedUrls; Unity hands it to the system to open.
        /// </summary>
        public static void OpenURL(string url) => Engine.OpenedUrls.Add(url);
        /// <summary>
        /// Only sets Engine.QuitRequested, whereas Unity's player shuts down.
        /// </summary>
        public static void Quit() => Engine.QuitRequested = true;
    }

    public static class Screen
    {
        public static int width => Engine.ScreenWidth;
        public static int height => Engine.ScreenHeight;
    }

    public static class SystemInfo
    {
        public const string unsupportedIdentifier = "n/a";
        public static string deviceUniqueIdentifier => Engine.DeviceId;
    }

    public static class PlayerPrefs
    {
        class Store
        {
            public Dictionary<string, int> Ints { get; set; } = new Dictionary<string, int>();
            public Dictionary<string, float> Floats { get; set; } = new Dictionary<string, float>();
            public Dictionary<string, string> Strings { get; set; } = new Dictionary<string, string>();
        }
        static Store store;

        static Store Data { get { if (store == null) Load(); return store; } }

        internal static void Load()
        {
            store = new Store();
            try { if (File.Exists(Engine.PrefsFile) && new FileInfo(Engine.PrefsFile).Length > 0) store = JsonSerializer.Deserialize<Store>(File.ReadAllText(Engine.PrefsFile)) ?? new Store(); }
            catch (Exception e) { Debug.LogWarning("PlayerPrefs file unreadable: " + e.Message); }
        }

        public static void Save()
        {
            var dir = Path.GetDirectoryName(Engine.PrefsFile);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(Engine.PrefsFile, JsonSerializer.Serialize(Data));
        }

        public static bool HasKey(string key) => Data.Ints.ContainsKey(key) || Data.Floats.ContainsKey(key) || Data.Strings.ContainsKey(key);
        public static void DeleteKey(string key) { Data.Ints.Remove(key); Data.Floats.Remove(key); Data.Strings.Remove(key); }
        public static int GetInt(string key, int defaultValue = 0) => Data.Ints.TryGetValue(key, out var v) ? v : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0) => Data.Floats.TryGetValue(key, out var v) ? v : defaultValue;
        public static string GetString(string key, string defaultValue = "") => Data.Strings.TryGetValue(key, out var v) ? v : defaultValue;
        public static void SetInt(string key, int value) { DeleteKey(key); Data.Ints[key] = value; }
        public static void SetFloat(string key, float value) { DeleteKey(key); Data.Floats[key] = value; }
        public static void SetString(string key, string value) { DeleteKey(key); Data.Strings[key] = value ?? ""; }
    }

    public class TextAsset : Object
    {
        readonly byte[] data;
        public TextAsset() : this("") { }
        public TextAsset(string text) { data = Encoding.UTF8.GetBytes(text ?? ""); }
        internal TextAsset(byte[] bytes) { data = bytes; }
        public string text => Encoding.UTF8.GetString(data);
        public byte[] bytes => data;
        public override string ToString() => text;
    }

    public static class Resources
    {
        // Engine.ResourcesPath/path.* (any extension but .meta); null when there is no such file, as in Unity.
        public static T Load<T>(string path) where T : Object
        {
            var full = Path.Combine(Engine.ResourcesPath, path);
            var dir = Path.GetDirectoryName(full);
            if (!Directory.Exists(dir)) return null;
            var file = Directory.GetFiles(dir, Path.GetFileName(full) + ".*").Where(f => !f.EndsWith(".meta")).OrderBy(f => f).FirstOrDefault();
            if (file == null) return null;
            var name = Path.GetFileNameWithoutExtension(file);
            Object result = null;
            var type = typeof(T);
            if (type.IsAssignableFrom(typeof(TextAsset))) result = new TextAsset(File.ReadAllBytes(file));
            else if (type.IsAssignableFrom(typeof(Texture2D)))
            {
                var texture = new Texture2D(2, 2);
                if (texture.LoadImage(File.ReadAllBytes(file))) result = texture;
            }
            else if (type.IsAssignableFrom(typeof(Font))) result = new Font(name);
            else if (typeof(ScriptableObject).IsAssignableFrom(type)) result = ScriptableObject.CreateInstance(type);
            else if (!type.IsAbstract && type.GetConstructor(Type.EmptyTypes) != null) result = (Object)Activator.CreateInstance(type);
            if (result != null) result.name = name;
            return result as T;
        }
    }

    public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }

    public struct Touch
    {
        public int fingerId { get; set; }
        public Vector2 position { get; set; }
        public Vector2 deltaPosition { get; set; }
        public TouchPhase phase { get; set; }
    }

    public static class Input
    {
        public static int touchCount => Engine.Touches.Length;
        public static Touch GetTouch(int index) => Engine.Touches[index];
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>
    /// Has no members here, whereas Unity's SceneManager loads and queries scenes.
    /// </summary>
    public static class SceneManager { }
}
