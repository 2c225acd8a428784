// Stand-in of the Unity engine (UnityEngine), which is not served here: the object and component
// model, the maths, textures and IMGUI that GlobalVoiceM and the game stand-in call. It renders
// nothing and plays no sound; GUI calls record what they would draw for the host to read.
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    /// <summary>
    /// Unity also has Directional and area lights, and numbers Point 2, not 1, so an int cast of
    /// these values differs from Unity.
    /// </summary>
    public enum LightType { Spot, Point }
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FontStyle { Normal, Bold }
    public enum TextClipping { Overflow, Clip }
    public enum TextAnchor { MiddleLeft, MiddleCenter, MiddleRight }
    public enum EventType { KeyDown, KeyUp, Repaint }
    /// <summary>
    /// Numbered from 0 in declaration order, unlike Unity's KeyCode, where Space is 32 and the
    /// letters follow ASCII, so int casts do not match.
    /// </summary>
    public enum KeyCode
    {
        None, Space, Tab, Escape, Return, LeftShift, LeftControl, LeftAlt, UpArrow, DownArrow, LeftArrow, RightArrow,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    [System.AttributeUsage(System.AttributeTargets.Class)]
    public class DefaultExecutionOrder : System.Attribute
    {
        public int order;
        public DefaultExecutionOrder(int order) { this.order = order; }
    }

    public class Object
    {
        // Every object made, as the engine knows them; the Find calls and Resources read it.
        static readonly List<Object> all = new List<Object>();

        public Object() { all.Add(this); }
        public virtual string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        /// <summary>
        /// Stand-in only: forgets every object, so a host can start a new scene.
        /// </summary>
        public static void ForgetAll() { all.Clear(); }

        // Objects of type t: every one, or only the components in the scene.
        internal static List<Object> All(System.Type t, bool assets)
        {
            List<Object> r = new List<Object>();
            foreach (Object o in all)
                if (t.IsInstanceOfType(o) && (assets || o is Component)) r.Add(o);
            return r;
        }

        public static Object[] FindObjectsOfType(System.Type t) { return All(t, false).ToArray(); }
        public static T[] FindObjectsOfType<T>() where T : Object { return All(typeof(T), false).ConvertAll(o => (T)o).ToArray(); }
        public static Object FindObjectOfType(System.Type t) { List<Object> r = All(t, false); return r.Count > 0 ? r[0] : null; }
    }

    public static class Resources
    {
        public static Object[] FindObjectsOfTypeAll(System.Type t) { return Object.All(t, true).ToArray(); }
        public static T[] FindObjectsOfTypeAll<T>() where T : Object { return Object.All(typeof(T), true).ConvertAll(o => (T)o).ToArray(); }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> comps = new List<Component>();

        public GameObject(string name) { this.name = name; AddComponent<Transform>(); }
        public Transform transform { get { return (Transform)comps[0]; } }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        /// <summary>
        /// Makes the component on this object and calls its Awake at once, as Unity does.
        /// </summary>
        public Component AddComponent(System.Type t)
        {
            Component c = (Component)System.Activator.CreateInstance(t, true);
            c.gameObject = this;
            comps.Add(c);
            MethodInfo awake = t.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // Only Awake is called here; Unity would also call OnEnable at once on an active
            // object.
            if (awake != null) awake.Invoke(c, null);
            return c;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (Component c in comps) if (c is T) return c as T;
            return null;
        }

        public T[] GetComponents<T>() where T : class
        {
            List<T> r = new List<T>();
            foreach (Component c in comps) if (c is T) r.Add(c as T);
            return r.ToArray();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }

        public T GetComponent<T>() where T : class { return gameObject.GetComponent<T>(); }

        public T GetComponentInParent<T>() where T : class
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return null;
        }

        // No object is ever inactive here, so includeInactive changes nothing.
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
        {
            List<T> r = new List<T>();
            Collect(transform, r);
            return r.ToArray();
        }

        static void Collect<T>(Transform t, List<T> r) where T : class
        {
            r.AddRange(t.gameObject.GetComponents<T>());
            foreach (Transform ch in t.children) Collect(ch, r);
        }
    }

    public class Transform : Component
    {
        Transform par;
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent
        {
            get { return par; }
            set
            {
                if (par != null) par.children.Remove(this);
                par = value;
                if (par != null) par.children.Add(this);
            }
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public bool orthographic { get; set; }
        public static Camera[] allCameras { get { return System.Array.FindAll(FindObjectsOfType<Camera>(), c => c.enabled); } }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public Color color { get; set; } = Color.white;
    }

    public class AudioSource : Behaviour
    {
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float dopplerLevel { get; set; } = 1f;
        public bool mute { get; set; }
    }

    public class AudioLowPassFilter : Behaviour { }

    public class AudioEchoFilter : Behaviour
    {
        public float delay { get; set; } = 500f;
        public float decayRatio { get; set; } = 0.5f;
        public float dryMix { get; set; } = 1f;
        public float wetMix { get; set; } = 1f;
    }

    public static class Time
    {
        // Set by the host's frame loop.
        public static float deltaTime { get; set; }
        public static float unscaledTime { get; set; }
    }

    public static class Screen
    {
        // A 1080p screen unless the host sets another size.
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Random
    {
        static readonly System.Random rng = new System.Random();
        /// <summary>
        /// NextDouble never returns 1, while Unity's Random.value can return both 0 and 1.
        /// </summary>
        public static float value { get { return (float)rng.NextDouble(); } }
    }

    public static class Mathf
    {
        public static float Min(float a, float b) { return a < b ? a : b; }
        public static float Max(float a, float b) { return a > b ? a : b; }
        public static float Abs(float a) { return System.Math.Abs(a); }
        public static float Sqrt(float a) { return (float)System.Math.Sqrt(a); }
        public static float Pow(float a, float p) { return (float)System.Math.Pow(a, p); }
        public static float Exp(float a) { return (float)System.Math.Exp(a); }
        public static float Sin(float a) { return (float)System.Math.Sin(a); }
        public static float Clamp(float v, float lo, float hi) { return v < lo ? lo : v > hi ? hi : v; }
        public static float Clamp01(float v) { return Clamp(v, 0f, 1f); }
        public static float Lerp(float a, float b, float t) { return a + (b - a) * Clamp01(t); }

        public static float SmoothStep(float from, float to, float t)
        {
            t = Clamp01(t);
            t = t * t * (3f - 2f * t);
            return from + (to - from) * t;
        }

        // Equal within a relative tolerance, so values written and read back as floats still match.
        public static bool Approximately(float a, float b)
        {
            return Abs(b - a) < Max(1e-6f * Max(Abs(a), Abs(b)), 1e-37f);
        }

        /// <summary>
        /// Smooth value noise in 0..1: pseudo-random values at whole-number points, blended with
        /// smoothstep weights between them.
        /// </summary>
        public static float PerlinNoise(float x, float y)
        {
            int xi = (int)System.Math.Floor(x), yi = (int)System.Math.Floor(y);
            float fx = SmoothStep(0f, 1f, x - xi), fy = SmoothStep(0f, 1f, y - yi);
            return Lerp(Lerp(Hash(xi, yi), Hash(xi + 1, yi), fx), Lerp(Hash(xi, yi + 1), Hash(xi + 1, yi + 1), fx), fy);
        }

        static float Hash(int x, int y)
        {
            uint h = (uint)(x * 374761393 + y * 668265263);
            h = (h ^ (h >> 13)) * 1274126177u;
            return (h ^ (h >> 16)) / (float)uint.MaxValue;
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion operator *(Quaternion a, Quaternion b)
        {
            return new Quaternion(
                a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
                a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
                a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        }

        // Degrees; Unity turns about z first, then x, then y.
        public static Quaternion Euler(float x, float y, float z)
        {
            float h = (float)System.Math.PI / 360f;
            return Axis(0f, y * h, 0f, y * h) * Axis(x * h, 0f, 0f, x * h) * Axis(0f, 0f, z * h, z * h);
        }

        static Quaternion Axis(float ax, float ay, float az, float half)
        {
            return new Quaternion(Mathf.Sin(ax), Mathf.Sin(ay), Mathf.Sin(az), (float)System.Math.Cos(half));
        }
    }

    public struct Matrix4x4
    {
        /// <summary>
        /// In default(Matrix4x4) this array is null, so any use throws, while Unity's default is
        /// the all-zero matrix.
        /// </summary>
        readonly float[] m;// row-major: m[row * 4 + column]

        Matrix4x4(params float[] v) { m = v; }

        public static Matrix4x4 identity { get { return Scale(new Vector3(1f, 1f, 1f)); } }
        public static Matrix4x4 Scale(Vector3 s) { return new Matrix4x4(s.x, 0, 0, 0, 0, s.y, 0, 0, 0, 0, s.z, 0, 0, 0, 0, 1); }
        public static Matrix4x4 Translate(Vector3 p) { return new Matrix4x4(1, 0, 0, p.x, 0, 1, 0, p.y, 0, 0, 1, p.z, 0, 0, 0, 1); }

        public static Matrix4x4 TRS(Vector3 p, Quaternion q, Vector3 s)
        {
            float x = q.x, y = q.y, z = q.z, w = q.w;
            Matrix4x4 r = new Matrix4x4(
                1 - 2 * (y * y + z * z), 2 * (x * y - z * w), 2 * (x * z + y * w), 0,
                2 * (x * y + z * w), 1 - 2 * (x * x + z * z), 2 * (y * z - x * w), 0,
                2 * (x * z - y * w), 2 * (y * z + x * w), 1 - 2 * (x * x + y * y), 0,
                0, 0, 0, 1);
            return Translate(p) * r * Scale(s);
        }

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            float[] v = new float[16];
            for (int i = 0; i < 16; i++)
                for (int k = 0; k < 4; k++) v[i] += a.m[i / 4 * 4 + k] * b.m[k * 4 + i % 4];
            return new Matrix4x4(v);
        }

        public Vector3 MultiplyPoint3x4(Vector3 p)
        {
            return new Vector3(m[0] * p.x + m[1] * p.y + m[2] * p.z + m[3],
                m[4] * p.x + m[5] * p.y + m[6] * p.z + m[7],
                m[8] * p.x + m[9] * p.y + m[10] * p.z + m[11]);
        }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        /// <summary>
        /// Unity prints labelled x, y, width and height with two decimals; this prints rounded
        /// whole numbers and a WxH size.
        /// </summary>
        public override string ToString() { return "(" + x.ToString("0") + ", " + y.ToString("0") + ", " + width.ToString("0") + "x" + height.ToString("0") + ")"; }
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white { get { return new Color(1f, 1f, 1f); } }
        public override string ToString() { return "RGBA(" + r.ToString("0.00") + ", " + g.ToString("0.00") + ", " + b.ToString("0.00") + ", " + a.ToString("0.00") + ")"; }

        // Hue, saturation and value in 0..1.
        public static Color HSVToRGB(float h, float s, float v)
        {
            float f = (h - (float)System.Math.Floor(h)) * 6f;
            int i = (int)f % 6;
            f -= (int)f;
            float p = v * (1 - s), q = v * (1 - s * f), t = v * (1 - s * (1 - f));
            switch (i)
            {
                case 0: return new Color(v, t, p);
                case 1: return new Color(q, v, p);
                case 2: return new Color(p, v, t);
                case 3: return new Color(p, q, v);
                case 4: return new Color(t, p, v);
                default: return new Color(v, p, q);
            }
        }
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public static class ColorUtility
    {
        /// <summary>
        /// Reads "#RGB", "#RGBA", "#RRGGBB" or "#RRGGBBAA"; anything else fails.
        /// </summary>
        public static bool TryParseHtmlString(string s, out Color c)
        {
            c = new Color(1f, 1f, 1f);
            // Unity also accepts colour names such as "red"; here any text without a leading #
            // fails.
            if (s == null || !s.StartsWith("#")) return false;
            string h = s.Substring(1);
            if (h.Length == 3 || h.Length == 4)
            {
                string d = "";
                foreach (char ch in h) d += new string(ch, 2);
                h = d;
            }
            if (h.Length == 6) h += "FF";
            uint v;
            if (h.Length != 8 || !uint.TryParse(h, System.Globalization.NumberStyles.HexNumber, null, out v)) return false;
            c = new Color((v >> 24) / 255f, (v >> 16 & 255) / 255f, (v >> 8 & 255) / 255f, (v & 255) / 255f);
            return true;
        }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        static Texture2D white;
        Color32[] pixels;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            // format and mipChain are ignored: pixels are always kept as Color32 and there are no
            // mip levels.
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    white = new Texture2D(4, 4, TextureFormat.RGBA32, false);
                    for (int i = 0; i < 16; i++) white.pixels[i] = new Color32(255, 255, 255, 255);
                }
                return white;
            }
        }

        public void SetPixels32(Color32[] px) { pixels = (Color32[])px.Clone(); }
        // Uploads to the graphics card in Unity; there is none here.
        public void Apply() { }
    }

    public class Font : Object
    {
        public Font(string name) { this.name = name; }
    }

    public class Sprite : Object
    {
        public Rect rect { get; set; }
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor;
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState();
        public RectOffset border = new RectOffset(0, 0, 0, 0);
        public FontStyle fontStyle;
        public TextClipping clipping;
        public bool wordWrap;
        public Font font;
        public int fontSize;
        public TextAnchor alignment;

        public GUIStyle() { }

        public GUIStyle(GUIStyle o)
        {
            normal = new GUIStyleState { background = o.normal.background, textColor = o.normal.textColor };
            border = o.border; fontStyle = o.fontStyle; clipping = o.clipping; wordWrap = o.wordWrap;
            font = o.font; fontSize = o.fontSize; alignment = o.alignment;
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle { wordWrap = true, clipping = TextClipping.Clip };
    }

    public class GUIContent
    {
        public string text = "";
        public static GUIContent none { get { return new GUIContent(); } }
    }

    public class Event
    {
        // Set by the host before each OnGUI call.
        public static Event current { get; set; }
        public EventType type;
        public KeyCode keyCode;
    }

    /// <summary>
    /// Stand-in only: one thing GUI would have drawn, a texture or a label's text in its font,
    /// with its rect in screen pixels and the GUI.color it was drawn in.
    /// </summary>
    public class GUIDraw
    {
        public Texture texture;
        public string text;
        public Font font;
        public Rect rect;
        public Color color;
    }

    public static class GUI
    {
        /// <summary>
        /// Only stored: drawn keeps call order whatever depth is set to.
        /// </summary>
        public static int depth { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static Color color { get; set; } = Color.white;
        public static GUISkin skin { get; } = new GUISkin();
        // Stand-in only: what has been drawn since the host last cleared it.
        public static readonly List<GUIDraw> drawn = new List<GUIDraw>();

        public static void DrawTexture(Rect r, Texture t) { Record(r, t, null); }
        public static void Box(Rect r, GUIContent c, GUIStyle s) { Record(r, s.normal.background, c.text == "" ? null : c.text); }
        public static void Label(Rect r, string text, GUIStyle s) { Record(r, null, text, s.font); }

        // The rect's corners go through GUI.matrix; the screen rect is the box around them.
        static void Record(Rect r, Texture t, string text, Font font = null)
        {
            float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
            for (int i = 0; i < 4; i++)
            {
                Vector3 p = matrix.MultiplyPoint3x4(new Vector3(r.x + (i % 2) * r.width, r.y + (i / 2) * r.height, 0f));
                x0 = Mathf.Min(x0, p.x); y0 = Mathf.Min(y0, p.y); x1 = Mathf.Max(x1, p.x); y1 = Mathf.Max(y1, p.y);
            }
            drawn.Add(new GUIDraw { texture = t, text = text, font = font, rect = new Rect(x0, y0, x1 - x0, y1 - y0), color = color });
        }
    }
}
