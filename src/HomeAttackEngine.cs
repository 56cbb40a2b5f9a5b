/*
 * Measures and corrects the emulator camera before troops are deployed, by comparing screenshots
 * taken before and after each pan or zoom gesture. Two pixel-matching searches estimate the camera
 * move: a pure-translation search on thumbnails, and a scale-and-shift search on smoothed frames.
 * Each measured move is folded into the AttackContext camera fields, so later deployment points
 * stay aligned with the screen. AlignCamera resets that camera, then pans and zooms until every
 * hero, troop and spell point lands in the safe area, using the commanded gesture whenever
 * matching fails. The file also checks loot against profile minimums, records rejected-loot
 * screenshots, and recenters the home-village grass diamond.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

public static partial class HomeAttackEngine
{
    /// <summary>
    /// Formats each value with invariant thousands separators, so 1234567 becomes "1,234,567", and
    /// writes "unreadable" for a null value.
    /// </summary>
    private static string LootRejectedMessage(HomeVillageProfile p,long? gold,long? elixir,long? dark)
    {
        Func<long?,string> s=v=>v.HasValue?v.Value.ToString("N0",CultureInfo.InvariantCulture):"unreadable";
        return "Loot rejected — G: "+s(gold)+" E: "+s(elixir)+" DE: "+s(dark)+".";
    }

    /// <summary>
    /// Writes a timestamped PNG and text pair that are kept, plus last-rejected copies that are
    /// overwritten each time, so the folder holds both a history and a fixed-name latest entry.
    /// </summary>
    private static void RecordLootRejection(Bitmap image,string reason)
    {
        // Only IOException and UnauthorizedAccessException are swallowed here; any other exception
        // from saving reaches the caller.
        try
        {
            string folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ClashPilot","loot-diagnostics");
            Directory.CreateDirectory(folder);
            // The UTC stamp has millisecond resolution, so two rejections in the same second still
            // get separate files; two in the same millisecond overwrite each other.
            string stamp=DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff");
            image.Save(Path.Combine(folder,stamp+".png"),System.Drawing.Imaging.ImageFormat.Png);
            File.WriteAllText(Path.Combine(folder,stamp+".txt"),reason);
            image.Save(Path.Combine(folder,"last-rejected.png"),System.Drawing.Imaging.ImageFormat.Png);
            // The latest text file starts with an ISO 8601 round-trip timestamp ("O" format) on
            // its own line, followed by the reason.
            File.WriteAllText(Path.Combine(folder,"last-rejected.txt"),DateTime.UtcNow.ToString("O")+Environment.NewLine+reason);
        }
        catch(IOException){}
        catch(UnauthorizedAccessException){}
    }

    /// <summary>
    /// Returns true only when all three values are null; one readable value makes it false.
    /// </summary>
    public static bool AllResourcesUnreadable(long? gold,long? elixir,long? dark)
    {
        return !gold.HasValue && !elixir.HasValue && !dark.HasValue;
    }

    /// <summary>
    /// A check whose flag is off always passes. A check whose flag is on fails on a null value, so
    /// a CheckMinGold profile with gold unreadable is rejected even if elixir and dark pass.
    /// Because &amp;&amp; binds tighter than ||, each clause reads as "not checked, or read and at
    /// least the minimum".
    /// </summary>
    public static bool MeetsLoot(HomeVillageProfile p,long? gold,long? elixir,long? dark)
    {
        bool r = (!p.CheckMinGold || gold.HasValue && gold.Value>=p.MinGold)
              && (!p.CheckMinElixir || elixir.HasValue && elixir.Value>=p.MinElixir);
        return r && (!p.CheckMinDark || dark.HasValue && dark.Value>=p.MinDark);
    }

    /// <summary>
    /// Scales the frame down to a quarter and back up with bilinear filtering, which blurs fine
    /// detail so the color comparisons in MatchCameraSmooth tolerate noise. A 1600x900 frame goes
    /// through 400x225. The caller owns and must dispose the returned bitmap.
    /// </summary>
    private static Bitmap SmoothCamera(Bitmap image)
    {
        Bitmap small=new Bitmap(image.Width/4,image.Height/4);
        Bitmap smooth=new Bitmap(image.Width,image.Height);

        using(Graphics downsample=Graphics.FromImage(small))
        using(Graphics upsample=Graphics.FromImage(smooth))
        {
            downsample.InterpolationMode=System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
            upsample.InterpolationMode=System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
            downsample.DrawImage(image,0,0,small.Width,small.Height);
            upsample.DrawImage(small,0,0,smooth.Width,smooth.Height);
        }

        small.Dispose();
        return smooth;
    }

    /// <summary>
    /// Estimates a pure translation on 400x225 thumbnails. The result is multiplied by 4 so the
    /// shift is in 1600-wide screen pixels, and Scale is always 1.
    /// </summary>
    private static CameraTransform MatchPan(Bitmap before,Bitmap after)
    {
        // Each thumbnail is flattened to RGB bytes, indexed by (y*400+x)*3+channel.
        byte[][] images=new byte[2][];
        for(int n=0;n<2;n++)
        using(Bitmap thumb=new Bitmap(400,225))
        {
            using(Graphics g=Graphics.FromImage(thumb))
            {
                g.InterpolationMode=System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
                g.DrawImage(n==0?before:after,0,0,400,225);
            }
            byte[] data=new byte[400*225*3];
            for(int y=0;y<225;y++)
            for(int x=0;x<400;x++)
            {
                Color c=thumb.GetPixel(x,y);
                int offset=(y*400+x)*3;
                data[offset]=c.R;
                data[offset+1]=c.G;
                data[offset+2]=c.B;
            }
            images[n]=data;
        }

        // Scans a 7-pixel grid in the thumbnail center. Detail is the sum, over channels, of
        // absolute differences to the four direct neighbours. Only points above 90 are kept,
        // because flat areas match equally well at many shifts.
        List<Tuple<int,int,int>> candidates=new List<Tuple<int,int,int>>();
        for(int y=48;y<=130;y+=7)
        for(int x=90;x<=310;x+=7)
        {
            int detail=0;
            for(int c=0;c<3;c++)
            {
                int v=images[0][(y*400+x)*3+c];
                int[] deltas={-400,400,-1,1};
                foreach(int delta in deltas)
                detail+=Math.Abs(v-images[0][(y*400+x+delta)*3+c]);
            }
            if(detail>90)candidates.Add(Tuple.Create(x,y,detail));
        }
        // The 120 most textured points are used; fewer than 30 candidates means the pan cannot be
        // measured.
        var samples=candidates.OrderByDescending(p=>p.Item3).Take(120).ToArray();
        if(samples.Length<30)throw new Exception("Not enough map detail to measure the camera pan.");

        // For a candidate shift, compares the 3x3 RGB patch around each feature in the first image
        // with the patch at the shifted spot in the second, giving a mean absolute difference over
        // 27 values per feature.
        Func<int,int,double> score=(dx,dy)=>
        {
            var samplesError=new List<double>();
            foreach(var sample in samples)
            {
                int x2=sample.Item1+dx,y2=sample.Item2+dy;
                // These bounds keep the whole 3x3 patch inside the thumbnail and inside the
                // central area.
                if(x2<82||x2>322||y2<43||y2>166)continue;
                double diff=0;
                for(int py=-1;py<=1;py++)
                for(int px=-1;px<=1;px++)
                for(int c=0;c<3;c++)
                diff+=Math.Abs(images[0][((sample.Item2+py)*400+sample.Item1+px)*3+c]-
                               images[1][((y2+py)*400+x2+px)*3+c]);
                samplesError.Add(diff/27.0);
            }
            // A shift that leaves fewer than max(30, 45% of samples) features in bounds scores
            // MaxValue, so large shifts cannot win on a handful of lucky matches.
            if(samplesError.Count<Math.Max(30,samples.Length*0.45))return double.MaxValue;
            samplesError.Sort();
            // Averages only the best 70% of errors, so features covered by moving units or effects
            // do not dominate the score.
            int useful=(int)(samplesError.Count*0.7);
            return samplesError.Take(useful).Average();
        };

        double best=double.MaxValue;
        int bestX=0,bestY=0;
        var coarse=new List<Tuple<int,int,double>>();
        // The coarse search scores every even shift within ±80 thumbnail pixels (±320 screen
        // pixels), 81x81 = 6561 candidates. All scores are kept for the ambiguity test below.
        for(int dyShift=-80;dyShift<=80;dyShift+=2)
        for(int dxShift=-80;dxShift<=80;dxShift+=2)
        {
            double error=score(dxShift,dyShift);
            coarse.Add(Tuple.Create(dxShift,dyShift,error));
            if(error<best){best=error;bestX=dxShift;bestY=dyShift;}
        }
        int coarseX=bestX,coarseY=bestY;
        // Refines at single-pixel steps within ±2 of the coarse winner.
        for(int dyShift=coarseY-2;dyShift<=coarseY+2;dyShift++)
        for(int dxShift=coarseX-2;dxShift<=coarseX+2;dxShift++)
        {
            double error=score(dxShift,dyShift);
            if(error<best){best=error;bestX=dxShift;bestY=dyShift;}
        }

        // Finds the lowest coarse error more than 8 Manhattan thumbnail pixels away from the
        // winner. If best is 10 and this is 12, the gap of 2 is under 3 and the pan is rejected as
        // ambiguous, as with repeating textures. Any best error over 22 is also rejected.
        double secondBest=coarse.Where(p=>Math.Abs(p.Item1-bestX)+Math.Abs(p.Item2-bestY)>8)
                                  .Min(p=>p.Item3);
        if(best>22||secondBest-best<3)
        throw new Exception("Camera pan could not be measured reliably. No troops were placed.");

        return new CameraTransform{Scale=1,X=bestX*4,Y=bestY*4,Error=best};
    }

    /// <summary>
    /// Smooths both frames and disposes the smoothed copies after matching; the input bitmaps are
    /// not modified.
    /// </summary>
    private static CameraTransform MatchCamera(Bitmap before,Bitmap after)
    {
        using(Bitmap smoothBefore=SmoothCamera(before))
        using(Bitmap smoothAfter=SmoothCamera(after))
            return MatchCameraSmooth(smoothBefore,smoothAfter);
    }

    /// <summary>
    /// Models the second frame as first*scale+(X,Y). Features are taken from a 40-pixel grid
    /// wherever a pixel differs from the pixel 5 right and 4 down by more than 20 summed RGB. The
    /// fixed coordinates require frames at least 1266x555, as in the 1600x900 layout.
    /// </summary>
    private static CameraTransform MatchCameraSmooth(Bitmap before,Bitmap after)
    {
        // Pick stable village-edge features, then test likely moves and zooms.
        var samples=new List<CameraSample>();
        for(int y=230;y<=550;y+=40)
        for(int x=340;x<=1260;x+=40)
        {
            Color c=before.GetPixel(x,y);
            Color right=before.GetPixel(x+5,y+4);
            if(Math.Abs(c.R-right.R)+Math.Abs(c.G-right.G)+Math.Abs(c.B-right.B)>20)
                samples.Add(new CameraSample{X=x,Y=y,Color=c});
        }
        if(samples.Count<24)throw new Exception("Too few stable scene features to verify camera movement.");

        CameraTransform best=new CameraTransform{Error=double.MaxValue};
        // The closure updates the captured best only when a candidate beats it. Samples mapped
        // outside the central box are skipped, at least 60% of samples must remain, and the best
        // 80% of errors are averaged.
        Action<double,double,double> score=(scale,tx,ty)=>
        {
            double total=0;int used=0;
            var errors=new List<double>();
            foreach(var sample in samples)
            {
                int x=(int)Math.Round(sample.X*scale+tx);
                int y=(int)Math.Round(sample.Y*scale+ty);
                if(x<300||x>1300||y<160||y>620)continue;
                Color now=after.GetPixel(x,y);
                errors.Add((Math.Abs(now.R-sample.Color.R)+Math.Abs(now.G-sample.Color.G)+Math.Abs(now.B-sample.Color.B))/3.0);
                used++;
            }
            if(used<samples.Count*0.6)return;
            errors.Sort();
            int take=Math.Max(1,(int)(used*0.8));
            for(int n=0;n<take;n++)total+=errors[n];
            total/=take;
            if(total<best.Error)best=new CameraTransform{Scale=scale,X=tx,Y=ty,Error=total};
        };

        // The identity transform is scored first, so any other candidate has to beat "no
        // movement".
        score(1,0,0);
        // Scale runs from 0.70 to 1.35 in 0.05 steps; the 1.351 bound absorbs floating-point
        // drift. The 800*(1-scale) and 380*(1-scale) terms zoom about (800,380); for example,
        // scale 1.10 gives a base shift of (-80,-38).
        for(double scale=0.70;scale<=1.351;scale+=0.05)
        for(int shiftX=-280;shiftX<=280;shiftX+=40)
        for(int shiftY=-200;shiftY<=200;shiftY+=40)
            score(scale,800*(1-scale)+shiftX,380*(1-scale)+shiftY);

        // The second pass tries ±0.05 scale in 0.01 steps and ±40 pixels in 8-pixel steps. The
        // third pass narrows to ±0.006 scale and ±8 pixels in 1-pixel steps.
        var coarse=best;
        for(double scale=coarse.Scale-0.05;scale<=coarse.Scale+0.051;scale+=0.01)
        for(int shiftX=-40;shiftX<=40;shiftX+=8)
        for(int shiftY=-40;shiftY<=40;shiftY+=8)
            score(scale,coarse.X+shiftX,coarse.Y+shiftY);

        var current=best;
        for(double scale=current.Scale-0.006;scale<=current.Scale+0.0061;scale+=0.002)
        for(int shiftX=-8;shiftX<=8;shiftX++)
        for(int shiftY=-8;shiftY<=8;shiftY++)
            score(scale,current.X+shiftX,current.Y+shiftY);

        // Best starts at MaxValue, so this also throws when no candidate used enough samples.
        if(best.Error>25)
            throw new Exception("Camera alignment could not be verified. No troops were placed.");
        return best;
    }

    /// <summary>
    /// Composes the maps p→p*CameraScale+Camera and q→q*transform.Scale+transform offset. For
    /// example, identity followed by a zoom (1.10, -80) gives scale 1.10 and X -80; a later pan of
    /// +60 then gives X -80*1+60 = -20.
    /// </summary>
    private static void ApplyCamera(AttackContext context,CameraTransform transform)
    {
        context.CameraX=context.CameraX*transform.Scale+transform.X;
        context.CameraY=context.CameraY*transform.Scale+transform.Y;
        context.CameraScale*=transform.Scale;
    }

    /// <summary>
    /// Captures a frame, zooms by steps, waits 250 ms and captures again, then returns only the
    /// measured scale. Both frames are saved first, so they are kept even when matching fails.
    /// </summary>
    private static async Task<double> MeasureZoomStep(EmulatorInstance device,int steps,CancellationToken token)
    {
        using(BattleFrame before=await Capture(device,token))
        {
            if(!await AttackSurfaceVisible(device,before.Screen,token))
                throw new Exception("Camera setup requires an enemy preview.");
            await EmulatorEngine.ZoomMuMuCamera(device,steps,token);
            await Task.Delay(250,token);
            using(BattleFrame after=await Capture(device,token))
            {
                if(!await AttackSurfaceVisible(device,after.Screen,token))
                    throw new Exception("Enemy preview changed during camera setup.");
                // A fresh context is built only to pass to SaveDeploymentFrame; its values do not
                // come from the running attack.
                var context=new AttackContext{Calibrated=true,Side=1,Spread=37};
                SaveDeploymentFrame(context,before.Image,"zoom-probe-before");
                SaveDeploymentFrame(context,after.Image,"zoom-probe-after");
                // Any matching failure is replaced by one uniform message, and the original
                // exception is discarded.
                try{return MatchCamera(before.Image,after.Image).Scale;}
                catch(Exception)
                {
                    // Preserve the observed pixels; an unverifiable zoom remains
                    // blocked from deployment rather than being guessed.
                    throw new Exception("Zoom measurement uncertain. Before/after screenshots saved; no troops deployed.");
                }
            }
        }
    }

    /// <summary>
    /// Takes scales measured after a negative and a positive zoom probe, and returns the step sign
    /// that zooms out (scale below 1), or 0 if neither probe moved. The band 0.985 to 1.015 counts
    /// as no change, and the negative probe is checked first. For example, negative 1.08 with
    /// positive 0.93 returns 1.
    /// </summary>
    private static int ZoomOutDirection(double negativeScale,double positiveScale)
    {
        if(negativeScale<0.985)return -1;
        if(negativeScale>1.015)return 1;
        if(positiveScale<0.985)return 1;
        if(positiveScale>1.015)return -1;
        return 0;
    }

    /// <summary>
    /// Only 1600x900 frames are accepted. The first palette is tried first, and the second only if
    /// the first finds no ground.
    /// </summary>
    internal static Point? HomeGroundCenter(Bitmap image)
    {
        if(image.Width!=1600||image.Height!=900)return null;
        Point? classic=HomeGroundCenterForPalette(image,false);
        return classic??HomeGroundCenterForPalette(image,true);
    }

    /// <summary>
    /// Classifies every third pixel as grass by a green range and red and blue ratios to green. It
    /// then rotates into u = x+1.5y and v = x-1.5y, which run along the edges of the isometric
    /// ground diamond.
    /// </summary>
    private static Point? HomeGroundCenterForPalette(Bitmap image,bool classic)
    {
        var sums=new List<double>();
        var differences=new List<double>();
        for(int y=102;y<800;y+=3)
        for(int x=123;x<1460;x+=3)
        {
            Color c=image.GetPixel(x,y);
            double green=c.G;
            bool grass=classic?
                green>130&&green<225&&c.R>green*0.70&&c.R<green*0.98&&
                c.B>green*0.12&&c.B<green*0.48:
                green>65&&green<175&&c.R>green*0.6&&c.R<green*0.85&&
                c.B>green*0.51&&c.B<green*0.72;
            if(grass)
            {
                sums.Add(x+1.5*y);
                differences.Add(x-1.5*y);
            }
        }
        // Requires at least 4000 grass samples for the first palette and 1000 for the second.
        if(sums.Count<(classic?4000:1000))return null;
        sums.Sort();differences.Sort();
        // Trims 2% at each end (count/50) to drop stray grass-colored pixels.
        int low=sums.Count/50,high=sums.Count-1-low;
        double width=sums[high]-sums[low];
        double depth=differences[high]-differences[low];
        // Both diamond extents must be at least 600, with a width-to-depth ratio between 0.65 and
        // 1.55.
        if(width<600||depth<600||width/depth<0.65||width/depth>1.55)return null;
        double sumCenter=(sums[low]+sums[high])/2.0;
        double differenceCenter=(differences[low]+differences[high])/2.0;
        // Inverts the rotation: x = (u+v)/2 and y = (u-v)/3. For example, u = 1475 and v = 125
        // give (800,450).
        return new Point((int)Math.Round((sumCenter+differenceCenter)/2.0),
                         (int)Math.Round((sumCenter-differenceCenter)/3.0));
    }

    /// <summary>
    /// Makes up to three capture-and-pan rounds toward a ground center of (800,450). It stops early
    /// if the screen is not the home village, the builder list is open, no ground is found, or the
    /// offset is within 35 pixels. For example, a center at (500,600) pans by (220,-150) after
    /// clamping.
    /// </summary>
    internal static async Task CenterHomeVillage(EmulatorInstance device,CancellationToken token,Action<string> report)
    {
        for(int attempt=0;attempt<3;attempt++)
        {
            using(BattleFrame frame=await Capture(device,token))
            {
                if(frame.Screen!=GameScreen.HomeVillage||
                   await BuilderListVisible(frame.Image,token))break;
                Point? center=HomeGroundCenter(frame.Image);
                if(!center.HasValue)break;
                int dx=800-center.Value.X;
                int dy=450-center.Value.Y;
                if(Math.Abs(dx)<=35&&Math.Abs(dy)<=35)break;
                await EmulatorEngine.PanCamera(device,
                    Math.Max(-220,Math.Min(220,dx)),
                    Math.Max(-180,Math.Min(180,dy)),token);
            }
            // Only reached after a pan, because every stop condition breaks out of the loop first.
            await Task.Delay(250,token);
        }
    }

    private static bool IsAttackSurface(GameScreen screen)
    {
        return screen==GameScreen.EnemyPreview||screen==GameScreen.Battle;
    }

    /// <summary>
    /// A screen that does not qualify is re-captured up to twice, 250 ms apart, so a single
    /// misclassified frame does not abort setup.
    /// </summary>
    private static async Task<bool> AttackSurfaceVisible(EmulatorInstance device,GameScreen screen,CancellationToken token)
    {
        if(IsAttackSurface(screen)) return true;
        for(int attempt=0;attempt<2;attempt++)
        {
            await Task.Delay(250,token);
            using(BattleFrame retry=await Capture(device,token))
            if(IsAttackSurface(retry.Screen)) return true;
        }
        return false;
    }

    /// <summary>
    /// Throws unless a fresh capture shows the enemy preview or a battle; no camera gesture is
    /// sent.
    /// </summary>
    private static async Task NormalizeCamera(EmulatorInstance device,CancellationToken token,Action<string> report,bool allowBattle=false)
    {
        using(BattleFrame frame=await Capture(device,token))
        if(!IsAttackSurface(frame.Screen))
            throw new Exception("Camera setup requires an enemy preview.");
    }

    /// <summary>
    /// Returns the measured transform when matching succeeds. Otherwise it returns the caller's
    /// commanded scale and shift, with Error left at its default.
    /// </summary>
    private static CameraTransform CameraOrCommand(Bitmap before,Bitmap after,double scale,double x,double y,Action<string> report)
    {
        try{return MatchCamera(before,after);}
        catch(Exception)
        {
            report("Positioned camera.");
            return new CameraTransform{Scale=scale,X=x,Y=y};
        }
    }

    /// <summary>
    /// Every camera value after the reset is relative to the frame at this point. The calibrated
    /// path only pans, up to 5 times, then compacts the deployment if needed. The other path
    /// centers the attack side, zooms in one step, then fits the camera.
    /// </summary>
    private static async Task AlignCamera(EmulatorInstance device,AttackContext context,CancellationToken token,Action<string> report)
    {
        await NormalizeCamera(device,token,report,context.Profile.RankedAttacks);
        context.CameraScale=1;context.CameraX=0;context.CameraY=0;
        using(BattleFrame reset=await Capture(device,token))
        SaveDeploymentFrame(context,reset.Image,"zoom-reset");
        if(context.Calibrated)
        {
            for(int attempt=0;attempt<5;attempt++)
            {
                if(DeploymentFits(context))break;
                Point shift;
                if(!CameraFitAdjustment(context,out shift))break;
                // Pans shorter than 60 pixels are lengthened, and the lengthened shift is what
                // gets sent and used as the fallback.
                shift=PanGesture(shift);
                using(BattleFrame before=await Capture(device,token))
                {
                    SaveDeploymentFrame(context,before.Image,"pan-before");
                    await EmulatorEngine.PanCamera(device,shift.X,shift.Y,token);
                    await Task.Delay(450,token);
                    using(BattleFrame after=await Capture(device,token))
                    {
                        SaveDeploymentFrame(context,after.Image,"pan-after");
                        if(!await AttackSurfaceVisible(device,after.Screen,token))
                            throw new Exception("Village preview changed while positioning the camera.");
                        CameraTransform measured=CameraOrCommand(before.Image,after.Image,1,shift.X,shift.Y,report);
                        // This path expects pure pans, so a measured scale more than 2.5% from 1
                        // is replaced by the commanded shift.
                        if(Math.Abs(measured.Scale-1)>0.025)measured=new CameraTransform{Scale=1,X=shift.X,Y=shift.Y};
                        ApplyCamera(context,measured);
                    }
                }
            }
            // Shrinking the deployment pattern is tried only after panning has stopped helping.
            if(!DeploymentFits(context)&&!TryCompactDeployment(context))
                throw new Exception("No clear troop deployment area is visible.");
            using(BattleFrame calibrated=await Capture(device,token))
            SaveDeploymentFrame(context,calibrated.Image,"calibrated-no-pan");
            return;
        }
        report("Positioning camera.");
        Point midpoint=CameraPoint(context,DeploymentPoint(context,0,1));
        // Moves the side midpoint toward (800,410), clamped to ±280 horizontally and ±180
        // vertically.
        int dx=Math.Max(-280,Math.Min(280,800-midpoint.X));
        int dy=Math.Max(-180,Math.Min(180,410-midpoint.Y));
        using(BattleFrame beforePan=await Capture(device,token))
        {
            await EmulatorEngine.PanCamera(device,dx,dy,token);
            await Task.Delay(450,token);
            using(BattleFrame afterPan=await Capture(device,token))
            {
                if(!await AttackSurfaceVisible(device,afterPan.Screen,token))
                    throw new Exception("Enemy preview lost while centering the attack side.");
                CameraTransform pan=CameraOrCommand(beforePan.Image,afterPan.Image,1,dx,dy,report);
                ApplyCamera(context,pan);
            }
        }
        using(BattleFrame beforeZoom=await Capture(device,token))
        {
            await EmulatorEngine.ZoomMuMuCamera(device,1,token);
            await Task.Delay(450,token);
            using(BattleFrame afterZoom=await Capture(device,token))
            {
                if(!await AttackSurfaceVisible(device,afterZoom.Screen,token))
                    throw new Exception("Enemy preview lost while zooming in.");
                // The fallback of 1.10 with (-80,-38) matches one zoom-in step about (800,380).
                CameraTransform zoom=CameraOrCommand(beforeZoom.Image,afterZoom.Image,1.10,-80,-38,report);
                ApplyCamera(context,zoom);
            }
        }
        await FitDeploymentCamera(device,context,token,report);
        using(BattleFrame calibrated=await Capture(device,token))
        SaveDeploymentFrame(context,calibrated.Image,"aligned");
        report("Positioned camera.");
    }

    /// <summary>
    /// Every hero point, 21 troop points and the four ±24 corners around each spell point must pass
    /// SafeDeployment under the current camera. The method returns at the first failure.
    /// </summary>
    private static bool DeploymentFits(AttackContext context)
    {
        foreach(HeroTimer hero in context.Heroes)if(!SafeDeployment(CameraPoint(context,HeroDeploymentPoint(context,hero.Kind))))return false;
        for(int n=0;n<21;n++)if(!SafeDeployment(CameraPoint(context,DeploymentPoint(context,n,21))))return false;
        for(int s=0;s<PatternSpellCount(context);s++)
        foreach(int dx in new[]{-24,24})foreach(int dy in new[]{-24,24})
        {
            Point c=SpellPoint(context,s,5);
            if(!SafeDeployment(CameraPoint(context,new Point(c.X+dx,c.Y+dy))))return false;
        }
        return true;
    }

    /// <summary>
    /// Tries deployment scales from 0.95 down to 0.10 in 5% steps and keeps the first that fits;
    /// otherwise it restores 1. It mutates context.DeploymentScale.
    /// </summary>
    private static bool TryCompactDeployment(AttackContext context)
    {
        for(int percent=95;percent>=10;percent-=5)
        {
            context.DeploymentScale=percent/100.0;
            if(DeploymentFits(context))return true;
        }
        context.DeploymentScale=1;
        return false;
    }

    /// <summary>
    /// Stretches a nonzero shift shorter than 60 to length 60 in the same direction. For example,
    /// (3,4), length 5, becomes (36,48). A zero shift is returned unchanged.
    /// </summary>
    private static Point PanGesture(Point shift)
    {
        double length=Math.Sqrt(shift.X*shift.X+shift.Y*shift.Y);
        if(length>0&&length<60)
            return new Point((int)Math.Round(shift.X*60/length),(int)Math.Round(shift.Y*60/length));
        return shift;
    }

    /// <summary>
    /// Builds a bounding box from the heroes, 3 troop points and the spell corners. It returns
    /// false when the box is wider than 1210 or taller than 425, the size of the safe rectangle,
    /// because no pan can fit it.
    /// </summary>
    private static bool CameraFitAdjustment(AttackContext context,out Point shift)
    {
        var points=new List<Point>();
        foreach(HeroTimer hero in context.Heroes)points.Add(CameraPoint(context,HeroDeploymentPoint(context,hero.Kind)));
        for(int n=0;n<3;n++)points.Add(CameraPoint(context,DeploymentPoint(context,n,3)));
        for(int s=0;s<PatternSpellCount(context);s++)
        foreach(int dx in new[]{-24,24})foreach(int dy in new[]{-24,24})
        {
            Point c=SpellPoint(context,s,5);
            points.Add(CameraPoint(context,new Point(c.X+dx,c.Y+dy)));
        }
        int left=points.Min(p=>p.X),right=points.Max(p=>p.X);
        int top=points.Min(p=>p.Y),bottom=points.Max(p=>p.Y);
        shift=Point.Empty;
        int topSafeEdge=180;
        if(right-left>1210||bottom-top>605-topSafeEdge)return false;
        int moveX=0,moveY=0;
        // Since the width is at most 1210, the box cannot overflow both sides at once. The result
        // can be an empty shift when this sampled box is already inside.
        if(left<320)moveX=320-left;else if(right>1530)moveX=1530-right;
        if(top<topSafeEdge)moveY=topSafeEdge-top;
        else if(bottom>605)moveY=605-bottom;
        shift=new Point(Math.Max(-280,Math.Min(280,moveX)),
                        Math.Max(-180,Math.Min(180,moveY)));
        return true;
    }

    /// <summary>
    /// Makes up to six attempts: it pans when CameraFitAdjustment finds a shift, and otherwise
    /// zooms out one step. The expected zoom-out fallback is scale 1/1.10 ≈ 0.909 about (800,380),
    /// about (72.7,34.5).
    /// </summary>
    private static async Task FitDeploymentCamera(EmulatorInstance device,AttackContext context,CancellationToken token,Action<string> report)
    {
        for(int attempt=0;attempt<6;attempt++)
        {
            if(DeploymentFits(context))return;
            Point shift;bool pan=CameraFitAdjustment(context,out shift);
            using(BattleFrame before=await Capture(device,token))
            {
                if(!await AttackSurfaceVisible(device,before.Screen,token))
                    throw new Exception("Enemy preview lost while adjusting camera.");
                double scale=1,x=shift.X,y=shift.Y;
                if(pan)await EmulatorEngine.PanCamera(device,shift.X,shift.Y,token);
                else
                {
                    await EmulatorEngine.ZoomMuMuCamera(device,-1,token);
                    scale=1/1.10;x=800*(1-scale);y=380*(1-scale);
                }
                await Task.Delay(300,token);
                using(BattleFrame after=await Capture(device,token))
                {
                    if(!await AttackSurfaceVisible(device,after.Screen,token))
                        throw new Exception("Enemy preview lost while adjusting camera.");
                    ApplyCamera(context,CameraOrCommand(before.Image,after.Image,scale,x,y,report));
                }
            }
        }
        if(!DeploymentFits(context))throw new Exception("Could not move deployment clear of the game controls.");
    }

    /// <summary>
    /// Strategies other than spam spread use configured points, and calibrated contexts use fixed
    /// per-side points. Otherwise points are laid out from the side midpoint, along a unit vector
    /// between two projected ring positions, with a normal flipped to face (800,422).
    /// </summary>
    private static Point SpellPoint(AttackContext context,int index,int total)
    {
        if(context.Strategy!="Spam Style Spread")return ConfiguredSpellPoint(context,index);
        if(context.Calibrated)return CalibratedSpellPoint(context.Side,index);
        Point side=DeploymentPoint(context,0,1);
        Point edgeA=ProjectRing(RingTilePosition(context.Side,1,3,100));
        Point edgeB=ProjectRing(RingTilePosition(context.Side,2,3,100));
        double dx=edgeB.X-edgeA.X,dy=edgeB.Y-edgeA.Y;
        double length=Math.Sqrt(dx*dx+dy*dy);dx/=length;dy/=length;
        double inwardX=-dy,inwardY=dx;
        if(inwardX*(800-side.X)+inwardY*(422-side.Y)<0){inwardX=-inwardX;inwardY=-inwardY;}
        // Indices cycle through five ranks. Indices 0 to 2 sit at tangential offsets -1, 0 and 1,
        // 90 pixels inward; indices 3 and 4 sit at ±0.5, 180 pixels inward; index 5 repeats index
        // 0. With the minimum tangential spread of 36, index 3 is 18 pixels back along the edge.
        double[] ranks={-1,0,1,-0.5,0.5};double rank=ranks[index%5];
        double tangential=Math.Max(36,BorderSpreadRadius(context.Spread)*6);
        double inward=index%5<3?90:180;
        return new Point((int)Math.Round(side.X+dx*rank*tangential+inwardX*inward),
                         (int)Math.Round(side.Y+dy*rank*tangential+inwardY*inward));
    }
}
