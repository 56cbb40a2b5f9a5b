/*
 * Runs a polling loop that captures the emulator screen on every pass, classifies it, and drives a
 * home-village session from village tasks through matchmaking, loot screening, deployment, results
 * and return home. Star-bonus and rating popups, ranked confirmations and unrecognized screens are
 * handled before the per-screen switch, using retry counters that escalate to a game restart.
 * Per-battle state lives in locals shared across passes and is cleared together on every Home
 * Village visit and every restart. The completed-battle count is persisted at RotationPath, so
 * attack side rotation continues across sessions while the maxBattles limit counts only battles
 * won in this session. Inspect is a separate offline helper that dumps OCR and slot readings for a
 * saved screenshot.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
public static partial class HomeAttackEngine
{
    /// <summary>
    /// Returns normally when donation-only mode finishes, when CheckWalls or CheckStorage returns
    /// true, when attacks are off and no task is selected, or when maxBattles is reached. A
    /// maxBattles of zero or less means no limit. Unexpected screens and exhausted retries throw,
    /// and cancellation surfaces through the token.
    /// </summary>
    static async Task RunCore(EmulatorInstance device,HomeVillageProfile profile,CancellationToken token,Action<string> report,int maxBattles,ArmySlotSession armySession)
    {
        // Donation-only mode returns before the Home Village check below, so it runs whatever
        // ActiveVillage holds.
        if(profile.DonationOnly&&profile.DonateTroops)
        {
            await EmulatorEngine.RequireBattleDisplay(device,token);
            await ClanTroopEngine.RunDonationOnly(device,token,report);
            return;
        }
        // Calls any WallsRemainingScanned subscriber with null before the session starts.
        if(WallsRemainingScanned!=null)WallsRemainingScanned(null);
        if(profile.ActiveVillage!="Home Village")throw new Exception("Turn On Home Village before starting attacks.");
        await EmulatorEngine.RequireBattleDisplay(device,token);
        // This only reports a warning. The session still continues.
        if(profile.StopWhenFull&&profile.GoldStorage<=0&&profile.ElixirStorage<=0&&profile.DarkStorage<=0)
            report("No storage limits set (0). Stop-when-full is inactive until capacities are entered.");
        long completed=0;
        // A missing or unparsable file leaves completed at 0, and negatives are clamped. If the
        // file holds 40 and maxBattles is 3, the loop returns once completed reaches 43.
        if(File.Exists(RotationPath))long.TryParse(File.ReadAllText(RotationPath),out completed);
        completed=Math.Max(0,completed); long initialCompleted=completed; bool deployed=false,sawBattle=false,resultCounted=false,unrankedConfirmed=false,speedChanged=false;
        // bonusAttempts and ratingAttempts count consecutive frames showing a prompt, and unknown
        // counts consecutive unrecognized frames. Each is reset when a frame no longer matches.
        int bonusAttempts=0,ratingAttempts=0,armyButtonMisses=0,returnHomeAttempts=0,unknown=0; bool recovering=false; AttackContext context=null;
        // MinValue makes every throttled check due on the first Home Village visit.
        DateTime lastExtrasCheck=DateTime.MinValue,lastWallCheck=DateTime.MinValue,lastClanCheck=DateTime.MinValue,lastCollectorCheck=DateTime.MinValue,lastCooldownLog=DateTime.MinValue,lastHelperCheck=DateTime.MinValue,lastUpgradeCheck=DateTime.MinValue;
        bool waitingForAttack=false;
        ClanTroopEngine.BeginSession(device.Serial);
        report("Checking selected village tasks.");

        while(true)
        {
            token.ThrowIfCancellationRequested();
            // The using disposes the frame on every exit from the pass, including each continue.
            using(BattleFrame frame=await Capture(device,token))
            {
                if(ScreenDetector.IsStarBonusPrompt(frame.Text.Text))
                {
                    // Letters are lowercased and all other characters stripped, so "OKAY!"
                    // matches. The word must sit between X 550 and 1050 and below Y 650.
                    var okay=frame.Text.Lines.SelectMany(l=>l.Words).FirstOrDefault(w=>Regex.Replace(w.Text.ToLowerInvariant(),"[^a-z]","")=="okay"&&w.BoundingRect.X>550&&w.BoundingRect.X<1050&&w.BoundingRect.Y>650);
                    // A missing button skips the tap and restarts at once. With the button found,
                    // three taps are tried, and the fourth consecutive sighting restarts.
                    if(++bonusAttempts<=3&&okay!=null)
                    {
                        var box=okay.BoundingRect; report("Closing star bonus popup.");
                        // Taps the word's center: a box at X 700, width 100, Y 700, height 40
                        // gives (750, 720).
                        await Tap(device,new Point((int)(box.X+box.Width/2),(int)(box.Y+box.Height/2)),token); await Task.Delay(400,token); continue;
                    }
                    await EmulatorEngine.RestartClash(device,token,report);
                    await Task.Delay(10000,token); bonusAttempts=0;
                    // recovering makes later passes accept only Home Village or Results, waiting
                    // through Battle and throwing on anything else.
                    recovering=true; context=null; deployed=false; sawBattle=false;
                    resultCounted=false; unrankedConfirmed=false; speedChanged=false;
                    continue;
                }
                bonusAttempts=0;
                if(ScreenDetector.IsRatingPrompt(frame.Text.Text))
                {
                    // Same scheme as the star bonus, with the word to the right of X 600 and
                    // between Y 350 and 650.
                    var never=frame.Text.Lines.SelectMany(l=>l.Words).FirstOrDefault(w=>Regex.Replace(w.Text.ToLowerInvariant(),"[^a-z]","")=="never"&&w.BoundingRect.X>600&&w.BoundingRect.Y>350&&w.BoundingRect.Y<650);
                    if(++ratingAttempts<=3&&never!=null)
                    {
                        var box=never.BoundingRect; report("Closing rating prompt.");
                        await Tap(device,new Point((int)(box.X+box.Width/2),(int)(box.Y+box.Height/2)),token); await Task.Delay(400,token); continue;
                    }
                    await EmulatorEngine.RestartClash(device,token,report);
                    await Task.Delay(10000,token); ratingAttempts=0;
                    recovering=true; context=null; deployed=false; sawBattle=false;
                    resultCounted=false; unrankedConfirmed=false; speedChanged=false;
                    continue;
                }
                ratingAttempts=0;
                // In ranked mode, once ClickRanked has set unrankedConfirmed and before
                // deployment, a found confirmation is tapped before the screen is classified, so
                // this runs for any screen type.
                if(profile.RankedAttacks && unrankedConfirmed && !deployed)
                {
                    var confirmation=await FindRankedConfirmation(frame.Image,token);
                    if(confirmation.HasValue)
                    {
                        await Tap(device,confirmation.Value,token); report("Confirmed ranked attack."); await Task.Delay(700,token);continue;
                    }
                }
                if(frame.Screen==GameScreen.Unknown||frame.Screen==GameScreen.Dialog)
                {
                    // Closing a known panel counts as progress and resets the unknown counter.
                    if(await CloseKnownTaskPanel(frame,device,token)){unknown=0;await Task.Delay(250,token);continue;}
                    // The reopen attempt happens only on exactly the third consecutive unknown
                    // frame. If it returns false, counting continues toward twelve.
                    if(++unknown==3&&await EmulatorEngine.ReopenClashIfClosed(device,token,report))
                    {unknown=0;recovering=true;context=null;deployed=false;sawBattle=false;resultCounted=false;unrankedConfirmed=false;speedChanged=false;await Task.Delay(8000,token);continue;}
                    if(unknown>=12)
                    {
                        // After a battle, keep waiting for Return Home rather
                        // than restarting the game.
                        if(sawBattle||deployed)
                        {
                            // The frame is saved and the message reported only once, on the
                            // twelfth frame, while later frames just wait.
                            if(context!=null&&unknown==12) SaveDeploymentFrame(context,frame.Image,"unrecognized-after-battle");
                            if(unknown==12)report("Waiting for Return Home.");
                            await Task.Delay(1000,token);continue;
                        }
                        // A cooldown overlay can leave the screen unclassified, so it is checked
                        // before restarting.
                        if(ScreenDetector.HasAttackCooldown(await ReadAttackCooldown(frame.Image,token)))
                        {unknown=0;report("Attack cooldown active. Waiting for battle availability.");await Task.Delay(2000,token);continue;}
                        report("Uncertain screen persisted. Restarting Clash of Clans.");
                        // The restart is run with a reporter that discards messages, because the
                        // reason was already reported.
                        await EmulatorEngine.RestartClash(device,token,_=>{});
                        await Task.Delay(10000,token);unknown=0;recovering=true;
                        context=null;deployed=false;sawBattle=false;resultCounted=false;unrankedConfirmed=false;speedChanged=false;
                    }
                    // Frames four through eleven land here and wait about a second each.
                    await Task.Delay(1000,token);continue;
                }
                unknown=0;
                if(recovering&&frame.Screen!=GameScreen.HomeVillage&&frame.Screen!=GameScreen.Results)
                {
                    // While recovering, keep waiting through an ordinary
                    // battle; any other recognized screen is not a valid
                    // attack state and fails immediately.
                    if(frame.Screen!=GameScreen.Battle)throw new Exception("Recovery reopened an unexpected screen. Return to Home Village before starting.");
                    await Task.Delay(1000,token);continue;
                }
                switch(frame.Screen)
                {
                case GameScreen.Reward: await SelectReward(frame,device,token,report);break;
                case GameScreen.HomeVillage:
                    // A positive returnHomeAttempts means the loop came from the Results screen.
                    if(returnHomeAttempts>0||sawBattle||resultCounted)
                    {
                        // A battle just ended, so resume village checks
                        // immediately.
                        lastCollectorCheck=lastExtrasCheck=lastUpgradeCheck=lastWallCheck=DateTime.MinValue;
                    }
                    if(returnHomeAttempts>0) report("Returned home.");
                    // Along with the restart paths, this is where all per-battle flags are
                    // cleared. That lets the next battle be counted and deployed again.
                    returnHomeAttempts=0; recovering=false; context=null; deployed=false; sawBattle=false; resultCounted=false; unrankedConfirmed=false; speedChanged=false;
                    // Camera setup happens once per army session. The break ends the pass, so
                    // village tasks start from a fresh capture of the prepared view.
                    if(!armySession.HomeCameraPrepared)
                    {
                        if(await BuilderListVisible(frame.Image,token))await DismissBuilderList(device,token);
                        report("Zooming out.");
                        if(!await EmulatorEngine.ZoomOutHome(device,token))
                            report("Automatic camera setup unavailable on this device; using the current view.");
                        await Task.Delay(180,token); await CenterHomeVillage(device,token,report);
                        armySession.HomeCameraPrepared=true;break;
                    }
                    // Auxiliary sweeps are throttled so Home-village scanning
                    // cannot occupy the emulator continuously, but every idle
                    // visit still checks storage capacity.
                    if(profile.CollectResources&&(DateTime.UtcNow-lastCollectorCheck).TotalSeconds>=60)
                    {await CollectCollectors(device,token,report);lastCollectorCheck=DateTime.UtcNow;}
                    // Extras run when any of the three options is on, at most once per 60 seconds.
                    if((profile.ClaimClanCastleLoot||profile.CollectLootCart||profile.ClearTombstones)
                       && (DateTime.UtcNow-lastExtrasCheck).TotalSeconds>=60)
                    {
                        await VillageExtrasEngine.Run(device,profile,token,report);
                        lastExtrasCheck=DateTime.UtcNow;
                    }
                    // Clan troop handling is throttled to 30 seconds, more often than the other
                    // sweeps.
                    if((profile.RequestTroops||profile.DonateTroops)&&(DateTime.UtcNow-lastClanCheck).TotalSeconds>=30)
                    {
                        await ClanTroopEngine.Run(device,profile,token,report);lastClanCheck=DateTime.UtcNow;
                    }
                    if(profile.StartHelpers&&(DateTime.UtcNow-lastHelperCheck).TotalSeconds>=60)
                    {
                        await HelperEngine.Run(device,token,report);lastHelperCheck=DateTime.UtcNow;
                    }
                    // A panel left open by the earlier tasks ends the pass here. Walls, upgrades
                    // and storage then wait for a clean Home Village frame on a later pass.
                    using(var taskView=await Capture(device,token))
                    {
                        // Close any panel left open by the tasks above before
                        // the next tasks read locations from the Home Village.
                        if(taskView.Screen!=GameScreen.HomeVillage)
                        {
                            await CloseKnownTaskPanel(taskView,device,token);
                            break;
                        }
                    }
                    // Walls are checked whatever the profile options. A true result ends the
                    // session before lastWallCheck is updated.
                    if((DateTime.UtcNow-lastWallCheck).TotalSeconds>=60)
                    {
                        if(await CheckWalls(device,profile,token,report))return;
                        lastWallCheck=DateTime.UtcNow;
                    }
                    // The three upgrade engines run in a fixed order under one shared 60-second
                    // throttle.
                    if((profile.BuildingUpgrades||profile.LaboratoryUpgrades||profile.PetUpgrades)&&(DateTime.UtcNow-lastUpgradeCheck).TotalSeconds>=60)
                    {
                        if(profile.BuildingUpgrades)await BuilderUpgradeEngine.Run(device,profile,token,report);
                        if(profile.LaboratoryUpgrades)await LaboratoryUpgradeEngine.Run(device,profile,token,report);
                        if(profile.PetUpgrades)await PetUpgradeEngine.Run(device,profile,token,report,false);
                        lastUpgradeCheck=DateTime.UtcNow;
                    }
                    if(await CheckStorage(device,profile,token,report))return;
                    // With attacks off, the session either ends because nothing is selected or
                    // sleeps 15 seconds per visit.
                    if(!profile.HomeAttacks)
                    {
                        if(!HasSelectedTasks(profile)){report("Session ended: no tasks are selected.");return;}
                        // Idle after selected village tasks until storage fills.
                        await Task.Delay(15000,token);break;
                    }
                    // A third capture decides a single action. Attack is tapped only on a Home
                    // Village frame with no builder list and no panel to close.
                    using(var attackHome=await Capture(device,token))
                    {
                        if(attackHome.Screen!=GameScreen.HomeVillage)await CloseKnownTaskPanel(attackHome,device,token);
                        else if(await BuilderListVisible(attackHome.Image,token))await DismissBuilderList(device,token);
                        else if(!await CloseKnownTaskPanel(attackHome,device,token))
                        {report("Preparing for battle.");await Click(attackHome,"Attack",device,token);}
                    }break;
                case GameScreen.Army:
                    // The Army screen is valid only after the route was confirmed in matchmaking.
                    // In unranked mode, any "ranked" text also aborts without clicking.
                    if(!unrankedConfirmed||(!profile.RankedAttacks&&frame.Text.Text.IndexOf("ranked",StringComparison.OrdinalIgnoreCase)>=0))
                        throw new Exception("Selected attack route not confirmed; no army confirmation was clicked.");
                    // A missing or changed slot is applied first, and the break lets the next
                    // capture show the updated army.
                    if(!armySession.Applied||armySession.AppliedSlot!=profile.ArmySlot)
                    {
                        await ArmySlotEngine.Apply(device,profile.ArmySlot,armySession,token,report);
                        break;
                    }
                    var armyAttack=await FindArmyAttack(frame.Image,token);
                    if(!armyAttack.HasValue)
                    {
                        // Eight consecutive misses, each followed by 350 ms plus the loop delay,
                        // end the session.
                        if(++armyButtonMisses>=8)throw new Exception("Army Attack button is not ready. Check the army confirmation screen.");
                        await Task.Delay(350,token);break;
                    }
                    armyButtonMisses=0;report(profile.RankedAttacks?"Starting ranked battle.":"Starting attack.");
                    await Tap(device,armyAttack.Value,token);report("Searching for a village.");break;
                case GameScreen.Matchmaking:
                    if(profile.RankedAttacks)
                    {
                        // Ranked mode sets the route flag right after clicking, without checking
                        // the result.
                        await ClickRanked(frame,device,token);unrankedConfirmed=true;break;
                    }
                    string cooldownText=await ReadAttackCooldown(frame.Image,token);
                    if(ScreenDetector.HasAttackCooldown(cooldownText)||ScreenDetector.HasAttackCooldown(frame.Text.Text))
                    {
                        // Seconds come from the dedicated cooldown read first, then from the whole
                        // frame text.
                        int? remaining=ScreenDetector.AttackCooldownSeconds(cooldownText)??ScreenDetector.AttackCooldownSeconds(frame.Text.Text);
                        // The message is reported when waiting starts and then at most every 15
                        // seconds.
                        if(!waitingForAttack||(DateTime.UtcNow-lastCooldownLog).TotalSeconds>=15)
                        {
                            report(remaining==null?"Attack cooldown active. Waiting for battle availability.":"Attack cooldown: "+remaining+"s remaining. Waiting.");
                            lastCooldownLog=DateTime.UtcNow;
                        }
                        waitingForAttack=true;
                        // The sleep follows the remaining time, clamped between 1 and 5 seconds: 3
                        // gives 3000 ms, 0 gives 1000, 12 gives 5000, and null gives 5000. The
                        // 1000L multiplier keeps large values from overflowing int.
                        await Task.Delay((int)(remaining==null?5000:Math.Max(1000,Math.Min(5000,remaining.Value*1000L))),token);break;
                    }
                    // Reported once when a frame first shows no cooldown after waiting.
                    if(waitingForAttack){report("Attack cooldown finished.");waitingForAttack=false;}
                    if(await ClickUnranked(frame,device,token))unrankedConfirmed=true;else await Task.Delay(400,token);break;
                case GameScreen.EnemyPreview:
                    if(!unrankedConfirmed)throw new Exception("No confirmed attack route. Return home before starting.");
                    // Rows 0, 1 and 2 are read as gold, elixir and dark elixir, matching the
                    // InitialGold, InitialElixir and InitialDark fields set below.
                    long? gold=await Loot(frame.Image,0,token),elixir=await Loot(frame.Image,1,token),dark=await Loot(frame.Image,2,token);
                    // A failed first read is retried on a fresh capture after 400 ms, and only
                    // that second reading can reject the base with Next. If the fresh frame is no
                    // longer the preview, the pass ends without tapping Next.
                    if(!profile.RankedAttacks && !MeetsLoot(profile,gold,elixir,dark))
                    {
                        await Task.Delay(400,token);
                        bool accepted=false;
                        using(var fresh=await Capture(device,token))
                        {
                            if(fresh.Screen==GameScreen.EnemyPreview)
                            {
                                gold=await Loot(fresh.Image,0,token);elixir=await Loot(fresh.Image,1,token);dark=await Loot(fresh.Image,2,token);
                                accepted=profile.RankedAttacks||MeetsLoot(profile,gold,elixir,dark);
                                if(!accepted)
                                {
                                    string rejected=LootRejectedMessage(profile,gold,elixir,dark);
                                    RecordLootRejection(fresh.Image,rejected);await Click(fresh,"Next",device,token);report(rejected);await Task.Delay(1200,token);
                                }
                            }
                        }
                        if(!accepted)break;
                    }
                    if(!profile.RankedAttacks)report(LootAcceptedMessage(gold,elixir,dark));
                    // The context keeps the accepted loot. Its side comes from the persisted
                    // completed count, so the side continues from the previous session's count.
                    context=Prepare(frame.Image,profile,_=>{});context.InitialGold=gold;context.InitialElixir=elixir;context.InitialDark=dark;
                    context.Side=AttackSideFor(completed);
                    report("Attack started.");await Deploy(device,context,token,report);deployed=true;sawBattle=true;break;
                case GameScreen.Battle:
                    if(!unrankedConfirmed)throw new Exception("No confirmed attack route. Deployment blocked.");
                    // Ranked battles have no preview screen, so the context, the starting loot and
                    // deployment all come from the first battle frame.
                    if(profile.RankedAttacks && !deployed)
                    {
                        context=Prepare(frame.Image,profile,_=>{});context.Side=AttackSideFor(completed);
                        context.InitialGold=await Loot(frame.Image,0,token);context.InitialElixir=await Loot(frame.Image,1,token);context.InitialDark=await Loot(frame.Image,2,token);report("Ranked attack started.");
                        await Deploy(device,context,token,report);deployed=true;sawBattle=true;break;
                    }
                    // After deployment, every battle frame updates stars, tracked loot and heroes.
                    if(deployed&&context!=null){sawBattle=true;ReportStars(frame.Image,context,report);await TrackRaidedLoot(context,frame.Image,token);await TickHeroes(context,device,token,_=>{},frame);
                        // Audit the deployment up to five times, at least
                        // 8 seconds apart.
                        if(context.DeploymentAudits<5&&context.Clock.ElapsedMilliseconds-context.LastDeploymentAudit>=8000)
                            await AuditDeployment(device,context,token,report);
                        // Once IncreaseBattleSpeed returns true, it is not called again until the
                        // flags are reset.
                        if(!speedChanged)speedChanged=await IncreaseBattleSpeed(frame,device,token,report);}break;
                case GameScreen.Results:
                    // Results stays on screen across several passes while Return Home is retried,
                    // and resultCounted makes sure each battle is counted once.
                    if(sawBattle&&!resultCounted)
                    {completed++;resultCounted=true;Directory.CreateDirectory(Path.GetDirectoryName(RotationPath));
                        // Writing to a temporary file and then replacing or moving it keeps
                        // RotationPath from holding a partly written count.
                        string temp=RotationPath+".tmp";File.WriteAllText(temp,completed.ToString());
                        if(File.Exists(RotationPath))File.Replace(temp,RotationPath,null);else File.Move(temp,RotationPath);
                        // Accept each value only when two consecutive OCR
                        // passes agree.
                        var finalLoot=await ReadResultLoot(frame.Image,token);
                        await Task.Delay(350,token);
                        using(var stableResult=await Capture(device,token))
                        {
                            // When the second capture is not a Results screen, a new
                            // VillageResources is compared instead. Any value that differs between
                            // the two reads is discarded.
                            var confirm=stableResult.Screen==GameScreen.Results?await ReadResultLoot(stableResult.Image,token):new VillageResources();
                            if(finalLoot.Gold!=confirm.Gold)finalLoot.Gold=null;
                            if(finalLoot.Elixir!=confirm.Elixir)finalLoot.Elixir=null;
                            if(finalLoot.DarkElixir!=confirm.DarkElixir)finalLoot.DarkElixir=null;
                        }
                        if(context!=null)
                        {
                            SaveDeploymentFrame(context,frame.Image,"battle-result");
                            // Unconfirmed values fall back to the loot
                            // tracked during battle.
                            finalLoot.Gold=finalLoot.Gold??context.GoldEarned;
                            finalLoot.Elixir=finalLoot.Elixir??context.ElixirEarned;
                            finalLoot.DarkElixir=finalLoot.DarkElixir??context.DarkEarned;
                        }
                        // Star confirmation starts from the stars tracked in the context, or from
                        // 0 when no context exists.
                        int finalStars=await ConfirmResultStars(device,context==null?0:context.Stars,token);
                        // Statistics are loaded, updated with this battle's loot and stars, and
                        // saved.
                        var stats=ProfileStore.LoadStats();AddBattleStatistics(stats,finalLoot,finalStars);
                        ProfileStore.SaveStats(stats);report("Battle complete.");
                    }
                    // The counter grows on each Results pass and is cleared only on the Home
                    // Village screen. A fifth consecutive Results pass ends the session.
                    if(++returnHomeAttempts>4)throw new Exception("Return Home did not respond after four attempts.");
                    await Click(frame,"Return Home",device,token);
                    await Task.Delay(2000,token);
                    // The limit is checked only after Return Home is tapped, so the game is left
                    // heading home.
                    if(maxBattles>0&&completed-initialCompleted>=maxBattles)return;break;
                }
            }
            // A shorter delay is used while a battle context exists.
            await Task.Delay(context!=null?150:200,token);
        }
    }

    /// <summary>
    /// Builds a report with, in order: the screen classification, the raw OCR text, each bar slot's
    /// count, each named icon's slot and count, and loot rows 0 to 2. It writes them to output with
    /// CancellationToken.None, so the report cannot be cancelled.
    /// </summary>
    public static async Task Inspect(string file,string output)
    {
        using(var image=new Bitmap(file)){var text=await Ocr(image,CancellationToken.None);var lines=new List<string>{ScreenDetector.Classify(text.Text).ToString(),text.Text};
            foreach(var slot in FindBarSlots(image))lines.Add("BAR SLOT "+slot+" count="+(await Count(image,slot,CancellationToken.None)));
            for(int kind=0;kind<Names.Length;kind++){var slot=FindIcon(image,kind);lines.Add(Names[kind]+": "+(slot==null?"not recognized":slot+" count="+(await Count(image,slot.Value,CancellationToken.None))));}
            for(int row=0;row<3;row++){lines.Add("Loot "+row+": "+await Loot(image,row,CancellationToken.None));}
            File.WriteAllLines(output,lines);}
    }
}
