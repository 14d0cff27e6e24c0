// Plain stand-in for the Unity engine, so the plug-in builds and runs without the game. It holds
// only the members the plug-in calls, with their real signatures. Nothing is drawn: renderers,
// meshes, materials and textures keep the values they are given. Engine.Step plays one frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        private bool _alive = true;

        public Object() { Live.Add(this); }

        public string name { get; set; }

        // A destroyed object equals null, as in the engine.
        public static bool operator ==(Object a, Object b)
        {
            bool an = (object)a == null || !a._alive, bn = (object)b == null || !b._alive;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return o != null; }
        public override bool Equals(object o) { return ReferenceEquals(this, o); }
        public override int GetHashCode() { return base.GetHashCode(); }

        public static Object[] FindObjectsOfType(Type type) { return Live.Where(type.IsInstanceOfType).ToArray(); }

        // Destroying a GameObject destroys its components and child GameObjects, and each
        // MonoBehaviour among them gets OnDisable.
        public static void Destroy(Object obj)
        {
            // Destruction here happens at once and removes the object from Live immediately; Unity
            // defers it until after the current frame's Update loop.
            if (!obj) return;
            obj._alive = false;
            Live.Remove(obj);
            var go = obj as GameObject;
            // obj is already marked destroyed, so the engine's == would call it null here.
            if ((object)go != null)
                foreach (var o in Live.ToArray())
                {
                    var c = o as Component;
                    if (c != null && ReferenceEquals(c.gameObject, go)) Destroy(c);
                    var child = o as GameObject;
                    if (child != null && ReferenceEquals(child.transform.parent, go.transform)) Destroy(child);
                }
            // Only OnDisable is called; Unity also calls OnDestroy, which this stub never does.
            if (obj is MonoBehaviour) Engine.Call(obj, "OnDisable");
        }
    }

    public sealed class GameObject : Object
    {
        public GameObject(string name) { this.name = name; transform = AddComponent<Transform>(); }

        public Transform transform { get; private set; }

        // A new MonoBehaviour's Awake runs at once.
        public T AddComponent<T>() where T : Component
        {
            var c = Activator.CreateInstance<T>();
            c.gameObject = this;
            // Only Awake runs here; Unity also calls OnEnable and, before the first Update, Start,
            // which this stub never calls.
            if (c is MonoBehaviour) Engine.Call(c, "Awake");
            return c;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
    }

    public class Transform : Component
    {
        internal Transform parent;
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; }
        public Vector3 localScale { get; set; }
        /// <summary>
        /// worldPositionStays is ignored and position is one plain value with no parent offset,
        /// unlike Unity, where a child's world position follows its parent.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays) { parent = p; }
    }

    public class Behaviour : Component { }
    public class MonoBehaviour : Behaviour { }

    // The engine's main loop, one frame a call: the clock moves on by the step, then every live
    // MonoBehaviour gets Update, then OnGUI, found by name as the engine finds them.
    public static class Engine
    {
        public static void Step(float seconds)
        {
            Time.time += seconds;
            foreach (var b in Object.Live.OfType<MonoBehaviour>().ToArray()) if (b) Call(b, "Update");
            GUI.Labels.Clear();
            // OnGUI is called once per frame here; Unity may call it several times per frame, once
            // per GUI event.
            foreach (var b in Object.Live.OfType<MonoBehaviour>().ToArray()) if (b) Call(b, "OnGUI");
        }

        internal static void Call(Object o, string method)
        {
            var m = o.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (m != null) m.Invoke(o, null);
        }
    }

    public class Time
    {
        public static float time { get; internal set; }
    }

    public class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogWarning(object message) { Console.WriteLine(message); }
    }

    public sealed class Camera : Behaviour
    {
        /// <summary>
        /// Gives the first live camera whatever its tag or enabled state, unlike Unity, which
        /// returns the first enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main { get { return Object.Live.OfType<Camera>().FirstOrDefault(); } }

        // A pinhole at the camera's position looking along +z, 60° vertical field of view, on a
        // 1920×1080 screen. z is the depth: zero or less is behind the camera.
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            // The camera's rotation is ignored, unlike Unity.
            var d = p - transform.position;
            float f = 540f / (float)Math.Tan(Math.PI / 6);
            return new Vector3(960f + f * d.x / d.z, 540f + f * d.y / d.z, d.z);
        }
    }

    public sealed class Screen
    {
        /// <summary>
        /// Always 1080, unlike Unity, which reports the current screen height.
        /// </summary>
        public static int height { get { return 1080; } }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 up { get { return new Vector3(0f, 1f, 0f); } }
        public float sqrMagnitude { get { return x * x + y * y + z * z; } }
        public float magnitude { get { return (float)Math.Sqrt(sqrMagnitude); } }
        public static float Distance(Vector3 a, Vector3 b) { return (a - b).magnitude; }
        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public float magnitude { get { return (float)Math.Sqrt(x * x + y * y); } }
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        // Turns +z to face forward with the world's up kept: a pitch about x, then a yaw about y.
        public static Quaternion LookRotation(Vector3 forward)
        {
            double yaw = Math.Atan2(forward.x, forward.z) / 2, pitch = -Math.Asin(forward.y / forward.magnitude) / 2;
            return new Quaternion
            {
                x = (float)(Math.Cos(yaw) * Math.Sin(pitch)), y = (float)(Math.Sin(yaw) * Math.Cos(pitch)),
                z = (float)(-Math.Sin(yaw) * Math.Sin(pitch)), w = (float)(Math.Cos(yaw) * Math.Cos(pitch))
            };
        }
    }

    public struct Mathf
    {
        public const float PI = (float)Math.PI;
        // Math.Round rounds half to even, as the engine does: 2.5 gives 2.
        public static int RoundToInt(float f) { return (int)Math.Round(f); }
        public static float Pow(float f, float p) { return (float)Math.Pow(f, p); }
        public static float Clamp01(float value) { return value < 0f ? 0f : value > 1f ? 1f : value; }
        public static float Exp(float power) { return (float)Math.Exp(power); }
        public static float Max(float a, float b) { return a > b ? a : b; }
        public static float Sin(float f) { return (float)Math.Sin(f); }
        public static float Cos(float f) { return (float)Math.Cos(f); }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public static Color white { get { return new Color(1f, 1f, 1f); } }
        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
    }

    // ---- rendering: values kept, nothing drawn -----------------------------

    public sealed class Shader : Object
    {
        /// <summary>
        /// Any name gives a new shader here; Unity returns null for a shader it can't find.
        /// </summary>
        public static Shader Find(string name) { return new Shader { name = name }; }
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Clamp = 1 }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { }
        public void SetPixel(int x, int y, Color color) { }
        public void Apply() { }
    }

    public class Material : Object
    {
        /// <summary>
        /// The shader argument is ignored and not kept.
        /// </summary>
        public Material(Shader shader) { }
        public Texture mainTexture { get; set; }
        public int renderQueue { get; set; }
        public Color color { get; set; }
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices { get; set; }
        public Vector2[] uv { get; set; }
        public int[] triangles { get; set; }
        public void RecalculateBounds() { }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public Material sharedMaterial { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
    }

    public class MeshRenderer : Renderer { }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] _positions = new Vector3[0];
        public bool useWorldSpace { get; set; }
        public bool loop { get; set; }
        public float widthMultiplier { get; set; }
        public int positionCount { get { return _positions.Length; } set { Array.Resize(ref _positions, value); } }
        public void SetPosition(int index, Vector3 position) { _positions[index] = position; }
    }

    // ---- immediate-mode GUI ------------------------------------------------

    public enum FontStyle { Bold = 1 }
    public enum TextAnchor { MiddleCenter = 4 }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height) : this() { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float x { get; set; }
        public float y { get; set; }
        public float width { get; set; }
        public float height { get; set; }
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; }
    }

    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; normal.textColor = other.normal.textColor; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public GUIStyleState normal { get; } = new GUIStyleState();
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
    }

    public class GUI
    {
        // What OnGUI drew this frame, each text with its rect, so a host can read the screen.
        public static readonly List<(Rect rect, string text)> Labels = new List<(Rect rect, string text)>();
        public static GUISkin skin { get; } = new GUISkin();
        public static Color color { get; set; } = Color.white;
        public static void Label(Rect position, string text, GUIStyle style) { Labels.Add((position, text)); }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0 }
}
