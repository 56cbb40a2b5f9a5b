using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

public static partial class HomeAttackEngine
{
    /// <summary>
    /// Blank placeholders for the wall title's three marker glyphs (24x16 grids), the Upgrade More
    /// button (80x35) and the Add Wall button (80x35 each). Real templates can replace the bytes.
    /// </summary>
    internal static readonly byte[][] WallTitleMarkers = { new byte[384], new byte[384], new byte[384] };
    internal static readonly byte[] UpgradeMorePixels = new byte[2800];
    internal static readonly byte[][] AddWallPixels = { new byte[2800] };

    /// <summary>
    /// The builder list's rows, below its pill button at (800, 50).
    /// </summary>
    static readonly Rectangle BuilderRows = new Rectangle(600, 130, 440, 565);

    /// <summary>
    /// Walls are due when gold or elixir reaches 90% of its limit; a blocked or incomplete scan,
    /// or an unset gold or elixir limit, is never due.
    /// </summary>
    internal static bool WallUpgradeDue(HomeVillageProfile p, VillageResources scan)
    {
        if (scan.BlockingDialog || scan.Gold == null || scan.Elixir == null || p.GoldStorage <= 0 || p.ElixirStorage <= 0) return false;
        return scan.Gold.Value >= p.GoldStorage * .9 || scan.Elixir.Value >= p.ElixirStorage * .9;
    }

    /// <summary>
    /// Full when every limit that is set is reached by its reading; no limit set, a missing reading
    /// or a blocked scan is not full.
    /// </summary>
    internal static bool StorageFull(HomeVillageProfile p, VillageResources scan)
    {
        if (scan.BlockingDialog) return false;
        var limits = new[] { Tuple.Create(p.GoldStorage, scan.Gold), Tuple.Create(p.ElixirStorage, scan.Elixir), Tuple.Create(p.DarkStorage, scan.DarkElixir) }.Where(l => l.Item1 > 0).ToList();
        return limits.Count > 0 && limits.All(l => l.Item2 != null && l.Item2.Value >= l.Item1);
    }

    /// <summary>
    /// The builder list is open when its headings show over the rows.
    /// </summary>
    internal static async Task<bool> BuilderListVisible(Bitmap image, CancellationToken token)
    {
        string text = BuildingNavigator.Clean(await RegionText(image, BuilderRows, token));
        return text.Contains("suggestedupgrades") || text.Contains("upgradesinprogress") || text.Contains("otherupgrades");
    }

    /// <summary>
    /// The centre of the builder list row that names Walls, or null.
    /// </summary>
    internal static async Task<Point?> FindWallRow(Bitmap image, CancellationToken token)
    {
        using (var rows = image.Clone(BuilderRows, image.PixelFormat))
            foreach (var word in (await Ocr(rows, token)).Lines.SelectMany(line => line.Words))
            {
                string name = BuildingNavigator.Clean(word.Text);
                if (name == "wall" || name == "walls") return new Point(BuilderRows.X + BuilderRows.Width / 2, BuilderRows.Y + (int)(word.BoundingRect.Y + word.BoundingRect.Height / 2));
            }
        return null;
    }
}
