/*
 * Plays the mod end to end through the example host's text commands: buy, hold, turn, click, e,
 * frames, gui, catch, load and unload. The static constructor redirects console output into Log
 * and starts the program once. Each test's constructor unloads any save left by the previous test,
 * clears the log and loads a fresh one. Tests share static state, so they must run one at a time,
 * which the assembly attribute enforces. Helpers read the inventory, the first placed object's
 * children and the shop listings.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Aquarium;
using Example;
using Il2CppScheduleOne;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;
using Xunit;
using Host = BELVIVIK.WoodKit.Host;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

// Each test plays a fresh save through the example host, as a player would.
public class AquariumTests
{
    private static readonly StringWriter Log = new StringWriter();
    private static readonly string Started;
    /// <summary>
    /// The console is redirected before Start, so the loader's startup messages are captured in
    /// Started.
    /// </summary>
    static AquariumTests() { Console.SetOut(Log); Program.Start(false); Started = Log.ToString(); }

    public AquariumTests()
    {
        // Unload runs only when an inventory instance exists.
        if (PlayerInventory.Instance != null) { Run("unload"); }
        Log.GetStringBuilder().Clear();
        Run("load");
    }

    private static void Run(params string[] lines) { foreach (string l in lines) { Program.Command(l); } }
    /// <summary>
    /// Quantities are summed over every slot holding the id, so a stack split across slots counts
    /// in full. Empty slots are skipped by the null check.
    /// </summary>
    private static int Count(string id) => PlayerInventory.Instance.slots.Where(s => s.ItemInstance?.ID == id).Sum(s => s.ItemInstance.Quantity);
    private static Transform Placed() => Host.Placed[0].Root.transform;
    /// <summary>
    /// Fish are matched by the aq_Fish name prefix among the root's direct children, so the tank's
    /// other parts are ignored.
    /// </summary>
    private static Transform[] Fish() => Kids(Placed()).Where(c => c.gameObject.name.StartsWith("aq_Fish")).ToArray();
    private static Transform[] Kids(Transform t) => Enumerable.Range(0, t.childCount).Select(t.GetChild).ToArray();
    /// <summary>
    /// Each listing reads as "id price", for example "aq_tank 900".
    /// </summary>
    private static string[] Stock(int shop) => Shop.All[shop].Listings.Select(l => $"{l.Item.ID} {l.Price}").ToArray();
    /// <summary>
    /// The fish argument may carry a count, as in "aq_goldfish 13". Only the id before the space is
    /// held.
    /// </summary>
    private static void Tank(string fish) { Run("buy aq_tank", "buy " + fish, "hold aq_tank", "click", "hold " + fish.Split(' ')[0]); }

    [Fact]
    public void TheLoaderStartsTheMod() { Assert.Contains("[Fish Tank and Aquarium] Fish Tank and Aquarium loaded.", Started); }

    [Fact]
    public void PricesFollowThePreferenceAndABadOneStopsTheStart()
    {
        Directory.CreateDirectory("UserData");
        // Writing a one-key file, restarting and reloading restocks the shops under the new
        // multiplier.
        void Prefs(string v) { File.WriteAllText("UserData/MelonPreferences.cfg", "[Aquarium]\nPriceMultiplier = " + v); Program.Start(false); Run("unload", "load"); }
        // The finally block deletes the file and restarts, so later tests run with the default
        // prices.
        try
        {
            Prefs("0.5");
            // 900 × 0.5 gives 450.
            Assert.Equal("aq_tank 450", Stock(0)[0]);
            Prefs("-1");
            // A multiplier of -1 is expected to price the tank at 0, not -900.
            Assert.Equal("aq_tank 0", Stock(1)[0]);
            Prefs("half");
            // "half" can't be converted to a float, and the start is expected to report that it
            // couldn't start.
            Assert.Contains("couldn't start", Log.ToString());
        }
        finally { File.Delete("UserData/MelonPreferences.cfg"); Program.Start(false); }
    }

    [Fact]
    public void LoadStocksTheHardwareStoresAndSaysSo()
    {
        // Both hardware shops must list exactly these items, in this order, at these default
        // prices; the third shop lists nothing.
        var all = new[] { "aq_tank 900", "aq_goldfish 15", "aq_tetra 10", "aq_clown 35", "aq_angel 30", "aq_tang 45" };
        Assert.Equal(all, Stock(0));
        Assert.Equal(all, Stock(1));
        Assert.Empty(Stock(2));
        Assert.Contains("at Dan's Hardware and Handy Hank's Hardware. (icon aq_tank)", Log.ToString());
    }

    [Fact]
    public void ItemsAreRegisteredWithAnIconOnTheirColour()
    {
        var fish = Registry.GetItem<ItemDefinition>("aq_goldfish");
        Assert.Equal(("Goldfish", 10), (fish.Name, fish.StackLimit));
        Assert.StartsWith("A bright orange goldfish", fish.Description);
        // Green is checked to two decimal places at pixel (3, 3).
        Assert.Equal(0.5f, fish.Icon.texture.GetPixel(3, 3).g, 2);  // IconColor's green
    }

    [Fact]
    public void AClickPlacesTheHeldItemAheadInWholeSteps()
    {
        // Turning 20 is expected to place the tank at a yaw of 15, one whole step, 1.5 away from
        // the origin.
        Run("buy aq_tank", "hold aq_tank", "turn 20", "click");
        Vector3 f = Placed().localRotation * Vector3.forward;
        Assert.Equal(15f, Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg, 3);
        Assert.Equal(1.5f, Placed().position.magnitude, 3);
        Assert.Equal(0, Count("aq_tank"));
    }

    [Fact]
    public void AFishBagHoldsItsModelSizedNoseToZAndCorrectedOnce()
    {
        Run("buy aq_goldfish", "hold aq_goldfish", "turn 20", "click");
        Assert.Equal(new[] { "Bag", "Cylinder", "aq_Fish_aq_goldfish" }, Kids(Placed()).Select(c => c.gameObject.name));
        Bounds b = AqCore.Bounds(Placed().GetChild(2).gameObject);
        // The goldfish model is sized to 0.11 along z and is narrower in x, so its length lies
        // along z.
        Assert.Equal(0.11f, b.size.z, 4);
        Assert.True(b.size.x < b.size.z);
        Assert.Equal(0f, Placed().localRotation.y, 4);
        Material Mat() => AqCore.Load("AQ_Angel.glb").GetComponentsInChildren<Renderer>(true)[0].sharedMaterial;
        // Two loads give the same material, because materials are reused by name and colour.
        Assert.Same(Mat(), Mat());
        // Red 0.8 is expected to come out raised to the 1/2.2 power, a single gamma step.
        Assert.Equal(MathF.Pow(0.8f, 1f / 2.2f), Mat().color.r, 4);
    }

    [Fact]
    public void ATankTakes12FishAndGivesTheNewestBack()
    {
        // Thirteen bought, twelve fit; the thirteenth attempt gets the full notice and stays in
        // the inventory.
        Tank("aq_goldfish 13");
        for (int i = 0; i < 13; i++) { Run("hold aq_goldfish", "e"); }
        Assert.Equal((12, 1), (Fish().Length, Count("aq_goldfish")));
        Assert.Contains("This tank is full", Log.ToString());
        // "hold" with no id empties the hands, so E gives the newest fish back: 11 stay in the
        // tank and 2 are in the inventory.
        Run("hold", "e");
        Assert.Equal((11, 2), (Fish().Length, Count("aq_goldfish")));
    }

    [Fact]
    public void FishSwimAboutInsideTheWater()
    {
        Tank("aq_tetra 3");
        Run("e", "e", "e");
        Vector3[] before = Fish().Select(f => f.localPosition).ToArray();
        Run("frames 60");
        Assert.Contains(Fish().Zip(before), p => (p.First.localPosition - p.Second).magnitude > 0.05f);
        Transform water = Placed().GetChild(9);
        bool In(float at, float centre, float size) => Math.Abs(at - centre) < size / 2f;
        // Only x and y are checked against the water box's half extents; z is not checked.
        Assert.All(Fish(), f => Assert.True(In(f.localPosition.x, 0f, water.localScale.x) && In(f.localPosition.y, water.localPosition.y, water.localScale.y)));
    }

    [Fact]
    public void CatchesGoInOnlyWithTheFishingMod()
    {
        Tank("aq_tetra");
        // Before the fishing mod's assembly loads, the mackerel is refused and stays in the
        // inventory.
        Run("catch gf_mackerel", "catch gf_boot", "hold gf_mackerel", "e");
        Assert.Equal((0, 1), (Fish().Length, Count("gf_mackerel")));
        // Loading this assembly is how the test makes catches accepted.
        Assembly.Load("EldeLio.GoneFishing");
        Run("e", "hold gf_boot", "e");
        // The mackerel's model comes from the mod, off its centre; the boot has none and is a capsule.
        Assert.Equal(new[] { "GF_Mackerel", "Capsule" }, Fish().Select(f => f.GetChild(0).gameObject.name));
        Bounds b = AqCore.Bounds(Fish()[0].gameObject);
        Assert.Equal(0.2f, b.size.z, 4);
        // The mackerel's model ends up centred on its fish object.
        Assert.Equal(0f, b.center.magnitude, 4);
        // The boot falls back to a capsule, expected to be 0.16 tall.
        Assert.Equal(0.16f, AqCore.Bounds(Fish()[1].gameObject).size.y, 4);
    }

    [Fact]
    public void UnloadForgetsWhatWasPlaced()
    {
        Run("buy aq_tank", "hold aq_tank", "click", "unload", "load", "scene");
        Assert.Empty(Host.Placed);
        Assert.Contains("nothing placed", Log.ToString());
    }

    [Fact]
    public void TheHintSaysWhatEAndAClickDo()
    {
        // Returns the last non-empty text drawn, or null when nothing was drawn.
        string Hint(string held) { Run(held, "gui"); return GUI.Drawn.Select(d => d.text).LastOrDefault(t => t != ""); }
        Tank("aq_clown");
        Assert.Equal("E: put the Clownfish in the Aquarium", Hint("hold aq_clown"));
        Assert.Equal("E: use the Aquarium", Hint("hold"));
        // After turning away from the tank, holding a fish gives the placing hint.
        Run("turn 180", "buy aq_tang");
        Assert.Equal("Click: place the Blue Tang", Hint("hold aq_tang"));
        Assert.Null(Hint("unload"));
    }

    [Fact]
    public void ASwimmingFaultWarnsOnceIn30Seconds()
    {
        Tank("aq_tetra");
        Run("e");
        // A destroyed fish object makes Update throw when it reaches that fish's transform.
        Object.Destroy(Fish()[0].gameObject);
        Run("frames 2");
        Time.unscaledTime += 31f;
        Run("frames 1");
        // Three pieces mean two warnings: one in the first two frames, and one after 31 more
        // seconds.
        Assert.Equal(3, Log.ToString().Split("[Warning] Aquarium:").Length);
    }

    [Fact]
    public void GuiFitsTextAndTakesOneClickAPress()
    {
        GUI.Drawn.Clear();
        ImmediateGui.Fill(new Rect(0f, 0f, 10f, 10f), new Color(1f, 0f, 0f, 0.002f));
        ImmediateGui.Frame(new Rect(0f, 0f, 10f, 10f), Color.white);
        ImmediateGui.Text(new Rect(0f, 0f, 100f, 20f), "a label far too long to fit", 24, Color.white, TextAnchor.MiddleCenter, true, false);
        Assert.Equal(5, GUI.Drawn.Count);
        // The text asked for at 24 is expected to be drawn at 13, the fifth draw.
        Assert.Equal(13, GUI.Drawn[4].size);
        // A press counts on its frame and the next, for the first rectangle that asks, and lapses after.
        var r = new Rect(0f, 0f, 50f, 50f);
        // Input's y counts up from the bottom, so Screen.height - 10 is 10 from the top in GUI
        // space, inside r.
        Input.mousePosition = new Vector2(10f, Screen.height - 10f);
        // The button goes down on one frame and is captured; wait frames later, Capture runs again
        // with nothing held before Button is asked.
        bool Press(int wait) { Time.frameCount++; Input.Down.Add(KeyCode.Mouse0); ImmediateGui.Capture(); Input.Down.Clear(); Time.frameCount += wait; ImmediateGui.Capture(); return ImmediateGui.Button(r, "OK"); }
        // A wait of 1 still counts the press, and the same press isn't given to a second Click.
        Assert.True(Press(1));
        Assert.False(ImmediateGui.Click(r));
        Assert.False(Press(2));
    }
}
