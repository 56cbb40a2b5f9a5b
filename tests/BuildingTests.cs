/*
 * Runs the village-extras and pet-upgrade engines on drawn scenes and checks their reports, taps
 * and final scene. It also checks BuildingNavigator's colour reading and the private panel-closing
 * step directly. Home draws the home screen with gold and dark elixir counters, and Run picks the
 * engine from the profile. Each test links tap regions so that a correct sequence ends on a named
 * scene.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

public class BuildingTests
{
    /// <summary>
    /// Tapping anywhere in this central area from a home scene leads each test to the building
    /// selection it expects.
    /// </summary>
    static readonly Rectangle Village = new Rectangle(250, 150, 1100, 570);

    /// <summary>
    /// xUnit builds a new instance for each test, so this runs before every one.
    /// </summary>
    public BuildingTests() { Device.FillDigits(Device.Regular); }

    /// <summary>
    /// A home village with the gold and dark elixir counters and any other words.
    /// </summary>
    static void Home(Device device, string name, long gold, long dark, params object[] words)
    {
        // Gold is drawn at 1260,18 and dark elixir at 1260,148, followed by any extra words.
        device.Scene(name, null, 1600, 900, new object[] { "Attack", 40, 820, "Shop", 1460, 820, gold.ToString(), 1260, 18, dark.ToString(), 1260, 148 }.Concat(words).ToArray());
    }

    static void Fill(Graphics g, Color colour, int x, int y, int w, int h) { using (var b = new SolidBrush(colour)) g.FillRectangle(b, x, y, w, h); }

    static List<string> Run(Device device, HomeVillageProfile profile, bool inspectOnly = false)
    {
        var reports = new List<string>();
        // inspectOnly reaches only the pet engine; every other profile goes to
        // VillageExtrasEngine.
        if (profile.PetUpgrades) PetUpgradeEngine.Run(device.Instance, profile, CancellationToken.None, reports.Add, inspectOnly).GetAwaiter().GetResult();
        else VillageExtrasEngine.Run(device.Instance, profile, CancellationToken.None, reports.Add).GetAwaiter().GetResult();
        return reports;
    }

    [Fact]
    public void ClanCastleLootIsCollectedThroughTheTreasury()
    {
        using var d = new Device();
        Home(d, "home", 1000, 0);
        Home(d, "cc", 1000, 0, "Clan Castle (Level 6)", 560, 575, "Info", 640, 800, "Treasury", 820, 800);
        d.Scene("treasury", g => Fill(g, Color.FromArgb(40, 170, 40), 700, 540, 200, 45), 1600, 900, "Treasury", 700, 130, "Collect", 735, 588);
        d.Scene("confirm", g => Fill(g, Color.FromArgb(40, 170, 40), 700, 490, 200, 45), 1600, 900, "Collect the loot?", 600, 350, "Okay", 755, 538);
        // done differs from home only in its gold counter, 5000 instead of 1000.
        Home(d, "done", 5000, 0);
        d.Tap("home", Village, "cc"); d.Tap("cc", new Rectangle(800, 780, 200, 80), "treasury");
        d.Tap("treasury", new Rectangle(700, 540, 200, 90), "confirm"); d.Tap("confirm", new Rectangle(700, 490, 200, 90), "done");
        var reports = Run(d, new HomeVillageProfile { ClaimClanCastleLoot = true });
        Assert.Equal(new[] { "Checking CC loot.", "Collecting CC loot.", "Collected CC loot." }, reports);
        Assert.Equal("done", d.Current);
    }

    [Fact]
    public void LootCartAndTombstoneAreClearedOnTheirScenes()
    {
        using var d = new Device();
        Home(d, "home", 0, 0);
        Home(d, "cart", 0, 0, "Loot Cart", 640, 575, "Collect", 740, 800);
        Home(d, "cleared", 0, 0);
        Home(d, "tomb", 0, 0, "Tombstone", 640, 575, "Remove", 740, 800);
        Home(d, "done", 0, 0);
        // The village leads to the tombstone only after the cart is cleared, so the reports show
        // the cart first.
        d.Tap("home", Village, "cart"); d.Tap("cart", new Rectangle(700, 780, 200, 80), "cleared");
        d.Tap("cleared", Village, "tomb"); d.Tap("tomb", new Rectangle(700, 780, 200, 80), "done");
        Assert.Equal(new[] { "Collected the loot cart.", "Removed a tombstone." }, Run(d, new HomeVillageProfile { CollectLootCart = true, ClearTombstones = true }));
        Assert.Equal("done", d.Current);
    }

    /// <summary>
    /// The Pet House panel with an Electro Owl card in state and a maxed Mighty Yak.
    /// </summary>
    static void PetPanel(Device d, string name, string state)
    {
        // The purple patch sits beside the 85000 cost; the confirm scene draws the same patch
        // beside its cost.
        d.Scene(name, g => Fill(g, Color.FromArgb(70, 40, 90), 340, 545, 30, 34), 1600, 900, "Pet House", 680, 40, "Electro Owl", 220, 300, state, 250, 480, "85000", 240, 540, "Mighty Yak", 620, 300, "Max", 680, 480);
    }

    [Fact]
    public void PetUpgradeIsVerifiedThenStarted()
    {
        using var d = new Device();
        // The counter shows 95000 dark elixir, above the 85000 upgrade cost.
        Home(d, "home", 0, 95000);
        Home(d, "pethouse", 0, 95000, "Pet House (Level 3)", 560, 575, "Info", 640, 800, "Pets", 840, 800);
        PetPanel(d, "pets", "Upgrade");
        PetPanel(d, "busy", "Upgrading");
        d.Scene("confirm", g => { Fill(g, Color.FromArgb(40, 170, 40), 1000, 753, 241, 71); Fill(g, Color.FromArgb(70, 40, 90), 1128, 832, 30, 34); }, 1600, 900, "Upgrade to Level 6", 560, 40, "Electro Owl", 300, 300, "85000", 1030, 830);
        d.Tap("home", Village, "pethouse"); d.Tap("pethouse", new Rectangle(800, 780, 120, 80), "pets");
        d.Tap("pets", new Rectangle(220, 470, 200, 60), "confirm"); d.Tap("pets", new Rectangle(1330, 60, 50, 50), "home");
        d.Tap("confirm", new Rectangle(1000, 753, 241, 71), "busy"); d.Tap("confirm", new Rectangle(1390, 45, 50, 50), "pets");
        d.Tap("busy", new Rectangle(1330, 60, 50, 50), "home");
        var profile = new HomeVillageProfile { PetUpgrades = true, PetPriority = "Electro Owl", DarkStorage = 100000 };
        Assert.Equal(new[] { "Checking Electro Owl pet upgrade.", "Pet House selected.", "Verified Electro Owl upgrade for 85000 Dark Elixir; inspection only." }, Run(d, profile, true));
        // 1120 788 is the centre of the confirm scene's green button (1000 + 241/2 and 753 + 71/2,
        // rounded down), so inspection must leave without confirming. Its only way home is the
        // close at 1390,45, then the panel's close at 1330,60.
        Assert.DoesNotContain("input tap 1120 788", d.Inputs);
        Assert.Equal("home", d.Current);
        // The second run uses the same scenes, taps that button to reach busy, and busy's close
        // returns home.
        Assert.Equal(new[] { "Checking Electro Owl pet upgrade.", "Pet House selected.", "Upgrading Electro Owl.", "Started upgrading Electro Owl." }, Run(d, profile));
        Assert.Equal("home", d.Current);
    }

    [Fact]
    public void ColoursTellAGreyedCollectARedCostAndItsResource()
    {
        Func<Bitmap, string, BuildingNavigator.Location> inspect = (image, mode) => BuildingNavigator.Inspect(image, mode, CancellationToken.None).GetAwaiter().GetResult();
        using (var grey = Device.Picture(g => Fill(g, Color.Gray, 700, 540, 200, 45), 1600, 900, "Treasury", 700, 130, "Collect", 735, 588))
        {
            // A grey Collect must still read as the treasury, with fewer than 10 matches for the
            // greyed button.
            var treasury = inspect(grey, "@cc-controls");
            Assert.Equal("treasury", treasury.screen);
            Assert.True(treasury.matches < 10);
        }
        using (var panel = Device.Picture(g => { Device.Text(g, "85000", 240, 540, 30, Brushes.Red); using (var b = new SolidBrush(Color.FromArgb(240, 200, 40))) g.FillEllipse(b, 345, 545, 30, 34); }, 1600, 900, "Pet House", 680, 40, "Electro Owl", 220, 300, "Upgrade", 250, 480, "Mighty Yak", 620, 300, "Max", 680, 480))
        {
            var cards = inspect(panel, "@pet-cards").cards;
            var owl = cards.Single(c => c.name == "Electro Owl");
            // Red cost text gives red true, the gold ellipse gives resource 0 and the digits give
            // 85000; the yak's Max reads as max.
            Assert.Equal(("upgrade", true, 0, 85000L), (owl.state, owl.red, owl.resource, owl.cost));
            Assert.Equal("max", cards.Single(c => c.name == "Mighty Yak").state);
        }
    }

    [Fact]
    public void KnownPanelClosesByItsRedCloseButtonOnly()
    {
        using var d = new Device();
        d.Scene("panel", g => { Fill(g, Color.FromArgb(220, 40, 40), 1280, 80, 40, 40); using (var pen = new Pen(Color.White, 5)) { g.DrawLine(pen, 1288, 88, 1312, 112); g.DrawLine(pen, 1312, 88, 1288, 112); } }, 1600, 900, "Lab Research", 600, 40);
        d.Scene("home", g => Fill(g, Color.FromArgb(220, 40, 40), 1200, 100, 200, 30), 1600, 900, "Attack", 40, 820, "Shop", 1460, 820);
        // CloseKnownTaskPanel is private, so it is invoked by reflection on a fresh capture for
        // each call.
        Func<bool> close = () => { using (var frame = HomeAttackEngine.Capture(d.Instance, CancellationToken.None).GetAwaiter().GetResult()) return ((System.Threading.Tasks.Task<bool>)typeof(HomeAttackEngine).GetMethod("CloseKnownTaskPanel", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { frame, d.Instance, CancellationToken.None })).GetAwaiter().GetResult(); };
        d.Show("panel");
        Assert.True(close());
        // The tap lands on the close square's centre, 1280 + 20 and 80 + 20.
        Assert.Equal(new[] { "input tap 1300 100" }, d.Inputs);
        d.Show("home");
        // The home scene's wider red bar must not count as a close button, so nothing is tapped
        // and the input count stays at one.
        Assert.False(close());
        Assert.Single(d.Inputs);
    }
}
