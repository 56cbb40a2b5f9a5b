/*
 * Reads a wall upgrade panel from emulator screenshots and drives the purchase of wall upgrades.
 * WallTitleNumbers splits the title strip into bright glyphs to get the level and the selected
 * count, and ReadWallPanel combines that with button checks (pixel masks, templates and OCR) and
 * cost readers into a WallPanel. UpgradeSelectedWalls repeats a capture, read and tap loop: it
 * grows or shrinks the selection until the chosen resource is not shown red, taps that resource's
 * button, taps the confirmation only after WallOkay verifies it, and then requires a level
 * increase before it records the batch. The builder-list helpers close or reopen that list by
 * tapping one point and capturing again, and ConfirmNoWallFunds compares a wall row's cost against
 * both HUD balances on two passes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

public static partial class HomeAttackEngine
{
    /// <summary>
    /// Builds a black-on-white image four times the size of area. Each source pixel whose darkest
    /// channel exceeds 175 becomes a 4x4 black block, and so does each pixel whose red exceeds 145
    /// and is 1.5 times both green and blue, but only when includeRed is set. The OCR text of that
    /// image is returned, so light or red lettering is read as dark ink.
    /// </summary>
    private static async Task<string> WallInkText(Bitmap image, Rectangle area, CancellationToken token, bool includeRed = false)
    {
        using var ink = new Bitmap(area.Width * 4, area.Height * 4);
        // A new Bitmap starts transparent, so it is cleared to white and then only the ink pixels
        // are drawn.
        using (var graphics = Graphics.FromImage(ink)) graphics.Clear(Color.White);
        for (int y = 0; y < area.Height; y++)
        {
            for (int x = 0; x < area.Width; x++)
            {
                var pixel = image.GetPixel(area.X + x, area.Y + y);
                bool light = Math.Min(pixel.R, Math.Min(pixel.G, pixel.B)) > 175;
                bool red = includeRed && pixel.R > 145 && pixel.R > pixel.G * 1.5 && pixel.R > pixel.B * 1.5;
                if (!light && !red) continue;
                for (int yy = 0; yy < 4; yy++)
                for (int xx = 0; xx < 4; xx++) ink.SetPixel(x * 4 + xx, y * 4 + yy, Color.Black);
            }
        }
        return (await Ocr(ink, token)).Text;
    }

    /// <summary>
    /// Counts the cells where two 24x16 glyph masks differ, which serves as the distance for marker
    /// matching. Both arrays must hold at least 384 entries.
    /// </summary>
    private static int GlyphDistance(byte[] a, byte[] b)
    {
        int distance = 0;
        for (int i = 0; i < 384; i++) if (a[i] != b[i]) distance++;
        return distance;
    }

    /// <summary>
    /// Returns {level, count} read from the 640x65 strip at (480,560), or null. Pixels with R and G
    /// above 200 and B above 100 count as bright. Each 4-connected bright region is flood-filled,
    /// filtered by size and position, and resampled to a 24x16 mask. The masks are sorted left to
    /// right and searched for this sequence: marker 0, ten glyphs, the level digits, marker 1,
    /// marker 2, then up to three count digits.
    /// </summary>
    private static int[] WallTitleNumbers(Bitmap image)
    {
        const int width = 640, height = 65;
        var bright = new bool[width, height];
        var visited = new bool[width, height];
        var glyphs = new List<Tuple<int, byte[]>>();
        for (int y = 0; y < height; y++)
        for (int x = 0; x < width; x++)
        {
            var pixel = image.GetPixel(480 + x, 560 + y);
            bright[x, y] = pixel.R > 200 && pixel.G > 200 && pixel.B > 100;
        }
        for (int startY = 0; startY < height; startY++)
        for (int startX = 0; startX < width; startX++)
        {
            if (!bright[startX, startY] || visited[startX, startY]) continue;
            // Breadth-first fill from each unvisited bright pixel. Each pixel is stored as the key
            // y*width+x, so the sampler below tests membership in this region only.
            var queue = new Queue<Point>();
            var pixels = new HashSet<int>();
            queue.Enqueue(new Point(startX, startY));
            visited[startX, startY] = true;
            int left = startX, right = startX, top = startY, bottom = startY;
            while (queue.Count > 0)
            {
                var point = queue.Dequeue();
                pixels.Add(point.Y * width + point.X);
                left = Math.Min(left, point.X); right = Math.Max(right, point.X);
                top = Math.Min(top, point.Y); bottom = Math.Max(bottom, point.Y);
                var offsets = new Point[] { new Point(1, 0), new Point(-1, 0), new Point(0, 1), new Point(0, -1) };
                foreach (var offset in offsets)
                {
                    int nx = point.X + offset.X, ny = point.Y + offset.Y;
                    if (nx < 0 || nx >= width || ny < 0 || ny >= height || !bright[nx, ny] || visited[nx, ny]) continue;
                    visited[nx, ny] = true;
                    queue.Enqueue(new Point(nx, ny));
                }
            }
            // Drops regions that reach above row 18 or below row 54, are fewer than 18 rows tall,
            // or are fewer than 5 columns wide.
            if (top < 18 || bottom > 54 || bottom - top < 17 || right - left < 4) continue;
            var bits = new byte[24 * 16];
            for (int row = 0; row < 24; row++)
            for (int column = 0; column < 16; column++)
            {
                // Samples the centre of each cell. For a glyph spanning rows 20 to 43 (24 rows),
                // grid row 0 maps to 20+(int)(0.5*24/24)=20 and grid row 23 maps to 43.
                int py = top + (int)((row + 0.5) * (bottom - top + 1) / 24.0);
                int px = left + (int)((column + 0.5) * (right - left + 1) / 16.0);
                bits[row * 16 + column] = (byte)(pixels.Contains(py * width + px) ? 1 : 0);
            }
            glyphs.Add(Tuple.Create(left, bits));
        }
        // OrderBy is stable, so regions that share a left edge keep the order in which they were
        // found.
        glyphs = glyphs.OrderBy(g => g.Item1).ToList();
        for (int start = 0; start < glyphs.Count; start++)
        {
            // A start glyph must differ from WallTitleMarkers[0] in at most 45 cells. The level
            // digits are expected to begin ten glyphs after it.
            if (GlyphDistance(glyphs[start].Item2, WallTitleMarkers[0]) > 45) continue;
            for (int levelDigits = 1; levelDigits <= 2; levelDigits++)
            {
                // With one level digit, start+10 is the digit and start+11 is the bracket marker.
                // With two digits, they sit at start+10 and start+11 and the bracket is at
                // start+12.
                int bracket = start + 10 + levelDigits;
                int capacityStart = bracket + 1;
                // The glyph after the bracket must match WallTitleMarkers[2], unless the bracket
                // is the last glyph.
                if (bracket >= glyphs.Count || GlyphDistance(glyphs[bracket].Item2, WallTitleMarkers[1]) > 50 ||
                    (capacityStart < glyphs.Count && GlyphDistance(glyphs[capacityStart].Item2, WallTitleMarkers[2]) > 50)) continue;
                // When nothing follows the bracket, count defaults to 1. Otherwise count starts at
                // 0 and is built from up to three digits after the capacityStart marker, stopping
                // at the first unreadable glyph.
                int level = 0, count = capacityStart == glyphs.Count ? 1 : 0;
                bool ok = true;
                for (int index = start + 10; index < bracket; index++)
                {
                    // Digits accumulate in decimal: reading 1 then 2 gives level 0*10+1=1, then
                    // 1*10+2=12.
                    int? digit = ClashDigitScanner.ReadGlyph(glyphs[index].Item2);
                    if (digit == null) { ok = false; break; }
                    level = level * 10 + digit.Value;
                }
                for (int index = capacityStart + 1; index < glyphs.Count && index <= capacityStart + 3; index++)
                {
                    int? digit = ClashDigitScanner.ReadGlyph(glyphs[index].Item2);
                    if (digit == null) break;
                    count = count * 10 + digit.Value;
                }
                // Both digit widths are tried for each start glyph. The first pairing with level
                // 1..25 and count 1..400 wins, so a one-digit level is preferred when it passes.
                if (ok && level > 0 && level <= 25 && count > 0 && count <= 400) return new int[] { level, count };
            }
        }
        return null;
    }

    /// <summary>
    /// Tests whether the 160x70 area at (725,711) matches a reference mask. It first samples an
    /// 80x35 grid against UpgradeMorePixels. It counts cells set in either mask (union) and cells
    /// where the two disagree, and it matches when union exceeds 100 and under 20% of those cells
    /// disagree. Failing that, it compares every pixel against a template file on disk, which needs
    /// union above 400.
    /// </summary>
    private static bool UpgradeMoreVisible(Bitmap image)
    {
        const int width = 80, height = 35;
        int union = 0, different = 0;
        for (int row = 0; row < height; row++)
        {
            for (int column = 0; column < width; column++)
            {
                var pixel = image.GetPixel(725 + (int)((column + 0.5) * 160.0 / width), 711 + (int)((row + 0.5) * 70.0 / height));
                // A pixel counts as button text only when it is light (every channel above 175)
                // and nearly grey (channel spread under 60).
                bool actual = Math.Min(pixel.R, Math.Min(pixel.G, pixel.B)) > 175 &&
                              Math.Max(pixel.R, Math.Max(pixel.G, pixel.B)) - Math.Min(pixel.R, Math.Min(pixel.G, pixel.B)) < 60;
                bool expected = UpgradeMorePixels[row * width + column] != 0;
                if (actual || expected) union++;
                if (actual != expected) different++;
            }
        }
        // Example: union 300 with 50 differences gives 0.167, which is a match. With 70
        // differences it gives 0.233, so the template fallback runs.
        if (union > 100 && different / (double)union < 0.20) return true;
        string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "recognition", "controls", "wall-upgrade-more.png");
        // A missing template file, or one not sized 160x70, yields false rather than an exception.
        if (!File.Exists(path)) return false;
        using (var template = new Bitmap(path))
        {
            if (template.Width != 160 || template.Height != 70) return false;
            union = different = 0;
            for (int y = 0; y < 70; y++)
            for (int x = 0; x < 160; x++)
            {
                var expectedColor = template.GetPixel(x, y);
                var actual = image.GetPixel(725 + x, 711 + y);
                bool expected = Math.Min(expectedColor.R, Math.Min(expectedColor.G, expectedColor.B)) > 175 &&
                                Math.Max(expectedColor.R, Math.Max(expectedColor.G, expectedColor.B)) - Math.Min(expectedColor.R, Math.Min(expectedColor.G, expectedColor.B)) < 60;
                bool observed = Math.Min(actual.R, Math.Min(actual.G, actual.B)) > 175 &&
                                Math.Max(actual.R, Math.Max(actual.G, actual.B)) - Math.Min(actual.R, Math.Min(actual.G, actual.B)) < 60;
                if (expected || observed) union++;
                if (expected != observed) different++;
            }
        }
        return union > 400 && different / (double)union < 0.20;
    }

    /// <summary>
    /// While the builder list is detected, taps (800,50) and waits 300 ms, up to three times. It
    /// returns as soon as a capture shows the list closed, and throws if a fourth capture still
    /// shows it.
    /// </summary>
    internal static async Task DismissBuilderList(EmulatorInstance device, CancellationToken token)
    {
        for (int attempt = 0; attempt < 3; attempt++)
        {
            using (var frame = await Capture(device, token)) if (!await BuilderListVisible(frame.Image, token)) return;
            await Tap(device, new Point(800, 50), token);
            await Task.Delay(300, token);
        }
        using (var frame = await Capture(device, token))
            if (await BuilderListVisible(frame.Image, token)) throw new Exception("Builder list did not close after three attempts.");
    }

    /// <summary>
    /// Uses the same sampled comparison as UpgradeMoreVisible, but strongly red pixels also count
    /// as set. Each mask in AddWallPixels is tried in turn against a looser 22% limit, and the
    /// first match returns true.
    /// </summary>
    private static bool AddWallVisible(Bitmap image)
    {
        foreach (var expected in AddWallPixels)
        {
            int union = 0, different = 0;
            for (int row = 0; row < 35; row++)
            {
                for (int column = 0; column < 80; column++)
                {
                    // (column+0.5)*2 truncates to 2*column+1, so the 80x35 grid samples every
                    // second pixel of the 160x70 area.
                    var pixel = image.GetPixel(725 + (int)((column + 0.5) * 2), 711 + (int)((row + 0.5) * 2));
                    bool actual = Math.Min(pixel.R, Math.Min(pixel.G, pixel.B)) > 175 && Math.Max(pixel.R, Math.Max(pixel.G, pixel.B)) - Math.Min(pixel.R, Math.Min(pixel.G, pixel.B)) < 60 ||
                                  pixel.R > 145 && pixel.R > pixel.G * 1.5 && pixel.R > pixel.B * 1.5;
                    bool mapped = expected[row * 80 + column] != 0;
                    if (actual || mapped) union++;
                    if (actual != mapped) different++;
                }
            }
            if (union > 100 && different / (double)union < 0.22) return true;
        }
        return false;
    }

    private static bool UpgradeMoreLabel(string text)
    {
        // Lowercases the text, turns zeros into o, decomposes accented letters so their base
        // letter survives, and strips everything outside a to z. For example, "Upgrade M0re"
        // becomes "upgrademore". Null becomes an empty string and fails the test.
        string s = Regex.Replace((text ?? "").ToLowerInvariant().Replace('0', 'o').Normalize(System.Text.NormalizationForm.FormD), "[^a-z]", "");
        return s == "upgrademore";
    }

    /// <summary>
    /// Returns null when the title numbers cannot be read. Otherwise every field is filled from
    /// fixed regions. CanUpgradeMore is evaluated only when CanAdd is false, so the two flags are
    /// never both true.
    /// </summary>
    private static async Task<WallPanel> ReadWallPanel(Bitmap image, CancellationToken token)
    {
        int[] numbers = WallTitleNumbers(image);
        if (numbers == null) return null;
        var result = new WallPanel { Level = numbers[0], Count = numbers[1] };
        string buttons = (await RegionText(image, new Rectangle(350, 625, 890, 165), token)).ToLowerInvariant();
        // Either the pixel masks or the OCR of the whole button row is enough, where the OCR text
        // must contain "addwall" once non-letters are removed.
        result.CanAdd = AddWallVisible(image) || Regex.Replace(buttons, "[^a-z]", "").Contains("addwall");
        result.CanUpgradeMore = !result.CanAdd &&
            (UpgradeMoreVisible(image) || UpgradeMoreLabel(await RegionText(image, new Rectangle(725, 711, 160, 70), token)));
        // Costs are read with red ink included, so a price drawn in red is still read. A failed
        // read gives 0.
        result.Gold = await ReadWallCost(image, new Rectangle(905, 632, 126, 30), token);
        result.Elixir = await ReadWallCost(image, new Rectangle(1080, 632, 126, 30), token);
        result.GoldRed = WallCostRed(image, new Rectangle(905, 630, 126, 32));
        result.ElixirRed = WallCostRed(image, new Rectangle(1080, 630, 126, 32));
        return result;
    }

    /// <summary>
    /// Counts strongly red pixels in bounds, and 15 or more marks that cost as red.
    /// UpgradeSelectedWalls treats red as unaffordable.
    /// </summary>
    private static bool WallCostRed(Bitmap image, Rectangle bounds)
    {
        int red = 0;
        for (int y = bounds.Top; y < bounds.Bottom; y++)
        for (int x = bounds.Left; x < bounds.Right; x++)
        {
            var pixel = image.GetPixel(x, y);
            if (pixel.R > 145 && pixel.R > pixel.G * 1.5 && pixel.R > pixel.B * 1.5) red++;
        }
        return red >= 15;
    }

    private static async Task<long> ReadWallCost(Bitmap image, Rectangle bounds, CancellationToken token)
    {
        // Maps common OCR confusions to digits before parsing: o and O become 0, and B and b
        // become 8.
        string text = (await WallInkText(image, bounds, token, true)).Replace("o", "0").Replace("O", "0").Replace("B", "8").Replace("b", "8");
        // The trimmed text may contain only digits, whitespace, commas and dots. After all
        // non-digits are removed, "1,250,000" parses as 1250000. Zero, overflow, values above
        // 200,000,000 and any other character all give 0.
        return Regex.IsMatch(text.Trim(), @"^[\d\s,\.]+$") && long.TryParse(Regex.Replace(text, @"\D", ""), out long cost) && cost > 0 && cost <= 200_000_000 ? cost : 0;
    }

    /// <summary>
    /// Returns the OK point only when all of these hold: the title reads like an upgrade-walls
    /// title; the stripped body contains "selectedwalls", then f or p, then "or", the exact cost
    /// digits and the resource name; the button label contains the word okay; and the pixel at
    /// (1080,600) is green-dominant with G at least 120. Otherwise it returns null, so no purchase
    /// tap follows.
    /// </summary>
    private static async Task<Point?> WallOkay(Bitmap image, string resource, long cost, CancellationToken token)
    {
        string normalized = Regex.Replace((await RegionText(image, new Rectangle(440, 235, 720, 230), token)).ToLowerInvariant(), "[^a-z0-9]", "");
        string title = Regex.Replace((await WallInkText(image, new Rectangle(605, 248, 400, 65), token)).ToLowerInvariant(), "[^a-z]", "");
        // Example: a cost of 1250000 in Gold requires "selectedwallsfor1250000gold" or
        // "selectedwallspor1250000gold". Separators in the OCR text are already gone by this
        // point, since everything but letters and digits was removed.
        if (!title.StartsWith("upg") || !title.Contains("wal") || !Regex.IsMatch(normalized, "selectedwalls[fp]or" + cost + resource.ToLowerInvariant())) return null;
        string label = await RegionText(image, new Rectangle(850, 535, 230, 90), token);
        var pixel = image.GetPixel(1080, 600);
        if (!Regex.IsMatch(label, @"\bokay\b", RegexOptions.IgnoreCase) || pixel.G <= pixel.R || pixel.G < 120) return null;
        return new Point(975, 580);
    }

    /// <summary>
    /// Recognises the dialog's cancel button in three steps. It applies the same title test as
    /// WallOkay, then needs a red-dominant pixel at (700,600). Finally it compares light pixels
    /// against a 175x48 template at (540,550), needing union above 300 and under 18% disagreement.
    /// </summary>
    private static async Task<bool> WallCancelVisible(Bitmap image, CancellationToken token)
    {
        string title = Regex.Replace((await WallInkText(image, new Rectangle(605, 248, 400, 65), token)).ToLowerInvariant(), "[^a-z]", "");
        if (!title.StartsWith("upg") || !title.Contains("wal")) return false;
        var pixel = image.GetPixel(700, 600);
        if (pixel.R <= 180 || pixel.R <= pixel.G * 1.3) return false;
        string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "recognition", "controls", "wall-cancel.png");
        if (!File.Exists(path)) return false;
        int union = 0, different = 0;
        using (var template = new Bitmap(path))
        {
            if (template.Width != 175 || template.Height != 48) return false;
            for (int row = 0; row < 48; row++)
            for (int column = 0; column < 175; column++)
            {
                var expected = template.GetPixel(column, row);
                var actual = image.GetPixel(540 + column, 550 + row);
                bool expectedLight = Math.Min(expected.R, Math.Min(expected.G, expected.B)) > 175;
                bool observedLight = Math.Min(actual.R, Math.Min(actual.G, actual.B)) > 175;
                if (expectedLight || observedLight) union++;
                if (expectedLight != observedLight) different++;
            }
        }
        return union > 300 && different / (double)union < 0.18;
    }

    /// <summary>
    /// Runs batches until the remaining target reaches zero, the level limit is hit or a check
    /// defers the task. It throws when an unverifiable state is found or 999 batches pass. Each
    /// batch first makes sure the Add Wall controls show, tapping Upgrade More at (800,705) if
    /// needed. It then tries each resource, starting with nextResource: it sets the count with
    /// minus (445,705) and plus (800,705) taps, reads the cost, taps the resource button, and
    /// confirms only through WallOkay.
    /// </summary>
    private static async Task UpgradeSelectedWalls(EmulatorInstance device, HomeVillageProfile profile, CancellationToken token, Action<string> report, string nextResource)
    {
        for (int batch = 0; batch < 999; batch++)
        {
            if (profile.WallsToUpgrade <= 0) return;
            await DismissBuilderList(device, token);
            WallPanel panel;
            using (var current = await Capture(device, token)) panel = await ReadWallPanel(current.Image, token);
            if (panel == null) throw new Exception("Wall upgrade panel could not be read.");
            if (panel.Level >= profile.StopWallsAt) { report("Wall level limit reached."); return; }
            // Up to two rescans 450 ms apart, so three reads in all, before the task is deferred.
            for (int retry = 0; !panel.CanAdd && !panel.CanUpgradeMore && retry < 2; retry++)
            {
                await Task.Delay(450, token);
                using (var settled = await Capture(device, token)) { var refreshed = await ReadWallPanel(settled.Image, token); if (refreshed != null) panel = refreshed; }
            }
            if (!panel.CanAdd && !panel.CanUpgradeMore) { report("Upgrade More could not be verified after three scans. Wall task deferred; no upgrade click sent."); return; }
            if (!panel.CanAdd)
            {
                await Tap(device, new Point(800, 705), token);
                // Three captures follow the tap. If the last one still lacks Add Wall, it is saved
                // as a PNG under local application data.
                for (int retry = 0; retry < 3; retry++)
                {
                    await Task.Delay(450, token);
                    using (var selection = await Capture(device, token))
                    {
                        panel = await ReadWallPanel(selection.Image, token);
                        if (panel != null && panel.CanAdd) break;
                        if (retry == 2)
                        {
                            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ClashPilot", "wall-diagnostics", "add-wall-controls-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".png");
                            Directory.CreateDirectory(Path.GetDirectoryName(path));
                            selection.Image.Save(path);
                        }
                    }
                }
                if (panel == null || !panel.CanAdd) { report("Add Wall controls could not be confirmed. Wall task deferred; no upgrade click sent."); return; }
            }
            // nextResource is flipped after each success, so the resource that just paid is tried
            // second in the next batch.
            string[] resources = nextResource == "Gold" ? new[] { "Gold", "Elixir" } : new[] { "Elixir", "Gold" };
            for (int index = 0; index < resources.Length; index++)
            {
            string resource = resources[index];
            bool affordable = false;
            // lastCount and stalls detect taps that stop changing the count. reducing latches once
            // a red cost forces a decrease, so walls are never added again for this resource.
            int lastCount = -1, stalls = 0;
            bool reducing = false;
            for (int adjust = 0; adjust < 350; adjust++)
            {
                using (BattleFrame current = await Capture(device, token))
                {
                    panel = await ReadWallPanel(current.Image, token);
                    if (panel == null || panel.Count < 1) throw new Exception("Wall selection could not be read.");
                    if (panel.Level >= profile.StopWallsAt) { report("Wall level limit reached."); return; }
                    if (profile.WallsToUpgrade <= 0) return;
                    // A selection larger than the remaining target is reduced first, before the
                    // red check.
                    if (panel.Count > profile.WallsToUpgrade) { await Tap(device, new Point(445, 705), token); await Task.Delay(180, token); continue; }
                    bool red = resource == "Gold" ? panel.GoldRed : panel.ElixirRed;

                    // Two further reads at the same count end the loop. With a red cost that is an
                    // error; otherwise the current count is accepted, for example when plus has no
                    // further effect.
                    if (panel.Count != lastCount) { stalls = 0; lastCount = panel.Count; }
                    else if (++stalls >= 2) { if (red) throw new Exception("Wall selection did not change after two retries."); affordable = true; break; }
                    // Red at count 1 means not even one wall is affordable, so affordable stays
                    // false and the next resource is tried. Red above count 1 taps minus. A cost
                    // that is not red and below target taps plus while Add Wall shows. Any other
                    // case accepts the selection.
                    if (red) { if (panel.Count == 1) break; reducing = true; await Tap(device, new Point(445, 705), token); await Task.Delay(180, token); }
                    else if (!reducing && panel.CanAdd && panel.Count != profile.WallsToUpgrade) { await Tap(device, new Point(800, 705), token); await Task.Delay(180, token); }
                    else { affordable = true; break; }
                }
            }
            if (!affordable) { continue; }
            long expected = resource == "Gold" ? panel.Gold : panel.Elixir;
            // A zero cost is re-read up to twice. If a re-read shows a different count or level,
            // the method throws rather than pay for an unverified selection.
            for (int retry = 0; (expected <= 0) && retry < 2; retry++)
            {
                await Task.Delay(250, token);
                using (BattleFrame reread = await Capture(device, token)) { var refreshed = await ReadWallPanel(reread.Image, token); if (refreshed == null || refreshed.Count != panel.Count || refreshed.Level != panel.Level) throw new Exception("Wall selection changed while reading the final cost."); panel = refreshed; expected = resource == "Gold" ? panel.Gold : panel.Elixir; }
            }
            // A cost that turned red during the re-reads skips this resource.
            if (resource == "Gold" ? panel.GoldRed : panel.ElixirRed) continue;
            if (expected <= 0) throw new Exception("Final wall upgrade cost could not be read after three scans.");
            if (panel.Count > profile.WallsToUpgrade) throw new Exception("Wall selection exceeds the remaining target.");
            int previousLevel = panel.Level;
            // This tap only opens the confirmation dialog, which is verified below before anything
            // is paid.
            await Tap(device, new Point(resource == "Gold" ? 975 : 1150, 705), token);
            bool confirmed = false;
            for (int attempt = 0; attempt < 3 && !confirmed; attempt++)
            {
                await Task.Delay(attempt == 0 ? 650 : 450, token);
                using (BattleFrame confirmation = await Capture(device, token))
                {
                    var okay = await WallOkay(confirmation.Image, resource, expected, token);
                    if (okay != null) { await Tap(device, okay.Value, token); confirmed = true; break; }
                    // On the third failed check, saves a screenshot plus a text file with the
                    // expected count, level, cost and the frame's OCR text. It then taps cancel if
                    // that button is recognised. If neither cancel nor the panel is seen, the
                    // session stops with WallConfirmationException.
                    if (attempt == 2)
                    {
                        string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ClashPilot", "wall-diagnostics");
                        Directory.CreateDirectory(directory);
                        string stem = Path.Combine(directory, "confirmation-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff"));
                        confirmation.Image.Save(stem + ".png");
                        File.WriteAllText(stem + ".txt", "Expected " + panel.Count + " walls, level " + previousLevel + ", " + expected + " " + resource + Environment.NewLine + confirmation.Text.Text);
                        if (await WallCancelVisible(confirmation.Image, token))
                        {
                            await Tap(device, new Point(622, 580), token);
                            await Task.Delay(400, token);
                        }
                        else if (await ReadWallPanel(confirmation.Image, token) == null) throw new WallConfirmationException("Wall confirmation could not be verified or safely closed. Session stopped; no purchase sent. Screenshot saved.");
                    }
                }
            }
            // An unconfirmed dialog must have closed back to a readable panel, or the session
            // stops. Otherwise this attempt is reported and the method returns.
            if (!confirmed)
            {
                using (BattleFrame closed = await Capture(device, token))
                    if (await ReadWallPanel(closed.Image, token) == null) throw new WallConfirmationException("Wall confirmation did not close. Session stopped; no purchase sent.");
                report("Wall confirmation could not be verified after three scans; cancelled this attempt. Screenshot saved.");
                return;
            }
            bool upgraded = false;
            // Five checks 400 ms apart look for a level above the one before purchase. Only the
            // level is compared, not the count.
            for (int check = 0; check < 5 && !upgraded; check++)
            {
            await Task.Delay(400, token);
            using (BattleFrame after = await Capture(device, token))
            {
                var next = await ReadWallPanel(after.Image, token);
                if (next != null && next.Level > previousLevel) upgraded = true;
            }
            }
            if (!upgraded) throw new Exception("Wall upgrade result not confirmed. No repeat purchase sent.");
            // Stats and the profile are saved only after the level rise is seen. WallTargetChanged
            // then receives the new remaining target.
            var wallStats = ProfileStore.LoadStats();
            wallStats.WallsUpgraded += panel.Count;
            ProfileStore.SaveStats(wallStats);
            profile.RecordWallBatch(panel.Count);
            ProfileStore.SaveProfile(profile);
            if (WallTargetChanged != null) WallTargetChanged(profile.WallsToUpgrade);
            nextResource = resource == "Gold" ? "Elixir" : "Gold";
            report("Walls upgraded: " + panel.Count + " — " + expected.ToString("N0") + " " + resource + ".");
            if (profile.WallsToUpgrade == 0) return;
            // If NavigateToWall succeeds, break leaves the resource loop and the next batch starts
            // with the flipped resource. If it fails, the method returns.
            if (await NavigateToWall(device, token, report)) break;
            return;
            }
            // Reached after a batch that moved on, or when every resource was skipped. If one
            // selected wall shows red for both gold and elixir, it moves to another wall, and
            // returns if NavigateToWall fails.
            using (BattleFrame remaining = await Capture(device, token))
            {
                panel = await ReadWallPanel(remaining.Image, token);
                if (panel != null && panel.Count == 1 && panel.GoldRed && panel.ElixirRed &&
                    !await NavigateToWall(device, token, report)) return;
            }
        }
        throw new Exception("Wall upgrade batch limit reached.");
    }

    /// <summary>
    /// Returns true only when two captures 250 ms apart each show all of these: the builder list, a
    /// wall row, a positive cost beside that row, and readable gold and elixir balances that are
    /// both below that cost. Any miss returns false.
    /// </summary>
    private static async Task<bool> ConfirmNoWallFunds(EmulatorInstance device, CancellationToken token)
    {
        for (int pass = 0; pass < 2; pass++)
        {
            await Task.Delay(250, token);
            using (BattleFrame fresh = await Capture(device, token))
            {
                if (!await BuilderListVisible(fresh.Image, token)) return false;
                var walls = await FindWallRow(fresh.Image, token); if (walls == null) return false;
                // The cost box is centred on the row's y, with its top clamped so it never starts
                // above 130.
                long cost = await ReadWallCost(fresh.Image, new Rectangle(900, Math.Max(130, walls.Value.Y - 18), 140, 36), token);
                var balance = ResourceScanner.ReadHud(fresh.Image);
                if (!(cost > 0 && balance.Gold != null && balance.Elixir != null && balance.Gold.Value < cost && balance.Elixir.Value < cost)) return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Each round checks for the builder list and saves "list-reopen-N.png" to directory on a miss.
    /// It checks again after 600 ms, then taps (800,50) and waits 800 ms. Four rounds run but only
    /// three taps are made, since the last round breaks before tapping. It throws if the list never
    /// appears, and the check before each tap means an open list is left alone.
    /// </summary>
    internal static async Task EnsureBuilderListOpen(EmulatorInstance device, CancellationToken token, string directory)
    {
        for (int retry = 0; retry <= 3; retry++)
        {
            using (var frame = await Capture(device, token))
            {
                if (await BuilderListVisible(frame.Image, token)) return;
                frame.Image.Save(Path.Combine(directory, "list-reopen-" + retry + ".png"));
            }
            await Task.Delay(600, token);
            using (var frame = await Capture(device, token)) if (await BuilderListVisible(frame.Image, token)) return;
            if (retry == 3) break;
            await Tap(device, new Point(800, 50), token);
            await Task.Delay(800, token);
        }
        throw new Exception("Builder list could not be opened after three attempts.");
    }
}
