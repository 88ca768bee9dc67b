// Stand-in for the Unity engine: input state, random, cursor, resources, asset bundles and small engine statics.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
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
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        RightCommand = 309, RightApple = 309, LeftCommand = 310, LeftApple = 310, LeftWindows = 311, RightWindows = 312,
        AltGr = 313, Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
        JoystickButton0 = 330, JoystickButton1, JoystickButton2, JoystickButton3, JoystickButton4, JoystickButton5, JoystickButton6,
        JoystickButton7, JoystickButton8, JoystickButton9, JoystickButton10, JoystickButton11, JoystickButton12, JoystickButton13,
        JoystickButton14, JoystickButton15, JoystickButton16, JoystickButton17, JoystickButton18, JoystickButton19
    }

    public enum CursorMode { Auto }

    public static class Cursor
    {
        public static Texture2D texture { get; private set; }
        public static Vector2 hotspot { get; private set; }
        /// <summary>
        /// Only records the texture and hotspot and ignores cursorMode; nothing on screen changes,
        /// whereas Unity replaces the cursor image.
        /// </summary>
        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode) { Cursor.texture = texture; Cursor.hotspot = hotspot; }
    }

    public static class Random
    {
        static readonly System.Random s_random = new System.Random();
        /// <summary>
        /// Gives a value in [0, 1) and never exactly 1, whereas Unity's Random.value can return 1;
        /// there is also no way to seed it here.
        /// </summary>
        public static float value => (float)s_random.NextDouble();
        public static Vector3 insideUnitSphere
        {
            get
            {
                Vector3 v;
                do v = new Vector3(value * 2f - 1f, value * 2f - 1f, value * 2f - 1f); while (v.sqrMagnitude > 1f);
                return v;
            }
        }
    }

    public static class Resources
    {
        // Every live object of the type, inactive and assets included.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindObjectsOfType<T>(true);
    }

    // Bundles hold named assets; the game stand-in may load one (nothing is read from disk).
    public sealed class AssetBundle : Object
    {
        static readonly List<AssetBundle> s_loaded = new List<AssetBundle>();
        readonly Dictionary<string, Object> m_assets = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);

        public static AssetBundle Create(string name, IDictionary<string, Object> assets)
        {
            AssetBundle b = new AssetBundle { name = name };
            foreach (KeyValuePair<string, Object> p in assets) b.m_assets[p.Key] = p.Value;
            s_loaded.Add(b);
            return b;
        }

        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles() => s_loaded.FindAll(b => b != null);
        public bool Contains(string name) => m_assets.ContainsKey(name);
        // An image asked for as a sprite comes as a sprite over the whole texture, as an imported picture does.
        public Object LoadAsset(string name, Type type) => !m_assets.TryGetValue(name, out Object o) ? null
            : type == typeof(Sprite) && o is Texture2D t ? Sprite.Create(t, new Rect(0f, 0f, t.width, t.height), new Vector2(0.5f, 0.5f), 100f)
            : type.IsInstanceOfType(o) ? o : null;
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        static ScriptableObject CreateInstance(Type type)
        {
            ScriptableObject o = (ScriptableObject)Activator.CreateInstance(type, true);
            Messages.Send(o, "Awake");
            Messages.Send(o, "OnEnable");
            return o;
        }
    }

    public enum WeightedMode { None, In, Out, Both }

    public struct Keyframe
    {
        public float time, value, inTangent, outTangent, inWeight, outWeight;
        public WeightedMode weightedMode;
    }

    public enum WrapMode { ClampForever = 8 }

    [Serializable]
    public class AnimationCurve
    {
        public Keyframe[] keys = Array.Empty<Keyframe>();
        public WrapMode preWrapMode = WrapMode.ClampForever;
        public WrapMode postWrapMode = WrapMode.ClampForever;
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerCenter, LowerRight }

    [Serializable]
    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
    }

    public enum RuntimePlatform { OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13 }
    public enum ColorSpace { Linear = 1 }
    public enum RenderTextureFormat { ARGB32 = 0 }

    public static class QualitySettings
    {
        public static ColorSpace activeColorSpace { get; set; } = ColorSpace.Linear;
    }

    public static class SystemInfo
    {
        // The stand-in draws nothing; the host may say there is no graphics device (as a batch-mode server).
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get; set; } = Rendering.GraphicsDeviceType.Vulkan;
    }

    public static class RenderSettings
    {
        public static bool fog;
        public static Rendering.AmbientMode ambientMode;
        public static Color ambientLight;
        public static float reflectionIntensity = 1f;
        public static Rendering.DefaultReflectionMode defaultReflectionMode;
        public static Texture customReflectionTexture;
    }

    public static class Graphics
    {
        // Nothing is drawn; a blit leaves the target as it is.
        public static void Blit(Texture source, RenderTexture dest) { }
    }

    public static class AudioListener
    {
        public static float volume { get; set; } = 1f;
    }

    public static class ColorUtility
    {
        static string Hex(float f) => ((byte)MathF.Round(Mathf.Clamp01(f) * 255f)).ToString("X2");
        public static string ToHtmlStringRGB(Color color) => Hex(color.r) + Hex(color.g) + Hex(color.b);
        public static string ToHtmlStringRGBA(Color color) => ToHtmlStringRGB(color) + Hex(color.a);

        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = Color.black;
            if (string.IsNullOrEmpty(htmlString)) return false;
            // Any string without a leading '#' fails here, whereas Unity also accepts colour names
            // such as "red" or "blue".
            if (htmlString[0] != '#') return false;
            string s = htmlString.Substring(1);
            if (s.Length == 3 || s.Length == 4)
            {
                string wide = "";
                foreach (char c in s) wide += new string(c, 2);
                s = wide;
            }
            if ((s.Length != 6 && s.Length != 8) || !uint.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v)) return false;
            if (s.Length == 6) v = (v << 8) | 0xFF;
            color = new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
            return true;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4, Vulkan = 21 }
    public enum ShadowCastingMode { Off, On }
    public enum AmbientMode { Flat = 3 }
    public enum DefaultReflectionMode { Skybox, Custom }
}

namespace UnityEngine.TextCore.LowLevel
{
    // src names this namespace in a using; nothing in it is called.
    public enum GlyphRenderMode { }
}
