// Stand-in for the Unity engine: the members the mod and its kit call. Transforms do real TRS maths with
// System.Numerics (row vectors); nothing is drawn. The host sets Time, Input and Camera.main.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;
using N = System.Numerics;

namespace UnityEngine;

public enum HideFlags { DontUnloadUnusedAsset = 32 }
public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube }
public enum TextureFormat { RGBA32 = 4 }
public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
public enum FontStyle { Normal, Bold }
public enum TextAnchor { MiddleCenter = 4 }
public enum KeyCode { E = 101, Mouse0 = 323 }

public struct Vector2
{
    public float x, y;
    public Vector2(float x, float y) { this.x = x; this.y = y; }
}

public struct Vector3
{
    public float x, y, z;
    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    internal N.Vector3 V => new N.Vector3(x, y, z);
    internal static Vector3 Of(N.Vector3 v) => new Vector3(v.X, v.Y, v.Z);
    public static Vector3 zero => default;
    public static Vector3 one => new Vector3(1f, 1f, 1f);
    public static Vector3 forward => new Vector3(0f, 0f, 1f);
    public float magnitude => V.Length();
    public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
    public static float Dot(Vector3 a, Vector3 b) => N.Vector3.Dot(a.V, b.V);
    public static Vector3 MoveTowards(Vector3 from, Vector3 to, float step) { Vector3 d = to - from; return d.magnitude <= step ? to : from + d.normalized * step; }
    public static Vector3 operator +(Vector3 a, Vector3 b) => Of(a.V + b.V);
    public static Vector3 operator -(Vector3 a, Vector3 b) => Of(a.V - b.V);
    public static Vector3 operator -(Vector3 a) => Of(-a.V);
    public static Vector3 operator *(Vector3 a, float f) => Of(a.V * f);
    public static Vector3 operator /(Vector3 a, float f) => Of(a.V / f);
    public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";
}

public struct Quaternion
{
    public float x, y, z, w;
    public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    internal N.Quaternion Q => new N.Quaternion(x, y, z, w);
    private static Quaternion Of(N.Quaternion q) => new Quaternion(q.X, q.Y, q.Z, q.W);
    public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);
    // Yaw-pitch-roll turns z, then x, then y: Unity's order.
    public static Quaternion Euler(float x, float y, float z) => Of(N.Quaternion.CreateFromYawPitchRoll(y * Mathf.Deg2Rad, x * Mathf.Deg2Rad, z * Mathf.Deg2Rad));
    public static Vector3 operator *(Quaternion q, Vector3 v) => Vector3.Of(N.Vector3.Transform(v.V, q.Q));
}

public struct Matrix4x4
{
    internal N.Matrix4x4 M;
    // Unity's a * b applies b first, which is b.M * a.M for row vectors.
    public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) => new Matrix4x4 { M = b.M * a.M };
    public Vector3 MultiplyPoint3x4(Vector3 p) => Vector3.Of(N.Vector3.Transform(p.V, M));
}

public struct Bounds
{
    public Vector3 center, size;
    public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
    public Vector3 min => center - size / 2f;
    public Vector3 max => center + size / 2f;
    public void Encapsulate(Vector3 p) { Vector3 lo = Vector3.Of(N.Vector3.Min(min.V, p.V)), hi = Vector3.Of(N.Vector3.Max(max.V, p.V)); center = (lo + hi) / 2f; size = hi - lo; }
}

public struct Color
{
    public float r, g, b, a;
    public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
    public static Color white => new Color(1f, 1f, 1f);
    public static Color black => new Color(0f, 0f, 0f);
    /// <summary>
    /// Here gamma is a plain 1/2.2 power. Unity's Color.gamma follows the piecewise sRGB curve, so
    /// values differ slightly.
    /// </summary>
    public Color gamma => new Color(MathF.Pow(r, 1f / 2.2f), MathF.Pow(g, 1f / 2.2f), MathF.Pow(b, 1f / 2.2f), a);
}

public struct Color32
{
    public byte r, g, b, a;
    public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    public static implicit operator Color32(Color c) => new Color32(B(c.r), B(c.g), B(c.b), B(c.a));
    public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    private static byte B(float f) => (byte)MathF.Round(Math.Clamp(f, 0f, 1f) * 255f);
}

public static class Mathf
{
    public const float Deg2Rad = MathF.PI / 180f, Rad2Deg = 180f / MathF.PI;
    public static float Max(float a, float b) => MathF.Max(a, b);
    public static float Round(float f) => MathF.Round(f);
    public static float Atan2(float y, float x) => MathF.Atan2(y, x);
}

public static class Time
{
    public static float unscaledTime, deltaTime;
    public static int frameCount;
}

public static class Input
{
    // The keys and buttons pressed this frame
    public static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
    public static Vector2 mousePosition;
    public static bool GetKeyDown(KeyCode k) => Down.Contains(k);
    public static bool GetMouseButtonDown(int button) => Down.Contains(KeyCode.Mouse0 + button);
}

public static class Screen
{
    /// <summary>
    /// Fixed at 1920 by 1080 and writable here; Unity's Screen.width and height are read-only and
    /// report the real window.
    /// </summary>
    public static int width = 1920, height = 1080;
}

public class Object
{
    private static int _ids;
    private readonly int _id = ++_ids;
    internal bool dead;
    public string name;
    public HideFlags hideFlags;
    public int GetInstanceID() => _id;
    /// <summary>
    /// Here the object is destroyed at once; Unity waits until the end of the frame.
    /// </summary>
    public static void Destroy(Object o) { if (o != null) { o.Die(); } }
    internal virtual void Die() { dead = true; }
    // A destroyed object compares equal to null.
    public static bool operator ==(Object a, Object b) => a is null || a.dead ? b is null || b.dead : ReferenceEquals(a, b);
    public static bool operator !=(Object a, Object b) => !(a == b);
}

public class GameObject : Object
{
    private static readonly List<GameObject> All = new List<GameObject>();
    internal readonly List<Component> comps = new List<Component>();
    private readonly Transform _transform;
    // As in the engine, a destroyed object can't be used.
    public Transform transform => dead ? throw new InvalidOperationException(name + " was destroyed") : _transform;
    public GameObject(string name) { this.name = name; _transform = AddComponent<Transform>(); All.Add(this); }
    public T AddComponent<T>() where T : Component, new() { var c = new T { gameObject = this }; comps.Add(c); return c; }
    public T GetComponent<T>() => comps.OfType<T>().FirstOrDefault();
    /// <summary>
    /// The flag is ignored because nothing here can be inactive; Unity skips inactive children when
    /// it is false.
    /// </summary>
    public T[] GetComponentsInChildren<T>(bool includeInactive) => Tree().SelectMany(g => g.comps.OfType<T>()).ToArray();
    private IEnumerable<GameObject> Tree() => _transform.kids.SelectMany(k => k.gameObject.Tree()).Prepend(this);
    internal override void Die() { foreach (GameObject g in Tree().ToList()) { g.dead = true; All.Remove(g); } _transform.SetParent(null, false); }
    public static GameObject Find(string name) => All.FirstOrDefault(g => g.name == name);

    public static GameObject CreatePrimitive(PrimitiveType type)
    {
        var g = new GameObject(type.ToString());
        // Cylinders and capsules are 2 tall, all are 1 across.
        float h = type == PrimitiveType.Cylinder || type == PrimitiveType.Capsule ? 2f : 1f;
        // The mesh has bounds but no vertices, and the collider is a bare Collider. Unity gives
        // real geometry and a Box, Sphere or Capsule collider.
        g.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, new Vector3(1f, h, 1f)) };
        g.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit"));
        g.AddComponent<Collider>();
        return g;
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public T GetComponent<T>() => gameObject.GetComponent<T>();
    internal override void Die() { dead = true; gameObject.comps.Remove(this); }
}

public class Transform : Component
{
    internal readonly List<Transform> kids = new List<Transform>();
    public Vector3 localPosition;
    public Quaternion localRotation = Quaternion.identity;
    public Vector3 localScale = Vector3.one;
    public Transform parent { get; private set; }
    public int childCount => kids.Count;
    public Transform GetChild(int i) => kids[i];

    // Every caller keeps the local values (worldPositionStays false).
    public void SetParent(Transform p, bool worldPositionStays)
    {
        parent?.kids.Remove(this);
        parent = p;
        p?.kids.Add(this);
    }

    private N.Matrix4x4 World => N.Matrix4x4.CreateScale(localScale.V) * N.Matrix4x4.CreateFromQuaternion(localRotation.Q) * N.Matrix4x4.CreateTranslation(localPosition.V) * (parent?.World ?? N.Matrix4x4.Identity);
    public Matrix4x4 localToWorldMatrix => new Matrix4x4 { M = World };
    public Matrix4x4 worldToLocalMatrix { get { N.Matrix4x4.Invert(World, out N.Matrix4x4 m); return new Matrix4x4 { M = m }; } }
    public Vector3 position => Vector3.Of(World.Translation);
    public Vector3 forward => Vector3.Of(N.Vector3.Normalize(N.Vector3.TransformNormal(N.Vector3.UnitZ, World)));
}

public class Mesh : Object
{
    public Vector3[] vertices;
    public int[] triangles;
    public Bounds bounds;
    public void RecalculateBounds() { bounds = new Bounds(vertices[0], Vector3.zero); foreach (Vector3 v in vertices) { bounds.Encapsulate(v); } }
}

public class MeshFilter : Component { public Mesh sharedMesh; }
public class Collider : Component { }

public class Renderer : Component
{
    public Material[] sharedMaterials = new Material[0];
    public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
    public Material sharedMaterial { get => sharedMaterials.FirstOrDefault(); set => sharedMaterials = new[] { value }; }
}
public class MeshRenderer : Renderer { }

public class Light : Component { public float range = 10f; }

public class Shader : Object
{
    internal string[] properties;
    // Every shader here is the lit one, with its properties.
    public static Shader Find(string name) => new Shader { name = name, properties = new[] { "_BaseColor", "_Metallic", "_Smoothness", "_Surface", "_Blend", "_AlphaClip", "_SrcBlend", "_DstBlend", "_SrcBlendAlpha", "_DstBlendAlpha", "_ZWrite" } };
}

public class Material : Object
{
    public Shader shader;
    public Color color = Color.white;
    public int renderQueue = (int)RenderQueue.Geometry;
    public Material(Shader s) { shader = s; }
    public Material(Material m) { shader = m.shader; color = m.color; renderQueue = m.renderQueue; name = m.name; }
    public bool HasProperty(string p) => shader.properties.Contains(p);
    // Nothing is drawn, so no setting is kept.
    public void SetFloat(string p, float v) { }
    public void SetColor(string p, Color c) { }
    public void EnableKeyword(string k) { }
    public void DisableKeyword(string k) { }
    public void SetOverrideTag(string tag, string v) { }
    public void SetShaderPassEnabled(string pass, bool on) { }
}

public class Texture : Object
{
    public int width, height;
    internal Color32[] px;
    protected Texture(int width, int height) { this.width = width; this.height = height; px = new Color32[width * height]; }
}

public class Texture2D : Texture
{
    public Texture2D(int width, int height, TextureFormat format, bool mipChain) : base(width, height) { }
    public void SetPixels32(Il2CppStructArray<Color32> colors) { px = (Color32[])colors.Items.Clone(); }
    /// <summary>
    /// The whole active target is copied whatever the rectangle and offset. Unity reads only the
    /// given rectangle, placed at x, y.
    /// </summary>
    public void ReadPixels(Rect source, int x, int y) { px = (Color32[])RenderTexture.active.px.Clone(); }
    public void Apply() { }
    /// <summary>
    /// Out-of-range coordinates throw here; Unity clamps or repeats them according to the wrap
    /// mode.
    /// </summary>
    public Color GetPixel(int x, int y) => px[y * width + x];
}

public class RenderTexture : Texture
{
    public static RenderTexture active;
    public RenderTexture(int width, int height, int depth) : base(width, height) { }
}

public class Sprite : Object
{
    public Texture2D texture;
    public static Sprite Create(Texture2D t, Rect r, Vector2 pivot) => new Sprite { texture = t };
}

public class Camera : Component
{
    public static Camera main;
    public Color backgroundColor;
    public CameraClearFlags clearFlags;
    public RenderTexture targetTexture;
    // No geometry is drawn: the target is only cleared to the background colour.
    public void Render() { Array.Fill(targetTexture.px, (Color32)backgroundColor); }
}

public struct Rect
{
    public float x, y, width, height;
    public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    public float xMax => x + width;
    public float yMax => y + height;
    public bool Contains(Vector2 p) => p.x >= x && p.x < xMax && p.y >= y && p.y < yMax;
}

/// <summary>
/// The offsets are dropped here; Unity's RectOffset keeps left, right, top and bottom.
/// </summary>
public class RectOffset { public RectOffset(int left, int right, int top, int bottom) { } }
public class GUIStyleState { public Texture2D background; public Color textColor; }
public class GUIContent { public string text; public GUIContent(string text) { this.text = text; } }
public class GUISkin { public GUIStyle label = new GUIStyle(); }

public class GUIStyle
{
    public GUIStyleState normal = new GUIStyleState();
    public RectOffset border, padding, margin;
    public int fontSize;
    public TextAnchor alignment;
    public FontStyle fontStyle;
    public bool wordWrap;
    public GUIStyle() { }
    /// <summary>
    /// Only font size, alignment, style and wrapping are copied. Unity's copy constructor copies
    /// every setting, including the normal state and offsets.
    /// </summary>
    public GUIStyle(GUIStyle o) { fontSize = o.fontSize; alignment = o.alignment; fontStyle = o.fontStyle; wordWrap = o.wordWrap; }
    // A fixed width per character stands in for the font: half the size each, lines 1.2 sizes tall.
    public Vector2 CalcSize(GUIContent c) => new Vector2(c.text.Length * fontSize * 0.5f, fontSize * 1.2f);
    public float CalcHeight(GUIContent c, float width) => MathF.Ceiling(CalcSize(c).x / width) * fontSize * 1.2f;
}

public static class GUI
{
    public static GUISkin skin = new GUISkin();
    // What was drawn this frame
    public static readonly List<(Rect rect, string text, int size)> Drawn = new List<(Rect, string, int)>();
    public static void Label(Rect r, string text, GUIStyle style) { Drawn.Add((r, text, style.fontSize)); }
}
