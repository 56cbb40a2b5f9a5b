using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

public static partial class HomeAttackEngine
{
    /// <summary>
    /// The kinds FindIcon knows: the four heroes first, then spells, then troops.
    /// </summary>
    public static readonly string[] Names =
    {
        "Barbarian King", "Archer Queen", "Grand Warden", "Royal Champion",
        "Lightning Spell", "Healing Spell", "Rage Spell", "Jump Spell", "Freeze Spell", "Earthquake Spell",
        "Barbarian", "Archer", "Giant", "Goblin", "Wall Breaker", "Balloon", "Wizard", "Dragon"
    };

    /// <summary>
    /// One 16x16 RGB template per name, in the order of Names, sampled evenly over a slot's inside.
    /// </summary>
    static readonly byte[] IconTemplates = LoadIconTemplates();
    static readonly ConditionalWeakTable<AttackContext, string> AttackFolders = new ConditionalWeakTable<AttackContext, string>();

    static byte[] LoadIconTemplates()
    {
        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("TroopIcons.bin"))
        using (var ms = new MemoryStream()) { stream.CopyTo(ms); return ms.ToArray(); }
    }

    static AttackContext Prepare(Bitmap image, HomeVillageProfile profile, Action<string> report)
    {
        var context = new AttackContext { Profile = profile, Strategy = "Spam Style Spread", Spread = 37 };
        for (int kind = 0; kind < 4; kind++)
        {
            if (FindIcon(image, kind) is not Rectangle slot) continue;
            context.Heroes.Add(new HeroTimer { Kind = kind, Slot = slot });
            report(Names[kind] + " is in the troop bar.");
        }
        context.Clock.Start();
        return context;
    }

    static async Task Deploy(EmulatorInstance device, AttackContext context, CancellationToken token, Action<string> report)
    {
        await AlignCamera(device, context, token, report);
        using (BattleFrame frame = await Capture(device, token))
        {
            SaveDeploymentFrame(context, frame.Image, "deploy");
            report("Deployed " + await DeployTroops(device, context, frame.Image, token) + " troops.");
            foreach (HeroTimer hero in context.Heroes)
            {
                await Tap(device, Centre(hero.Slot), token);
                if (!await Place(device, context, HeroDeploymentPoint(context, hero.Kind), token)) continue;
                // The ability is kept for when the hero has reached the buildings.
                hero.AbilityAt = context.Clock.ElapsedMilliseconds + 6000;
                report("Deployed " + Names[hero.Kind] + ".");
            }
            int cast = 0;
            foreach (Rectangle slot in SpellSlots(frame.Image))
            {
                int? count = await Count(frame.Image, slot, token);
                if (count is not > 0 || cast >= PatternSpellCount(context)) continue;
                await Tap(device, Centre(slot), token);
                for (int n = 0; n < count && cast < PatternSpellCount(context); n++, cast++)
                    await Place(device, context, SpellPoint(context, cast, PatternSpellCount(context)), token);
            }
            if (cast > 0) report("Cast " + cast + " spells.");
        }
    }

    /// <summary>
    /// Every troop slot with a count is selected and its troops are spread along the side: up to 21
    /// points, the ones DeploymentFits checks, taken in turn. Returns the troops placed.
    /// </summary>
    static async Task<int> DeployTroops(EmulatorInstance device, AttackContext context, Bitmap image, CancellationToken token)
    {
        var others = context.Heroes.Select(h => h.Slot).Concat(SpellSlots(image)).ToList();
        int placed = 0;
        foreach (Rectangle slot in FindBarSlots(image))
        {
            int? count = others.Contains(slot) ? null : await Count(image, slot, token);
            if (count is not > 0) continue;
            await Tap(device, Centre(slot), token);
            int total = Math.Min(21, count.Value);
            for (int n = 0; n < count; n++)
                if (await Place(device, context, DeploymentPoint(context, n % total, total), token)) placed++;
        }
        return placed;
    }

    static List<Rectangle> SpellSlots(Bitmap image)
    {
        var slots = new List<Rectangle>();
        for (int kind = 0; kind < Names.Length; kind++)
            if (Names[kind].EndsWith(" Spell") && FindIcon(image, kind) is Rectangle slot) slots.Add(slot);
        return slots;
    }

    /// <summary>
    /// Taps a village point under the camera, unless the game's controls or the edge are there.
    /// </summary>
    static async Task<bool> Place(EmulatorInstance device, AttackContext context, Point point, CancellationToken token)
    {
        Point screen = CameraPoint(context, point);
        if (!SafeDeployment(screen)) return false;
        await Tap(device, screen, token);
        return true;
    }

    static Point Centre(Rectangle box) { return new Point(box.X + box.Width / 2, box.Y + box.Height / 2); }

    static async Task TickHeroes(AttackContext context, EmulatorInstance device, CancellationToken token, Action<string> report, BattleFrame frame)
    {
        foreach (HeroTimer hero in context.Heroes)
        {
            if (hero.AbilityAt == null || context.Clock.ElapsedMilliseconds < hero.AbilityAt) continue;
            // A deployed hero's slot in the bar is its ability button.
            await Tap(device, Centre(hero.Slot), token);
            hero.AbilityAt = null;
            report("Used the " + Names[hero.Kind] + "'s ability.");
        }
    }

    static async Task AuditDeployment(EmulatorInstance device, AttackContext context, CancellationToken token, Action<string> report)
    {
        context.DeploymentAudits++;
        context.LastDeploymentAudit = context.Clock.ElapsedMilliseconds;
        using (BattleFrame frame = await Capture(device, token))
        {
            SaveDeploymentFrame(context, frame.Image, "audit-" + context.DeploymentAudits);
            int placed = await DeployTroops(device, context, frame.Image, token);
            if (placed > 0) report("Deployed " + placed + " troops left in the bar.");
        }
    }

    /// <summary>
    /// Each attack gets its own folder, named when its first frame is saved; the file names keep
    /// the frames in the order of the attack's Clock.
    /// </summary>
    static void SaveDeploymentFrame(AttackContext context, Bitmap image, string name)
    {
        try
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ClashPilot", "deployment-diagnostics",
                AttackFolders.GetValue(context, _ => DateTime.Now.ToString("yyyyMMdd-HHmmss-fff")));
            Directory.CreateDirectory(folder);
            image.Save(Path.Combine(folder, context.Clock.ElapsedMilliseconds.ToString("D7") + "-" + name + ".png"), ImageFormat.Png);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Point n of total along the attack side's border, pulled toward the side's middle by
    /// DeploymentScale; (0, 1) is the middle.
    /// </summary>
    static Point DeploymentPoint(AttackContext context, int n, int total)
    {
        Point middle = ProjectRing(RingTilePosition(context.Side, 0, 1, 100));
        Point point = ProjectRing(RingTilePosition(context.Side, n, total, 100));
        return new Point((int)Math.Round(middle.X + (point.X - middle.X) * context.DeploymentScale),
                         (int)Math.Round(middle.Y + (point.Y - middle.Y) * context.DeploymentScale));
    }

    static Point CameraPoint(AttackContext context, Point point)
    {
        return new Point((int)Math.Round(point.X * context.CameraScale + context.CameraX),
                         (int)Math.Round(point.Y * context.CameraScale + context.CameraY));
    }

    /// <summary>
    /// Clear of the screen's edges and of the game's controls around them.
    /// </summary>
    static bool SafeDeployment(Point point)
    {
        return point.X >= 320 && point.X <= 1530 && point.Y >= 180 && point.Y <= 605;
    }

    /// <summary>
    /// The heroes go side by side on the border, around its middle.
    /// </summary>
    static Point HeroDeploymentPoint(AttackContext context, int kind)
    {
        return DeploymentPoint(context, 8 + kind, 20);
    }

    /// <summary>
    /// Position index of total along a side of the ring at percent of the village's 22-tile
    /// half-size, in tiles from the middle: X grows to the south-east, Y to the south-west. Sides
    /// run 0 Southwest (west to south corner), 1 Northwest (west to north), 2 Northeast (north to
    /// east), 3 Southeast (east to south).
    /// </summary>
    static PointF RingTilePosition(int side, int index, int total, int percent)
    {
        float half = 22f * percent / 100, along = half * (2f * (index + 0.5f) / total - 1);
        float[] x = { along, -half, along, half }, y = { half, -along, -half, along };
        return new PointF(x[side], y[side]);
    }

    /// <summary>
    /// The enemy preview's view of a tile: a diamond around (800, 422), 10 pixels across and 7.5
    /// down per tile along either axis.
    /// </summary>
    static Point ProjectRing(PointF tile)
    {
        return new Point((int)Math.Round(800 + (tile.X - tile.Y) * 10), (int)Math.Round(422 + (tile.X + tile.Y) * 7.5));
    }

    /// <summary>
    /// The spread is a percentage of the village's 22-tile half-size.
    /// </summary>
    static double BorderSpreadRadius(int spread) { return 22.0 * spread / 100; }

    /// <summary>
    /// Spam Style Spread lays five spells in two rows; other strategies three down the middle.
    /// </summary>
    static int PatternSpellCount(AttackContext context) { return context.Strategy == "Spam Style Spread" ? 5 : 3; }

    /// <summary>
    /// A line from the side's middle toward the village's centre.
    /// </summary>
    static Point ConfiguredSpellPoint(AttackContext context, int index)
    {
        return ProjectRing(RingTilePosition(context.Side, 0, 1, 75 - 15 * index));
    }

    /// <summary>
    /// SpellPoint's five ranks on the ring: three across at 75%, two between them at 55%.
    /// </summary>
    static Point CalibratedSpellPoint(int side, int index)
    {
        int[] along = { 4, 6, 8, 5, 7 };
        return ProjectRing(RingTilePosition(side, along[index % 5], 13, index % 5 < 3 ? 75 : 55));
    }

    /// <summary>
    /// A slot's frame is a light outline in the bar at the bottom: its sides cross row 840 as
    /// light columns at least 60 pixels tall, and two sides 40-160 pixels apart make a slot.
    /// </summary>
    static List<Rectangle> FindBarSlots(Bitmap image)
    {
        Func<int, int, bool> light = (x, y) => { Color c = image.GetPixel(x, y); return Math.Min(c.R, Math.Min(c.G, c.B)) > 200; };
        var sides = new List<Rectangle>();
        for (int x = 0; x < image.Width; x++)
        {
            if (!light(x, 840)) continue;
            int top = 840, bottom = 840;
            while (top > 700 && light(x, top - 1)) top--;
            while (bottom < image.Height - 1 && light(x, bottom + 1)) bottom++;
            if (bottom - top < 60) continue;
            var column = Rectangle.FromLTRB(x, top, x + 1, bottom + 1);
            if (sides.Count > 0 && sides[sides.Count - 1].Right == x) sides[sides.Count - 1] = Rectangle.Union(sides[sides.Count - 1], column);
            else sides.Add(column);
        }
        var slots = new List<Rectangle>();
        for (int n = 0; n + 1 < sides.Count; n++)
        {
            Rectangle left = sides[n], right = sides[n + 1];
            int gap = right.Left - left.Right;
            if (gap < 40 || gap > 160 || Math.Abs(left.Top - right.Top) > 4) continue;
            slots.Add(Rectangle.FromLTRB(left.Left, Math.Min(left.Top, right.Top), right.Right, Math.Max(left.Bottom, right.Bottom)));
            n++;
        }
        return slots;
    }

    /// <summary>
    /// The "x12" over the top of a slot.
    /// </summary>
    static async Task<int?> Count(Bitmap image, Rectangle slot, CancellationToken token)
    {
        var match = Regex.Match(await RegionText(image, new Rectangle(slot.X, slot.Y - 30, slot.Width, 70), token), @"[xX×]\s*(\d+)");
        return match.Success ? int.Parse(match.Groups[1].Value) : null;
    }

    /// <summary>
    /// The bar slot whose inside best matches the kind's template, within a mean squared
    /// difference of 1500 per channel; null when none does.
    /// </summary>
    static Rectangle? FindIcon(Bitmap image, int kind)
    {
        Rectangle? best = null;
        double limit = 1500;
        foreach (Rectangle slot in FindBarSlots(image))
        {
            double error = 0;
            for (int y = 0; y < 16; y++)
            for (int x = 0; x < 16; x++)
            {
                Color c = image.GetPixel(slot.X + 5 + x * (slot.Width - 10) / 16, slot.Y + 5 + y * (slot.Height - 10) / 16);
                int at = (kind * 256 + y * 16 + x) * 3;
                error += Math.Pow(c.R - IconTemplates[at], 2) + Math.Pow(c.G - IconTemplates[at + 1], 2) + Math.Pow(c.B - IconTemplates[at + 2], 2);
            }
            if (error / 768 < limit) { limit = error / 768; best = slot; }
        }
        return best;
    }
}
