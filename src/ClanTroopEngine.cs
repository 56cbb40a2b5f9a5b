using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Requests troops for the Clan Castle and donates troops to clan mates. Screen positions on the
/// 1600x900 frame:
/// - A selected Clan Castle shows its name in the title strip (x 480..1120, y 560..625) and its
///   action buttons below it, each label at the foot of its button in the row y 740..880. The
///   Request button is green while the game offers a request and grey while one is pending.
/// - Tapping Request opens the request window, whose "Send" button sends the request.
/// - The clan chat opens from the "Chat" tab at the left edge (x 0..150). The open chat is a panel
///   over x 0..700 with one row per request and the row's "Donate" button in the column
///   x 450..700; a red close button sits at the panel's top right (665, 45).
/// - A Donate button opens the donation window (x 720..1500, y 150..750): its title across the
///   top, the troops offered listed by name below y 250, a red close button at its top right
///   (1460, 190).
/// </summary>
public static class ClanTroopEngine
{
    static readonly Rectangle ChatTab = new Rectangle(0, 150, 150, 600);
    static readonly Rectangle DonateColumn = new Rectangle(450, 90, 250, 800);
    static readonly Rectangle TroopList = new Rectangle(720, 250, 780, 500);
    static readonly Point ChatClose = new Point(665, 45), WindowClose = new Point(1460, 190);

    /// <summary>
    /// Per device serial: whether a request sent this session is still pending.
    /// </summary>
    static readonly ConcurrentDictionary<string, bool> RequestPending = new ConcurrentDictionary<string, bool>();

    public static void BeginSession(string serial) { RequestPending[serial] = false; }

    public static async Task Run(EmulatorInstance device, HomeVillageProfile profile, CancellationToken token, Action<string> report)
    {
        if (profile.RequestTroops) await RequestTroops(device, token, report);
        if (profile.DonateTroops) await DonateTroops(device, token, report);
        await ReturnHome(device, token);
    }

    /// <summary>
    /// Donates on whatever screen the game shows, pausing 30 seconds between passes, until the
    /// token is cancelled.
    /// </summary>
    public static async Task RunDonationOnly(EmulatorInstance device, CancellationToken token, Action<string> report)
    {
        report("Donation-only mode: donating troops until stopped.");
        while (true)
        {
            token.ThrowIfCancellationRequested();
            await DonateTroops(device, token, report);
            await Task.Delay(30000, token);
        }
    }

    static async Task RequestTroops(EmulatorInstance device, CancellationToken token, Action<string> report)
    {
        report("Checking troop request.");
        if (!await BuildingNavigator.Select(device, "Clan Castle", token, report))
        {
            report("Clan Castle not identified; skipping troop request this pass.");
            return;
        }
        using (var selected = await HomeAttackEngine.Capture(device, token))
        {
            var button = BuildingNavigator.Find(selected.Text, BuildingNavigator.ButtonRow, "Request");
            if (button == null)
            {
                report("Request button not shown; skipping troop request.");
                return;
            }
            // Green over the button's face, the 100 by 50 box above its label.
            if (!BuildingNavigator.MostlyGreen(selected.Image, new Rectangle(button.Value.X - 50, button.Value.Y - 75, 100, 50), 3))
            {
                RequestPending.TryGetValue(device.Serial, out var pending);
                report(pending ? "Troop request pending; skipping." : "Troop request not offered; skipping.");
                return;
            }
            await HomeAttackEngine.Tap(device, button.Value, token);
        }
        await Task.Delay(500, token);
        using (var window = await HomeAttackEngine.Capture(device, token))
        {
            var send = HomeAttackEngine.WordsCentre(window.Text, "Send");
            if (send == null)
            {
                report("Send button not found; troop request not sent.");
                return;
            }
            await HomeAttackEngine.Tap(device, send.Value, token);
        }
        RequestPending[device.Serial] = true;
        report("Requested troops.");
        await Task.Delay(500, token);
    }

    static async Task DonateTroops(EmulatorInstance device, CancellationToken token, Action<string> report)
    {
        report("Checking clan chat for donation requests.");
        using (var screen = await HomeAttackEngine.Capture(device, token))
        {
            var tab = BuildingNavigator.Find(screen.Text, ChatTab, "Chat");
            if (tab == null)
            {
                report("Clan chat tab not found; skipping donations.");
                return;
            }
            await HomeAttackEngine.Tap(device, tab.Value, token);
        }
        await Task.Delay(600, token);
        List<Point> buttons;
        using (var chat = await HomeAttackEngine.Capture(device, token))
            buttons = BuildingNavigator.FindAll(chat.Text, DonateColumn, "Donate").ToList();
        if (buttons.Count == 0) report("No donation requests in clan chat.");
        foreach (var button in buttons)
        {
            await HomeAttackEngine.Tap(device, button, token);
            await Task.Delay(500, token);
            using (var window = await HomeAttackEngine.Capture(device, token))
            {
                // Every name of letters only in the list is a troop offered; counts are skipped.
                var troops = window.Text.Lines.SelectMany(l => l.Words)
                    .Where(w => TroopList.Contains(BuildingNavigator.Centre(w)) && Regex.IsMatch(w.Text, "^[A-Za-z]{3,}$")).ToList();
                if (troops.Count == 0) report("No troops offered for this request; skipping it.");
                foreach (var troop in troops)
                {
                    await HomeAttackEngine.Tap(device, BuildingNavigator.Centre(troop), token);
                    await Task.Delay(150, token);
                }
                if (troops.Count > 0) report("Donated " + string.Join(", ", troops.Select(t => t.Text)) + ".");
            }
            await Close(device, WindowClose, token);
        }
        report("Closing clan chat.");
        await Close(device, ChatClose, token);
    }

    /// <summary>
    /// Lets go of a selected building, or anything else over the village, with a tap on the open
    /// ground at the top centre, as the builder list is dismissed; up to three tries.
    /// </summary>
    static async Task ReturnHome(EmulatorInstance device, CancellationToken token)
    {
        for (int attempt = 0; attempt < 3; attempt++)
        {
            using (var frame = await HomeAttackEngine.Capture(device, token))
                if (frame.Screen == GameScreen.HomeVillage && (await HomeAttackEngine.RegionText(frame.Image, BuildingNavigator.TitleStrip, token)).Trim() == "") return;
            await HomeAttackEngine.Tap(device, new Point(800, 50), token);
            await Task.Delay(300, token);
        }
    }

    /// <summary>
    /// Taps a red close button when it shows at target: more than 30 of the 225 samples in the
    /// 30 by 30 square around it strongly red, as CloseKnownTaskPanel tests.
    /// </summary>
    static async Task Close(EmulatorInstance device, Point target, CancellationToken token)
    {
        int red;
        using (var frame = await HomeAttackEngine.Capture(device, token))
            red = BuildingNavigator.Count(frame.Image, new Rectangle(target.X - 15, target.Y - 15, 30, 30), BuildingNavigator.Red);
        if (red <= 30) return;
        await HomeAttackEngine.Tap(device, target, token);
        await Task.Delay(300, token);
    }
}
