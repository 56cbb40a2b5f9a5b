using System;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

public static partial class HomeAttackEngine
{
    /// <summary>
    /// The resource bit of a cost by its icon's colour in the cost box, as BuildingNavigator reads
    /// it: 1 gold, 2 elixir, 4 dark elixir; 0 when no colour shows.
    /// </summary>
    static int CostResource(Bitmap image, Rectangle bounds)
    {
        int resource = BuildingNavigator.Resource(image, bounds, 1);
        return resource < 0 ? 0 : 1 << resource;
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
            string name = string.Join(" ", words.Select(w => w.Text)), key = BuildingNavigator.Clean(name);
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
