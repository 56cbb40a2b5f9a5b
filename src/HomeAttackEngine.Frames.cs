using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

public static partial class HomeAttackEngine
{
    public static event Action<int> WallTargetChanged;
    public static event Action<VillageResources> ResourcesScanned;
    public static event Action<int?> WallsRemainingScanned;

    /// <summary>
    /// The completed-attack count that BattleScreenMonitor keeps, in the same file.
    /// </summary>
    public static readonly string RotationPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ClashPilot", "attack-rotation.txt");

    /// <summary>
    /// The side turns every two completed attacks: 0 Southwest, 1 Northwest, 2 Northeast, 3 Southeast.
    /// </summary>
    public static int AttackSideFor(long completed) { return (int)(completed / 2 % 4); }

    /// <summary>
    /// The Windows text recognition that ScreenDetector.Read uses, for a Bitmap.
    /// </summary>
    public static async Task<Windows.Media.Ocr.OcrResult> Ocr(Bitmap image, CancellationToken token)
    {
        using (var png = new MemoryStream())
        {
            image.Save(png, ImageFormat.Png);
            return await ScreenDetector.Recognize(png.ToArray(), token);
        }
    }

    /// <summary>
    /// Captures and reads the screen. A reconnect dialog raises SessionDisconnectedException.
    /// </summary>
    public static async Task<BattleFrame> Capture(EmulatorInstance device, CancellationToken token)
    {
        var frame = await SessionRecovery.Read(device, token);
        try { SessionRecovery.Check(frame.Text); }
        catch { frame.Dispose(); throw; }
        frame.ReturnHome = WordsCentre(frame.Text, "Return Home");
        return frame;
    }

    public static async Task<string> RegionText(Bitmap image, Rectangle area, CancellationToken token)
    {
        area.Intersect(new Rectangle(0, 0, image.Width, image.Height));
        if (area.Width < 1 || area.Height < 1) return "";
        using (var crop = image.Clone(area, image.PixelFormat)) return (await Ocr(crop, token)).Text;
    }

    public static Task Tap(EmulatorInstance device, Point point, CancellationToken token)
    {
        return EmulatorEngine.TapPixel(device, point.X, point.Y, token);
    }

    /// <summary>
    /// Taps the centre of the words of a button's label; throws naming the button when they are
    /// not on the frame.
    /// </summary>
    static async Task Click(BattleFrame frame, string label, EmulatorInstance device, CancellationToken token)
    {
        var centre = WordsCentre(frame.Text, label);
        if (centre == null) throw new Exception("The " + label + " button was not found.");
        await Tap(device, centre.Value, token);
    }

    /// <summary>
    /// The centre of the consecutive words of one line that spell label, letters compared without
    /// case; null when no line holds them.
    /// </summary>
    internal static Point? WordsCentre(Windows.Media.Ocr.OcrResult text, string label)
    {
        var wanted = label.Split(' ').Select(Clean).ToArray();
        foreach (var line in text.Lines)
        {
            var words = line.Words.ToList();
            for (int start = 0; start + wanted.Length <= words.Count; start++)
            {
                if (!wanted.Select((w, i) => Clean(words[start + i].Text) == w).All(x => x)) continue;
                var first = words[start].BoundingRect; var last = words[start + wanted.Length - 1].BoundingRect;
                double top = Math.Min(first.Y, last.Y), bottom = Math.Max(first.Bottom, last.Bottom);
                return new Point((int)((first.X + last.Right) / 2), (int)((top + bottom) / 2));
            }
        }
        return null;
    }
}
