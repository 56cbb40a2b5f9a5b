using System;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

public static partial class HomeAttackEngine
{
    /// <summary>
    /// The resource of a cost by its icon's colour in the cost box: 1 gold (yellow), 2 elixir
    /// (pink), 4 dark elixir (near black); 0 when no colour has fifteen pixels.
    /// </summary>
    static int CostResource(Bitmap image, Rectangle bounds)
    {
        int gold = 0, elixir = 0, dark = 0;
        for (int y = bounds.Top; y < bounds.Bottom; y++)
        for (int x = bounds.Left; x < bounds.Right; x++)
        {
            var c = image.GetPixel(x, y);
            if (c.R > 180 && c.G > 140 && c.B < 100) gold++;
            else if (c.R > 150 && c.B > 150 && c.G < 110) elixir++;
            else if (Math.Max(c.R, Math.Max(c.G, c.B)) < 70) dark++;
        }
        return gold >= 15 ? 1 : elixir >= 15 ? 2 : dark >= 15 ? 4 : 0;
    }

    /// <summary>
    /// The name and centre of the first builder list row under "Suggested upgrades" that is not a
    /// wall and whose cost (read from x 900, 18 px above the row's centre) is read, not red and in
    /// a resource of ready; null when no row qualifies.
    /// </summary>
    internal static async Task<Tuple<string, Point>> FindUpgradeRow(Bitmap image, int ready, CancellationToken token)
    {
        Windows.Media.Ocr.OcrResult text;
        using (var rows = image.Clone(BuilderRows, image.PixelFormat)) text = await Ocr(rows, token);
        bool suggested = false;
        foreach (var words in text.Lines.Select(line => line.Words.Where(w => w.BoundingRect.X < 300).ToList()).Where(w => w.Count > 0).OrderBy(w => w[0].BoundingRect.Y))
        {
            string name = string.Join(" ", words.Select(w => w.Text)), key = Regex.Replace(name.ToLowerInvariant(), "[^a-z]", "");
            if (key.Contains("upgrades")) { suggested = key.Contains("suggested"); continue; }
            if (!suggested || key.Length == 0 || key == "wall" || key == "walls") continue;
            int y = BuilderRows.Y + (int)(words[0].BoundingRect.Y + words[0].BoundingRect.Height / 2);
            var cost = new Rectangle(900, Math.Max(130, y - 18), 140, 36);
            if (!WallCostRed(image, cost) && (CostResource(image, cost) & ready) != 0 && await ReadWallCost(image, cost, token) > 0)
                return Tuple.Create(name, new Point(BuilderRows.X + BuilderRows.Width / 2, y));
        }
        return null;
    }

    /// <summary>
    /// The centre of the first cost in the laboratory's research panel, row by row, that is not
    /// red; null when none.
    /// </summary>
    internal static Point? FirstResearch(BattleFrame panel)
    {
        foreach (var word in panel.Text.Lines.SelectMany(line => line.Words).Where(w => w.BoundingRect.Y > 100 && w.BoundingRect.X < 1250 && Regex.IsMatch(w.Text, @"^\d[\d,\.]*$")).OrderBy(w => w.BoundingRect.Y).ThenBy(w => w.BoundingRect.X))
        {
            var box = new Rectangle((int)word.BoundingRect.X, (int)word.BoundingRect.Y, (int)word.BoundingRect.Width, (int)word.BoundingRect.Height);
            if (!WallCostRed(panel.Image, box)) return new Point(box.X + box.Width / 2, box.Y + box.Height / 2);
        }
        return null;
    }
}
