using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Reads the gold, elixir and dark elixir counters at the top right of the 1600x900 home village.
/// </summary>
public static class ResourceScanner
{
    /// <summary>
    /// Each counter is a 250x40 strip, gold at y 18, elixir at y 83, dark elixir at y 148. A counter
    /// that can't be read is null.
    /// </summary>
    public static VillageResources ReadHud(Bitmap image)
    {
        Func<int, long?> counter = top => ClashDigitScanner.Read(image, 1250 / 1600.0, top / 900.0, 250 / 1600.0, 40 / 900.0);
        return new VillageResources { Gold = counter(18), Elixir = counter(83), DarkElixir = counter(148) };
    }

    /// <summary>
    /// Null when no counter shows at all, as under a full-screen panel.
    /// </summary>
    public static VillageResources ReadVisibleHud(Bitmap image)
    {
        var hud = ReadHud(image);
        return hud.Gold == null && hud.Elixir == null && hud.DarkElixir == null ? null : hud;
    }

    /// <summary>
    /// One capture: the counters when the home village shows, else a blocked scan with no readings.
    /// </summary>
    public static async Task<VillageResources> Scan(EmulatorInstance device, CancellationToken token)
    {
        byte[] png = await EmulatorEngine.CaptureScreen(device, token);
        if (!await ScreenDetector.IsHomeForResources(png, token)) return new VillageResources { BlockingDialog = true };
        using (var stream = new MemoryStream(png))
        using (var image = new Bitmap(stream)) return ReadHud(image);
    }
}
