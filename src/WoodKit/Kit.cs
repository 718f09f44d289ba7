using System;
using System.Collections.Generic;
using UnityEngine;

namespace BELVIVIK.WoodKit;

// How a catalog item stands when placed
internal enum PlaceKind { Ground }

// A buildable item
internal sealed class ItemSpec
{
    public string Id, Name, Description;
    public float Price, RotateStep;
    public int StackLimit;
    public PlaceKind Kind;
    public Color IconColor;
    // IconModel, when set, is shown in the icon instead of BuildModel.
    public Func<GameObject> BuildModel, IconModel;
}

// One item placed in the world
internal sealed class Placed
{
    public ItemSpec Spec;
    public GameObject Root;
}

internal static class Catalog
{
    // By id; adding an id again replaces it.
    internal static readonly Dictionary<string, ItemSpec> Items = new Dictionary<string, ItemSpec>();
    public static void Add(ItemSpec spec) { Items[spec.Id] = spec; }
}

internal static class Kit
{
    public static Func<float> PriceMultiplier = () => 1f;
    // E at a placed item of that id calls its handler.
    public static readonly Dictionary<string, Action<Placed>> Use = new Dictionary<string, Action<Placed>>();
    // True when the aimed item takes the held one, so a click does not place it.
    public static Func<Placed, string, bool> TakesHeld = (p, id) => false;
}
