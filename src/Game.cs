/*
 * Detects the game's connection-lost screen in OCR text from an emulator capture and recovers by
 * tapping the on-screen reload word until the home village returns. Read captures and OCRs one
 * frame, ReloadPoint finds the tap target, and ReloadAndResume drives the retry loop.
 * StatisticsMath turns a loot total into an hourly rate.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;

public static class SessionRecovery
{
    /// <summary>
    /// Lowercases and collapses whitespace runs to single spaces, so line-broken "Connection\nlost"
    /// still matches; null counts as empty and gives false.
    /// </summary>
    public static bool IsConnectionLost(string text) { string n = System.Text.RegularExpressions.Regex.Replace((text ?? "").ToLowerInvariant(), @"\s+", " "); return n.Contains("connection lost") && n.Contains("reload"); }
    /// <summary>
    /// Non-letters are stripped from each word before comparing, so "Reload!" still matches. Only a
    /// word whose box lies wholly inside 350–1250 by 300–680 counts. The tap point is the centre of
    /// that box.
    /// </summary>
    static System.Drawing.Point? ReloadPoint(Windows.Media.Ocr.OcrResult text) { if (!IsConnectionLost(text.Text)) return null; foreach (var word in text.Lines.SelectMany(l => l.Words)) { if (!string.Equals(System.Text.RegularExpressions.Regex.Replace(word.Text, "[^a-zA-Z]", ""), "reload", StringComparison.OrdinalIgnoreCase)) continue; var box = word.BoundingRect; if (box.X >= 350 && box.Right <= 1250 && box.Y >= 300 && box.Bottom <= 680) return new System.Drawing.Point((int)(box.X + box.Width / 2), (int)(box.Y + box.Height / 2)); } return null; }
    /// <summary>
    /// Throws only when a reload word also lies in the expected box; a null OCR result is ignored.
    /// </summary>
    public static void Check(Windows.Media.Ocr.OcrResult text) { if (text != null && ReloadPoint(text) != null) throw new SessionDisconnectedException(); }
    public static async System.Threading.Tasks.Task<System.Drawing.Point?> Inspect(System.Drawing.Bitmap image, System.Threading.CancellationToken token) { return ReloadPoint(await HomeAttackEngine.Ocr(image, token)); }
    /// <summary>
    /// The bitmap is copied so it stays usable after the stream closes; the returned frame owns it,
    /// and it is disposed here only if OCR fails.
    /// </summary>
    internal static async System.Threading.Tasks.Task<BattleFrame> Read(EmulatorInstance device, System.Threading.CancellationToken token) { Bitmap image; using (var stream = new MemoryStream(await EmulatorEngine.CaptureScreen(device, token))) using (var original = new Bitmap(stream)) image = new Bitmap(original); try { var text = await HomeAttackEngine.Ocr(image, token); return new BattleFrame { Image=image, Text=text, Screen=ScreenDetector.Classify(text.Text) }; } catch { image.Dispose(); throw; } }
    public static async System.Threading.Tasks.Task ReloadAndResume(EmulatorInstance device, System.Threading.CancellationToken token, Action<string> report) {
        // Each of the three attempts first waits ten seconds, then reads a fresh frame.
        for (int attempt = 0; attempt < 3; attempt++) {
            report("Inactivity occurred, clicking reload in 10 seconds."); await System.Threading.Tasks.Task.Delay(10000, token);
            // A visible reload word is tapped; if the home village is already showing, recovery
            // ends at once.
            using (var fresh = await Read(device, token)) { var reload = ReloadPoint(fresh.Text); if (reload != null) { await EmulatorEngine.TapPixel(device, reload.Value.X, reload.Value.Y, token); } else if (fresh.Screen == GameScreen.HomeVillage) { report("Clash of Clans reloaded. Resuming session."); return; } }
            var wait = System.Diagnostics.Stopwatch.StartNew(); int homeFrames = 0;
            // Polls once a second for up to 90 seconds. A reload prompt seen after five seconds
            // ends this attempt early so it can be tapped again. Two home frames in a row are
            // required, so home, loading, home starts the count over.
            while (wait.Elapsed < TimeSpan.FromSeconds(90)) { await System.Threading.Tasks.Task.Delay(1000, token); using (var frame = await Read(device, token)) { if (ReloadPoint(frame.Text) != null) { homeFrames = 0; if (wait.Elapsed.TotalSeconds >= 5) break; continue; } homeFrames = frame.Screen == GameScreen.HomeVillage ? homeFrames + 1 : 0; if (homeFrames >= 2) { report("Clash of Clans reloaded. Resuming session."); return; } } }
        }
        // Reached only when no attempt saw the home village settle.
        throw new Exception("Clash of Clans could not reconnect after three reload attempts.");
    }
}
public static class StatisticsMath
{
    /// <summary>
    /// Null for negative loot or under one second of runtime; for example, 120000 loot over 1800
    /// seconds gives 240000 per hour.
    /// </summary>
    public static double? PerHour(long confirmedLoot, TimeSpan activeRuntime) { if (confirmedLoot < 0 || activeRuntime.TotalSeconds < 1) return null; return confirmedLoot * 3600.0 / activeRuntime.TotalSeconds; }
}
