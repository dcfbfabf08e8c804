// Plain stand-in for UnityEngine (not the engine): value types, objects and textures, the log hook,
// screen, frame count, clipboard and MonoBehaviour. There is no renderer or player loop; the host sets
// Time.frameCount, Screen and the clipboard and runs the components itself.

using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine
{
    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }

        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f, 1f);
        public static Color clear => new Color(0f, 0f, 0f, 0f);

        public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public static Vector2 zero => default;

        public override string ToString() => $"({x:F2}, {y:F2})";
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }

        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;

        public bool Contains(Vector2 point) => point.x >= xMin && point.x < xMax && point.y >= yMin && point.y < yMax;
    }

    public class Object : Il2CppObjectBase
    {
        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }

        public string name { get; set; } = "";
    }

    public class Texture : Object
    {
        public int width { get; set; }
        public int height { get; set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D() { }
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
    }

    /// <summary>Unity's image decoding, here reduced to reading the size from a PNG header.</summary>
    public static class ImageConversion
    {
        /// <summary>True for PNG data, whose width and height go into the texture; false for anything else.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            byte[] png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            if (tex == null || data == null || data.Length < 24 || !data.AsSpan(0, 8).SequenceEqual(png)) return false;
            tex.width = (int)System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(16, 4));
            tex.height = (int)System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(20, 4));
            return true;
        }
    }

    public class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        /// <summary>Every URL the plug-in asked to open, in order (nothing is opened).</summary>
        public static readonly List<string> OpenedUrls = new();

        public static void OpenURL(string url) { lock (OpenedUrls) OpenedUrls.Add(url); }

        /// <summary>Host side: a message in Unity's log, delivered to logMessageReceived.</summary>
        public static void SendLog(string condition, string stackTrace = "", LogType type = LogType.Log) =>
            logMessageReceived?.Invoke(condition, stackTrace, type);
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Time
    {
        /// <summary>Advanced by the host once a frame.</summary>
        public static int frameCount { get; set; }
    }

    public static class GUIUtility
    {
        /// <summary>The clipboard; the host puts text here for Ctrl+V.</summary>
        public static string systemCopyBuffer { get; set; } = "";
    }

    public class Component : Object
    {
        public Component() { }
        public Component(IntPtr pointer) : base(pointer) { }
    }

    public class Behaviour : Component
    {
        public Behaviour() { }
        public Behaviour(IntPtr pointer) : base(pointer) { }

        public bool enabled { get; set; } = true;
    }

    /// <summary>
    /// As in Unity, a component's per-frame method is a plain <c>void Update()</c> found by name
    /// (any access level); whoever runs the frame calls it (see BasePlugin.UpdateComponents).
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>Named by an alias in the plug-in; no member is used.</summary>
    public static class SceneManager { }
}

namespace UnityEngine.TextCore.Text
{
    /// <summary>An SDF font asset, as FontDefinition can hold one.</summary>
    public class FontAsset : Object { }
}
