// Stand-in for the game engine's clocks, input, random numbers, application events, debug log and immediate-mode GUI.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>Clocks. EngineLoop.Frame advances them; a host may also set them directly.</summary>
    public static class Time
    {
        static double s_Time, s_Unscaled, s_Real, s_Fixed;
        public static float time { get => (float)s_Time; set => s_Time = value; }
        public static double timeAsDouble { get => s_Time; set => s_Time = value; }
        public static float unscaledTime { get => (float)s_Unscaled; set => s_Unscaled = value; }
        public static float realtimeSinceStartup { get => (float)s_Real; set => s_Real = value; }
        public static double realtimeSinceStartupAsDouble { get => s_Real; set => s_Real = value; }
        public static float fixedTime { get => (float)s_Fixed; set => s_Fixed = value; }
        /// <summary>
        /// Always equals time in this stub, because nothing resets it; in Unity it counts from the
        /// last scene load.
        /// </summary>
        public static float timeSinceLevelLoad => (float)s_Time;
        public static float deltaTime { get; set; }
        public static float unscaledDeltaTime { get; set; }
        /// <summary>
        /// No smoothing in this stub: it is exactly deltaTime, whereas Unity's is a smoothed value.
        /// </summary>
        public static float smoothDeltaTime => deltaTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedUnscaledDeltaTime => fixedDeltaTime;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; set; }
        public static bool inFixedTimeStep { get; internal set; }

        /// <summary>
        /// deltaTime is dt times timeScale with no clamp to maximumDeltaTime in this stub, unlike
        /// Unity, which caps the frame step. fixedTime also moves by exactly one fixed step per
        /// frame whatever dt is, where Unity's keeps pace with time.
        /// </summary>
        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            deltaTime = dt * timeScale;
            s_Time += deltaTime;
            s_Fixed += fixedDeltaTime * timeScale;
            s_Unscaled += dt;
            s_Real += dt;
        }
        internal static void Reset()
        {
            s_Time = s_Unscaled = s_Real = s_Fixed = 0;
            deltaTime = unscaledDeltaTime = 0f; fixedDeltaTime = 0.02f; timeScale = 1f; frameCount = 0; inFixedTimeStep = false;
        }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39, LeftParen = 40, RightParen = 41,
        Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126, Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306,
        RightAlt = 307, LeftAlt = 308, RightCommand = 309, LeftCommand = 310, LeftWindows = 311, RightWindows = 312,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
        JoystickButton0 = 330, JoystickButton1, JoystickButton2, JoystickButton3, JoystickButton4, JoystickButton5, JoystickButton6,
        JoystickButton7, JoystickButton8, JoystickButton9, JoystickButton10, JoystickButton11, JoystickButton12, JoystickButton13,
        JoystickButton14, JoystickButton15, JoystickButton16, JoystickButton17, JoystickButton18, JoystickButton19,
    }

    /// <summary>
    /// Keys, mouse and axes. The host sets the state (SetKey, SetMouseButton, mousePosition, inputString, SetAxis) before a
    /// frame; GetKeyDown/GetKeyUp are true in the first frame whose state differs from the frame before.
    /// </summary>
    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), wasHeld = new HashSet<KeyCode>();
        static readonly Dictionary<string, float> axes = new Dictionary<string, float>();

        /// <summary>Host: press (true) or release (false) a key or mouse button (KeyCode.Mouse0..6).</summary>
        public static void SetKey(KeyCode key, bool down) { if (down) held.Add(key); else held.Remove(key); }
        /// <summary>Host: press or release mouse button 0..6.</summary>
        public static void SetMouseButton(int button, bool down) => SetKey(KeyCode.Mouse0 + button, down);
        /// <summary>Host: the value GetAxis/GetAxisRaw give for that axis name.</summary>
        public static void SetAxis(string axisName, float value) => axes[axisName] = value;

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => held.Contains(key) && !wasHeld.Contains(key);
        public static bool GetKeyUp(KeyCode key) => !held.Contains(key) && wasHeld.Contains(key);
        public static bool GetKey(string name) => TryKey(name, out var k) && GetKey(k);
        public static bool GetKeyDown(string name) => TryKey(name, out var k) && GetKeyDown(k);
        public static bool GetKeyUp(string name) => TryKey(name, out var k) && GetKeyUp(k);
        /// <summary>
        /// A name that is no KeyCode member, after spaces are dropped and case is ignored, or a
        /// null name, makes the string overloads return false here; Unity throws an
        /// ArgumentException for an unknown key name.
        /// </summary>
        static bool TryKey(string name, out KeyCode k) => Enum.TryParse(name?.Replace(" ", ""), true, out k);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);
        /// <summary>
        /// Buttons are looked up as key names here, with no table of virtual buttons like Unity's
        /// Input Manager.
        /// </summary>
        public static bool GetButton(string name) => GetKey(name);
        public static bool GetButtonDown(string name) => GetKeyDown(name);
        public static bool GetButtonUp(string name) => GetKeyUp(name);
        /// <summary>
        /// An axis never set reads 0 here, where Unity throws for an axis its Input Manager does
        /// not define; the set value also comes back unsmoothed, so GetAxis and GetAxisRaw always
        /// agree.
        /// </summary>
        public static float GetAxis(string axisName) => axes.TryGetValue(axisName, out var v) ? v : 0f;
        public static float GetAxisRaw(string axisName) => GetAxis(axisName);
        public static bool anyKey => held.Count > 0;
        public static bool anyKeyDown => held.Any(k => !wasHeld.Contains(k));
        public static Vector3 mousePosition { get; set; }
        public static Vector2 mouseScrollDelta { get; set; }
        /// <summary>Characters typed this frame; cleared at the end of each frame.</summary>
        public static string inputString { get; set; } = "";

        internal static void EndFrame()
        {
            wasHeld.Clear(); wasHeld.UnionWith(held);
            inputString = ""; mouseScrollDelta = Vector2.zero;
        }
        internal static void Reset()
        {
            held.Clear(); wasHeld.Clear(); axes.Clear();
            mousePosition = Vector3.zero; mouseScrollDelta = Vector2.zero; inputString = "";
        }
    }

    /// <summary>Random numbers from one seedable generator (InitState).</summary>
    public static class Random
    {
        static System.Random rng = new System.Random(0);
        static int s_Seed;
        public static void InitState(int seed) { s_Seed = seed; rng = new System.Random(seed); }
        public static int seed { get => s_Seed; set => InitState(value); }
        /// <summary>0..1 inclusive.</summary>
        public static float value => (float)(rng.Next(0, 16777217) / 16777216.0);
        /// <summary>min..max inclusive.</summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;
        /// <summary>min..max-1; min when max &lt;= min.</summary>
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : rng.Next(minInclusive, maxExclusive);
        public static Vector2 insideUnitCircle { get { while (true) { var v = new Vector2(Range(-1f, 1f), Range(-1f, 1f)); if (v.sqrMagnitude <= 1f) return v; } } }
        public static Vector3 insideUnitSphere { get { while (true) { var v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)); if (v.sqrMagnitude <= 1f) return v; } } }
        public static Vector3 onUnitSphere { get { while (true) { var v = insideUnitSphere; if (v.sqrMagnitude > 1e-6f) return v.normalized; } } }
        public static Quaternion rotation => Quaternion.Euler(Range(0f, 360f), Range(0f, 360f), Range(0f, 360f));
        public static Color ColorHSV() => Color.HSVToRGB(value, value, value);
    }

    public static class Application
    {
        /// <summary>Raised by EngineLoop.Frame after LateUpdate, before OnGUI.</summary>
        public static event Action onBeforeRender;
        public static event Action quitting;
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static string version { get; set; } = "1.0";
        public static string productName { get; set; } = "Game";
        public static string dataPath { get; set; } = System.IO.Path.Combine(Environment.CurrentDirectory, "Game_Data");
        public static string persistentDataPath { get; set; } = System.IO.Path.Combine(Environment.CurrentDirectory, "persistent");
        public static int targetFrameRate { get; set; } = -1;
        /// <summary>
        /// Only raises quitting, at once on the calling thread; the process keeps running, unlike
        /// Unity's Quit, which ends the player.
        /// </summary>
        public static void Quit() => quitting?.Invoke();
        internal static void BeforeRender() => onBeforeRender?.Invoke();
        internal static void Reset() { onBeforeRender = null; quitting = null; }
    }

    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }
    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.Error.WriteLine(exception);
        /// <summary>
        /// The debug drawing methods draw nothing here, while Unity shows the lines in the Scene
        /// view.
        /// </summary>
        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration = 0f) { }
        public static void DrawRay(Vector3 start, Vector3 dir) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration = 0f) { }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    // ---- immediate-mode GUI: draws nothing; controls give back the value they were passed ----
    public sealed class GUILayoutOption
    {
        internal readonly string kind; internal readonly object value;
        internal GUILayoutOption(string kind, object value) { this.kind = kind; this.value = value; }
    }
    public class GUIStyle
    {
        public string name { get; set; } = "";
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { name = other?.name ?? ""; }
        public static implicit operator GUIStyle(string str) => new GUIStyle { name = str };
        public static GUIStyle none => new GUIStyle();
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }
    }
    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption("Width", width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption("Height", height);
        public static GUILayoutOption MinWidth(float w) => new GUILayoutOption("MinWidth", w);
        public static GUILayoutOption MaxWidth(float w) => new GUILayoutOption("MaxWidth", w);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption("ExpandWidth", expand);
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption("ExpandHeight", expand);
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        /// <summary>Host API: the texts of the labels and buttons drawn since the host last cleared the list.</summary>
        public static readonly System.Collections.Generic.List<string> Drawn = new System.Collections.Generic.List<string>();
        /// <summary>Host API: the text of a button the player clicks; the next button drawn with it returns true, once.</summary>
        public static string Click;
        public static void Label(string text, params GUILayoutOption[] options) { Drawn.Add(text); }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { Drawn.Add(text); }
        public static bool Button(string text, params GUILayoutOption[] options)
        {
            Drawn.Add(text);
            if (text != Click) return false;
            Click = null;
            return true;
        }
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => Button(text, options);
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => value;
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) => value;
        public static int Toolbar(int selected, string[] texts, params GUILayoutOption[] options) => selected;
        public static int Toolbar(int selected, string[] texts, GUIStyle style, params GUILayoutOption[] options) => selected;
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) => value;
        public static string TextField(string text, params GUILayoutOption[] options) => text;
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) => text;
    }
    public enum ScaleMode { StretchToFill = 0, ScaleAndCrop = 1, ScaleToFit = 2 }
    public static class GUI
    {
        public static bool enabled { get; set; } = true;
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static bool changed { get; set; }
        public static void Label(Rect position, string text) { }
        /// <summary>
        /// Always false and adds nothing to GUILayout.Drawn, so GUILayout.Click has no effect on
        /// it; in Unity it returns true in the frame it is clicked.
        /// </summary>
        public static bool Button(Rect position, string text) => false;
        public static void Box(Rect position, string text) { }
        public static int depth { get; set; }
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
    }
}
