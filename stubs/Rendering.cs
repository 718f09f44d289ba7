// Stand-in for the engine's rendering enums (part of the UnityEngine stand-in).
namespace UnityEngine.Rendering;

public enum ShadowCastingMode { Off, On }
public enum RenderQueue { Geometry = 2000, Transparent = 3000 }
public enum BlendMode { One = 1, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
