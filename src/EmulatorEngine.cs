using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Drives the emulator through the adb found on PATH. Every coordinate is for the 1600x900 display
/// that RequireBattleDisplay insists on.
/// </summary>
public static class EmulatorEngine
{
    /// <summary>
    /// The game's Android package, stopped and launched by the recovery steps.
    /// </summary>
    public const string ClashPackage = "com.supercell.clashofclans";

    /// <summary>
    /// Runs adb and returns its standard output. A failed command throws with adb's own message,
    /// unless check is off; cancellation kills adb and stops waiting.
    /// </summary>
    private static async Task<byte[]> Adb(CancellationToken token, bool check, params string[] arguments)
    {
        var start = new ProcessStartInfo("adb", string.Join(" ", arguments.Select(a => a.Contains(" ") ? "\"" + a + "\"" : a)))
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
        using (var process = Process.Start(start))
        using (token.Register(() => { try { process.Kill(); } catch (InvalidOperationException) { } }))
        {
            var output = new MemoryStream();
            var copy = process.StandardOutput.BaseStream.CopyToAsync(output);
            var error = process.StandardError.ReadToEndAsync();
            await Task.WhenAll(copy, error);
            await Task.Run(() => process.WaitForExit());
            token.ThrowIfCancellationRequested();
            if (check && process.ExitCode != 0)
                throw new Exception("adb " + string.Join(" ", arguments) + " failed: " + (error.Result.Trim().Length > 0 ? error.Result.Trim() : "exit code " + process.ExitCode));
            return output.ToArray();
        }
    }

    private static async Task<string> Shell(EmulatorInstance device, CancellationToken token, params string[] command)
    {
        return Encoding.UTF8.GetString(await Adb(token, true, new[] { "-s", device.Serial, "shell" }.Concat(command).ToArray()));
    }

    /// <summary>
    /// One instance per serial that adb lists as a ready device.
    /// </summary>
    public static async Task<List<EmulatorInstance>> ListInstances(CancellationToken token)
    {
        string text = Encoding.UTF8.GetString(await Adb(token, true, "devices"));
        return text.Split('\n').Select(line => line.Trim().Split('\t'))
            .Where(parts => parts.Length == 2 && parts[1].Trim() == "device")
            .Select(parts => new EmulatorInstance { Serial = parts[0].Trim() }).ToList();
    }

    public static Task<byte[]> CaptureScreen(EmulatorInstance device, CancellationToken token)
    {
        return Adb(token, true, "-s", device.Serial, "exec-out", "screencap", "-p");
    }

    public static Task TapPixel(EmulatorInstance device, int x, int y, CancellationToken token)
    {
        return Shell(device, token, "input", "tap", x.ToString(), y.ToString());
    }

    private static Task Swipe(EmulatorInstance device, int x1, int y1, int x2, int y2, CancellationToken token)
    {
        return Shell(device, token, "input", "swipe", x1.ToString(), y1.ToString(), x2.ToString(), y2.ToString(), "600");
    }

    /// <summary>
    /// A slow drag from the middle of the screen moves the view with it by (dx, dy).
    /// </summary>
    public static Task PanCamera(EmulatorInstance device, int dx, int dy, CancellationToken token)
    {
        return Swipe(device, 800, 450, 800 + dx, 450 + dy, token);
    }

    /// <summary>
    /// One zoom key press per step: in for positive steps, out for negative.
    /// </summary>
    public static async Task ZoomMuMuCamera(EmulatorInstance device, int steps, CancellationToken token)
    {
        for (int step = 0; step < Math.Abs(steps); step++)
        {
            await Shell(device, token, "input", "keyevent", steps > 0 ? "KEYCODE_ZOOM_IN" : "KEYCODE_ZOOM_OUT");
            await Task.Delay(120, token);
        }
    }

    /// <summary>
    /// Zooms the home village fully out. False when the device refuses the zoom command.
    /// </summary>
    public static async Task<bool> ZoomOutHome(EmulatorInstance device, CancellationToken token)
    {
        try { await ZoomMuMuCamera(device, -10, token); return true; }
        catch (Exception ex) when (!(ex is OperationCanceledException)) { return false; }
    }

    public static async Task RequireBattleDisplay(EmulatorInstance device, CancellationToken token)
    {
        string size = await Shell(device, token, "wm", "size");
        // An override size, when set, is the one the game draws at.
        var match = Regex.Matches(size, @"(\d+)x(\d+)").Cast<Match>().LastOrDefault();
        if (match == null || match.Groups[1].Value != "1600" || match.Groups[2].Value != "900")
            throw new Exception("The emulator display must be 1600x900 (found " + (match == null ? "no size" : match.Value) + "). Set the emulator's resolution to 1600x900.");
    }

    public static async Task RestartClash(EmulatorInstance device, CancellationToken token, Action<string> report)
    {
        report("Restarting Clash of Clans.");
        await Shell(device, token, "am", "force-stop", ClashPackage);
        await Task.Delay(1000, token);
        await Launch(device, token);
    }

    private static Task Launch(EmulatorInstance device, CancellationToken token)
    {
        return Shell(device, token, "monkey", "-p", ClashPackage, "-c", "android.intent.category.LAUNCHER", "1");
    }

    /// <summary>
    /// Launches the game when its process is gone and returns true; false while it runs.
    /// </summary>
    public static async Task<bool> ReopenClashIfClosed(EmulatorInstance device, CancellationToken token, Action<string> report)
    {
        string pid = Encoding.UTF8.GetString(await Adb(token, false, "-s", device.Serial, "shell", "pidof", ClashPackage));
        if (pid.Trim().Length > 0) return false;
        await Launch(device, token);
        report("Clash of Clans was closed; reopened it.");
        return true;
    }

    public static Task ScrollBuilderList(EmulatorInstance device, CancellationToken token)
    {
        return Swipe(device, 820, 600, 820, 300, token);
    }

    public static Task ScrollBuilderListUp(EmulatorInstance device, CancellationToken token)
    {
        return Swipe(device, 820, 300, 820, 600, token);
    }

    public static Task ScrollPetList(EmulatorInstance device, CancellationToken token)
    {
        return Swipe(device, 1200, 500, 500, 500, token);
    }
}
