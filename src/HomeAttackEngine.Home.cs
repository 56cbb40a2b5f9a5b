using System;
using System.Drawing;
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

    internal static bool WallUpgradeDue(HomeVillageProfile p, VillageResources scan) { throw new NotImplementedException("[home]"); }
    internal static bool StorageFull(HomeVillageProfile p, VillageResources scan) { throw new NotImplementedException("[home]"); }
    internal static Task<bool> BuilderListVisible(Bitmap image, CancellationToken token) { throw new NotImplementedException("[home]"); }
    internal static Task<Point?> FindWallRow(Bitmap image, CancellationToken token) { throw new NotImplementedException("[home]"); }
}
