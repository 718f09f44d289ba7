using System.Collections.Generic;
using Il2CppScheduleOne;
using Il2CppScheduleOne.ItemFramework;
using UnityEngine;

namespace BELVIVIK.ElleFen;

// Shared materials and notifications for the mods
internal static class FortifyApi
{
    private static readonly Dictionary<string, Material> Mats = new Dictionary<string, Material>();
    private static string _iconId;

    // One lit material per key, kept across scene unloads. A destroyed one is made again.
    public static Material Mat(string key, Color c, float metallic, float smoothness)
    {
        if (Mats.TryGetValue(key, out Material m) && m != null) { return m; }
        m = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = key, color = c, hideFlags = HideFlags.DontUnloadUnusedAsset };
        m.SetColor("_BaseColor", c);
        m.SetFloat("_Metallic", metallic);
        m.SetFloat("_Smoothness", smoothness);
        Mats[key] = m;
        return m;
    }

    // Later notifications carry the icon of this registered item.
    public static void SetNotifyIcon(string id) { _iconId = id; }

    public static void Notify(string title, string text)
    {
        Notifications.Send(title, text, _iconId != null ? Registry.GetItem<ItemDefinition>(_iconId)?.Icon : null);
    }
}
