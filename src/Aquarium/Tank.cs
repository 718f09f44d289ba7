/*
 * Builds an aquarium model from primitives and keeps a list of fish for each placed tank, keyed by
 * the tank's root object. Use moves the held fish into a tank or hands back the newest one. Update
 * glides every fish toward a random target in the water on each frame. Of creates a tank's list
 * the first time Use reaches it, so Update moves nothing in a tank until then. Reset forgets every
 * list.
 */
using System.Collections.Generic;
using BELVIVIK.ElleFen;
using UnityEngine;
using Object = UnityEngine.Object;
using WoodKit = BELVIVIK.WoodKit;

namespace Aquarium;

// The aquarium: its model, stocking it with E, and its fish swimming about.
internal static class Tank
{
    /// <summary>
    /// Use checks this cap before it takes anything from the player. The notice text spells out 12
    /// on its own, so change both together.
    /// </summary>
    private const int MaxFish = 12;
    // The water in tank space, where the fish go
    private static readonly Vector3 WaterCentre = new Vector3(0f, 1.0f, 0f), WaterSize = new Vector3(1.14f, 0.46f, 0.44f);
    /// <summary>
    /// To is the fish's current target, in the tank root's local space. Go is parented to that
    /// root, so its localPosition is in the same space.
    /// </summary>
    private sealed class Fish { public GameObject Go; public AqCore.Kind Kind; public Vector3 To; }
    /// <summary>
    /// Of adds entries and Reset clears them all; nothing removes a single tank.
    /// </summary>
    private static readonly Dictionary<GameObject, List<Fish>> Tanks = new Dictionary<GameObject, List<Fish>>();
    private static readonly System.Random Rng = new System.Random();

    // A 1.2 m aquarium on a wood stand
    public static GameObject Build()
    {
        // The stand is 0.7 tall, so its top is at 0.7. The sand spans 0.70 to 0.78, the glass box
        // 0.7 to 1.3, and the water 0.77 to 1.23.
        var tank = new GameObject("aq_Tank");
        Material rock = Solid("rock", 0.4f, 0.4f, 0.42f), plant = Solid("plant", 0.2f, 0.6f, 0.25f);
        Part(tank, PrimitiveType.Cube, "Stand", new Vector3(0f, 0.35f, 0f), new Vector3(1.3f, 0.7f, 0.56f), Solid("wood", 0.45f, 0.3f, 0.18f));
        Part(tank, PrimitiveType.Cube, "Sand", new Vector3(0f, 0.74f, 0f), new Vector3(1.14f, 0.08f, 0.44f), Solid("sand", 0.85f, 0.75f, 0.55f));
        Part(tank, PrimitiveType.Sphere, "Rock", new Vector3(-0.4f, 0.79f, 0.1f), new Vector3(0.16f, 0.08f, 0.12f), rock);
        Part(tank, PrimitiveType.Sphere, "Rock", new Vector3(0.1f, 0.79f, -0.12f), new Vector3(0.1f, 0.06f, 0.08f), rock);
        // Unity cylinders are 2 units tall, so a y scale of 0.14 gives 0.28: from 0.92 the plant
        // spans 0.78 to 1.06 and stands on the sand top.
        Part(tank, PrimitiveType.Cylinder, "Plant", new Vector3(-0.2f, 0.92f, 0.12f), new Vector3(0.03f, 0.14f, 0.03f), plant);
        Part(tank, PrimitiveType.Cylinder, "Plant", new Vector3(0.45f, 0.9f, 0.1f), new Vector3(0.03f, 0.12f, 0.03f), plant);
        Part(tank, PrimitiveType.Cube, "Castle", new Vector3(0.3f, 0.84f, -0.08f), new Vector3(0.14f, 0.12f, 0.12f), Solid("castle", 0.7f, 0.65f, 0.6f));
        Part(tank, PrimitiveType.Cube, "Glass", new Vector3(0f, 1.0f, 0f), new Vector3(1.2f, 0.6f, 0.5f), Glass.Make("aq_glass", new Color(0.8f, 0.9f, 1f, 0.15f)));
        Part(tank, PrimitiveType.Cube, "Water", WaterCentre, WaterSize, Glass.Make("aq_water", new Color(0.3f, 0.6f, 0.9f, 0.25f)));
        var light = new GameObject("Light");
        light.transform.SetParent(tank.transform, false);
        // The light sits at 1.32, just above the glass top at 1.3.
        light.transform.localPosition = new Vector3(0f, 1.32f, 0f);
        light.AddComponent<Light>().range = 1.5f;
        return tank;
    }

    /// <summary>
    /// Solids are opaque, since Color's alpha defaults to 1; only the Glass.Make parts carry alpha.
    /// </summary>
    private static Material Solid(string name, float r, float g, float b) => FortifyApi.Mat("aq_" + name, new Color(r, g, b), 0f, 0.3f);

    private static void Part(GameObject tank, PrimitiveType type, string name, Vector3 at, Vector3 size, Material m)
    {
        GameObject p = GameObject.CreatePrimitive(type);
        p.name = name;
        p.transform.SetParent(tank.transform, false);
        p.transform.localPosition = at;
        p.transform.localScale = size;
        // sharedMaterial lets both rocks, and both plants, use one material instance, rather than
        // getting per-renderer copies as Unity's material property would give.
        p.GetComponent<Renderer>().sharedMaterial = m;
    }

    // A spot in the water, clear of its sides for the longest fish
    private static Vector3 Spot() => WaterCentre + new Vector3(R(WaterSize.x - 0.3f), R(WaterSize.y - 0.15f), R(WaterSize.z - 0.3f));
    /// <summary>
    /// NextDouble is in [0, 1), so R returns values in [-span/2, span/2). For x, Spot passes 1.14 -
    /// 0.3 = 0.84, which keeps fish within 0.42 of the centre and at least 0.15 from each end wall
    /// at 0.57.
    /// </summary>
    private static float R(float span) => ((float)Rng.NextDouble() - 0.5f) * span;

    /// <summary>
    /// Every call for the same tank returns the same list object, so Use's additions are what
    /// Update later walks.
    /// </summary>
    private static List<Fish> Of(GameObject tank)
    {
        if (!Tanks.TryGetValue(tank, out List<Fish> fish)) { Tanks[tank] = fish = new List<Fish>(); }
        return fish;
    }

    // E at a tank: the held fish goes in, or with empty hands the newest comes out.
    public static void Use(WoodKit.Placed p)
    {
        // The list is fetched before any check, so even a refused use registers the tank.
        List<Fish> fish = Of(p.Root);
        // A null id counts as empty hands. A non-null id with no kind skips both branches and does
        // nothing.
        string id = AqCore.Equipped();
        AqCore.Kind k = AqCore.KindOf(id);
        if (k != null)
        {
            // Fishing catches are refused with no notice while FishingInstalled is false, unlike
            // the full-tank case.
            if (k.FromFishing && !AqCore.FishingInstalled) { return; }
            if (fish.Count >= MaxFish) { FortifyApi.Notify("Aquarium", "This tank is full: it holds 12 fish."); return; }
            // The item is taken before the model loads, so if the take fails the tank is left
            // unchanged.
            if (!AqCore.TakeEquipped()) { return; }
            GameObject go = AqCore.LoadFish(k);
            go.transform.SetParent(p.Root.transform, false);
            // The start point and the first target are drawn separately, so the fish swims off at
            // once unless they land within 0.01 of each other.
            go.transform.localPosition = Spot();
            fish.Add(new Fish { Go = go, Kind = k, To = Spot() });
        }
        else if (id == null && fish.Count > 0 && AqCore.Give(fish[fish.Count - 1].Kind.Id))
        {
            // Give runs inside the condition, so the fish leaves only if Give returns true.
            // Removal is last in, first out: fish added as A, B, C come back as C, B, A.
            Object.Destroy(fish[fish.Count - 1].Go);
            fish.RemoveAt(fish.Count - 1);
        }
    }

    // Each fish swims to a spot, facing the way it goes, then picks another.
    public static void Update()
    {
        // Use must not run inside this loop, because adding to a list while it is enumerated
        // throws.
        foreach (List<Fish> fish in Tanks.Values)
        {
            foreach (Fish f in fish)
            {
                Transform t = f.Go.transform;
                // d is taken before the move, so the facing below points toward the target.
                Vector3 d = f.To - t.localPosition;
                // Within 0.01 of its target, a fish picks a new target and doesn't move on that
                // frame.
                if (d.magnitude < 0.01f) { f.To = Spot(); continue; }
                // The speed is 0.12 units a second, so 60 frames of 1/60 s cover 0.12. MoveTowards
                // stops exactly on a nearer target.
                t.localPosition = Vector3.MoveTowards(t.localPosition, f.To, 0.12f * Time.deltaTime);
                // Atan2(x, z) is the yaw from +Z toward +X, so d = (1, 0, 1) gives 45°. Models
                // must therefore face their local +Z.
                t.localRotation = Quaternion.Euler(0f, Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg, 0f);
            }
        }
    }

    /// <summary>
    /// Only the records go; the fish objects stay in the scene. Later Use calls start fresh lists.
    /// </summary>
    public static void Reset() { Tanks.Clear(); }
}
