/*
 * Runs a home-village session on an emulator instance. Run checks that the home village is
 * showing, hands off to RunCore, and after a failure either restarts the game or reloads the
 * session, then loops. The wall path reads storage twice and finds a wall row in the builder list
 * using screen captures and OCR. It confirms the selected wall, and once the target count reaches
 * zero it scrolls the list both ways to check that no walls remain. Most helpers capture a frame
 * and then tap fixed pixel positions, so they depend on the rendered screen layout. Each wall run
 * writes its images and panel text to its own timestamped folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

public static partial class HomeAttackEngine
{
    /// <summary>
    /// Returns true with a wall selected and the builder list closed, and false when both gold and
    /// elixir are confirmed below the wall cost. It throws after 45 steps without a wall, or when a
    /// selection cannot be confirmed four times.
    /// </summary>
    private static async Task<bool> NavigateToWall(EmulatorInstance device,CancellationToken token,
        Action<string> report)
    {
        // Counts selections whose title check failed across the whole call, not per scroll
        // position.
        int failures=0;
        // The milliseconds in the folder name give each call its own folder, but each file name
        // inside is reused, so only the last image of each kind survives.
        string dir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ClashPilot","wall-diagnostics",DateTime.Now.ToString("yyyyMMdd-HHmmss-fff"));
        Directory.CreateDirectory(dir);
        await EnsureBuilderListOpen(device,token,dir);
        // Each step either handles a visible wall row or scrolls once; every `continue` skips the
        // scroll at the bottom, so the retry reads the same list position and uses up one of the
        // 45 steps.
        for(int s=0;s<45;s++)
        {
            token.ThrowIfCancellationRequested();
            // Look only at the rendered side panel. Never tap the button that
            // opens or closes the builder list.
            using(var frame=await Capture(device,token))
            {
                var row=await FindWallRow(frame.Image,token);
                // The wall row is looked up first, but it is discarded when the list is not
                // visible; the list is reopened and the position is read again.
                if(!await BuilderListVisible(frame.Image,token))
                {
                    frame.Image.Save(Path.Combine(dir,"list-not-found.png"));
                    await EnsureBuilderListOpen(device,token,dir);
                    continue;
                }
                if(row!=null)
                {
                    // The cost box is 140x36 at x=900, starting 18 pixels above the row but never
                    // above y=130, so a row at Y=140 gives a top edge of 130 rather than 122.
                    long cost=await ReadWallCost(frame.Image,
                        new Rectangle(900,Math.Max(130,row.Value.Y-18),140,36),token);
                    var available=ResourceScanner.ReadHud(frame.Image);
                    // The no-funds path applies only when the cost was read as positive, both HUD
                    // values were read, and both are below the cost; an unread cost or HUD value
                    // falls through to tapping the row.
                    if(cost>0 && available.Gold is long gold && available.Elixir is long elixir
                        && gold<cost && elixir<cost)
                    {
                        // When the second check does not confirm the shortage, the loop retries
                        // this position without scrolling.
                        if(await ConfirmNoWallFunds(device,token))
                        {
                            await DismissBuilderList(device,token);
                            report("Insufficient loot for wall upgrades, waiting for 90%.");
                            return false;
                        }
                        continue;
                    }
                    // The list can shift while the screen is rendering.
                    // Tap only the wall row that is visible after the panel stops moving.
                    await Task.Delay(350,token);
                    using(var stable=await Capture(device,token))
                    {
                        var current=await FindWallRow(stable.Image,token);
                        // The row must stay within 4 pixels of its first position; a row at 400
                        // that is now at 406 is not tapped and is looked for again on the next
                        // step.
                        if(current==null || Math.Abs(current.Value.Y-row.Value.Y)>4)continue;
                        stable.Image.Save(Path.Combine(dir,"wall-row.png"));
                        await Tap(device,current.Value,token);
                    }
                    // Gives the tap time to select the wall before the list is closed and the
                    // selection is captured.
                    await Task.Delay(650,token);
                    // The builder list is a whole-screen dialog. Close it before
                    // the final confirmation check, otherwise it hides the selected
                    // wall and the fail-safe rejects an otherwise correct selection.
                    await DismissBuilderList(device,token);
                    using(var selected=await Capture(device,token))
                    {
                        selected.Image.Save(Path.Combine(dir,"selected-wall.png"));
                        string panel=await RegionText(selected.Image,new Rectangle(300,560,1050,340),token);
                        File.WriteAllText(Path.Combine(dir,"panel.txt"),panel);
                        // Confirm that the selected item is a Wall before pressing Upgrade.
                        if(WallTitleNumbers(selected.Image)==null)
                        {
                            // The fourth unconfirmed selection throws WallConfirmationException,
                            // which Run reports before ending the session instead of recovering.
                            if(++failures>3)throw new WallConfirmationException(
                                "Wall selection could not be confirmed after three retries.");
                            // The list was closed for the confirmation check, so it must be
                            // reopened before another row can be found.
                            await EnsureBuilderListOpen(device,token,dir);
                            continue;
                        }
                        report("Wall selected.");
                        return true;
                    }
                }
            }
            // Reached only when no wall row is visible in the open list.
            await EmulatorEngine.ScrollBuilderList(device,token);
            await Task.Delay(800,token);
        }
        // Reached when 45 steps pass without a confirmed selection or a confirmed lack of funds.
        throw new Exception("Wall not found after scrolling the builder list. No upgrade performed.");
    }
    /// <summary>
    /// Scrolls the list up until its OCR text stops changing, then down the same way, and stops
    /// early if any wall row appears. A hidden list, an unreadable list, or an end that is never
    /// reached throws, so completion is reported only after both ends are seen.
    /// </summary>
    private static async Task FinishWallTarget(EmulatorInstance device,CancellationToken token,Action<string> report)
    {
        report("Wall target reached. Checking remaining walls.");
        string dir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ClashPilot","wall-diagnostics","completion-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff"));
        Directory.CreateDirectory(dir);
        await EnsureBuilderListOpen(device,token,dir);
        // Direction 0 scrolls up toward the start of the list and direction 1 scrolls down toward
        // the end.
        for(int direction=0;direction<2;direction++)
        {
            string previous=null;
            int stable=0;
            bool end=false;
            for(int pass=0;pass<45;pass++)
            {
                using(var frame=await Capture(device,token))
                {
                    if(!await BuilderListVisible(frame.Image,token))
                        throw new Exception("Wall target reached; builder list completion check could not be confirmed.");
                    if(await FindWallRow(frame.Image,token)!=null)
                    {
                        report("Wall target reached; walls still appear in the builder list. Stopped.");
                        await DismissBuilderList(device,token);
                        return;
                    }
                    var rows=Regex.Replace(await RegionText(frame.Image,
                        BuilderRows,token),@"\s+"," ").Trim();
                    // Row text shorter than 5 characters after whitespace is collapsed counts as
                    // unreadable and ends the check with an exception.
                    if(rows.Length<5)throw new Exception(
                        "Wall target reached; builder list could not be read to confirm completion.");
                    // Counts consecutive identical reads. For reads A, B, B, B, B the count goes
                    // 0, 0, 1, 2, 3, so the fifth frame marks the end of the list in this
                    // direction.
                    stable=rows==previous ? stable+1 : 0;
                    previous=rows;
                    if(stable>=3){end=true;break;}
                }
                // Confirm the beginning and the end of the list without tapping its
                // pill button, which toggles the whole panel open or closed.
                if(direction==0)await EmulatorEngine.ScrollBuilderListUp(device,token);
                else await EmulatorEngine.ScrollBuilderList(device,token);
                await Task.Delay(800,token);
            }
            if(!end)throw new Exception(
                "Wall target reached; full builder list check could not be confirmed.");
            previous=null;
        }
        await DismissBuilderList(device,token);
        report("Wall upgrades complete. No walls remain in the builder list. Stopped.");
    }
    /// <summary>
    /// Returns true only when the wall target has been completed and checked, and false when the
    /// session should carry on; it does nothing when wall upgrades are off.
    /// </summary>
    private static async Task<bool> CheckWalls(EmulatorInstance device,HomeVillageProfile p,CancellationToken token,Action<string> report)
    {
        if(!p.WallUpgrades)return false;
        // A target that is already zero or below goes straight to the completion check with no
        // storage scan.
        if(p.WallsToUpgrade<=0)
        {
            await FinishWallTarget(device,token,report);
            return true;
        }
        var scan=await ResourceScanner.Scan(device,token);
        if(ResourcesScanned!=null)ResourcesScanned(scan);
        // The message names the first reason that applies: an incomplete scan, storage limits that
        // are not set, or loot below the threshold.
        if(!WallUpgradeDue(p,scan))
        {
            if(scan.BlockingDialog || scan.Gold==null || scan.Elixir==null)
                report("Storage scan incomplete. Wall check deferred.");
            else if(p.GoldStorage<=0 || p.ElixirStorage<=0)
                report("Set Gold and Elixir storage limits for the 90% wall check.");
            else report("Insufficient loot for wall upgrades, waiting for 90%.");
            return false;
        }
        await Task.Delay(300,token);
        var confirm=await ResourceScanner.Scan(device,token);
        if(ResourcesScanned!=null)ResourcesScanned(confirm);
        // The same resource must be at or above 90% of its limit in both scans. With GoldStorage
        // 10,000,000, each scan needs at least 9,000,000 gold; gold passing only in the first scan
        // and elixir only in the second fails.
        bool sameResource=(p.GoldStorage>0 && scan.Gold!=null && confirm.Gold!=null
            && scan.Gold.Value>=p.GoldStorage*.9 && confirm.Gold.Value>=p.GoldStorage*.9)
            || (p.ElixirStorage>0 && scan.Elixir!=null && confirm.Elixir!=null
            && scan.Elixir.Value>=p.ElixirStorage*.9 && confirm.Elixir.Value>=p.ElixirStorage*.9);
        if(!WallUpgradeDue(p,confirm) || !sameResource)
        {
            report("Storage reading not confirmed. Wall check deferred.");
            return false;
        }
        // Gold is named when it passes in both scans, even if elixir also passes; otherwise
        // Elixir, which sameResource has already confirmed.
        string resource=p.GoldStorage>0 && scan.Gold!=null && confirm.Gold!=null
            && scan.Gold.Value>=p.GoldStorage*.9 && confirm.Gold.Value>=p.GoldStorage*.9
            ? "Gold" : "Elixir";
        report("Sufficient " + resource.ToLowerInvariant() + " for wall upgrades, checking walls.");
        if(!await NavigateToWall(device,token,report))return false;
        await UpgradeSelectedWalls(device,p,token,report,resource);
        // The target is checked again after upgrading, so reaching zero in this call also runs the
        // completion check and stops the session.
        if(p.WallsToUpgrade<=0)
        {
            await FinishWallTarget(device,token,report);
            return true;
        }
        return false;
    }
    /// <summary>
    /// Returns true when the caller should stop before the next attack. The first scan and its
    /// event happen even when StopWhenFull is off, so listeners get a reading on every call.
    /// </summary>
    private static async Task<bool> CheckStorage(EmulatorInstance device,HomeVillageProfile p,
        CancellationToken token,Action<string> report)
    {
        // Read Gold and Elixir from the same scan.
        var first=await ResourceScanner.Scan(device,token);
        if(ResourcesScanned!=null)ResourcesScanned(first);
        if(!p.StopWhenFull)return false;
        if(!StorageFull(p,first))return false;
        // A second scan 500 ms later must also show full storage, so a single misread frame cannot
        // stop the session.
        await Task.Delay(500,token);
        var confirm=await ResourceScanner.Scan(device,token);
        if(ResourcesScanned!=null)ResourcesScanned(confirm);
        if(!StorageFull(p,confirm))return false;
        report("Storage limits reached. Session stopped before starting another attack.");
        return true;
    }
    /// <summary>
    /// Makes up to three passes. Each pass looks for one target of each of three collector kinds,
    /// merges targets within 24 pixels of each other on both axes, and taps the rest.
    /// </summary>
    private static async Task CollectCollectors(EmulatorInstance device,CancellationToken token,
        Action<string> report)
    {
        report("Collecting collectors.");
        bool reported=false;
        for(int pass=0;pass<3;pass++)
        {
            var targets=new List<Point>();
            using(var current=await Capture(device,token))
            {
                // Stops collecting as soon as the capture is not classified as the home village.
                if(current.Screen!=GameScreen.HomeVillage)break;
                for(int kind=0;kind<3;kind++)
                {
                    var target=CollectorScanner.Find(current.Image,kind,token);
                    if(target!=null && !targets.Any(p=>Math.Abs(p.X-target.Value.X)<24
                        && Math.Abs(p.Y-target.Value.Y)<24))targets.Add(target.Value);
                }
            }
            // An empty first pass waits 250 ms and tries again, while an empty later pass ends the
            // loop.
            if(targets.Count==0)
            {
                if(pass==0)await Task.Delay(250,token);
                else break;
                continue;
            }
            // Tap each collector found in this pass once.
            foreach(var target in targets) await Tap(device,target,token);
            // The message is sent only once, even when several passes tap collectors.
            if(!reported)
            {
                report("Collected collectors.");
                reported=true;
            }
            await Task.Delay(200,token);
        }
    }
    /// <summary>
    /// Retries the whole session until RunCore returns or a wall selection fails to confirm.
    /// Cancellation and license expiry propagate to the caller, a disconnection reloads the
    /// session, and any other exception restarts the game.
    /// </summary>
    public static async Task Run(EmulatorInstance device,HomeVillageProfile profile,
        CancellationToken token,Action<string> report,int maxBattles=0)
    {
        // Created once and passed to every RunCore attempt, so its state carries over between
        // recoveries.
        var armySession=new ArmySlotSession();
        while(true)
        {
            token.ThrowIfCancellationRequested();
            bool disconnected=false;
            string problem=null;
            try
            {
                await EmulatorEngine.RequireBattleDisplay(device,token);
                await EnsureHomeVillageAtStartup(device,token,report);
                await RunCore(device,profile,token,report,maxBattles,armySession);
                break;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (LicenseExpiredException)
            {
                throw;
            }
            catch(WallConfirmationException ex)
            {
                report(ex.Message);
                break;
            }
            catch(SessionDisconnectedException)
            {
                // A disconnection is not reported as a problem; it only selects the reload path
                // below.
                disconnected=true;
            }
            catch(Exception ex)
            {
                problem=ex.Message;
            }
            if(problem!=null)report("Recovering: " + problem);
            bool recovered=false;
            problem=null;
            // Retries every 15 seconds until an attempt succeeds. Any failure clears disconnected,
            // so later attempts restart the game instead of reloading.
            while(!recovered)
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    if(!disconnected)
                    {
                        await EmulatorEngine.RestartClash(device,token,report);
                        // Gives the restarted game 10 seconds before the next round of startup
                        // checks.
                        await Task.Delay(10000,token);
                    }
                    else
                    {
                        await SessionRecovery.ReloadAndResume(device,token,report);
                        disconnected=false;
                    }
                    recovered=true;
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (LicenseExpiredException)
                {
                    throw;
                }
                catch(Exception ex)
                {
                    disconnected=false;
                    report("Recovery retry in 15 seconds: " + ex.Message);
                }
                if(!recovered)await Task.Delay(15000,token);
            }
            report("Resuming session.");
        }
    }
    /// <summary>
    /// A screen classified as home village passes at once, and any other classified screen fails.
    /// An Unknown screen passes only if its OCR text contains "attack" in any case and the visible
    /// HUD gives both gold and elixir.
    /// </summary>
    public static bool StartupHomeVisible(Bitmap image,GameScreen screen,string ocrText)
    {
        if(screen==GameScreen.HomeVillage)return true;
        if(screen!=GameScreen.Unknown || string.IsNullOrWhiteSpace(ocrText)
            || ocrText.IndexOf("attack",StringComparison.OrdinalIgnoreCase)<0)return false;
        var hud=ResourceScanner.ReadVisibleHud(image);
        return hud!=null && hud.Gold!=null && hud.Elixir!=null;
    }
    /// <summary>
    /// Clears battles, known panels, the builder list and results screens until home is seen on two
    /// checks in a row. It restarts the game when progress stalls, and repeats the restart until
    /// home is confirmed or the token is cancelled.
    /// </summary>
    public static async Task EnsureHomeVillageAtStartup(EmulatorInstance device,
        CancellationToken token,Action<string> report)
    {
        report("Checking for the Home Village before starting tasks.");
        var waiting=Stopwatch.StartNew();
        int stable=0,closes=0;
        bool restarted=false,battleReported=false;
        while(true)
        {
            token.ThrowIfCancellationRequested();
            using(var frame=await Capture(device,token))
            {
                // A running battle resets the timer and the home count, so a long battle never
                // triggers a restart.
                if(frame.Screen==GameScreen.Battle)
                {
                    if(!battleReported)
                    {
                        report("Waiting for the current battle to finish before starting tasks.");
                        battleReported=true;
                    }
                    waiting.Restart();
                    stable=0;
                    await Task.Delay(1500,token);
                    continue;
                }
                // After four closes, panel closing is skipped and the restart condition below
                // fires.
                if(closes<4 && await CloseKnownTaskPanel(frame,device,token))
                {
                    report("Closing panel to return to the Home Village.");
                    closes++;
                    stable=0;
                    await Task.Delay(450,token);
                    continue;
                }
                if(await BuilderListVisible(frame.Image,token))
                {
                    await DismissBuilderList(device,token);
                    stable=0;
                    await Task.Delay(300,token);
                    continue;
                }
                if(frame.Screen==GameScreen.Results && frame.ReturnHome!=null)
                {
                    await Tap(device,frame.ReturnHome.Value,token);
                    stable=0;
                    await Task.Delay(700,token);
                    continue;
                }
                if(StartupHomeVisible(frame.Image,frame.Screen,frame.Text?.Text))
                {
                    // The first home frame only raises the count; the loop then waits 700 ms and
                    // needs a second matching frame.
                    if(++stable>=2)
                    {
                        report("Home Village verified. Starting selected tasks.");
                        break;
                    }
                }
                else stable=0;
            }
            // Allows 15 seconds before the first restart and 45 seconds after any restart; a
            // restart also resets the close count, the home count and the timer.
            if(closes>=4 || waiting.Elapsed.TotalSeconds>=(restarted ? 45 : 15))
            {
                report("Home Village not ready; restarting the game and checking again.");
                await EmulatorEngine.RestartClash(device,token,report);
                restarted=true;
                closes=0;
                stable=0;
                waiting.Restart();
            }
            await Task.Delay(700,token);
        }
    }
    /// <summary>
    /// Tries the shared close asset, then the two helper kinds, then OCR of the panel title. It
    /// taps the first match it finds and returns true; it returns false if nothing matched.
    /// </summary>
    internal static async Task<bool> CloseKnownTaskPanel(BattleFrame frame,
        EmulatorInstance device,CancellationToken token)
    {
        if(BuildingNavigator.Enabled)
        {
            // Upgrade panels share one close control, matched against the
            // shared panel-close asset.
            var exactPanel=await BuildingNavigator.Inspect(frame.Image,"@panel-close",token);
            // The close asset needs at least 10 matches before its position is tapped.
            if(exactPanel!=null && exactPanel.matches>=10)
            {
                await Tap(device,new Point(exactPanel.x,exactPanel.y),token);
                return true;
            }
        }
        for(int helperKind=0;helperKind<2;helperKind++)
        {
            if(!await HelperEngine.IsHelper(frame.Image,helperKind,token))continue;
            var helperClose=await HelperEngine.CloseTarget(frame.Image,helperKind,frame.Text?.Text,token);
            if(helperClose!=null)
            {
                await Tap(device,helperClose.Value,token);
                return true;
            }
        }
        // The title is lowercased and stripped of non-letters, so "Upgrade to Level 5" becomes
        // "upgradetolevel".
        string title=Regex.Replace((await RegionText(
            frame.Image,BuildingNavigator.PanelTitle,token)).ToLowerInvariant(),"[^a-z]","");
        Point? target=null;
        // The two kinds of panel keep their close buttons at different fixed positions.
        if(title.StartsWith("upgrade") && title.Contains("tolevel"))
            target=new Point(1413,66);
        else if(title.Contains("choosewhattoupgrade") || title.Contains("upgradeinprogress"))
            target=new Point(1337,53);
        if(target==null)return false;
        // Samples a 30x30 box around the target every 2 pixels, giving 225 samples, and taps only
        // if more than 30 are reddish. A pixel of (200,100,100) counts because 200 is above 140,
        // above 150 and above 140.
        int red=0;
        for(int y=target.Value.Y-15;y<target.Value.Y+15;y+=2)
            for(int x=target.Value.X-15;x<target.Value.X+15;x+=2)
            {
                var c=frame.Image.GetPixel(x,y);
                if(c.R>140 && c.R>c.G*1.5 && c.R>c.B*1.4)red++;
            }
        if(red<=30)return false;
        await Tap(device,target.Value,token);
        return true;
    }
    /// <summary>
    /// True when any one of the twelve task flags is set.
    /// </summary>
    internal static bool HasSelectedTasks(HomeVillageProfile p)
    {
        return p.ClaimClanCastleLoot || p.CollectLootCart || p.ClearTombstones
            || p.BuildingUpgrades || p.LaboratoryUpgrades || p.PetUpgrades
            || p.HomeAttacks || p.CollectResources || p.StartHelpers
            || p.WallUpgrades || p.RequestTroops || p.DonateTroops;
    }
}
