using System;
using System.Collections.Generic;
using System.Linq;
using BELVIVIK.ElleFen;
using Il2CppScheduleOne;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;
using MelonLoader;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BELVIVIK.WoodKit;

// Runs a mod's catalog in the game: stocks it when a save loads, places on a click, uses on E.
internal static class Host
{
    private const float Reach = 3f, Ahead = 1.5f;
    // Set once the mod's start succeeded
    public static bool Ok;
    public static string WhereToBuyNote;
    internal static readonly List<Placed> Placed = new List<Placed>();
    private static string _name, _title, _prefix;
    private static string[] _shops;
    private static Action _loaded, _unloaded;
    private static bool _inSave;
    private static GameObject _root;

    // shops: the stores that sell the catalog, null for both hardware stores. Only held items whose id
    // starts with prefix are the kit's.
    public static void Init(MelonMod mod, string name, string title, string prefix, string[] shops, Action loaded, Action unloaded)
    {
        _name = name; _title = title; _prefix = prefix; _loaded = loaded; _unloaded = unloaded;
        _shops = shops ?? new[] { "Dan's Hardware", "Handy Hank's Hardware" };
    }

    // True while a save is loaded, which the player's inventory comes and goes with.
    public static bool Update()
    {
        if (!Ok) { return false; }
        PlayerInventory inv = PlayerInventory.Instance;
        if ((inv != null) != _inSave)
        {
            _inSave = inv != null;
            if (_inSave) { Load(); }
            else { Placed.Clear(); Object.Destroy(_root); _unloaded?.Invoke(); }
        }
        if (!_inSave) { return false; }
        string held = Held();
        Placed aim = Aimed();
        if (aim != null && Input.GetKeyDown(KeyCode.E) && Kit.Use.TryGetValue(aim.Spec.Id, out Action<Placed> use)) { use(aim); }
        else if (Input.GetMouseButtonDown(0) && Spec(held) is ItemSpec spec && !Kit.TakesHeld(aim, held))
        {
            Place(spec);
            inv.equippedSlot.ChangeQuantity(-1, false);
        }
        return true;
    }

    private static void Load()
    {
        foreach (ItemSpec s in Catalog.Items.Values)
        {
            var def = new ItemDefinition { ID = s.Id, Name = s.Name, Description = s.Description, StackLimit = s.StackLimit, Icon = Icon(s) };
            Registry.Register(def);
            foreach (Shop shop in Shop.All.Where(x => _shops.Contains(x.Name))) { shop.Listings.Add(new ShopListing { Item = def, Price = s.Price * Kit.PriceMultiplier() }); }
        }
        if (WhereToBuyNote != null) { FortifyApi.Notify(_title, WhereToBuyNote); }
        _loaded?.Invoke();
    }

    // The model shot against its icon colour, then thrown away
    private static Sprite Icon(ItemSpec s)
    {
        GameObject model = (s.IconModel ?? s.BuildModel)();
        // Far below the world, alone
        model.transform.localPosition = new Vector3(0f, -500f, 0f);
        var cam = new GameObject("IconCamera").AddComponent<Camera>();
        cam.transform.localPosition = new Vector3(0f, -500f, -1.5f);
        cam.clearFlags = CameraClearFlags.SolidColor;
        cam.backgroundColor = s.IconColor;
        cam.targetTexture = new RenderTexture(128, 128, 16);
        cam.Render();
        RenderTexture.active = cam.targetTexture;
        var tex = new Texture2D(128, 128, TextureFormat.RGBA32, false);
        tex.ReadPixels(new Rect(0f, 0f, 128f, 128f), 0, 0);
        tex.Apply();
        RenderTexture.active = null;
        Object.Destroy(cam.targetTexture);
        Object.Destroy(cam.gameObject);
        Object.Destroy(model);
        Sprite icon = Sprite.Create(tex, new Rect(0f, 0f, 128f, 128f), new Vector2(0.5f, 0.5f));
        icon.name = s.Id;
        return icon;
    }

    private static string Held() => PlayerInventory.Instance?.equippedSlot?.ItemInstance?.ID;
    private static ItemSpec Spec(string id) => id != null && id.StartsWith(_prefix) ? Catalog.Items.GetValueOrDefault(id) : null;
    private static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

    // The nearest placed item within reach and in front of the camera
    internal static Placed Aimed()
    {
        Transform cam = Camera.main.transform;
        Vector3 f = Flat(cam.forward).normalized;
        return Placed.Where(p => p.Root != null)
            .Select(p => (p, d: Flat(p.Root.transform.position - cam.position)))
            .Where(x => x.d.magnitude <= Reach && Vector3.Dot(x.d.normalized, f) > 0.8f)
            .OrderBy(x => x.d.magnitude).Select(x => x.p).FirstOrDefault();
    }

    // On the ground ahead of the camera, turned with it in whole RotateSteps
    private static void Place(ItemSpec spec)
    {
        Transform cam = Camera.main.transform;
        Vector3 f = Flat(cam.forward).normalized;
        if (_root == null) { _root = new GameObject(_name); }
        GameObject m = spec.BuildModel();
        m.transform.SetParent(_root.transform, false);
        m.transform.localPosition = Flat(cam.position) + f * Ahead;
        float yaw = Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg;
        m.transform.localRotation = Quaternion.Euler(0f, Mathf.Round(yaw / spec.RotateStep) * spec.RotateStep, 0f);
        Placed.Add(new Placed { Spec = spec, Root = m });
    }

    // One line on what E or a click does now
    public static void DrawHint()
    {
        ImmediateGui.Capture();
        if (!_inSave) { return; }
        string held = Held();
        Placed aim = Aimed();
        string line = aim != null && Kit.TakesHeld(aim, held) ? $"E: put the {Registry.GetItem<ItemDefinition>(held)?.Name} in the {aim.Spec.Name}"
            : aim != null && Kit.Use.ContainsKey(aim.Spec.Id) ? "E: use the " + aim.Spec.Name
            : Spec(held) is ItemSpec spec ? "Click: place the " + spec.Name : null;
        if (line == null) { return; }
        var r = new Rect(Screen.width / 2f - 220f, Screen.height - 140f, 440f, 36f);
        ImmediateGui.Fill(r, new Color(0f, 0f, 0f, 0.6f));
        ImmediateGui.Frame(r, new Color(1f, 1f, 1f, 0.3f));
        ImmediateGui.Text(r, line, 18, Color.white);
    }
}
