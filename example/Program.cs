// The host: loads the mod as MelonLoader does, then plays the game, one command a line and a frame each.
// --fishing also installs the fishing mod's stand-in.
using System;
using System.Linq;
using System.Reflection;
using Il2CppScheduleOne;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;
using MelonLoader;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Example;

public static class Program
{
    private static MelonMod _mod;
    private static float _yaw;

    public static void Main(string[] args)
    {
        Start(args.Contains("--fishing"));
        string line;
        while ((line = Console.ReadLine()) != null) { Command(line); }
    }

    public static void Start(bool fishing)
    {
        // Loaded before the mod's instance is created and initialized, so that assembly is already
        // present when OnInitializeMelon runs.
        if (fishing) { Assembly.Load("EldeLio.GoneFishing"); }
        var info = Assembly.Load("Aquarium").GetCustomAttribute<MelonInfoAttribute>();
        // The mod type comes from the MelonInfo attribute on the Aquarium assembly, which is how
        // the instance is made without naming the type here.
        _mod = (MelonMod)Activator.CreateInstance(info.SystemType);
        _mod.OnInitializeMelon();
    }

    public static void Frame()
    {
        Time.frameCount++;
        // A fixed step of 1/60, so 60 frames move unscaledTime ahead by exactly one second.
        Time.deltaTime = 1f / 60f;
        Time.unscaledTime += Time.deltaTime;
        _mod.OnUpdate();
        // Cleared just before OnGUI, so the "gui" command lists only what the latest frame drew.
        GUI.Drawn.Clear();
        _mod.OnGUI();
        // Cleared after both OnUpdate and OnGUI, so a key a command adds is down for exactly one
        // frame and both callbacks see it.
        Input.Down.Clear();
    }

    public static void Command(string line)
    {
        string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A blank line returns here, so it runs no frame.
        if (w.Length == 0) { return; }
        PlayerInventory inv = PlayerInventory.Instance;
        switch (w[0])
        {
            case "load":
                // A save: the inventory, the camera at the origin facing +Z, and the shops
                PlayerInventory.Instance = new PlayerInventory();
                Camera.main = new GameObject("Main Camera").AddComponent<Camera>();
                _yaw = 0f;
                foreach (string n in new[] { "Dan's Hardware", "Handy Hank's Hardware", "Corner Store" }) { Shop.All.Add(new Shop { Name = n }); }
                break;
            case "unload": PlayerInventory.Instance = null; Shop.All.Clear(); Object.Destroy(Camera.main.gameObject); break;
            case "buy":
                // First throws when no shop lists that id.
                ShopListing l = Shop.All.SelectMany(s => s.Listings).First(x => x.Item.ID == w[1]);
                Console.WriteLine($"bought {Give(l.Item, w.Length > 2 ? int.Parse(w[2]) : 1)} at {l.Price} each");
                break;
            case "catch":
                // The fishing mod's part: its catch is an item of its own.
                Registry.Register(new ItemDefinition { ID = w[1], Name = w[1] });
                Give(Registry.GetItem<ItemDefinition>(w[1]), 1);
                break;
            // With no id the held slot is cleared; an id no slot holds also leaves nothing held.
            case "hold": inv.equippedSlot = w.Length > 1 ? inv.slots.FirstOrDefault(s => s.ItemInstance?.ID == w[1]) : null; break;
            // Turns add up: "turn 90" twice gives a 180° yaw about Y.
            case "turn": _yaw += float.Parse(w[1]); Camera.main.transform.localRotation = Quaternion.Euler(0f, _yaw, 0f); break;
            case "click": Input.Down.Add(KeyCode.Mouse0); break;
            case "e": Input.Down.Add(KeyCode.E); break;
            // Runs n-1 frames because the Frame() after the switch adds the last: "frames 5" gives
            // 4 here plus 1 = 5.
            case "frames": for (int i = 1; i < int.Parse(w[1]); i++) { Frame(); } break;
            case "shops": foreach (Shop s in Shop.All) { Console.WriteLine($"{s.Name}: " + string.Join(", ", s.Listings.Select(x => $"{x.Item.ID} {x.Price}"))); } break;
            case "inv": Console.WriteLine("inventory: " + string.Join(", ", inv.slots.Where(s => s.ItemInstance != null).Select(s => $"{s.ItemInstance.ID} x{s.ItemInstance.Quantity}"))); break;
            // What the last frame drew
            case "gui": foreach (var d in GUI.Drawn.Where(d => d.text != "")) { Console.WriteLine("gui: " + d.text); } break;
            case "scene":
                // The kit keeps what is placed under an object named for the mod.
                GameObject placed = GameObject.Find("Aquarium");
                if (placed == null) { Console.WriteLine("nothing placed"); } else { Print(placed.transform, ""); }
                break;
        }
        // Every command, including an unknown word, ends with one frame.
        Frame();
    }

    // Puts up to count in the inventory and says how many went in.
    private static int Give(ItemDefinition item, int count)
    {
        int n = 0;
        // Each unit is checked and added singly, so a full stack spills into an empty slot. With a
        // stack limit of 10 and eight empty slots, at most 80 go in.
        while (n < count && PlayerInventory.Instance.CanItemFitInInventory(item.GetDefaultInstance(1), 1)) { PlayerInventory.Instance.AddItemToInventory(item.GetDefaultInstance(1)); n++; }
        return n;
    }

    private static void Print(Transform t, string indent)
    {
        Vector3 f = t.localRotation * Vector3.forward;
        // The heading comes from forward's x and z: a 90° yaw gives forward (1,0,0), and
        // Atan2(1,0) prints 90.
        Console.WriteLine($"{indent}{t.gameObject.name} at {t.localPosition} turn {Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg:0} scale {t.localScale}");
        // Children print recursively, two more spaces per level.
        for (int i = 0; i < t.childCount; i++) { Print(t.GetChild(i), indent + "  "); }
    }
}
