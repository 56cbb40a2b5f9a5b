using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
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
