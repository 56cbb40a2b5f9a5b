/*
 * Reads a decimal number from a rectangle of a bitmap. It turns pixels into a text mask, splits
 * the mask into digit-wide column runs, resamples each run to a 16 by 24 grid and picks the
 * template with the fewest mismatched cells. The enemy path first cleans one row band by
 * flood-filling bright components and keeping only digit-sized ones, then passes that mask to the
 * same core reader. The confirmed variant accepts a value only when two brightness thresholds
 * agree. ReadGlyph scores an already sampled 384-cell glyph against both template sets, and both
 * sets load once from embedded resources on first use of the class.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.Reflection;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.Versioning;

public static class ClashDigitScanner
{
    /// <summary>
    /// Ten 384-byte glyphs of 24 rows by 16 columns, indexed by digit; all zeros if the resource is
    /// absent or unreadable.
    /// </summary>
    private static readonly byte[] Templates = LoadTemplates();
    /// <summary>
    /// Records of 385 bytes, each a digit label byte followed by a 384-cell glyph, so several
    /// records may share one digit; empty when the resource is absent.
    /// </summary>
    private static readonly byte[] EnemyTemplates = LoadEnemyTemplates();

    /// <summary>
    /// rx, ry, rw and rh are fractions of the image size, so 0.5, 0, 0.5, 1 reads the right half of
    /// the image.
    /// </summary>
    public static long? Read(Bitmap image, double rx, double ry, double rw, double rh, bool battle = false)
    {
        return ReadCore(image, rx, ry, rw, rh, battle, false);
    }

    public static long? ReadEnemy(Bitmap image, int row)
    {
        return ReadEnemyVariant(image, row, 190);
    }

    public static long? ReadEnemyConfirmed(Bitmap image, int row)
    {
        // Returns a value only if thresholds 190 and 200 give the same non-null number, which
        // rejects reads that depend on borderline brightness.
        long? first = ReadEnemyVariant(image, row, 190);
        long? second = ReadEnemyVariant(image, row, 200);
        return first != null && first == second ? first : null;
    }

    private static long? ReadEnemyVariant(Bitmap image, int row, int threshold)
    {
        // Each row band is 220 by 32 pixels starting at x 80 and y 124 plus 48 per row, so row 2
        // starts at y 220; the image must cover that area or GetPixel throws.
        bool[,] raw = new bool[220, 32];
        bool[,] seen = new bool[220, 32];
        for (int y = 0; y < 32; y++)
        for (int x = 0; x < 220; x++)
        {
            Color c = image.GetPixel(80 + x, 124 + row * 48 + y);
            // A pixel counts as bright only when its darkest channel exceeds the threshold, so
            // only near-white pixels pass.
            raw[x, y] = Math.Min(c.R, Math.Min(c.G, c.B)) > threshold;
        }

        using (Bitmap masked = new Bitmap(220, 32))
        {
            for (int y = 0; y < 32; y++)
            for (int startX = 0; startX < 220; startX++)
            {
                // A 4-connected flood fill starts from each unvisited bright pixel, and seen makes
                // every pixel join exactly one component.
                if (!raw[startX, y] || seen[startX, y]) continue;
                var queue = new Queue<Point>();
                var pixels = new List<Point>();
                queue.Enqueue(new Point(startX, y)); seen[startX, y] = true;
                int minX = startX, maxX = startX, minY = y, maxY = y;
                while (queue.Count > 0)
                {
                    Point p = queue.Dequeue(); pixels.Add(p);
                    minX = Math.Min(minX, p.X); maxX = Math.Max(maxX, p.X);
                    minY = Math.Min(minY, p.Y); maxY = Math.Max(maxY, p.Y);
                    Point[] offsets = { new Point(1,0), new Point(-1,0), new Point(0,1), new Point(0,-1) };
                    foreach (var d in offsets)
                    {
                        int nx = p.X + d.X, ny = p.Y + d.Y;
                        if (nx >= 0 && nx < 220 && ny >= 0 && ny < 32 && raw[nx, ny] && !seen[nx, ny])
                        { seen[nx, ny] = true; queue.Enqueue(new Point(nx, ny)); }
                    }
                }
                // A component is kept only if it lies within rows 3 to 29 and is 13 to 27 pixels
                // tall and 4 to 23 wide; specks and larger shapes stay black in the mask.
                if (minY < 3 || maxY > 29 || maxY - minY < 12 || maxY - minY > 26
                    || maxX - minX < 3 || maxX - minX > 22) continue;
                foreach (var p in pixels) masked.SetPixel(p.X, p.Y, Color.White);
            }
            // The whole mask is read in battle mode with the enemy templates, and the white pixels
            // pass the enemy brightness test.
            return ReadCore(masked, 0, 0, 1, 1, true, true);
        }
    }

    private static long? ReadCore(Bitmap image, double rx, double ry, double rw, double rh, bool battle, bool enemy)
    {
        // Enemy reads use a plain brightness test on the masked input, while other reads use the
        // bright-and-grey test in IsText.
        Func<Color, bool> isText = enemy
            ? c => Math.Min(c.R, Math.Min(c.G, c.B)) > 190
            : IsText;
        int x0 = (int)(image.Width * rx), y0 = (int)(image.Height * ry);
        int width = Math.Min(image.Width - x0, (int)(image.Width * rw));
        int height = Math.Min(image.Height - y0, (int)(image.Height * rh));
        // Pixel thresholds scale with image width relative to 1600, so at 3200 wide a column needs
        // 4 text pixels and a run needs 8 columns.
        double scale = image.Width / 1600.0;
        bool[] columns = new bool[width];
        for (int x = 0; x < width; x++)
        {
            int count = 0;
            for (int y = 0; y < height; y++) if (isText(image.GetPixel(x0 + x, y0 + y))) count++;
            columns[x] = count >= Math.Max(2, (int)(2 * scale));
        }

        var runs = new List<int[]>();
        int start = -1;
        // Looping up to width inclusive closes a run that touches the right edge, and runs
        // narrower than the scaled minimum are dropped.
        for (int x = 0; x <= width; x++)
        {
            bool on = x < width && columns[x];
            if (on && start < 0) start = x;
            else if (!on && start >= 0)
            {
                if (x - start >= Math.Max(4, (int)(4 * scale))) runs.Add(new[] { start, x - 1 });
                start = -1;
            }
        }
        // In battle mode, runs whose text spans fewer than 13 rows are discarded as too short to
        // be digits.
        if (battle) runs.RemoveAll(run =>
        {
            int minY = height, maxY = -1;
            for (int x = run[0]; x <= run[1]; x++) for (int y = 0; y < height; y++)
                if (isText(image.GetPixel(x0 + x, y0 + y))) { if (y < minY) minY = y; if (y > maxY) maxY = y; }
            return maxY - minY < 12;
        });
        // split becomes the index after the last gap wider than minGap, and outside battle mode
        // every run before it is removed, keeping only the rightmost group; gaps of 5, 30 and 6 at
        // scale 1 give split 2.
        int split = 0, minGap = Math.Max(16, (int)(18 * scale));
        for (int i = 1; i < runs.Count; i++)
            if (runs[i][0] - runs[i - 1][1] - 1 > minGap) split = i;
        if (split > 0 && !battle) runs.RemoveRange(0, split);
        // No runs or more than ten runs return null, which also keeps the digit string within long
        // range.
        if (runs.Count == 0 || runs.Count > 10) return null;

        string text = "";
        foreach (var run in runs)
        {
            int minY = height, maxY = -1;
            for (int x = run[0]; x <= run[1]; x++)
                for (int y = 0; y < height; y++)
                    if (isText(image.GetPixel(x0 + x, y0 + y))) { if (y < minY) minY = y; if (y > maxY) maxY = y; }
            // Runs with no text, or text on a single row, are skipped rather than matched.
            if (maxY <= minY) continue;

            int bestDigit = -1, bestScore = int.MaxValue;
            // Enemy reads try every 385-byte record and report its label byte, while other reads
            // try the ten digit templates.
            for (int d = 0; d < (enemy ? EnemyTemplates.Length / 385 : 10); d++)
            {
                int digit = enemy ? EnemyTemplates[d * 385] : d;
                int score = 0;
                for (int row = 0; row < 24; row++)
                for (int col = 0; col < 16; col++)
                {
                    // Each grid cell samples the source pixel at its centre, mapped proportionally
                    // into the run's bounding box and clamped to the box's last column or row.
                    int sx = run[0] + Math.Min(run[1] - run[0], (int)((col + 0.5) * (run[1] - run[0] + 1) / 16.0));
                    int sy = minY + Math.Min(maxY - minY, (int)((row + 0.5) * (maxY - minY + 1) / 24.0));
                    bool pixel = isText(image.GetPixel(x0 + sx, y0 + sy));
                    bool expected = enemy ? EnemyTemplates[d * 385 + 1 + row * 16 + col] != 0 : Templates[digit * 384 + row * 16 + col] != 0;
                    if (pixel != expected) score++;
                }
                // The score counts mismatched cells out of 384, and on a tie the earlier candidate
                // wins.
                if (score < bestScore) { bestScore = score; bestDigit = digit; }
            }
            // In battle mode one weak match rejects the whole number: more than 90 mismatches for
            // enemy reads, more than 130 otherwise.
            if (battle && bestScore > (enemy ? 90 : 130)) return null;
            if (bestDigit >= 0) text += bestDigit;
        }
        // TryParse only runs on a non-empty string, and parsing drops any leading zeros.
        return text.Length > 0 && long.TryParse(text, out long value) ? value : null;
    }

    public static int? ReadGlyph(byte[] glyph)
    {
        // Each digit scores its lowest distance over its main template and every enemy record with
        // that label; the winner needs a score of at most 75 and a lead of at least 8 over the
        // runner-up, otherwise the result is null.
        int best = 999, second = 999, bestDigit = -1;
        for (int digit = 0; digit < 10; digit++)
        {
            int score = 0;
            // glyph must hold at least 384 cells in the same row-major 24 by 16 order as the
            // templates.
            for (int i = 0; i < 384; i++) if ((glyph[i] != 0) != (Templates[digit * 384 + i] != 0)) score++;
            for (int record = 0; record < EnemyTemplates.Length / 385; record++)
            {
                if (EnemyTemplates[record * 385] != digit) continue;
                int recordScore = 0;
                for (int i = 0; i < 384; i++) if ((glyph[i] != 0) != (EnemyTemplates[record * 385 + 1 + i] != 0)) recordScore++;
                score = Math.Min(score, recordScore);
            }
            if (score < best) { second = best; best = score; bestDigit = digit; }
            else second = Math.Min(second, score);
        }
        return best <= 75 && second - best >= 8 ? bestDigit : null;
    }

    /// <summary>
    /// Text is light and nearly grey: every channel must be above 175 with a spread under 45, so
    /// (200, 200, 230) passes and (250, 200, 200) fails.
    /// </summary>
    private static bool IsText(Color c)
    {
        int max = Math.Max(c.R, Math.Max(c.G, c.B)), min = Math.Min(c.R, Math.Min(c.G, c.B));
        return min > 175 && max - min < 45;
    }

    private static byte[] LoadEnemyTemplates()
    {
        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("EnemyDigits.bin"))
        {
            // With an empty enemy set, enemy reads find no candidates and end with null.
            if (stream == null) return new byte[0];
            using (var ms = new MemoryStream()) { stream.CopyTo(ms); return ms.ToArray(); }
        }
    }

    private static byte[] LoadTemplates()
    {
        try
        {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ClashDigits.bin"))
            {
                if (stream == null) return new byte[10 * 24 * 16];
                var data = new byte[10 * 24 * 16];
                int offset = 0, n;
                // Read may return fewer bytes than requested, so the loop runs until the buffer is
                // full or the stream ends, and a short resource leaves trailing zeros.
                while (offset < data.Length && (n = stream.Read(data, offset, data.Length - offset)) > 0)
                    offset += n;
                return data;
            }
        }
        catch { return new byte[10 * 24 * 16]; }
    }
}
