using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

public static partial class HomeAttackEngine
{
    /// <summary>
    /// The match screen's Find a Match area, where "Attack available in …" shows while attacks
    /// cool down.
    /// </summary>
    static readonly Rectangle CooldownArea = new Rectangle(100, 560, 700, 220);
    /// <summary>
    /// The Army screen's Attack button sits at the bottom right; a ranked attack's confirmation
    /// dialog in the middle.
    /// </summary>
    static readonly Rectangle ArmyAttackArea = new Rectangle(1200, 740, 300, 120), RankedDialog = new Rectangle(400, 250, 800, 450);
    /// <summary>
    /// The three stars: small at the battle screen's bottom right, large at the top of Results.
    /// </summary>
    static readonly Rectangle[] BattleStars = { new Rectangle(1400, 770, 40, 40), new Rectangle(1455, 770, 40, 40), new Rectangle(1510, 770, 40, 40) };
    static readonly Rectangle[] ResultStars = { new Rectangle(620, 130, 100, 100), new Rectangle(750, 130, 100, 100), new Rectangle(880, 130, 100, 100) };
    /// <summary>
    /// The Results screen's gold, elixir and dark elixir won, one 320x44 row each.
    /// </summary>
    static readonly Rectangle[] ResultLoot = { new Rectangle(640, 380, 320, 44), new Rectangle(640, 440, 320, 44), new Rectangle(640, 500, 320, 44) };

    static string Clean(string text) => Regex.Replace((text ?? "").ToLowerInvariant(), "[^a-z0-9]", "");

    static async Task<bool> ClickUnranked(BattleFrame frame, EmulatorInstance device, CancellationToken token)
    {
        var find = WordsCentre(frame.Text, "Find a Match");
        if (find == null) return false;
        await Tap(device, find.Value, token);
        return true;
    }

    static Task ClickRanked(BattleFrame frame, EmulatorInstance device, CancellationToken token)
    {
        return Click(frame, "Ranked Battle", device, token);
    }

    /// <summary>
    /// The dialog must speak of a ranked attack; its Confirm button is the tap point.
    /// </summary>
    static async Task<Point?> FindRankedConfirmation(Bitmap image, CancellationToken token)
    {
        using (var dialog = image.Clone(RankedDialog, image.PixelFormat))
        {
            var text = await Ocr(dialog, token);
            if (!Clean(text.Text).Contains("ranked")) return null;
            var confirm = WordsCentre(text, "Confirm");
            return confirm == null ? null : new Point(RankedDialog.X + confirm.Value.X, RankedDialog.Y + confirm.Value.Y);
        }
    }

    /// <summary>
    /// The Attack label counts only on its green button: more than a third of the points sampled
    /// around it green, as ArmySlotEngine.Confirmation counts the OKAY button.
    /// </summary>
    static async Task<Point?> FindArmyAttack(Bitmap image, CancellationToken token)
    {
        Point? label;
        using (var area = image.Clone(ArmyAttackArea, image.PixelFormat)) label = WordsCentre(await Ocr(area, token), "Attack");
        if (label == null) return null;
        var centre = new Point(ArmyAttackArea.X + label.Value.X, ArmyAttackArea.Y + label.Value.Y);
        return BuildingNavigator.MostlyGreen(image, new Rectangle(centre.X - 100, centre.Y - 35, 200, 70), 4) ? centre : null;
    }

    static Task<string> ReadAttackCooldown(Bitmap image, CancellationToken token)
    {
        return RegionText(image, CooldownArea, token);
    }

    /// <summary>
    /// Picks the middle one of the reward cards, then claims it when the Claim button shows.
    /// </summary>
    static async Task SelectReward(BattleFrame frame, EmulatorInstance device, CancellationToken token, Action<string> report)
    {
        report("Picking a reward.");
        await Tap(device, new Point(800, 450), token);
        await Task.Delay(500, token);
        using (var picked = await Capture(device, token))
        {
            var claim = WordsCentre(picked.Text, "Claim");
            if (claim == null) return;
            await Tap(device, claim.Value, token);
            report("Reward claimed.");
        }
    }

    /// <summary>
    /// The digits of a region's text, separators dropped; null when it holds none.
    /// </summary>
    static async Task<long?> Number(Bitmap image, Rectangle area, CancellationToken token)
    {
        string digits = Regex.Replace(await RegionText(image, area, token), "[^0-9]", "");
        return digits.Length > 0 && long.TryParse(digits, out long value) ? value : null;
    }

    static async Task<long?> Loot(Bitmap image, int row, CancellationToken token)
    {
        return ClashDigitScanner.ReadEnemyConfirmed(image, row) ?? await Number(image, new Rectangle(80, 124 + row * 48, 220, 32), token);
    }

    static string LootAcceptedMessage(long? gold, long? elixir, long? dark)
    {
        Func<long?, string> s = v => v.HasValue ? v.Value.ToString("N0", CultureInfo.InvariantCulture) : "unreadable";
        return "Loot accepted — G: " + s(gold) + " E: " + s(elixir) + " DE: " + s(dark) + ".";
    }

    /// <summary>
    /// A won star is gold: more than a third of the points sampled in its box.
    /// </summary>
    static int Stars(Bitmap image, Rectangle[] boxes)
    {
        return boxes.Count(box =>
        {
            int gold = 0, total = 0;
            for (int y = box.Top; y < box.Bottom; y += 2)
            for (int x = box.Left; x < box.Right; x += 2)
            {
                Color pixel = image.GetPixel(x, y);
                total++;
                if (pixel.R > 200 && pixel.G > 150 && pixel.B < 90) gold++;
            }
            return gold > total / 3;
        });
    }

    static void ReportStars(Bitmap image, AttackContext context, Action<string> report)
    {
        int stars = Stars(image, BattleStars);
        if (stars <= context.Stars) return;
        context.Stars = stars;
        report(stars + (stars == 1 ? " star" : " stars") + " won.");
    }

    static async Task TrackRaidedLoot(AttackContext context, Bitmap image, CancellationToken token)
    {
        long? gold = await Loot(image, 0, token), elixir = await Loot(image, 1, token), dark = await Loot(image, 2, token);
        if (context.InitialGold.HasValue && gold.HasValue) context.GoldEarned = context.InitialGold - gold;
        if (context.InitialElixir.HasValue && elixir.HasValue) context.ElixirEarned = context.InitialElixir - elixir;
        if (context.InitialDark.HasValue && dark.HasValue) context.DarkEarned = context.InitialDark - dark;
    }

    /// <summary>
    /// The speed control shows the current speed, such as "1x"; the change holds once a fresh
    /// capture shows another.
    /// </summary>
    static async Task<bool> IncreaseBattleSpeed(BattleFrame frame, EmulatorInstance device, CancellationToken token, Action<string> report)
    {
        Func<Windows.Media.Ocr.OcrResult, Windows.Media.Ocr.OcrWord> speed = text => text.Lines.SelectMany(l => l.Words).FirstOrDefault(w => Regex.IsMatch(Clean(w.Text), "^[1-9]x$"));
        var before = speed(frame.Text);
        if (before == null) return false;
        var box = before.BoundingRect;
        await Tap(device, new Point((int)(box.X + box.Width / 2), (int)(box.Y + box.Height / 2)), token);
        await Task.Delay(300, token);
        using (var fresh = await Capture(device, token))
        {
            var after = speed(fresh.Text);
            if (after == null || Clean(after.Text) == Clean(before.Text)) return false;
            report("Battle speed set to " + Clean(after.Text) + ".");
            return true;
        }
    }

    static async Task<VillageResources> ReadResultLoot(Bitmap image, CancellationToken token)
    {
        return new VillageResources { Gold = await Number(image, ResultLoot[0], token), Elixir = await Number(image, ResultLoot[1], token), DarkElixir = await Number(image, ResultLoot[2], token) };
    }

    /// <summary>
    /// Two fresh captures of Results must agree on the stars; otherwise the battle's count stands.
    /// </summary>
    static async Task<int> ConfirmResultStars(EmulatorInstance device, int stars, CancellationToken token)
    {
        int?[] reads = new int?[2];
        for (int pass = 0; pass < 2; pass++)
        {
            if (pass > 0) await Task.Delay(350, token);
            using (var frame = await Capture(device, token))
                if (frame.Screen == GameScreen.Results) reads[pass] = Stars(frame.Image, ResultStars);
        }
        return reads[0] != null && reads[0] == reads[1] ? reads[0].Value : stars;
    }

    static void AddBattleStatistics(LifetimeStatistics stats, VillageResources loot, int stars)
    {
        stats.Attacks++;
        stats.GoldRaided += loot.Gold ?? 0;
        stats.ElixirRaided += loot.Elixir ?? 0;
        stats.DarkElixirRaided += loot.DarkElixir ?? 0;
        if (stars == 1) stats.OneStars++;
        else if (stars == 2) stats.TwoStars++;
        else if (stars == 3) stats.ThreeStars++;
    }
}
