/*
 * Finds where one of three stored 16x16 colour templates best matches a 1600x900 capture and
 * returns that spot's centre. The templates are read once from an embedded resource. The search
 * area is clipped to a central region, and only those rows are copied into a byte buffer. Every
 * 32x32 window is scored by the summed squared colour difference. A window that matches well
 * enough becomes the result and tightens the limit for the windows after it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

public static class CollectorScanner
{
    /// <summary>
    /// Three RGB templates of 768 bytes each, selected by kind; a missing resource throws when the
    /// class is first used.
    /// </summary>
    private static readonly byte[] Samples = LoadSamples();

    private static byte[] LoadSamples()
    {
        using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("CollectorBubbles.bin"))
        {
            if (resource == null)
                throw new InvalidOperationException("Collector recognition samples are missing.");

            using (MemoryStream memory = new MemoryStream())
            {
                resource.CopyTo(memory);
                return memory.ToArray();
            }
        }
    }

    public static Point? Find(Bitmap image, int kind, CancellationToken token, Rectangle? search = null)
    {
        if (kind < 0 || kind > 2)
            throw new ArgumentOutOfRangeException("kind");
        // Other sizes return null and are not rescaled.
        if (image.Width != 1600 || image.Height != 900)
            return null;

        // Any requested area is cut down to the region x 160–1449, y 90–749.
        Rectangle bounds = Rectangle.Intersect(
            new Rectangle(160, 90, 1290, 660),
            search ?? new Rectangle(160, 90, 1290, 660));
        if (bounds.Width < 32 || bounds.Height < 32)
            return null;

        byte[] pixels = new byte[1600 * 900 * 4];
        using (Bitmap normalized = image.Clone(new Rectangle(0, 0, 1600, 900), PixelFormat.Format32bppArgb))
        {
            BitmapData data = normalized.LockBits(
                new Rectangle(0, 0, 1600, 900),
                ImageLockMode.ReadOnly,
                PixelFormat.Format32bppArgb);
            try
            {
                for (int y = bounds.Top; y < bounds.Bottom; y++)
                {
                    token.ThrowIfCancellationRequested();
                    // Rows outside bounds stay zero, but windows never reach them.
                    Marshal.Copy(data.Scan0 + y * data.Stride, pixels, y * 1600 * 4, 1600 * 4);
                }
            }
            finally
            {
                normalized.UnlockBits(data);
            }
        }

        // Limit on the mean squared error per byte; it also tightens as matches are found.
        double maximumError = kind == 1 ? 1300.0 : kind == 0 ? 2100.0 : 1500.0;
        Point? bestPoint = null;
        int sampleOffset = kind * 16 * 16 * 3;
        for (int y = bounds.Top; y <= bounds.Bottom - 32; y++)
        {
            token.ThrowIfCancellationRequested();
            for (int x = bounds.Left; x <= bounds.Right - 32; x++)
            {
                long error = 0;
                bool rejected = false;
                for (int sy = 0; sy < 16 && !rejected; sy++)
                for (int sx = 0; sx < 16; sx++)
                {
                    // Each template cell is compared with every second pixel, so 16 cells span 32
                    // pixels.
                    int source = ((y + sy * 2) * 1600 + x + sx * 2) * 4;
                    int sample = sampleOffset + (sy * 16 + sx) * 3;
                    for (int channel = 0; channel < 3; channel++)
                    {
                        // Format32bppArgb is stored as B,G,R,A bytes, so 2 - channel reads R, G, B
                        // in template order.
                        int difference = pixels[source + 2 - channel] - Samples[sample + channel];
                        error += difference * difference;
                    }
                    // For kind 0, the window is dropped once its total reaches 2100 × 768 =
                    // 1,612,800.
                    if (error >= maximumError * 768)
                    {
                        rejected = true;
                        break;
                    }
                }
                if (!rejected)
                {
                    // Later windows must score strictly lower, so the earliest of equal best
                    // windows is kept.
                    maximumError = error / 768.0;
                    bestPoint = new Point(x + 16, y + 16);
                }
            }
        }
        return bestPoint;
    }
}
