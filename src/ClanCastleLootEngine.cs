/*
 * Collects clan castle loot on an emulator by selecting the Clan Castle, tapping its treasury
 * control, confirming, and then comparing HUD resources read before and after. Each step captures
 * a frame and inspects it against "@cc-controls". A step is accepted only when the screen name
 * matches and there are at least 10 matches. Run wraps RunCore in a linked 15-second deadline, so
 * a stuck screen ends the check without cancelling the caller.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;

public static class ClanCastleLootEngine
{
    public static async Task Run(EmulatorInstance device, CancellationToken token, Action<string> report)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(15000);
        // If the caller's own token was cancelled, the exception is rethrown. Otherwise only the
        // 15000 ms deadline fired, and Run reports the timeout and returns normally.
        try { await RunCore(device, deadline.Token, report); }
        catch (OperationCanceledException) { token.ThrowIfCancellationRequested(); report("CC loot check timed out; continuing tasks."); }
    }

    private static async Task RunCore(EmulatorInstance device, CancellationToken token, Action<string> report)
    {
        report("Checking CC loot.");
        // When the navigator is disabled, Select is never called, and the pass is reported the
        // same way as a failed selection.
        if (!BuildingNavigator.Enabled || !await BuildingNavigator.Select(device, "Clan Castle", token, _ => { }))
        {
            report("Clan Castle not identified; skipping CC loot this pass.");
            return;
        }

        VillageResources before;
        using (var selectedFrame = await HomeAttackEngine.Capture(device, token))
        {
            // These values, read from the frame with the castle selected, are the baseline for the
            // success check at the end.
            before = ResourceScanner.ReadHud(selectedFrame.Image);
            var action = await BuildingNavigator.Inspect(selectedFrame.Image, "@cc-controls", token);
            if (action?.screen == "selected" && action.matches >= 10)
                await HomeAttackEngine.Tap(device, new Point(action.x, action.y), token);
            else
            {
                report("Treasury not found, CC loot not collected.");
                return;
            }
        }

        await Task.Delay(250, token);
        // Polls up to three times, 250 ms apart, for the treasury panel. Any treasury result
        // returns from inside the loop, so only three misses reach the final report.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            using (var treasury = await HomeAttackEngine.Capture(device, token))
            {
                var control = await BuildingNavigator.Inspect(treasury.Image, "@cc-controls", token);
                if (control?.screen == "treasury")
                {
                    // A treasury screen with fewer than 10 matches counts as nothing to collect,
                    // and the tap at (1250, 140) closes the panel.
                    if (control.matches < 10)
                    {
                        report("No CC loot available to collect.");
                        await HomeAttackEngine.Tap(device, new Point(1250, 140), token);
                        return;
                    }

                    await HomeAttackEngine.Tap(device, new Point(control.x, control.y), token);
                    await Task.Delay(250, token);
                    using (var confirmation = await HomeAttackEngine.Capture(device, token))
                    {
                        var okay = await BuildingNavigator.Inspect(confirmation.Image, "@cc-controls", token);
                        if (okay?.screen != "confirm" || okay.matches < 10)
                        {
                            report("CC loot confirmation not found; will check again.");
                            return;
                        }

                        report("Collecting CC loot.");
                        await HomeAttackEngine.Tap(device, new Point(okay.x, okay.y), token);
                    }

                    await Task.Delay(450, token);
                    using (var after = await HomeAttackEngine.Capture(device, token))
                    {
                        var panel = await BuildingNavigator.Inspect(after.Image, "@cc-controls", token);
                        // Closes the treasury panel if it is still shown after confirming.
                        if (panel?.screen == "treasury")
                            await HomeAttackEngine.Tap(device, new Point(1250, 140), token);
                    }

                    using (var settled = await HomeAttackEngine.Capture(device, token))
                    {
                        var after = ResourceScanner.ReadHud(settled.Image);
                        // Success means at least one of the three resources rose. Unchanged values
                        // are reported as unconfirmed rather than as failure.
                        report(after.Gold > before.Gold || after.Elixir > before.Elixir ||
                               after.DarkElixir > before.DarkElixir
                            ? "Collected CC loot."
                            : "CC loot collection not confirmed; will check again.");
                        return;
                    }
                }
            }

            await Task.Delay(250, token);
        }

        report("Treasury did not open, CC loot not collected.");
    }
}
