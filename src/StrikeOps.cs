/*
 * Drives an emulator through choosing a saved army slot and keeps count of finished battles so
 * that the attack side rotates. ArmySlotEngine reads fixed regions of a 1600×900 capture, using
 * OCR text through HomeAttackEngine plus pixel colour tests, to find the slot list, the recipe
 * confirmation dialog and the ready state. Apply taps a slot and then polls until that state
 * holds. BattleScreenMonitor polls ScreenDetector once a second and passes only readings seen
 * twice in a row to AttackRotation. It keeps the completed count in a file under local application
 * data so that it carries over between runs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

public static class ArmySlotEngine
{
    /// <summary>
    /// Lowercases the text and keeps only the letters a–z, so null becomes "" and "My Army!"
    /// becomes "myarmy"; the title checks below then match without regard to spacing or
    /// punctuation.
    /// </summary>
    static string Clean(string text) => Regex.Replace((text ?? "").ToLowerInvariant(), "[^a-z]", "");
    /// <summary>
    /// Matches a narrow band of warm brown. For example (150, 125, 105) passes with R−G = 25 and
    /// G−B = 20, while a grey such as (150, 150, 150) fails on R−G.
    /// </summary>
    static bool Brown(Color c) => c.R >= 120 && c.R <= 185 && c.R - c.G >= 18 && c.R - c.G <= 40 && c.G - c.B >= 10 && c.G - c.B <= 30;

    /// <summary>
    /// Scans columns x=710 and x=1180 from y=145 down to y=874 for runs where both pixels are brown
    /// and close in tone. Each run 50–85 px tall becomes a tap point at x=965 on the run's vertical
    /// centre.
    /// </summary>
    public static List<Point> FindSlots(Bitmap image)
    {
        List<Point> rows = [];
        // Every coordinate here assumes this exact capture size, so any other size gives an empty
        // list rather than wrong taps.
        if (image.Width != 1600 || image.Height != 900) return rows;
        int start = -1;
        for (int y = 145; y < 875; y++)
        {
            Color left = image.GetPixel(710, y), right = image.GetPixel(1180, y);
            bool valid = Brown(left) && Brown(right) && Math.Abs(left.R - right.R) < 8 && Math.Abs(left.G - right.G) < 8;
            if (valid)
            {
                if (start < 0) start = y;
                continue;
            }
            if (start < 0) continue;
            // The run ends at the first row that does not match. A run from 150 to 215 is 65 tall,
            // with its centre at 182; a run still open at y=875 is never closed and is dropped.
            int height = y - start;
            if (height >= 50 && height <= 85)
            {
                int center = (start + y) / 2;
                // A first row that starts too low is not part of an army list.
                if (rows.Count == 0 && start > 175) return new List<Point>();
                // Row centres must sit 80–100 px apart. The first gap outside that range ends the
                // scan, and the rows found so far are kept.
                if (rows.Count > 0 && (center - rows[rows.Count - 1].Y < 80 || center - rows[rows.Count - 1].Y > 100)) break;
                rows.Add(new Point(965, center));
                if (rows.Count == 8) break;
            }
            start = -1;
        }
        return rows;
    }

    public static async Task<bool> IsArmy(Bitmap image, CancellationToken token)
    {
        // Both words must appear in the OCR of the title band for a frame to count as the army
        // screen.
        string title = Clean(await HomeAttackEngine.RegionText(image, new Rectangle(220, 55, 1220, 65), token));
        return title.Contains("myarmy") && title.Contains("cookbook");
    }

    /// <summary>
    /// Returns the OKAY tap point only when the dialog title, the OKAY label and a mostly green
    /// button all match. Any one failure gives null.
    /// </summary>
    public static async Task<Point?> Confirmation(Bitmap image, CancellationToken token)
    {
        string title = Clean(await HomeAttackEngine.RegionText(image, new Rectangle(540, 240, 520, 75), token));
        if (!title.Contains("usearmyrecipe")) return null;
        string label = Clean(await HomeAttackEngine.RegionText(image, new Rectangle(870, 540, 220, 90), token));
        if (!label.Contains("okay")) return null;
        // Check that the OKAY control is actually highlighted green.
        int green = 0, total = 0;
        // The grid has 25 rows and 63 columns, or 1575 samples, so more than 525 must be green.
        for (int y = 530; y < 630; y += 4)
        for (int x = 850; x < 1100; x += 4)
        {
            Color pixel = image.GetPixel(x, y);
            total++;
            if (pixel.G > 140 && pixel.G > pixel.R * 1.10 && pixel.G > pixel.B * 1.40) green++;
        }
        return green > total / 3 ? new Point(975, 580) : null;
    }

    public static async Task<bool> IsReady(Bitmap image, CancellationToken token)
    {
        // Ready means the army screen with the slot list closed and no dialog showing.
        if (!await IsArmy(image, token) || FindSlots(image).Count != 0) return false;
        if (await Confirmation(image, token) is not null) return false;
        // There are 24×23 = 552 samples here, and more than 50 must be strongly red.
        int red = 0;
        for (int y = 60; y < 108; y += 2)
        for (int x = 1520; x < 1565; x += 2)
        {
            Color pixel = image.GetPixel(x, y);
            if (pixel.R > 170 && pixel.R > pixel.G * 1.5 && pixel.R > pixel.B * 1.5) red++;
        }
        return red > 50;
    }

    internal static async Task Apply(EmulatorInstance device, int slot, ArmySlotSession session, CancellationToken token, Action<string> report)
    {
        // Asking again for the slot already applied in this session does nothing, so no extra taps
        // are made.
        if (session.Applied && session.AppliedSlot == slot) return;
        if (slot < 1 || slot > 8) throw new Exception("Army slot must be between 1 and 8.");
        using (BattleFrame frame = await HomeAttackEngine.Capture(device, token))
        {
            if (!await IsArmy(frame.Image, token) || await Confirmation(frame.Image, token) is not null)
                throw new Exception("Army screen not ready for slot selection.");
            // When no slot rows are visible, one tap is made here, and the loop below waits for
            // the rows to appear.
            if (FindSlots(frame.Image).Count == 0)
                await HomeAttackEngine.Tap(device, new Point(966, 90), token);
        }
        List<Point>? rows = null;
        // Makes up to five captures 400 ms apart and skips frames that are not the army screen.
        for (int attempt = 0; attempt < 5; attempt++)
        {
            await Task.Delay(400, token);
            using BattleFrame frame = await HomeAttackEngine.Capture(device, token);
            if (!await IsArmy(frame.Image, token)) continue;
            rows = FindSlots(frame.Image);
            if (rows.Count > 0) break;
        }
        if (rows is null || rows.Count == 0) throw new Exception("Saved army boxes could not be verified; attack delayed.");
        if (slot > rows.Count) throw new Exception("Army Slot " + slot + " is unavailable: only " + rows.Count + " saved armies were found. Attack delayed.");
        report("Selecting Army Slot " + slot + ".");
        // Slots count from 1, so slot 3 taps rows[2].
        await HomeAttackEngine.Tap(device, rows[slot - 1], token);
        // confirmations caps how many times OKAY is tapped. readyFrames needs two ready frames in
        // a row and is reset by a dialog or by any frame that is not ready.
        int confirmations = 0, readyFrames = 0;
        for (int attempt = 0; attempt < 10; attempt++)
        {
            await Task.Delay(500, token);
            using BattleFrame frame = await HomeAttackEngine.Capture(device, token);
            Point? okay = await Confirmation(frame.Image, token);
            if (okay is not null)
            {
                readyFrames = 0;
                // The post-increment allows three taps on OKAY; the fourth time the dialog is
                // seen, this throws.
                if (confirmations++ >= 3) throw new Exception("Army recipe confirmation did not close; attack delayed.");
                await HomeAttackEngine.Tap(device, okay.Value, token);
                continue;
            }
            if (await IsReady(frame.Image, token))
            {
                if (++readyFrames >= 2)
                {
                    session.Applied = true;
                    session.AppliedSlot = slot;
                    report("Army Slot " + slot + " activated.");
                    return;
                }
                continue;
            }
            readyFrames = 0;
        }
        // Ten polls 500 ms apart ended without two ready frames in a row.
        throw new Exception("Selected army slot could not be confirmed; attack delayed.");
    }
}

public static class BattleScreenMonitor
{
    public static async Task Run(EmulatorInstance instance, CancellationToken token, Action<string> report)
    {
        string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ClashPilot");
        Directory.CreateDirectory(directory);
        string stateFile = Path.Combine(directory, "attack-rotation.txt");
        AttackRotation rotation = new();
        // A missing, unreadable or negative saved count is ignored, and the rotation keeps its
        // default.
        if (File.Exists(stateFile) && long.TryParse(File.ReadAllText(stateFile), out long saved) && saved >= 0) rotation.Completed = saved;
        GameScreen reported = GameScreen.Unknown, pending = GameScreen.Unknown;
        int stable = 0;
        report("Next attack side: " + rotation.Side + " (rotates every 2 completed attacks).");
        while (true)
        {
            token.ThrowIfCancellationRequested();
            GameScreen current = await ScreenDetector.Read(instance, token);
            // Debounce: for Battle, Results, Results, only the second Results has stable ≥ 2.
            // Later repeats of the same reading also pass on, and the self-test expects the
            // rotation to ignore them.
            stable = current == pending ? stable + 1 : 1;
            pending = current;
            if (stable >= 2)
            {
                if (current != reported) reported = current;
                if (rotation.Observe(current))
                {
                    // The count is written to a temporary file and then swapped in with Replace or
                    // Move, so the state file is never half written.
                    string temporary = stateFile + ".tmp";
                    File.WriteAllText(temporary, rotation.Completed.ToString());
                    if (File.Exists(stateFile)) File.Replace(temporary, stateFile, null);
                    else File.Move(temporary, stateFile);
                    report("Battle completed. Next attack side: " + rotation.Side + ".");
                }
            }
            await Task.Delay(1000, token);
        }
    }

    /// <summary>
    /// Throws on the first expectation that fails. It checks that a reward overlay wins over battle
    /// text and how completions are counted.
    /// </summary>
    public static void SelfTest()
    {
        if (ScreenDetector.Classify("Pick a Reward! Overall Damage 33% Surrender") != GameScreen.Reward) throw new Exception("Reward overlay must take priority over battle.");
        if (ScreenDetector.Classify("Overall damage 45% Battle ends in 51s Surrender") != GameScreen.Battle) throw new Exception("Battle detection");
        if (ScreenDetector.Classify("Return Home Victory You got") != GameScreen.Results) throw new Exception("Results detection");
        if (ScreenDetector.Classify("My Army Cookbook") != GameScreen.Army) throw new Exception("Army detection");
        if (ScreenDetector.Classify("unrecognized") != GameScreen.Unknown) throw new Exception("Unknown screen");
        AttackRotation rotation = new();
        rotation.Observe(GameScreen.Results);
        if (rotation.Completed != 0) throw new Exception("Unobserved result counted");
        // Each round repeats Results to show that a completion is counted only once after a
        // Battle. After eight completions the side is Southwest again, the same as after one.
        for (int expected = 1; expected <= 8; expected++)
        {
            rotation.Observe(GameScreen.Battle);
            rotation.Observe(GameScreen.Results);
            rotation.Observe(GameScreen.Results);
            if (rotation.Completed != expected) throw new Exception("Duplicate result counted");
        }
        if (rotation.Side != "Southwest") throw new Exception("Rotation wrap");
        rotation = new();
        rotation.Observe(GameScreen.Battle);
        rotation.Observe(GameScreen.Results);
        if (rotation.Side != "Southwest") throw new Exception("Early rotation");
        rotation.Observe(GameScreen.Battle);
        rotation.Observe(GameScreen.Results);
        if (rotation.Side != "Northwest") throw new Exception("Two attack rotation");
    }
}
