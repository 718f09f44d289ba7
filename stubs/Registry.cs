// Stand-in for the game's item registry, shops and notifications (printed to the console).
using System;
using System.Collections.Generic;
using Il2CppScheduleOne.ItemFramework;
using UnityEngine;

namespace Il2CppScheduleOne;

public static class Registry
{
    private static readonly Dictionary<string, ItemDefinition> Items = new Dictionary<string, ItemDefinition>(StringComparer.OrdinalIgnoreCase);
    public static void Register(ItemDefinition item) { Items[item.ID] = item; }
    public static T GetItem<T>(string id) where T : ItemDefinition => Items.GetValueOrDefault(id) as T;
}

public sealed class Shop
{
    public static readonly List<Shop> All = new List<Shop>();
    public string Name;
    public readonly List<ShopListing> Listings = new List<ShopListing>();
}

public sealed class ShopListing
{
    public ItemDefinition Item;
    public float Price;
}

public static class Notifications
{
    public static void Send(string title, string text, Sprite icon) { Console.WriteLine($"[notification] {title}: {text}" + (icon != null ? $" (icon {icon.name})" : "")); }
}
