/*
 * Assigns two helpers in the home village one after the other by capturing emulator frames,
 * reading text through HomeAttackEngine OCR and tapping fixed points on a 1600x900 screen. For
 * each kind (0, then 1), Run opens a menu and locates the helper's portrait by pixel matching in
 * FindPortrait. It then reads the status text, opens the detail panel, picks the first green
 * assign button, makes sure the keep-assigned box is ticked and taps confirm. All text checks pass
 * through Clean, so phrases are compared as lowercase letters with no spaces or punctuation. Each
 * attempt that gets past the opening home-village checks ends in ClosePanels before the next kind.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

public static class HelperEngine
{
    /// <summary>
    /// Loaded once when the type initializes; if the embedded resource is missing,
    /// GetManifestResourceStream returns null and the first use of HelperEngine fails with a type
    /// initialization error.
    /// </summary>
    static readonly byte[] Portraits = Load();
    /// <summary>
    /// Lowercases, replaces "æ" with "n", then drops everything outside a-z, so "Lab Assistant!"
    /// becomes "labassistant" and null becomes "".
    /// </summary>
    static string Clean(string text){ return System.Text.RegularExpressions.Regex.Replace((text ?? "").ToLowerInvariant().Replace("æ","n"), "[^a-z]", ""); }
    static byte[] Load()
    {
        using(Stream portraits=Assembly.GetExecutingAssembly().GetManifestResourceStream("HelperPortraits.bin"))
        using(MemoryStream result=new MemoryStream()) { portraits.CopyTo(result); return result.ToArray(); }
    }

    public static Point? FindPortrait(Bitmap image, int kind, CancellationToken token)
    {
        // Only exact 1600x900 frames are searched; any other size returns null.
        if(image.Width!=1600||image.Height!=900) return null;
        // The sample grid is 17 rows (y 5..21) by 11 columns (x 5..15), which gives 187 pixels
        // times 3 channels = 561. So best holds a mean squared error per channel, and no candidate
        // at or above 850 is accepted.
        double best=850; Point? point=null;
        for(int sy=110;sy<700;sy++)
        {
            token.ThrowIfCancellationRequested();
            for(int sx=380;sx<940;sx++)
            {
                long error=0; bool reject=false;
                for(int y=5;y<22&&!reject;y++) for(int x=5;x<16;x++)
                {
                    // Screen pixels are sampled every second pixel from the scan origin; the
                    // resource entry for a kind starts at kind*520, with 20 entries per row and 3
                    // bytes each.
                    Color c=image.GetPixel(sx+x*2,sy+y*2); int k=(kind*520+y*20+x)*3;
                    int dr=c.R-Portraits[k], dg=c.G-Portraits[k+1], db=c.B-Portraits[k+2]; error+=dr*dr+dg*dg+db*db;
                    // Stops a candidate as soon as its running error can no longer beat the
                    // current best; the flag also ends the outer row loop.
                    if(error>=best*561){ reject=true; break; }
                }
                // Each accepted match lowers best, so later positions must be strictly better; the
                // reported point is offset (20,26) from the scan origin.
                if(!reject){ best=error/561.0; point=new Point(sx+20,sy+26); }
            }
        }
        return point;
    }

    public static async Task<bool> IsHelper(Bitmap image, int kind, CancellationToken token)
    {
        string title=Clean(await HomeAttackEngine.RegionText(image,new Rectangle(390,25,820,70),token));
        // Kind 0 looks for one title, and every other kind for the second.
        return kind==0?title.Contains("labassistant"):title.Contains("buildersapprentice");
    }

    public static bool NoOngoingUpgrades(string text)
    {
        string clean=Clean(text);
        return new[]{"noongoingupgrades","noupgradesinprogress","noupgradeinprogress","noongoingresearch","noresearchinprogress","noupgradesavailable","nothingtoupgrade"}.Any(clean.Contains);
    }

    public static bool EnabledAssign(Bitmap image,Point point)
    {
        int green=0,total=0;
        // The window spans ±20 rows and ±48 columns, sampled every second pixel and clamped to the
        // image. Unclamped, that is 21x49 = 1029 samples, so at least 206 must be green.
        for(int y=Math.Max(0,point.Y-20);y<Math.Min(image.Height,point.Y+21);y+=2)
        for(int x=Math.Max(0,point.X-48);x<Math.Min(image.Width,point.X+49);x+=2)
        {
            Color c=image.GetPixel(x,y); total++; if(c.G>120&&c.G>c.R*1.12&&c.G>c.B*1.35)green++;
        }
        return total>0&&green>total/5;
    }

    public static async Task<Point?> FirstAssign(Bitmap image,int kind,CancellationToken token)
    {
        if(!await IsHelper(image,kind,token))return null;
        // OCR runs only on a 180x360 strip; word centres are shifted back by the crop origin to
        // screen coordinates.
        using(Bitmap crop=image.Clone(new Rectangle(1260,300,180,360),image.PixelFormat))
        {
            // Words exactly equal to "assign" are tried from top to bottom; ones that are not
            // green are skipped, and the first green one wins.
            foreach(var word in (await HomeAttackEngine.Ocr(crop,token)).Lines.SelectMany(line=>line.Words).Where(w=>Clean(w.Text)=="assign").OrderBy(w=>w.BoundingRect.Y))
            {
                var r=word.BoundingRect; Point p=new Point(1260+(int)(r.X+r.Width/2),300+(int)(r.Y+r.Height/2));
                if(EnabledAssign(image,p))return p;
            }
            return null;
        }
    }

    public static async Task<bool> IsAssignment(Bitmap image,int kind,CancellationToken token)
    {
        if(!await IsHelper(image,kind,token))return false;
        string text=Clean(await HomeAttackEngine.RegionText(image,new Rectangle(365,115,875,520),token));
        // All three phrases must appear; the third depends on kind.
        return text.Contains("speedup")&&text.Contains("keepassigneduntilupgradeiscomplete")&&text.Contains(kind==0?"assigntheassistant":"assigntheapprentice");
    }

    public static bool KeepAssignedChecked(Bitmap image)
    {
        int green=0;
        // Samples 28 rows by 29 columns (812 pixels) around a fixed checkbox position, with no
        // bounds clamping, and needs more than 45 green pixels.
        for(int y=560;y<616;y+=2)
        for(int x=480;x<538;x+=2)
        {
            Color c=image.GetPixel(x,y); if(c.G>110&&c.G>c.R*1.15&&c.G>c.B*1.3)green++;
        }
        return green>45;
    }

    static bool RedClose(Bitmap image,Point point)
    {
        int red=0,total=0;
        // Samples a 15x15 grid with step 3 (225 pixels) and no clamping, so it needs at least 46
        // red pixels.
        for(int y=point.Y-22;y<=point.Y+22;y+=3)
        for(int x=point.X-22;x<=point.X+22;x+=3)
        {
            Color c=image.GetPixel(x,y); total++; if(c.R>130&&c.R>c.G*1.5&&c.R>c.B*1.3)red++;
        }
        return red>total/5;
    }

    public static async Task<Point?> CloseTarget(Bitmap image,int kind,string text,CancellationToken token)
    {
        if(await IsHelper(image,kind,token))
        {
            Point confirmClose=new Point(1210,140);
            // The confirm screen's close button is checked before the helper panel's own close
            // button.
            if(await IsAssignment(image,kind,token)&&RedClose(image,confirmClose))return confirmClose;
            Point helperClose=new Point(1410,68);
            return RedClose(image,helperClose)?helperClose:null;
        }
        string clean=Clean(text);
        // Outside helper screens, the menu phrases lead to tapping the same top-bar point that Run
        // taps to open the menu.
        return clean.Contains("suggestedupgrades")||clean.Contains("upgradesinprogress")||clean.Contains("otherupgrades")?new Point(kind==0?590:790,50):null;
    }

    static async Task ClosePanels(EmulatorInstance device,int kind,CancellationToken token)
    {
        // Up to five captures, 250 ms apart. It returns once nothing is left to close and the home
        // village is showing, and it throws otherwise, even if a close was tapped on the last
        // pass.
        for(int i=0;i<5;i++)
        using(BattleFrame frame=await HomeAttackEngine.Capture(device,token))
        {
            Point? target=await CloseTarget(frame.Image,kind,frame.Text?.Text,token);
            if(target.HasValue)await HomeAttackEngine.Tap(device,target.Value,token); else if(frame.Screen==GameScreen.HomeVillage)return;
            await Task.Delay(250,token);
        }
        throw new Exception("Helper panel is still open after verified close attempts.");
    }

    public static bool IsAvailableStatus(string text)
    {
        return Clean(text).Contains("available");
    }

    public static bool IsWorkingStatus(string text)
    {
        // "available" takes precedence, so text holding both words counts only as available.
        if(IsAvailableStatus(text))return false;
        string clean=Clean(text);
        return clean.Contains("working")||clean.Contains("resting")||clean.Contains("assigned")||clean.Contains("cooldown");
    }

    public static async Task Run(EmulatorInstance device,CancellationToken token,Action<string> report)
    {
        using(BattleFrame ready=await HomeAttackEngine.Capture(device,token)) if(ready.Screen!=GameScreen.HomeVillage)return;
        report("Starting helpers.");
        for(int kind=0;kind<2;kind++)
        {
            string name=kind==0?"Lab Assistant":"Builder's Apprentice";
            // Leaving the home village ends the loop for every remaining kind, without calling
            // ClosePanels.
            using(BattleFrame home=await HomeAttackEngine.Capture(device,token))if(home.Screen!=GameScreen.HomeVillage)break;
            await HomeAttackEngine.Tap(device,new Point(kind==0?590:790,50),token); await Task.Delay(250,token);
            Point? portrait=null; bool available=false,working=false,menuConfirmed=false;
            // Up to three captures, 500 ms apart after the first. Menu detection tries the frame's
            // full text first and falls back to OCR of a central region.
            for(int retry=0;retry<3;retry++)
            {
                if(retry>0)await Task.Delay(500,token);
                using(BattleFrame menu=await HomeAttackEngine.Capture(device,token))
                {
                    string menuText=Clean(menu.Text.Text);
                    menuConfirmed=menuText.Contains("upgradesinprogress")||menuText.Contains("suggestedupgrades");
                    if(!menuConfirmed)
                    {
                        string heading=Clean(await HomeAttackEngine.RegionText(menu.Image,new Rectangle(400,120,650,450),token));
                        menuConfirmed=heading.Contains("upgradesinprogress")||heading.Contains("suggestedupgrades");
                    }
                    portrait=FindPortrait(menu.Image,kind,token);
                    if(portrait!=null)
                    {
                        // Status is read from a 260x52 box starting 22 px right of and 26 px above
                        // the portrait point.
                        string status=await HomeAttackEngine.RegionText(menu.Image,new Rectangle(portrait.Value.X+22, portrait.Value.Y-26,260,52),token);
                        available=IsAvailableStatus(status); working=IsWorkingStatus(status);
                        if(available||working)break;
                    }
                    // On the last retry the frame is saved under local application data,
                    // overwriting the previous file for that kind.
                    if(retry==2)
                    {
                        string diag=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ClashPilot","helper-diagnostics");
                        Directory.CreateDirectory(diag);
                        menu.Image.Save(Path.Combine(diag,kind==0?"lab-status.png":"builder-status.png"),ImageFormat.Png);
                    }
                }
            }
            if(!available||portrait==null)
            {
                // A working status, or no portrait on a confirmed menu, is reported as already
                // started; any other case is reported as unverified.
                report(working?name+" already started.":portrait==null&&menuConfirmed?name+" already started.":name+": availability could not be verified; will check again.");
                await ClosePanels(device,kind,token); continue;
            }
            await HomeAttackEngine.Tap(device,portrait.Value,token); await Task.Delay(250,token);
            bool noUpgrades; Point? assign;
            using(BattleFrame detail=await HomeAttackEngine.Capture(device,token))
            { noUpgrades=NoOngoingUpgrades(detail.Text.Text); assign=noUpgrades?null:await FirstAssign(detail.Image,kind,token); }
            if(assign==null){report(name+(noUpgrades?": no ongoing upgrades to assign.":": no available upgrade to assign."));await ClosePanels(device,kind,token);continue;}
            await HomeAttackEngine.Tap(device,assign.Value,token); await Task.Delay(250,token);
            bool verified=false;bool assignmentOpened=false;
            // Up to three checks, 350 ms apart. The no-upgrades text or any non-assignment screen
            // ends the loop, an unticked box is tapped and rechecked, and a ticked box counts as
            // verified.
            for(int attempt=0;attempt<3;attempt++)
            {
                using(BattleFrame confirmation=await HomeAttackEngine.Capture(device,token))
                {
                    if(NoOngoingUpgrades(confirmation.Text.Text)){noUpgrades=true;break;}
                    if(await IsAssignment(confirmation.Image,kind,token))
                    { assignmentOpened=true; if(!KeepAssignedChecked(confirmation.Image))await HomeAttackEngine.Tap(device,new Point(510,588),token); else{ verified=true; break; } }
                    else break;
                }
                await Task.Delay(350,token);
            }
            if(!verified){report(name+(noUpgrades?": no ongoing upgrades to assign.":(!assignmentOpened?": assignment screen did not open; will check again.":": keep-assigned setting was not confirmed; assignment skipped.")));await ClosePanels(device,kind,token);continue;}
            using(BattleFrame final=await HomeAttackEngine.Capture(device,token))
            {
                // Both conditions are rechecked on a fresh frame before confirming, and the button
                // label must read "confirm" before (800,714) is tapped.
                if(!await IsAssignment(final.Image,kind,token)||!KeepAssignedChecked(final.Image))
                { await ClosePanels(device,kind,token); continue; }
                string label=Clean(await HomeAttackEngine.RegionText(final.Image,new Rectangle(680,680,290,70),token));
                if(!label.Contains("confirm"))
                { await ClosePanels(device,kind,token); continue; }
                await HomeAttackEngine.Tap(device,new Point(800,714),token);
            }
            await Task.Delay(250,token);
            // Success is judged by still being on the helper screen, but no longer on the
            // assignment screen and without "readytowork" text.
            using(BattleFrame after=await HomeAttackEngine.Capture(device,token)) { if(await IsHelper(after.Image,kind,token)&&!await IsAssignment(after.Image,kind,token)&&!Clean(after.Text.Text).Contains("readytowork"))report(name+" assigned; keeping assigned until upgrade is complete.");else report(name+": assignment confirmation pending."); }
            await ClosePanels(device,kind,token); portrait=null;
        }
    }
}
