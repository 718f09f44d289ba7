/*
 * Registers a buildable tank and bagged fish for sale with the shared WoodKit catalog at startup,
 * and builds their models from embedded glb files or, for catches from the fishing mod, from that
 * mod's assembly resources. OnInitializeMelon must run first: it sets up the price preference,
 * adds catalog entries whose model callbacks call FishBag and LoadFish, and wires the tank's use
 * and held-item callbacks to Tank. Each frame OnUpdate hands off to Tank.Update only when
 * WoodKit.Host.Update allows it, and both loading and unloading a save reset Tank. LoadFish sizes
 * and centres every model through Bounds, and Glass hands out shared transparent materials cached
 * by key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;
using BELVIVIK.ElleFen;
using Object = UnityEngine.Object;
using WoodKit = BELVIVIK.WoodKit;

[assembly: MelonInfo(typeof(Aquarium.AqCore), "Fish Tank and Aquarium", "1.0.0", "BELVIVIK")]

namespace Aquarium;

// Fish Tank and Aquarium: a buildable aquarium you stock with fish. Tanks and fish come from the
// hardware stores, and with Gone Fishing installed your own catches can go in too.
// Built on the shared WoodKit.
//   A tank holds 12 fish. Hold a fish and press E at the tank to add it.
public sealed class AqCore : MelonMod
{
    /// <summary>
    /// Time of the last logged update error; starting at -100 lets the first error log at once.
    /// </summary>
    private static float _warnedAt = -100f;
    /// <summary>
    /// Instance ids of materials already gamma-corrected by Load, so a material shared by several
    /// loads is corrected only once.
    /// </summary>
    private static readonly HashSet<int> Fixed = new HashSet<int>();

    internal const string TankId = "aq_tank";

    /// <summary>
    /// Set in OnInitializeMelon; until then the price multiplier falls back to 1.
    /// </summary>
    private static MelonPreferences_Entry<float> _price;

    // True when Gone Fishing is loaded in this game, so the tank sells and accepts its catches.
    internal static bool FishingInstalled => AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == "EldeLio.GoneFishing");

    /// <summary>A fish this mod stocks, ours or a catch from Gone Fishing.</summary>
    internal sealed class Kind
    {
        public string Id, Name, Model, Desc;
        /// <summary>
        /// Price is zero for the fishing kinds, which are never sold here.
        /// </summary>
        public float Price, Size;          // size is the longest side in metres
        public bool FromFishing;
    }
    /// <summary>
    /// Order matters only to KindOf, which returns the first id match.
    /// </summary>
    internal static readonly List<Kind> Kinds = new List<Kind>
    {
        new Kind { Id = "aq_goldfish", Name = "Goldfish", Model = "AQ_Goldfish.glb", Price = 15f, Size = 0.11f, Desc = "A bright orange goldfish in a bag of water. Add it to an aquarium." },
        new Kind { Id = "aq_tetra", Name = "Neon Tetra", Model = "AQ_Tetra.glb", Price = 10f, Size = 0.07f, Desc = "A tiny neon tetra with a glowing blue and red stripe. Add it to an aquarium." },
        new Kind { Id = "aq_clown", Name = "Clownfish", Model = "AQ_Clown.glb", Price = 35f, Size = 0.10f, Desc = "An orange and white clownfish. Add it to an aquarium." },
        new Kind { Id = "aq_angel", Name = "Angelfish", Model = "AQ_Angel.glb", Price = 30f, Size = 0.12f, Desc = "A tall silver angelfish with black stripes. Add it to an aquarium." },
        new Kind { Id = "aq_tang", Name = "Blue Tang", Model = "AQ_Tang.glb", Price = 45f, Size = 0.13f, Desc = "A blue tang with a yellow tail. Add it to an aquarium." },
        new Kind { Id = "gf_mackerel", Name = "Mackerel", Model = "GF_Mackerel.glb", Size = 0.20f, FromFishing = true },
        new Kind { Id = "gf_seabass", Name = "Sea Bass", Model = "GF_SeaBass.glb", Size = 0.22f, FromFishing = true },
        new Kind { Id = "gf_snapper", Name = "Red Snapper", Model = "GF_Snapper.glb", Size = 0.22f, FromFishing = true },
        new Kind { Id = "gf_salmon", Name = "Salmon", Model = "GF_Salmon.glb", Size = 0.25f, FromFishing = true },
        new Kind { Id = "gf_halibut", Name = "Halibut", Model = "GF_Halibut.glb", Size = 0.25f, FromFishing = true },
        new Kind { Id = "gf_tuna", Name = "Bluefin Tuna", Model = "GF_Tuna.glb", Size = 0.30f, FromFishing = true },
        new Kind { Id = "gf_goldencarp", Name = "Golden Carp", Model = "GF_GoldenCarp.glb", Size = 0.24f, FromFishing = true },
        new Kind { Id = "gf_boot", Name = "Old Boot", Model = "GF_Boot.glb", Size = 0.16f, FromFishing = true },
    };
    /// <summary>
    /// Matches ids ignoring case and returns null for an unknown id, which is how TakesHeld refuses
    /// items that are not fish.
    /// </summary>
    internal static Kind KindOf(string id) => Kinds.FirstOrDefault(k => string.Equals(k.Id, id, StringComparison.OrdinalIgnoreCase));

    public override void OnInitializeMelon()
    {
        try
        {
            // Passes the "aq_" id prefix and the Loaded and Unloaded callbacks so WoodKit can call
            // back on save load and unload.
            WoodKit.Host.Init(this, "Aquarium", "Fish Tank and Aquarium", "aq_", null, Loaded, Unloaded);
            // Reuses the category if it already exists rather than creating a second one.
            var cat = MelonPreferences.GetCategory("Aquarium") ?? MelonPreferences.CreateCategory("Aquarium", "Fish Tank and Aquarium");
            _price = cat.CreateEntry("PriceMultiplier", 1f, "Price multiplier", "Multiplies the prices (1 = normal, 0 = free). Applies after a game restart.");
            // Read on each call, clamped so a negative setting counts as 0 (free); with no entry
            // the multiplier is 1.
            WoodKit.Kit.PriceMultiplier = () => Mathf.Max(0f, _price?.Value ?? 1f);

            // Notifications use the tank's icon
            FortifyApi.SetNotifyIcon(TankId);

            WoodKit.Catalog.Add(new WoodKit.ItemSpec
            {
                Id = TankId, Name = "Aquarium", Price = 900f, Kind = WoodKit.PlaceKind.Ground, StackLimit = 2, RotateStep = 15f,
                IconColor = new Color(0.10f, 0.40f, 0.55f), BuildModel = Tank.Build,
                Description = "A 1.2 m aquarium on a wood stand, with sand, rocks, plants, a little castle and a light. Hold a fish and press E at the tank to add it. Holds 12 fish. With Gone Fishing installed, your catches can go in too."
            });
            // The foreach variable is new on each pass, so every BuildModel and IconModel lambda
            // keeps its own kind.
            foreach (var kind in Kinds)
            {
                if (kind.FromFishing) { continue; }  // your own catches, picked up while fishing, not bought
                WoodKit.Catalog.Add(new WoodKit.ItemSpec
                {
                    Id = kind.Id, Name = kind.Name, Price = kind.Price, Kind = WoodKit.PlaceKind.Ground, StackLimit = 10, RotateStep = 45f,
                    IconColor = new Color(0.2f, 0.5f, 0.8f), BuildModel = () => FishBag(kind),
                    IconModel = () =>
                    {
                        // The fish turned side-on and enlarged for the icon
                        var icon = new GameObject("aq_icon");
                        // The icon is a separate LoadFish call, not the bag model.
                        GameObject fish = LoadFish(kind);
                        fish.transform.SetParent(icon.transform, false);
                        // Turned 90 degrees about Y so the fish, nose along +Z after LoadFish,
                        // shows side-on.
                        fish.transform.localRotation = Quaternion.Euler(0f, 90f, 0f);
                        fish.transform.localScale = Vector3.one * 3f;
                        return icon;
                    },
                    Description = kind.Desc
                });
            }
            WoodKit.Kit.Use[TankId] = Tank.Use;
            // A tank takes whatever fish you're holding
            WoodKit.Kit.TakesHeld = (p, id) => p != null && p.Spec != null && p.Spec.Id == TankId && KindOf(id) != null;
            WoodKit.Host.WhereToBuyNote = "Fish Tank and Aquarium: the tank and the fish are at Dan's Hardware and Handy Hank's Hardware.";
            // Reached only if every registration above ran without throwing; any failure skips it
            // and logs the error instead.
            WoodKit.Host.Ok = true;
            LoggerInstance.Msg("Fish Tank and Aquarium loaded. Tanks and fish are at the hardware stores.");
        }
        catch (Exception e) { LoggerInstance.Error("Fish Tank and Aquarium couldn't start: " + e.Message + ". It needs MelonLoader 0.7 and S1API (Bars fork) 3.2.3 or newer."); }
    }

    // The tanks start afresh both when a save loads and when it unloads.
    private static void Loaded() { Tank.Reset(); }
    private static void Unloaded() { Tank.Reset(); }

    public override void OnUpdate()
    {
        // When the host reports it is not ready, Tank.Update does not run this frame.
        if (!WoodKit.Host.Update()) { return; }
        try { Tank.Update(); }
        catch (Exception e) { if (Time.unscaledTime - _warnedAt > 30f) { _warnedAt = Time.unscaledTime; LoggerInstance.Warning("Aquarium: " + e.Message + " " + e.StackTrace); } }
    }

    public override void OnGUI()
    {
        WoodKit.Host.DrawHint();
    }

    /// <summary>
    /// Loads a glb model under a new host object, with each material's colour gamma-corrected once.
    /// </summary>
    internal static GameObject Load(string file, byte[] data = null)
    {
        var host = new GameObject(file.Replace(".glb", ""));
        // With bytes given, they are parsed; otherwise the file is read from resources embedded in
        // this assembly.
        GameObject model = data != null ? WoodKit.GltfLoader.Load(data, "Model", host.transform) : WoodKit.GltfLoader.LoadEmbedded(file, host.transform);
        model.name = "Model";
        // Includes inactive children so hidden parts get corrected too.
        foreach (Renderer r in host.GetComponentsInChildren<Renderer>(true))
        {
            foreach (Material m in r.sharedMaterials)
            {
                // Skips null slots, and materials whose id is already in Fixed, since correcting
                // twice would lighten them again.
                if (m == null || !Fixed.Add(m.GetInstanceID())) { continue; }
                m.color = m.color.gamma;
                // Copies the colour to _BaseColor as well for shaders that read that property
                // instead of the main colour.
                if (m.HasProperty("_BaseColor")) { m.SetColor("_BaseColor", m.color); }
            }
        }
        return host;
    }

    // Gone Fishing's embedded fish models (for its fish when that mod is loaded)
    private static byte[] FishingModel(string file)
    {
        try
        {
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                // Only the fishing mod's assembly is searched; its resources are named under its
                // models prefix.
                if (a.GetName().Name != "EldeLio.GoneFishing") { continue; }
                using Stream s = a.GetManifestResourceStream("GoneFishing.models." + file);
                if (s == null) { return null; }
                using var m = new MemoryStream();
                s.CopyTo(m);
                return m.ToArray();
            }
        }
        catch { }
        // Null covers a missing assembly, a missing resource or any read failure.
        return null;
    }

    // A fish's own model, for the tank and for a buyer's bag
    internal static GameObject LoadFish(Kind k)
    {
        // A fishing kind whose model cannot be read becomes a plain capsule, so the fish still
        // appears.
        GameObject host = k.FromFishing ? (FishingModel(k.Model) is byte[] b ? Load(k.Model, b) : GameObject.CreatePrimitive(PrimitiveType.Capsule)) : Load(k.Model);
        var fish = new GameObject("aq_Fish_" + k.Id);
        host.transform.SetParent(fish.transform, false);
        Bounds bounds = Bounds(host);
        float longest = Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z));
        // Scales the longest side to the kind's Size; a goldfish model 0.5 m long gets s = 0.11 /
        // 0.5 = 0.22. A near-empty model keeps scale 1.
        float s = longest > 0.0001f ? k.Size / longest : 1f;
        // A model wider in X than 1.2 times its Z depth is taken to lie along X and is turned a
        // quarter turn.
        if (bounds.size.x > bounds.size.z * 1.2f) { host.transform.localRotation = Quaternion.Euler(0f, -90f, 0f); }  // nose to +Z
        host.transform.localScale = Vector3.one * s;
        // Moves the scaled, rotated bounds centre to the fish origin, so positions set by callers
        // place the fish's middle.
        host.transform.localPosition = -(host.transform.localRotation * (bounds.center * s));
        // Colliders are removed so the fish does not block anything; Destroy takes effect at the
        // end of the frame.
        foreach (Collider c in fish.GetComponentsInChildren<Collider>(true)) { Object.Destroy(c); }
        foreach (Renderer r in fish.GetComponentsInChildren<Renderer>(true)) { r.shadowCastingMode = ShadowCastingMode.Off; }
        return fish;
    }

    // A clear bag of water with the fish in it
    private static GameObject FishBag(Kind k)
    {
        var bag = new GameObject("aq_Bag_" + k.Id);
        GameObject sphere = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        sphere.name = "Bag";
        sphere.transform.SetParent(bag.transform, false);
        // A unit sphere scaled to 0.22 high and centred at 0.11 spans y 0 to 0.22, so the bag
        // rests on the floor.
        sphere.transform.localPosition = new Vector3(0f, 0.11f, 0f);
        sphere.transform.localScale = new Vector3(0.2f, 0.22f, 0.2f);
        // One shared transparent material, made once by Glass
        sphere.GetComponent<Renderer>().sharedMaterial = Glass.Make("aq_bag", new Color(0.75f, 0.90f, 1.00f, 0.25f));
        // A tie at its mouth
        GameObject tie = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        Object.Destroy(tie.GetComponent<Collider>());
        tie.transform.SetParent(bag.transform, false);
        // The cylinder is 0.06 high here, spanning y 0.21 to 0.27 over the top of the bag.
        tie.transform.localPosition = new Vector3(0f, 0.24f, 0f);
        tie.transform.localScale = new Vector3(0.04f, 0.03f, 0.04f);
        tie.GetComponent<Renderer>().sharedMaterial = FortifyApi.Mat("aq_tie", new Color(0.9f, 0.3f, 0.2f), 0f, 0.3f);
        GameObject fish = LoadFish(k);
        fish.transform.SetParent(bag.transform, false);
        // Close to the bag's centre at 0.11, so the fish sits inside the sphere.
        fish.transform.localPosition = new Vector3(0f, 0.10f, 0f);
        return bag;
    }

    // Local bounds of a model tree
    internal static Bounds Bounds(GameObject go)
    {
        // Becomes true at the first mesh corner; with no meshes the result stays a zero-size
        // bounds at the origin.
        bool first = false;
        Bounds b = default;
        Matrix4x4 w2l = go.transform.worldToLocalMatrix;
        foreach (MeshFilter f in go.GetComponentsInChildren<MeshFilter>(true))
        {
            if (f.sharedMesh == null) { continue; }
            Bounds lb = f.sharedMesh.bounds;
            // Maps mesh space into the space of go itself, so the result ignores where go sits in
            // the world.
            Matrix4x4 m = w2l * f.transform.localToWorldMatrix;
            for (int i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i pick min or max on x, y and z, visiting all eight corners;
                // i = 5 gives (max.x, min.y, max.z).
                Vector3 p = m.MultiplyPoint3x4(new Vector3((i & 1) == 0 ? lb.min.x : lb.max.x, (i & 2) == 0 ? lb.min.y : lb.max.y, (i & 4) == 0 ? lb.min.z : lb.max.z));
                if (!first) { b = new Bounds(p, Vector3.zero); first = true; } else { b.Encapsulate(p); }
            }
        }
        return b;
    }

    /// <summary>Which item id is in your equipped slot, or null when nothing is held.</summary>
    internal static string Equipped()
    {
        try
        {
            var p = Il2CppScheduleOne.PlayerScripts.PlayerInventory.Instance;
            // Null when there is no inventory or no equipped item, and also when the game call
            // throws.
            return p == null ? null : p.equippedSlot?.ItemInstance?.ID;
        }
        catch { return null; }
    }

    /// <summary>Take one from the equipped stack.</summary>
    internal static bool TakeEquipped()
    {
        try
        {
            var p = Il2CppScheduleOne.PlayerScripts.PlayerInventory.Instance;
            var slot = p != null ? p.equippedSlot : null;
            // False leaves the stack untouched; true means one was removed.
            if (slot == null || slot.ItemInstance == null) { return false; }
            // Removes one from the equipped stack.
            slot.ChangeQuantity(-1, false);
            return true;
        }
        catch { return false; }
    }

    /// <summary>Put one of an item in your inventory.</summary>
    internal static bool Give(string id)
    {
        try
        {
            var p = Il2CppScheduleOne.PlayerScripts.PlayerInventory.Instance;
            // The id must exist in the game registry; unknown ids give false.
            var def = Il2CppScheduleOne.Registry.GetItem<Il2CppScheduleOne.ItemFramework.ItemDefinition>(id);
            var stack = def != null ? def.GetDefaultInstance(1) : null;
            // Nothing is added unless one unit fits, so a full inventory returns false.
            if (p == null || stack == null || !p.CanItemFitInInventory(stack, 1)) { return false; }
            p.AddItemToInventory(stack);
            return true;
        }
        catch { return false; }
    }
}

/// <summary>Shared see-through materials: alpha-blended, no depth write, no shadows.</summary>
internal static class Glass
{
    // shared transparents, one per key
    private static readonly Dictionary<string, Material> Made = new Dictionary<string, Material>();
    public static Material Make(string key, Color c)
    {
        // A cached material that Unity has since destroyed compares equal to null and is rebuilt.
        if (Made.TryGetValue(key, out Material cached) && cached != null) { return cached; }
        // Copies the base material so changing it to transparent leaves the shared base opaque.
        var m = new Material(FortifyApi.Mat(key + "_base", c, 0.10f, 0.95f));
        m.color = c;
        if (m.HasProperty("_BaseColor")) { m.SetColor("_BaseColor", c); }
        Clear(m);
        // Keeps the material from being freed when unused assets are unloaded, so the cache entry
        // stays valid.
        m.hideFlags = HideFlags.DontUnloadUnusedAsset;
        Made[key] = m;
        return m;
    }

    // switches a material to transparent blending
    public static void Clear(Material m)
    {
        // Any failure here is ignored, leaving the material partly set.
        try
        {
            m.SetOverrideTag("RenderType", "Transparent");
            // In URP terms, surface 1 is transparent, blend 0 is alpha blending, and alpha
            // clipping is off.
            Set(m, "_Surface", 1f); Set(m, "_Blend", 0f); Set(m, "_AlphaClip", 0f);
            // Standard alpha blending, with alpha itself blended One and OneMinusSrcAlpha.
            Set(m, "_SrcBlend", (float)BlendMode.SrcAlpha); Set(m, "_DstBlend", (float)BlendMode.OneMinusSrcAlpha);
            Set(m, "_SrcBlendAlpha", (float)BlendMode.One); Set(m, "_DstBlendAlpha", (float)BlendMode.OneMinusSrcAlpha);
            // Without depth writes, objects behind the glass still draw through it.
            Set(m, "_ZWrite", 0f);
            m.DisableKeyword("_ALPHATEST_ON");
            m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            // Puts the material in the transparent queue so it draws after opaque objects.
            m.renderQueue = (int)RenderQueue.Transparent;
            // With the shadow and depth passes off, the glass casts no shadow and leaves no depth.
            m.SetShaderPassEnabled("ShadowCaster", false);
            m.SetShaderPassEnabled("DepthOnly", false);
        }
        catch { }
    }
    /// <summary>
    /// Properties the shader lacks are skipped, so other shaders are left as they are.
    /// </summary>
    private static void Set(Material m, string p, float v) { if (m.HasProperty(p)) { m.SetFloat(p, v); } }
}
