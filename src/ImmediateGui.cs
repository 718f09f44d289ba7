using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Small GUI helpers the mods share so their menus look the same, with a hit test of their own
/// that runs off a mouse snapshot.
/// </summary>
internal static class ImmediateGui
{
    // mouse position + a click pulse from the host's FrameShare, captured once a frame; every hit
    // test runs off that snapshot
    private static Vector2 _mouse;
    /// <summary>
    /// Set on the frame a pulse arrives and cleared by Capture two frames later if nobody claims
    /// it. A pulse on frame 100 still counts on 101 and lapses on 102.
    /// </summary>
    private static bool _click;
    private static int _clickFrame;
    public static void Capture()
    {
        // Capture must run once a frame before any hit test, since Hover and Click only read this
        // snapshot.
        Schedule2.FrameShare.Mouse(out _mouse, out bool pulled);
        if (pulled) { _click = true; _clickFrame = Time.frameCount; }
        else if (_click && Time.frameCount - _clickFrame > 1) { _click = false; }
    }

    public static bool Hover(Rect r)
    {
        return r.Contains(_mouse);
    }

    /// <summary>
    /// One click per press, consumed by the first rectangle under the mouse that asks about it.
    /// </summary>
    public static bool Click(Rect r)
    {
        if (!_click || !r.Contains(_mouse))
        {
            return false;
        }
        // The first rectangle to claim the click clears it, so overlapping rectangles asked later
        // in the same frame get false.
        _click = false;
        return true;
    }

    // One solid-colour style per colour, made once (Label(rect, "", style) paints only its
    // background). Fitted sizes are memoised per (text, size, rect), and text styles are cached
    // with size, anchor, weight and wrap folded into the key. Both caches are capped, so menus
    // full of changing text cannot grow them without bound.
    private static readonly Dictionary<int, GUIStyle> Styles = new Dictionary<int, GUIStyle>();
    private static readonly Dictionary<int, GUIStyle> Solid = new Dictionary<int, GUIStyle>();
    private static readonly Dictionary<string, int> FitCache = new Dictionary<string, int>();

    private static GUIStyle SolidStyle(Color c)
    {
        // Each channel is clamped to 0..1 and rounded to 0..255, so out-of-range colours share a
        // style with their clamped value. Red (1,0,0,1) becomes r=255, a=255.
        int r = (int)(System.Math.Clamp(c.r, 0f, 1f) * 255f + 0.5f), g = (int)(System.Math.Clamp(c.g, 0f, 1f) * 255f + 0.5f), b = (int)(System.Math.Clamp(c.b, 0f, 1f) * 255f + 0.5f), a = (int)(System.Math.Clamp(c.a, 0f, 1f) * 255f + 0.5f);
        // RGBA packed into one int, key = 255<<24 | 255 for opaque red. The sign bit may be set,
        // which is fine for a dictionary key.
        int key = (r << 24) | (g << 16) | (b << 8) | a;
        // A style whose texture has been destroyed reads as null and is rebuilt rather than
        // reused.
        if (Solid.TryGetValue(key, out GUIStyle s) && s != null && s.normal.background != null)
        {
            return s;
        }

        // The textures are destroyed before the dictionary is cleared because
        // DontUnloadUnusedAsset keeps them alive after the styles are dropped.
        if (Solid.Count > 600)
        {
            foreach (GUIStyle old in Solid.Values)
            {
                if (old != null && old.normal.background != null) { Object.Destroy(old.normal.background); }
            }
            Solid.Clear();
        }
        var t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        var col = new Color32((byte)r, (byte)g, (byte)b, (byte)a);
        t.SetPixels32(new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Color32>(new[] { col, col, col, col }));
        t.Apply();
        t.hideFlags = HideFlags.DontUnloadUnusedAsset;
        s = new GUIStyle();
        s.normal.background = t;
        s.border = new RectOffset(0, 0, 0, 0);
        s.padding = new RectOffset(0, 0, 0, 0);
        s.margin = new RectOffset(0, 0, 0, 0);
        Solid[key] = s;
        return s;
    }

    /// <summary>
    /// Colours with alpha at or below about 1/255 draw nothing and never create a style.
    /// </summary>
    public static void Fill(Rect r, Color c) { if (c.a > 0.003f) { GUI.Label(r, "", SolidStyle(c)); } }

    public static void Frame(Rect r, Color c, float t = 2f)
    {
        Fill(new Rect(r.x, r.y, r.width, t), c);
        Fill(new Rect(r.x, r.yMax - t, r.width, t), c);
        Fill(new Rect(r.x, r.y, t, r.height), c);
        Fill(new Rect(r.xMax - t, r.y, t, r.height), c);
    }

    // Largest font size <=size whose text fits. An overcrowded label shrinks, down to a floor,
    // rather than pushing into its neighbours.
    private static int FitSize(Rect r, string text, GUIStyle style, int size)
    {
        // Empty text or a rect under 4 px has nothing to measure, and size 9 or less is already at
        // the floor.
        if (string.IsNullOrEmpty(text) || r.width <= 4f || r.height <= 4f || size <= 9) { return size; }
        string key = string.Concat(text, "\x1", size, "\x1", (int)r.width, "\x1", (int)r.height, "\x1", style.wordWrap ? 1 : 0, (int)style.fontStyle);
        if (FitCache.TryGetValue(key, out int cached)) { return cached; }
        int fitted = size;
        try
        {
            var c = new GUIContent(text);
            // Floor is 55% of the requested size but never under 9. Size 24 gives 13, and size 17
            // gives 9.
            int floor = System.Math.Max(9, (int)(size * 0.55f));
            // If nothing fits, the loop stops at the floor and returns it anyway.
            for (; fitted > floor; fitted--)
            {
                style.fontSize = fitted;
                // Wrapped text fits when its height fits. Text without a space cannot wrap, so it
                // must also fit the width.
                bool fits = !style.wordWrap
                    ? style.CalcSize(c).x <= r.width + 2f
                    : style.CalcHeight(c, r.width) <= r.height + 2f && (text.IndexOf(' ') >= 0 || style.CalcSize(c).x <= r.width + 2f);
                if (fits) { break; }
            }
        }
        catch
        {
            fitted = size;
        }
        // The style is shared through the Styles cache, so its size is put back after measuring.
        style.fontSize = size;
        if (FitCache.Count > 3000) { FitCache.Clear(); }
        FitCache[key] = fitted;
        return fitted;
    }

    public static void Text(Rect r, string s, int size, Color c, TextAnchor a = TextAnchor.MiddleCenter, bool bold = true, bool wrap = true)
    {
        // TextAnchor runs 0..8, so anchor*4 plus the two flags stays under 64 and keys never
        // collide. Size 17, MiddleCenter, bold, wrap gives 1088+16+2+1 = 1107.
        int key = size * 64 + (int)a * 4 + (bold ? 2 : 0) + (wrap ? 1 : 0);
        if (!Styles.TryGetValue(key, out GUIStyle style) || style == null)
        {
            style = new GUIStyle(GUI.skin.label) { fontSize = size, alignment = a, fontStyle = bold ? FontStyle.Bold : FontStyle.Normal, wordWrap = wrap };
            Styles[key] = style;
        }
        // Colour is set on every call because it is not part of the key.
        style.normal.textColor = c;
        string text = s ?? "";
        style.fontSize = FitSize(r, text, style, size);  // shrinks to fit the rect
        GUI.Label(r, text, style);
        style.fontSize = size;  // back to the cached default
    }

    /// <summary>Standard button (fills and border, hover, gated). True on the frame it was clicked.</summary>
    public static bool Button(Rect r, string label, bool enabled = true, bool selected = false, int size = 17)
    {
        bool hot = enabled && Hover(r);
        Color fill = !enabled ? new Color(0.18f, 0.18f, 0.20f, 0.9f)
            : selected ? new Color(0.85f, 0.65f, 0.20f, 0.97f)
            : hot ? new Color(0.36f, 0.32f, 0.46f, 0.97f) : new Color(0.24f, 0.22f, 0.30f, 0.95f);
        Fill(r, fill);
        Frame(r, enabled ? new Color(1f, 1f, 1f, hot ? 0.55f : 0.25f) : new Color(1f, 1f, 1f, 0.08f), 2f);
        Text(r, label, size, !enabled ? new Color(0.5f, 0.5f, 0.55f) : selected ? Color.black : Color.white, TextAnchor.MiddleCenter, true, true);
        // A disabled button never calls Click, so the click stays available to whatever else is
        // under the mouse.
        return enabled && Click(r);
    }
}
