/*
 * Runs the clan troop engine on drawn scenes and checks troop requests and donations by counting
 * taps inside named button areas. BeginSession for the device's serial comes before the engine
 * runs. The request test runs twice to show that a pending request stops a second one. The
 * donation-only test reaches the engine through the private RunCore and ends it by cancelling once
 * the expected taps are made.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

public class ClanTests
{
    /// <summary>
    /// Ground is a strip at the top tapped to leave a selected castle. Each button rectangle is
    /// both a tap target in the scenes and an area for Taps to count in.
    /// </summary>
    static readonly Rectangle Village = new Rectangle(250, 150, 1100, 570), Ground = new Rectangle(780, 30, 40, 40),
        RequestButton = new Rectangle(720, 750, 160, 120), SendButton = new Rectangle(700, 580, 200, 70),
        DonateButton = new Rectangle(500, 190, 170, 50), Barbarian = new Rectangle(770, 290, 180, 50), Archer = new Rectangle(1040, 290, 130, 50);

    static int Taps(Device device, Rectangle box)
    {
        // Inputs are lines like "input tap 1300 100", so fields 2 and 3 are the point. Other kinds
        // of input fail the second-field check before any parsing.
        return device.Inputs.Select(l => l.Split(' ')).Count(p => p[1] == "tap" && box.Contains(int.Parse(p[2]), int.Parse(p[3])));
    }

    static void Home(Device device, string name)
    {
        // Chat at 10,420 is the tab the chat scenes start from.
        device.Scene(name, "Attack", 40, 820, "Shop", 1460, 820, "Chat", 10, 420);
    }

    /// <summary>
    /// A selected Clan Castle whose Request button is drawn in the given colour.
    /// </summary>
    static void Selected(Device device, string name, Color button)
    {
        // Green (90,190,60) is the active Request button; grey (150,150,150) is shown while a
        // request is pending.
        device.Scene(name, g => { using (var b = new SolidBrush(button)) g.FillRectangle(b, 730, 750, 140, 70); }, 1600, 900,
            "Clan Castle (Level 6)", 560, 575, "Info", 520, 825, "Request", 740, 825);
    }

    /// <summary>
    /// home -> Chat tab -> chat with one request -> Donate -> donation window offering Barbarian
    /// and Archer -> its red close -> chat without requests -> the chat's red close -> home.
    /// </summary>
    static void ChatScenes(Device device)
    {
        Home(device, "home");
        Action<Graphics> panel = g => { g.FillRectangle(Brushes.SaddleBrown, 0, 0, 700, 900); g.FillRectangle(Brushes.Red, 640, 20, 50, 50); };
        device.Scene("chat", g => { panel(g); g.FillRectangle(Brushes.ForestGreen, DonateButton); }, 1600, 900, "Ann asks for troops", 20, 200, "Donate", 525, 198);
        device.Scene("window", g =>
        {
            panel(g);
            g.FillRectangle(Brushes.DarkSlateGray, 720, 150, 780, 600);
            g.FillRectangle(Brushes.Red, 1435, 165, 50, 50);
            Device.Text(g, "Donate Troops", 900, 170);
            Device.Text(g, "Barbarian", 780, 300);
            Device.Text(g, "Archer", 1050, 300);
        }, 1600, 900);
        // chat2 keeps the request text but has no Donate button, so a further pass has nothing to
        // donate.
        device.Scene("chat2", panel, 1600, 900, "Ann asks for troops", 20, 200);
        device.Tap("home", new Rectangle(0, 400, 150, 80), "chat");
        device.Tap("chat", DonateButton, "window");
        device.Tap("window", new Rectangle(1435, 165, 50, 50), "chat2");
        device.Tap("chat2", new Rectangle(640, 20, 50, 50), "home");
        device.Show("home");
    }

    [Fact]
    public async Task RequestIsSentOnceAndNotRepeatedWhilePending()
    {
        using (var device = new Device())
        {
            Home(device, "home");
            Home(device, "home2");
            Selected(device, "selected", Color.FromArgb(90, 190, 60));
            Selected(device, "pending", Color.FromArgb(150, 150, 150));
            device.Scene("request", "Request troops", 620, 300, "Send", 765, 595);
            device.Tap("home", Village, "selected");
            device.Tap("selected", RequestButton, "request");
            device.Tap("selected", Ground, "home");
            device.Tap("request", SendButton, "home2");
            // The first run ends on home2. There the village leads to the pending castle, which
            // must be left through Ground and not requested again.
            device.Tap("home2", Village, "pending");
            device.Tap("pending", Ground, "home2");
            device.Show("home");
            var reports = new List<string>();
            var profile = new HomeVillageProfile { RequestTroops = true };
            ClanTroopEngine.BeginSession(device.Instance.Serial);
            await ClanTroopEngine.Run(device.Instance, profile, CancellationToken.None, reports.Add);
            await ClanTroopEngine.Run(device.Instance, profile, CancellationToken.None, reports.Add);

            Assert.Equal(1, Taps(device, RequestButton));
            Assert.Equal(1, Taps(device, SendButton));
            Assert.Contains("Requested troops.", reports);
            Assert.Contains("Troop request pending; skipping.", reports);
            Assert.Equal("home2", device.Current);
        }
    }

    [Fact]
    public async Task DonatesThroughTheChatsDonateButton()
    {
        using (var device = new Device())
        {
            ChatScenes(device);
            var reports = new List<string>();
            ClanTroopEngine.BeginSession(device.Instance.Serial);
            await ClanTroopEngine.Run(device.Instance, new HomeVillageProfile { DonateTroops = true }, CancellationToken.None, reports.Add);

            Assert.Equal(1, Taps(device, DonateButton));
            Assert.Equal(1, Taps(device, Barbarian));
            Assert.Equal(1, Taps(device, Archer));
            Assert.Contains("Donated Barbarian, Archer.", reports);
            Assert.Equal("home", device.Current);
        }
    }

    [Fact]
    public async Task DonationOnlyModeDonatesUntilCancelled()
    {
        using (var device = new Device())
        using (var cancel = new CancellationTokenSource())
        {
            ChatScenes(device);
            // Not the home village's profile: donation-only mode needs neither it nor the home screen.
            var profile = new HomeVillageProfile { DonateTroops = true, DonationOnly = true, ActiveVillage = "" };
            var runCore = typeof(HomeAttackEngine).GetMethod("RunCore", BindingFlags.NonPublic | BindingFlags.Static);
            var run = (Task)runCore.Invoke(null, new object[] { device.Instance, profile, cancel.Token, (Action<string>)(_ => { }), 0, new ArmySlotSession() });
            // Chat tab, Donate, two troops, the window's close and the chat's close.
            var wait = System.Diagnostics.Stopwatch.StartNew();
            while (device.Inputs.Length < 6 && !run.IsCompleted && wait.Elapsed.TotalSeconds < 30) await Task.Delay(100);
            // This mode stops only when cancelled, so the run must end in
            // OperationCanceledException. One tap per troop shows the cleared chat got no second
            // donation.
            cancel.Cancel();

            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
            Assert.Equal(1, Taps(device, Barbarian));
            Assert.Equal(1, Taps(device, Archer));
            Assert.Equal("home", device.Current);
        }
    }
}
