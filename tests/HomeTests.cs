/*
 * Runs the wall, storage and collector routines of HomeAttackEngine against scenes drawn in the
 * Bold font. The constructor fills static tables of the engine and scanners: digit templates,
 * collector colour samples and wall title markers. Dispose puts them back. xUnit builds a new
 * instance for each test, so the filling and restoring surround every test. The assembly-wide
 * DisableTestParallelization keeps these shared tables from being changed by two tests at once.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

/// <summary>
/// Walls, stop-when-full and collectors on scenes in the game's bold title font; the digit, wall
/// title and collector placeholders are filled from that font and those colours, then restored.
/// </summary>
public class HomeTests : IDisposable
{
    static readonly Font Bold = new Font("DejaVu Sans", 36, FontStyle.Bold, GraphicsUnit.Pixel);
    /// <summary>
    /// The collector bubble colours. Each one fills 768 bytes of Samples, which is 256 RGB triples.
    /// </summary>
    static readonly Color[] Bubbles = { Color.FromArgb(230, 190, 40), Color.FromArgb(200, 60, 200), Color.FromArgb(20, 20, 160) };
    /// <summary>
    /// Draws 950000 and 200000 on two HUD rows. StorageStopNeedsBothScansFull sets its limits to
    /// exactly these values.
    /// </summary>
    static readonly Action<Graphics> Hud = g => { g.DrawString("950000", Bold, Brushes.White, 1270, 18); g.DrawString("200000", Bold, Brushes.White, 1270, 83); };
    /// <summary>
    /// GetValue returns the live arrays, so writing to them changes what the engine and scanners
    /// read.
    /// </summary>
    static readonly byte[] Digits = Field<byte[]>(typeof(ClashDigitScanner), "Templates"), Samples = Field<byte[]>(typeof(CollectorScanner), "Samples");
    static readonly byte[][] Markers = Field<byte[][]>(typeof(HomeAttackEngine), "WallTitleMarkers");
    /// <summary>
    /// Field initializers run before the constructor body, so these clones hold the tables as they
    /// were before filling.
    /// </summary>
    readonly byte[][] saved = { (byte[])Digits.Clone(), (byte[])Samples.Clone() };

    static T Field<T>(Type type, string name) { return (T)type.GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null); }

    public HomeTests()
    {
        Device.FillDigits(Bold);
        // The W, ) and x glyphs match characters of the "Wall (Level N) x2" title that Panel
        // draws.
        for (int i = 0; i < 3; i++) Device.Grid(new[] { "W", ")", "x" }[i], Bold).CopyTo(Markers[i], 0);
        // Writes repeated RGB bytes of Bubbles[i / 768]. For example, i = 770 gives colour 1 and i
        // % 3 = 2, so the byte is its B value, 200. This needs Samples.Length to be at most 3 *
        // 768.
        for (int i = 0; i < Samples.Length; i++) { var c = Bubbles[i / 768]; Samples[i] = new[] { c.R, c.G, c.B }[i % 3]; }
    }

    public void Dispose()
    {
        saved[0].CopyTo(Digits, 0); saved[1].CopyTo(Samples, 0);
        // The markers are cleared rather than copied back.
        foreach (var marker in Markers) Array.Clear(marker, 0, 384);
    }

    /// <summary>A private or internal member of HomeAttackEngine (the tests can't see internals), run to its end.</summary>
    static object Call(string name, params object[] args)
    {
        var result = typeof(HomeAttackEngine).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        // Waits for a Task result. A Task<bool> yields its bool and a plain Task yields null; any
        // other result is returned as it is.
        if (result is Task task) { task.GetAwaiter().GetResult(); return (task as Task<bool>)?.Result; }
        return result;
    }

    static void Panel(Graphics g, int level)
    {
        g.DrawString("Wall (Level " + level + ") x2", Bold, Brushes.White, 500, 572);
        Device.Text(g, "100000", 910, 632, 22); Device.Text(g, "100000", 1085, 632, 22); Device.Text(g, "Add Wall", 735, 725, 22);
    }

    [Fact]
    public void WallsBuyOneBatchThenStopWhileWallsRemain()
    {
        using (var device = new Device())
        {
            device.Scene("home", Hud, 1600, 900, "Attack", 40, 820, "Shop", 1460, 820);
            device.Scene("list", "Suggested upgrades", 620, 150, "Walls", 620, 250, "100000", 900, 250);
            device.Scene("wall", g => Panel(g, 12), 1600, 900);
            device.Scene("confirm", g => { g.FillRectangle(new SolidBrush(Color.FromArgb(20, 120, 20)), 860, 540, 240, 80); Device.Text(g, "Okay", 930, 560, 36); }, 1600, 900,
                "Upgrade Walls", 620, 260, "Upgrade selected walls", 460, 330, "for 100000 Gold?", 460, 380);
            device.Scene("wall13", g => Panel(g, 13), 1600, 900);
            // The pill's centre is (800, 50). From home it opens the list; from the list and from
            // wall13 it leads back.
            var pill = new Rectangle(780, 30, 40, 40);
            device.Tap("home", pill, "list"); device.Tap("list", pill, "home"); device.Tap("wall13", pill, "list");
            device.Tap("list", new Rectangle(600, 200, 440, 100), "wall");
            device.Tap("wall", new Rectangle(940, 680, 70, 50), "confirm");
            device.Tap("confirm", new Rectangle(940, 560, 70, 40), "wall13");
            // Two walls are targeted, with both storages at 1,000,000.
            var profile = new HomeVillageProfile { WallUpgrades = true, WallsToUpgrade = 2, GoldStorage = 1000000, ElixirStorage = 1000000 };
            var log = new List<string>();
            Assert.True((bool)Call("CheckWalls", device.Instance, profile, CancellationToken.None, (Action<string>)log.Add));
            // The target counts down to zero once the batch of two is bought.
            Assert.Equal(0, profile.WallsToUpgrade);
            Assert.Contains(log, m => m.StartsWith("Walls upgraded: 2 "));
            Assert.Equal("Wall target reached; walls still appear in the builder list. Stopped.", log.Last());
            // The expected order is: pill to the list, a list row at y 2xx, the panel button (940
            // + 35, 680 + 25), Okay (940 + 35, 560 + 20), then the pill from wall13 and again from
            // the list to reach home.
            Assert.Matches("^tap 800 50,tap 820 2\\d\\d,tap 975 705,tap 975 580,tap 800 50,tap 800 50$", string.Join(",", device.Inputs).Replace("input ", ""));
        }
    }

    [Fact]
    public void StorageStopNeedsBothScansFull()
    {
        using (var device = new Device())
        {
            device.Scene("home", Hud, 1600, 900, "Attack", 40, 820, "Shop", 1460, 820);
            var profile = new HomeVillageProfile { StopWhenFull = true, GoldStorage = 950000, ElixirStorage = 200000 };
            var log = new List<string>();
            Assert.True((bool)Call("CheckStorage", device.Instance, profile, CancellationToken.None, (Action<string>)log.Add));
            Assert.StartsWith("Storage limits reached.", log.Single());
            // A limit one higher than the HUD elixir reading makes storage not full, and no second
            // message is logged.
            profile.ElixirStorage = 200001;
            Assert.False((bool)Call("CheckStorage", device.Instance, profile, CancellationToken.None, (Action<string>)log.Add));
            Assert.Single(log);
        }
    }

    [Fact]
    public void EachCollectorFoundIsTappedOnce()
    {
        using (var device = new Device())
        {
            for (int shown = 0; shown <= 3; shown++)
            {
                // Scene cN shows the last N bubbles, starting at index first = 3 - N. Tapping the
                // first shown bubble leads to c(N-1).
                int first = 3 - shown;
                device.Scene("c" + shown, g => { for (int k = first; k < 3; k++) g.FillRectangle(new SolidBrush(Bubbles[k]), 400 + 300 * k, 100 + 50 * k, 32, 32); }, 1600, 900, "Attack", 40, 820, "Shop", 1460, 820);
                if (shown > 0) device.Tap("c" + shown, new Rectangle(400 + 300 * first, 100 + 50 * first, 32, 32), "c" + (shown - 1));
            }
            device.Show("c3");
            Call("CollectCollectors", device.Instance, CancellationToken.None, (Action<string>)(_ => { }));
            // Tap centres are bubble corners plus 16: (400 + 300k + 16, 100 + 50k + 16) for k = 0,
            // 1, 2.
            Assert.Equal(new[] { "input tap 416 116", "input tap 716 166", "input tap 1016 216" }, device.Inputs);
        }
    }

    [Fact]
    public void WallAndStorageRules()
    {
        var limits = new HomeVillageProfile { GoldStorage = 1000, ElixirStorage = 1000 };
        Func<HomeVillageProfile, VillageResources, bool> Due = (p, s) => (bool)Call("WallUpgradeDue", p, s), Full = (p, s) => (bool)Call("StorageFull", p, s);
        Func<long?, long?, VillageResources> scan = (gold, elixir) => new VillageResources { Gold = gold, Elixir = elixir };
        // Gold or elixir reaching 900 of 1000, which is 90%, makes a wall upgrade due.
        Assert.True(Due(limits, scan(900, 0)));
        Assert.True(Due(limits, scan(0, 900)));
        Assert.False(Due(limits, scan(899, 899)));
        // A null elixir reading blocks the upgrade even though gold is over 90%.
        Assert.False(Due(limits, scan(950, null)));
        Assert.False(Due(limits, new VillageResources { Gold = 950, Elixir = 950, BlockingDialog = true }));
        // With no elixir limit set, full readings are not due.
        Assert.False(Due(new HomeVillageProfile { GoldStorage = 1000 }, scan(1000, 1000)));
        // Full needs every reading at or above its set limit: 1200 counts, 999 does not.
        Assert.True(Full(limits, scan(1000, 1200)));
        Assert.False(Full(limits, scan(1000, 999)));
        Assert.False(Full(new HomeVillageProfile(), scan(1000, 1000)));
        // A dark limit with no dark reading means the storage is not full.
        Assert.False(Full(new HomeVillageProfile { GoldStorage = 1000, DarkStorage = 10 }, scan(1000, 1000)));
        Assert.False(Full(limits, new VillageResources { Gold = 1000, Elixir = 1000, BlockingDialog = true }));
    }
}
