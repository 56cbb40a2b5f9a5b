/*
 * Starts one building upgrade or one laboratory research on the home village, but only when a
 * storage is at least 90% full. The builder flow checks the HUD, opens the builder list, taps a
 * suggested row, taps Upgrade on the selected building and confirms the dialog. It then checks
 * that the free builder count dropped. The laboratory flow opens the research panel, taps the
 * first research card and confirms it through the same dialog check. Both flows go back through
 * ReturnHome on every exit after they leave the village.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

public static class BuilderUpgradeEngine
{
    /// <summary>
    /// Bits of the resources at 90% of their storage limit or more: 1 gold, 2 elixir, 4 dark
    /// elixir. A resource without a limit or a reading is not ready.
    /// </summary>
    public static int ReadyResources(HomeVillageProfile profile, VillageResources resources)
    {
        int ready = 0;
        // Worked example: with GoldStorage 1,000,000, a reading of 900,000 sets bit 1. A storage
        // of 0 is never ready, whatever the reading.
        if (profile.GoldStorage > 0 && resources.Gold >= profile.GoldStorage * .9) ready |= 1;
        if (profile.ElixirStorage > 0 && resources.Elixir >= profile.ElixirStorage * .9) ready |= 2;
        if (profile.DarkStorage > 0 && resources.DarkElixir >= profile.DarkStorage * .9) ready |= 4;
        // Gold and dark elixir ready gives 1 | 4 = 5; callers test single bits with a mask.
        return ready;
    }

    /// <summary>
    /// The free builders of the HUD's builder count ("1/5" on the builder list button at 800,50);
    /// null when it can't be read.
    /// </summary>
    static async Task<int?> FreeBuilders(Bitmap image, CancellationToken token)
    {
        // The first number of "count/total" is taken, so "1/5" gives 1 and "0/5" gives 0. Text
        // without a slash fails the match.
        var count = Regex.Match(await HomeAttackEngine.RegionText(image, new Rectangle(700, 20, 200, 60), token), @"(\d+)\s*/\s*\d+");
        return count.Success ? int.Parse(count.Groups[1].Value) : null;
    }

    /// <summary>
    /// Taps the green Confirm button of an "Upgrade to Level N" dialog; false when none shows.
    /// </summary>
    internal static async Task<bool> Confirm(EmulatorInstance device, CancellationToken token)
    {
        using (var dialog = await HomeAttackEngine.Capture(device, token))
        {
            // Clean keeps only lowercase letters, so "Upgrade to Level 7" reads "upgradetolevel".
            // This is what the StartsWith and Contains tests below expect.
            string title = BuildingNavigator.Clean(await HomeAttackEngine.RegionText(dialog.Image, BuildingNavigator.PanelTitle, token));
            var button = HomeAttackEngine.WordsCentre(dialog.Text, "Confirm");
            // All four checks must pass before the tap: the title, a Confirm word, and the
            // HelperEngine.EnabledAssign test on the button point.
            if (!title.StartsWith("upgrade") || !title.Contains("tolevel") || button == null || !HelperEngine.EnabledAssign(dialog.Image, button.Value)) return false;
            await HomeAttackEngine.Tap(device, button.Value, token);
        }
        // The wait runs after the capture is disposed, giving the dialog time to close before the
        // caller captures again.
        await Task.Delay(450, token);
        return true;
    }

    /// <summary>
    /// Closes the builder list or a known panel left open, at most three times, until the home
    /// village shows.
    /// </summary>
    internal static async Task ReturnHome(EmulatorInstance device, CancellationToken token)
    {
        for (int pass = 0; pass < 3; pass++)
        {
            using (var frame = await HomeAttackEngine.Capture(device, token))
            {
                // An open builder list is dismissed and the loop goes on to the next pass.
                // Otherwise the loop stops on the village, or when CloseKnownTaskPanel reports
                // nothing closed.
                if (await HomeAttackEngine.BuilderListVisible(frame.Image, token)) await HomeAttackEngine.DismissBuilderList(device, token);
                else if (frame.Screen == GameScreen.HomeVillage || !await HomeAttackEngine.CloseKnownTaskPanel(frame, device, token)) return;
            }
            await Task.Delay(300, token);
        }
    }

    public static async Task Run(EmulatorInstance device, HomeVillageProfile profile, CancellationToken token, Action<string> report)
    {
        // Both values are read inside the using block and kept, so the home frame can be disposed
        // before the slow taps below.
        int ready; int? free;
        using (var home = await HomeAttackEngine.Capture(device, token))
        {
            if (home.Screen != GameScreen.HomeVillage) { report("Building upgrades: waiting for the Home Village."); return; }
            ready = ReadyResources(profile, ResourceScanner.ReadHud(home.Image));
            // A zero mask means no storage is at 90%, so no upgrade is tried and the builder count
            // is never read.
            if (ready == 0) { report("Building upgrades: no storage at 90%; skipped."); return; }
            free = await FreeBuilders(home.Image, token);
        }
        // Null (unreadable) and 0 (all builders busy) are reported apart, but both stop before any
        // tap.
        if (free == null) { report("Building upgrades: builder count unreadable; skipped."); return; }
        if (free == 0) { report("Building upgrades: no free builder; skipped."); return; }
        report("Opening the builder list for a building upgrade.");
        // The diagnostics folder under LocalApplicationData is created first and then handed to
        // EnsureBuilderListOpen.
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ClashPilot", "upgrade-diagnostics");
        Directory.CreateDirectory(dir);
        await HomeAttackEngine.EnsureBuilderListOpen(device, token, dir);
        Tuple<string, Point> row;
        // The ready mask goes to FindUpgradeRow along with the list frame. A null row ends the
        // attempt.
        using (var list = await HomeAttackEngine.Capture(device, token)) row = await HomeAttackEngine.FindUpgradeRow(list.Image, ready, token);
        if (row == null) { report("No affordable suggested upgrade in a ready resource; skipped."); await ReturnHome(device, token); return; }
        string name = row.Item1;
        report("Selecting " + name + ".");
        await HomeAttackEngine.Tap(device, row.Item2, token);
        await Task.Delay(650, token);
        // The builder list is dismissed after the row tap so that the selected building's title
        // strip and Upgrade word show in the next capture.
        await HomeAttackEngine.DismissBuilderList(device, token);
        using (var selected = await HomeAttackEngine.Capture(device, token))
        {
            var upgrade = HomeAttackEngine.WordsCentre(selected.Text, "Upgrade");
            // Both sides are cleaned, so for "Gold Mine" the test is whether "goldmine" occurs in
            // the strip's letters, whatever level text follows the name.
            if (!BuildingNavigator.Clean(await HomeAttackEngine.RegionText(selected.Image, BuildingNavigator.TitleStrip, token)).Contains(BuildingNavigator.Clean(name)) || upgrade == null)
            { report(name + " was not selected with its Upgrade button; skipped."); await ReturnHome(device, token); return; }
            report("Upgrading " + name + ".");
            await HomeAttackEngine.Tap(device, upgrade.Value, token);
        }
        await Task.Delay(450, token);
        if (!await Confirm(device, token)) { report(name + ": upgrade confirmation not found; skipped."); await ReturnHome(device, token); return; }
        // free is the count from before the upgrade. If it was 2 and now reads 1, the upgrade is
        // reported as started. An unreadable count makes the lifted comparison false, so the
        // message says the start is not confirmed.
        using (var after = await HomeAttackEngine.Capture(device, token))
            report(await FreeBuilders(after.Image, token) < free ? "Upgrade started: " + name + "." : name + ": upgrade start not confirmed; will check again.");
        await ReturnHome(device, token);
    }
}

public static class LaboratoryUpgradeEngine
{
    /// <summary>
    /// The laboratory is free when its research panel is titled "Choose what to upgrade", and busy
    /// when it is titled "Upgrade in progress".
    /// </summary>
    public static async Task Run(EmulatorInstance device, HomeVillageProfile profile, CancellationToken token, Action<string> report)
    {
        using (var home = await HomeAttackEngine.Capture(device, token))
        {
            if (home.Screen != GameScreen.HomeVillage) { report("Laboratory research: waiting for the Home Village."); return; }
            // Mask 6 keeps only the elixir (2) and dark elixir (4) bits, so gold alone (mask 1)
            // gives 0 and skips research.
            if ((BuilderUpgradeEngine.ReadyResources(profile, ResourceScanner.ReadHud(home.Image)) & 6) == 0) { report("Laboratory research: no Elixir or Dark Elixir at 90%; skipped."); return; }
        }
        report("Opening the laboratory.");
        if (!await BuildingNavigator.Select(device, "Laboratory", token, report)) { report("Laboratory not found; research skipped."); await BuilderUpgradeEngine.ReturnHome(device, token); return; }
        using (var selected = await HomeAttackEngine.Capture(device, token))
        {
            var research = HomeAttackEngine.WordsCentre(selected.Text, "Research");
            if (research == null) { report("Research button not found; skipped."); await BuilderUpgradeEngine.ReturnHome(device, token); return; }
            await HomeAttackEngine.Tap(device, research.Value, token);
        }
        await Task.Delay(450, token);
        Point? card;
        using (var panel = await HomeAttackEngine.Capture(device, token))
        {
            string title = BuildingNavigator.Clean(await HomeAttackEngine.RegionText(panel.Image, BuildingNavigator.PanelTitle, token));
            // A card is looked for only when the panel offers a choice. A busy or unopened panel
            // leaves card null.
            card = title.Contains("choosewhattoupgrade") ? HomeAttackEngine.FirstResearch(panel) : null;
            // The title picks the message: busy, no affordable card, or a panel that never opened.
            if (card == null) report(title.Contains("upgradeinprogress") ? "Laboratory is busy; research skipped." : title.Contains("choosewhattoupgrade") ? "No affordable research; skipped." : "Research panel did not open; skipped.");
        }
        if (card == null) { await BuilderUpgradeEngine.ReturnHome(device, token); return; }
        report("Starting research.");
        await HomeAttackEngine.Tap(device, card.Value, token);
        await Task.Delay(450, token);
        // The research dialog reuses the building Confirm, which needs the same "Upgrade to Level"
        // title and Confirm button. On success the panel title is read again for
        // "upgradeinprogress" to confirm the start.
        if (!await BuilderUpgradeEngine.Confirm(device, token)) report("Research confirmation not found; skipped.");
        else using (var after = await HomeAttackEngine.Capture(device, token))
            report(BuildingNavigator.Clean(await HomeAttackEngine.RegionText(after.Image, BuildingNavigator.PanelTitle, token)).Contains("upgradeinprogress") ? "Research started." : "Research start not confirmed; will check again.");
        await BuilderUpgradeEngine.ReturnHome(device, token);
    }
}
