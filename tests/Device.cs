using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A scenes folder for the stand-in device (stubs/adb), with screens drawn in code: white DejaVu
/// Sans words on a plain background, 1600x900 unless asked otherwise.
/// </summary>
public sealed class Device : IDisposable
{
    public static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs"));
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "scenes-" + Guid.NewGuid().ToString("N"));
    public readonly EmulatorInstance Instance = new EmulatorInstance { Serial = "emulator-5554" };

    static Device()
    {
        Environment.SetEnvironmentVariable("PATH", Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    public Device()
    {
        Directory.CreateDirectory(Folder);
        Environment.SetEnvironmentVariable("DEVICE_SCENES", Folder);
    }

    /// <summary>
    /// Draws a scene of words given as (text, x, y) triples; draw paints anything else first.
    /// </summary>
    public void Scene(string name, params object[] words) { Scene(name, null, 1600, 900, words); }

    public void Scene(string name, Action<Graphics> draw, int width, int height, params object[] words)
    {
        using (var image = Picture(draw, width, height, words)) image.Save(Path.Combine(Folder, name + ".png"), ImageFormat.Png);
    }

    public static Bitmap Picture(Action<Graphics> draw, int width, int height, params object[] words)
    {
        var image = new Bitmap(width, height);
        using (var g = Graphics.FromImage(image))
        {
            g.Clear(Color.FromArgb(60, 90, 50));
            if (draw != null) draw(g);
            for (int i = 0; i + 2 < words.Length; i += 3) Text(g, (string)words[i], (int)words[i + 1], (int)words[i + 2]);
        }
        return image;
    }

    public static void Text(Graphics g, string text, int x, int y, float size = 30, Brush brush = null)
    {
        using (var font = new Font("DejaVu Sans", size, GraphicsUnit.Pixel)) g.DrawString(text, font, brush ?? Brushes.White, x, y);
    }

    /// <summary>
    /// A glyph's 24x16 grid of ink, sampled at cell centres over its box as the program's readers do.
    /// </summary>
    public static byte[] Grid(string glyph, Font font)
    {
        using (var image = Picture(g => g.DrawString(glyph, font, Brushes.White, 10, 10), 80, 80))
        {
            Func<Color, bool> light = c => c.R > 200 && c.G > 200 && c.B > 100;
            var ink = Enumerable.Range(0, 6400).Where(i => light(image.GetPixel(i % 80, i / 80))).ToList();
            int left = ink.Min(i => i % 80), right = ink.Max(i => i % 80), top = ink.Min(i => i / 80), bottom = ink.Max(i => i / 80);
            return Enumerable.Range(0, 384).Select(i => (byte)(light(image.GetPixel(left + (int)((i % 16 + .5) * (right - left + 1) / 16), top + (int)((i / 16 + .5) * (bottom - top + 1) / 24))) ? 1 : 0)).ToArray();
        }
    }

    /// <summary>
    /// Fills ClashDigitScanner's blank digit templates from the font the scenes draw with; the
    /// program itself never does.
    /// </summary>
    public static void FillDigits(Font font)
    {
        var templates = (byte[])typeof(ClashDigitScanner).GetField("Templates", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        for (int d = 0; d < 10; d++) Grid(d.ToString(), font).CopyTo(templates, d * 384);
    }

    public static readonly Font Regular = new Font("DejaVu Sans", 30, GraphicsUnit.Pixel);

    public void Show(string name) { File.WriteAllText(Path.Combine(Folder, "current"), name); }

    /// <summary>
    /// A tap inside box on scene shows next.
    /// </summary>
    public void Tap(string scene, Rectangle box, string next)
    {
        File.AppendAllText(Path.Combine(Folder, "taps"), scene + " " + box.Left + " " + box.Top + " " + box.Right + " " + box.Bottom + " " + next + "\n");
    }

    public string Current { get { var path = Path.Combine(Folder, "current"); return File.Exists(path) ? File.ReadAllText(path).Trim() : "home"; } }

    public string[] Inputs { get { var path = Path.Combine(Folder, "input.log"); return File.Exists(path) ? File.ReadAllLines(path) : new string[0]; } }

    public void Dispose() { try { Directory.Delete(Folder, true); } catch (IOException) { } }
}
