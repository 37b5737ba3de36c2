// Stand-in for Unity's runtime services (not Unity): application paths, screen, input state set
// by the host, frame time, PlayerPrefs in a file, Resources read from files, JsonUtility.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad, AfterAssembliesLoaded, BeforeSplashScreen, SubsystemRegistration }
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeLoadType loadType { get; }
        public RuntimeInitializeOnLoadMethodAttribute() { }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
    }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }

    public enum SystemLanguage { Czech = 7, English = 10, Unknown = 42 }

    public static class Application
    {
        /// <summary>Set by the host; default beside the program.</summary>
        public static string dataPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "Data");
        public static string persistentDataPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "Persistent");
        /// <summary>
        /// This is fixed at true here, while Unity gives false in the editor outside Play mode.
        /// </summary>
        public static bool isPlaying => true;
        public static bool isFocused { get; set; } = true;
        public static SystemLanguage systemLanguage { get; set; } = SystemLanguage.Czech;
        public static int targetFrameRate { get; set; } = -1;
        /// <summary>
        /// This is a fixed value, while Unity returns the version set in the project's player
        /// settings.
        /// </summary>
        public static string version => "0.3.3";
        public static event Func<bool> wantsToQuit;
        /// <summary>True once Quit went through every wantsToQuit handler; the host then stops.</summary>
        public static bool QuitRequested { get; private set; }
        /// <summary>
        /// Unlike Unity's Quit, this ends nothing by itself and ignores exitCode. It only sets
        /// QuitRequested, and it stops at the first handler that returns false.
        /// </summary>
        public static void Quit(int exitCode = 0)
        {
            if (wantsToQuit != null) foreach (Func<bool> handler in wantsToQuit.GetInvocationList()) if (!handler()) return;
            QuitRequested = true;
        }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1280;
        public static int height { get; set; } = 720;
    }

    public static class Time
    {
        static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        /// <summary>Frame time, advanced by the host.</summary>
        public static float time { get; set; }
        public static float deltaTime { get; set; } = 1 / 60f;
        /// <summary>
        /// Here this is the same value as deltaTime, so writing either one changes both. Unity
        /// keeps the two apart whenever Time.timeScale is not 1.
        /// </summary>
        public static float unscaledDeltaTime { get => deltaTime; set => deltaTime = value; }
        public static int frameCount { get; set; }
        public static double realtimeSinceStartupAsDouble => clock.Elapsed.TotalSeconds;
    }

    /// <summary>Input as the host last set it for this frame.</summary>
    public static class Input
    {
        public static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>(), Pressed = new HashSet<KeyCode>();
        public static readonly bool[] Buttons = new bool[3], ButtonsPressed = new bool[3];
        public static Vector3 mousePosition { get; set; }
        public static Vector2 mouseScrollDelta { get; set; }
        public static Vector2 MouseDelta { get; set; }
        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Pressed.Contains(key);
        public static readonly HashSet<KeyCode> Released = new HashSet<KeyCode>();
        public static readonly bool[] ButtonsReleased = new bool[3];
        public static bool GetKeyUp(KeyCode key) => Released.Contains(key);
        public static bool GetMouseButtonUp(int button) => ButtonsReleased[button];
        public static bool GetMouseButton(int button) => Buttons[button];
        public static bool GetMouseButtonDown(int button) => ButtonsPressed[button];
        /// <summary>
        /// Any other axis name gives 0 here. Unity reads axes from the Input Manager and throws for
        /// names not defined there.
        /// </summary>
        public static float GetAxis(string axis) => axis == "Mouse X" ? MouseDelta.x : axis == "Mouse Y" ? MouseDelta.y : 0;
    }

    public enum CursorMode { Auto, ForceSoftware }
    public static class Cursor
    {
        public static Texture2D Current { get; private set; }
        /// <summary>
        /// The stub keeps only the texture and ignores hotspot and mode.
        /// </summary>
        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode mode) => Current = texture;
        public static bool visible { get; set; } = true;
    }

    public enum ShadowQuality { Disable, HardOnly, All }
    public static class QualitySettings
    {
        public static float shadowDistance { get; set; } = 150;
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static int vSyncCount { get; set; } = 1;
    }

    public static class RenderSettings
    {
        public static Rendering.AmbientMode ambientMode { get; set; }
        public static Color ambientLight { get; set; }
        public static float ambientIntensity { get; set; } = 1;
        public static Rendering.DefaultReflectionMode defaultReflectionMode { get; set; }
        public static Texture customReflectionTexture { get; set; }
        public static float reflectionIntensity { get; set; } = 1;
        public static bool fog { get; set; }
    }

    public static class ScreenCapture
    {
        /// <summary>
        /// The body is empty here, while Unity copies the current screen into target.
        /// </summary>
        public static void CaptureScreenshotIntoRenderTexture(RenderTexture target) { }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
    }

    public static class Random
    {
        /// <summary>
        /// With the fixed seed 1, every run gives the same sequence. Unity seeds its generator
        /// differently on each run.
        /// </summary>
        static System.Random generator = new System.Random(1);
        public static float value => (float)generator.NextDouble();
        public static float Range(float min, float max) => min + (max - min) * value;
        public static int Range(int min, int max) => max <= min ? min : generator.Next(min, max);
    }

    /// <summary>Kept as JSON in persistentDataPath/PlayerPrefs.json.</summary>
    public static class PlayerPrefs
    {
        static Dictionary<string, JsonElement> values;
        static string File => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");
        static Dictionary<string, JsonElement> Values
        {
            get
            {
                if (values != null) return values;
                try { values = System.IO.File.Exists(File) ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(System.IO.File.ReadAllText(File)) : null; } catch (JsonException) { }
                return values ??= new Dictionary<string, JsonElement>();
            }
        }
        static void Set(string key, object value) => Values[key] = JsonSerializer.SerializeToElement(value);
        public static void SetInt(string key, int value) => Set(key, value);
        public static void SetFloat(string key, float value) => Set(key, value);
        public static void SetString(string key, string value) => Set(key, value);
        public static int GetInt(string key, int fallback = 0) => Values.TryGetValue(key, out JsonElement e) && e.ValueKind == JsonValueKind.Number ? (int)e.GetDouble() : fallback;
        public static float GetFloat(string key, float fallback = 0) => Values.TryGetValue(key, out JsonElement e) && e.ValueKind == JsonValueKind.Number ? (float)e.GetDouble() : fallback;
        public static string GetString(string key, string fallback = "") => Values.TryGetValue(key, out JsonElement e) && e.ValueKind == JsonValueKind.String ? e.GetString() : fallback;
        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static void DeleteKey(string key) => Values.Remove(key);
        /// <summary>
        /// Only this call writes the file. Unity also saves PlayerPrefs by itself when the
        /// application quits.
        /// </summary>
        public static void Save() { Directory.CreateDirectory(Application.persistentDataPath); System.IO.File.WriteAllText(File, JsonSerializer.Serialize(Values)); }
        /// <summary>Forgets the values read so far, so the next read loads the file again.</summary>
        public static void Reload() => values = null;
    }

    /// <summary>Reads Resources/&lt;path&gt;.&lt;ext&gt; from the folder the host copied beside the program.</summary>
    public static class Resources
    {
        public static string Root { get; set; } = Path.Combine(AppContext.BaseDirectory, "Resources");
        /// <summary>
        /// Only TextAsset, Texture2D and Texture load here, and any other T gives null. Unity's
        /// Resources.Load returns other asset types as well.
        /// </summary>
        public static T Load<T>(string path) where T : Object
        {
            string directory = Path.GetDirectoryName(Path.Combine(Root, path)), stem = Path.GetFileName(path);
            if (!Directory.Exists(directory)) return null;
            foreach (string file in Directory.GetFiles(directory, stem + ".*"))
            {
                if (typeof(T) == typeof(TextAsset)) return new TextAsset(System.IO.File.ReadAllText(file)) { name = stem } as T;
                if (typeof(T) == typeof(Texture2D) || typeof(T) == typeof(Texture)) { Texture2D texture = new Texture2D(2, 2) { name = stem }; return texture.LoadImage(System.IO.File.ReadAllBytes(file)) ? texture as T : null; }
            }
            return null;
        }
    }

    /// <summary>Public fields of [Serializable] classes, through System.Text.Json.</summary>
    public static class JsonUtility
    {
        /// <summary>
        /// Unity's JsonUtility handles fields only, including private ones marked SerializeField.
        /// These options take public fields plus any public property with a setter, and they skip
        /// private fields.
        /// </summary>
        static readonly JsonSerializerOptions options = new JsonSerializerOptions { IncludeFields = true, IgnoreReadOnlyProperties = true };
        static readonly JsonSerializerOptions pretty = new JsonSerializerOptions { IncludeFields = true, IgnoreReadOnlyProperties = true, WriteIndented = true };
        public static string ToJson(object value) => ToJson(value, false);
        public static string ToJson(object value, bool prettyPrint) => value == null ? "" : JsonSerializer.Serialize(value, value.GetType(), prettyPrint ? pretty : options);
        public static T FromJson<T>(string json)
        {
            try { return string.IsNullOrWhiteSpace(json) ? default : JsonSerializer.Deserialize<T>(json, options); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message); }
        }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9, KeypadEnter = 271,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2
    }
}
