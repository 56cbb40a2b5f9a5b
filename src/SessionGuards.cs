using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

/// <summary>
/// Rounded surface.  Rendering and hit-testing share the same GraphicsPath,
/// so the drawn border and the clipped region use exactly the same arc.
/// </summary>
public class RoundedPanel : Panel
{
    public int CornerRadius
    {
        get { return cornerRadius; }
        set
        {
            // Re-apply the clip after a radius change.  Without the forced
            // resize the already-cropped region keeps the old radius until
            // the control is resized.
            cornerRadius = Math.Max(0, Math.Min(40, value));
            OnResize(EventArgs.Empty);
            Invalidate();
        }
    }
    private int cornerRadius = 9;

    public RoundedPanel()
    {
        SetStyle(ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        DoubleBuffered = true;
    }

    public static GraphicsPath Shape(int w, int h)
    {
        return Shape(w, h, 9);
    }

    public static GraphicsPath Shape(int w, int h, int radius)
    {
        var p = new GraphicsPath();
        // Arc diameter is twice the radius, capped to the smaller side minus one so the path stays
        // inside the last pixel row and column. For 200x40 with radius 9, d = 18; for 10x40, d =
        // 9.
        var d = Math.Min(Math.Min(w - 1, h - 1), radius * 2);

        // A zero radius or a 1-pixel side gives d below 1, so a plain rectangle of at least 1x1 is
        // used instead.
        if (d < 1)
        {
            p.AddRectangle(new Rectangle(0, 0, Math.Max(1, w - 1), Math.Max(1, h - 1)));
            return p;
        }

        // The four corners are added clockwise from the top-left, each sweeping 90 degrees, and
        // CloseFigure joins them with straight edges.
        p.AddArc(0, 0, d, d, 180, 90);
        p.AddArc(w - d - 1, 0, d, d, 270, 90);
        p.AddArc(w - d - 1, h - d - 1, d, d, 0, 90);
        p.AddArc(0, h - d - 1, d, d, 90, 90);
        p.CloseFigure();

        return p;
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // At 29 pixels or less in either direction the current region is left as it is.
        if (Width > 29 && Height > 29)
        {
            using (var p = Shape(Width, Height, CornerRadius))
            {
                // The new region is assigned before the old one is disposed, so the control never
                // refers to a disposed region.
                var old = Region;
                Region = new Region(p);
                if (old != null) old.Dispose();
            }
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // The border is skipped at 21 pixels or less.
        if (Width <= 21 || Height <= 21) return;
        using (var p = Shape(Width, Height, CornerRadius))
        using (var pen = new Pen(Color.FromArgb(53, 54, 57)))
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            e.Graphics.DrawPath(pen, p);
        }
    }
}

/// <summary>
/// WinForms still owns its normal rectangular EDIT window; a rounded region
/// is applied whenever the handle is created or the box is resized.
/// </summary>
public class RoundedTextBox : TextBox
{
    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // Applied both here and on handle creation, so the box is shaped when first shown and
        // after every size change.
        RoundedInputRegion.Apply(this);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        RoundedInputRegion.Apply(this);
    }
}

/// <summary>
/// Classifies game screens from OCR text.
/// </summary>
public static class ScreenDetector
{
    /// <summary>
    /// Game text can wrap or embed spaces around the cooldown colon.
    /// Removing everything but letters makes OCR wording consistent.
    /// </summary>
    public static bool HasAttackCooldown(string text)
    {
        // Null is treated as empty. "Attack available in: 2h 5m" becomes "attackavailableinhm".
        var normalized = System.Text.RegularExpressions.Regex.Replace((text ?? "").ToLowerInvariant(), @"[^a-z]", "");
        return normalized.Contains("attackavailablein") || normalized.Contains("battleavailablein");
    }

    /// <summary>
    /// Parses the attack cooldown countdown (hours, minutes, seconds) that
    /// follows the cooldown text.
    /// </summary>
    public static int? AttackCooldownSeconds(string text)
    {
        if (!HasAttackCooldown(text)) return null;

        // Extract the clock that follows the cooldown marker, so unrelated
        // OCR text cannot change the timer digits.
        var match = System.Text.RegularExpressions.Regex.Match(text ?? "",
            @"(?:attack|battle)\s*available\s*in\s*:?\s*(.*)",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);
        // Singleline lets the captured tail run across OCR line breaks.
        if (!match.Success) return null;

        // Anchored at the start of the tail, so the clock must directly follow the marker. Every
        // part is optional, so an empty match is possible and is rejected below.
        var clock = System.Text.RegularExpressions.Regex.Match(match.Groups[1].Value,
            @"^(?:(\d+)\s*h\s*)?(?:(\d+)\s*m\s*)?(?:(\d+)\s*s)?", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        int h = 0, m = 0, s = 0;
        if (!clock.Groups[1].Success && !clock.Groups[2].Success && !clock.Groups[3].Success) return null;
        // Digit runs too long for an int fail to parse and give null.
        if (clock.Groups[1].Success && !int.TryParse(clock.Groups[1].Value, out h)) return null;
        if (clock.Groups[2].Success && !int.TryParse(clock.Groups[2].Value, out m)) return null;
        if (clock.Groups[3].Success && !int.TryParse(clock.Groups[3].Value, out s)) return null;

        // Computed in long so large hours cannot overflow. For example, 1h 30m 5s gives 3600 +
        // 1800 + 5 = 5405.
        long total = (long)h * 3600 + (long)m * 60 + s;
        return total <= int.MaxValue ? (int?)total : null;
    }

    /// <summary>
    /// Star bonus confirmation popup with its Okay button.
    /// </summary>
    public static bool IsStarBonusPrompt(string raw)
    {
        var t = System.Text.RegularExpressions.Regex.Replace((raw ?? "").ToLowerInvariant(), @"[^a-z]", "");
        return t.Contains("starbonusreceived") && t.Contains("okay");
    }

    /// <summary>
    /// The game's review request, matched by its English copy and its
    /// Never/Later buttons.
    /// </summary>
    public static bool IsRatingPrompt(string raw)
    {
        var t = System.Text.RegularExpressions.Regex.Replace((raw ?? "").ToLowerInvariant(), @"[^a-z]", "");
        return t.Contains("rateclashofclans") && t.Contains("review") && (t.Contains("never") || t.Contains("later"));
    }
    /// <summary>
    /// Maps OCR text of a whole screen to the screen it shows.
    /// </summary>
    public static GameScreen Classify(string raw)
    {
        var t = System.Text.RegularExpressions.Regex.Replace((raw ?? "").ToLowerInvariant(), @"\s+", " ");
        // OCR often reads "l" as "1", so "overa11" still matches "overall".
        var condensed = System.Text.RegularExpressions.Regex.Replace(t, @"[^a-z0-9]", "").Replace("1", "l");

        // Checks run in order and the first match wins, so a prompt over any other screen is
        // reported as Dialog.
        if (IsStarBonusPrompt(raw) || IsRatingPrompt(raw)) return GameScreen.Dialog;
        if (condensed.Contains("pickareward")) return GameScreen.Reward;
        if (condensed.Contains("returnhome")) return GameScreen.Results;

        // The enemy preview shows its loot summary and the Next button
        // together on one screen.
        if (condensed.Contains("availableloot") && System.Text.RegularExpressions.Regex.IsMatch(t, @"\bnext\b")) return GameScreen.EnemyPreview;

        // Overall damage (also read as "overaii") together with the battle
        // controls or damage text marks a battle view.
        if ((condensed.Contains("overall") || condensed.Contains("overaii")) && (condensed.Contains("endbattle") || condensed.Contains("surrender") || condensed.Contains("surreuder") || condensed.Contains("damage"))) return GameScreen.Battle;
        if (t.Contains("return home") && (t.Contains("victory") || t.Contains("defeat") || t.Contains("total damage") || t.Contains("you got"))) return GameScreen.Results;

        // A lost connection is reported as a dialog.
        if (t.Contains("connection lost") || t.Contains("out of sync") || t.Contains("reload game")) return GameScreen.Dialog;
        if (t.Contains("overall damage") && (t.Contains("surrender") || t.Contains("end battle") || t.Contains("battle ends"))) return GameScreen.Battle;
        if (t.Contains("available loot") && t.Contains("next") && !t.Contains("overall damage")) return GameScreen.EnemyPreview;
        if (t.Contains("my army") && (t.Contains("saved") || t.Contains("cookbook") || t.Contains("boost"))) return GameScreen.Army;
        // Visible cooldown text means the match search screen is showing.
        if (HasAttackCooldown(t)) return GameScreen.Matchmaking;
        if (t.Contains("find a match") && (t.Contains("multiplayer") || t.Contains("ranked battle"))) return GameScreen.Matchmaking;
        // The home village shows both the shop and the attack buttons.
        if (t.Contains("shop") && t.Contains("attack") && !t.Contains("available loot")) return GameScreen.HomeVillage;
        return GameScreen.Unknown;
    }
    /// <summary>
    /// Confirms the home village screen before a resource cycle starts,
    /// using the full classifier first.
    /// </summary>
    public static async System.Threading.Tasks.Task<bool> IsHomeForResources(byte[] png, System.Threading.CancellationToken token)
    {
        // OCR and classification run once, and the result decides whether the cheaper button check
        // is needed.
        return await IsHomeForResources(png, token, await Read(png, token));
    }

    /// <summary>
    /// For a screen the classifier could not identify, reads only the
    /// bottom-left and bottom-right button areas of a 1600x900 frame and
    /// looks for the attack and shop buttons.
    /// </summary>
    public static async System.Threading.Tasks.Task<bool> IsHomeForResources(byte[] png, System.Threading.CancellationToken token, GameScreen state)
    {
        switch (state)
        {
            case GameScreen.HomeVillage: return true;
            case GameScreen.Unknown:
                using (var stream = new System.IO.MemoryStream(png))
                using (var image = new Bitmap(stream))
                {
                    // Only exact 1600x900 frames are checked. Other sizes return false and are not
                    // scaled.
                    if (image.Width != 1600 || image.Height != 900) return false;
                    // Two 240x170 corner strips are placed side by side. They are taken from
                    // (0,730) and (1360,730), since 730 + 170 = 900 and 1360 + 240 = 1600, so each
                    // ends at a bottom corner of the frame.
                    using (var buttons = new Bitmap(480, 170))
                    {
                        using (var graphics = Graphics.FromImage(buttons))
                        {
                            graphics.DrawImage(image, new Rectangle(0, 0, 240, 170), new Rectangle(0, 730, 240, 170), GraphicsUnit.Pixel);
                            graphics.DrawImage(image, new Rectangle(240, 0, 240, 170), new Rectangle(1360, 730, 240, 170), GraphicsUnit.Pixel);
                        }
                        var cheap = await HomeAttackEngine.Ocr(buttons, token);
                        var cheapText = cheap.Text.ToLowerInvariant();
                        // Both words are required, so a single stray match is not enough.
                        return cheapText.Contains("attack") && cheapText.Contains("shop");
                    }
                }
            // Any other recognised screen is not the home village.
            default: return false;
        }
    }

    public static async System.Threading.Tasks.Task<GameScreen> Read(EmulatorInstance instance, System.Threading.CancellationToken token)
    {
        return await Read(await EmulatorEngine.CaptureScreen(instance, token), token);
    }

    public static async System.Threading.Tasks.Task<GameScreen> Read(byte[] png, System.Threading.CancellationToken token)
    {
        return Classify((await Recognize(png, token)).Text);
    }

    public static async System.Threading.Tasks.Task<Windows.Media.Ocr.OcrResult> Recognize(byte[] png, System.Threading.CancellationToken token)
    {
        using (var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream())
        {
            var writer = stream.AsStreamForWrite();
            await writer.WriteAsync(png, 0, png.Length, token);
            // The wrapper returned by AsStreamForWrite buffers writes, so it is flushed before the
            // decoder reads.
            await writer.FlushAsync(token);
            // Writing leaves the position at the end, and the decoder reads from the current
            // position.
            stream.Seek(0);
            var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream).AsTask(token);
            using (var bitmap = await decoder.GetSoftwareBitmapAsync().AsTask(token))
            {
                // Returns null when English OCR is not installed on this Windows.
                var engine = Windows.Media.Ocr.OcrEngine.TryCreateFromLanguage(new Windows.Globalization.Language("en-US"));
                if (engine == null) throw new Exception("English Windows OCR support is required for game screen detection.");
                return await engine.RecognizeAsync(bitmap).AsTask(token);
            }
        }
    }
}

/// <summary>
/// Collapsible section header. Locked sections show a lock symbol instead
/// of the expand arrow and ignore clicks.
/// </summary>
public class SectionDropdown : RoundedButton
{
    public bool Expanded { get; set; }
    public bool Locked { get; set; }

    public SectionDropdown()
    {
        HoverEffects = false;
        Height = 48;
        Width = 370;
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 1;
        FlatAppearance.BorderColor = Color.FromArgb(70, 77, 88);
        BackColor = Color.FromArgb(47, 52, 60);
        ForeColor = Color.FromArgb(240, 190, 70);
        TextAlign = ContentAlignment.MiddleLeft;
        // The right padding of 42 keeps the text clear of the lock or arrow drawn in that strip.
        Padding = new Padding(14, 0, 42, 0);
        Cursor = Cursors.Hand;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        if (Locked)
        {
            using (var headerIcon = new Font("Segoe UI Emoji", 17, FontStyle.Regular))
            {
                // The 30x30 box starts 42 pixels from the right edge and sits near the vertical
                // centre; at height 48 its top is at 10.
                TextRenderer.DrawText(e.Graphics, "🔒", headerIcon,
                    new Rectangle(Width - 42, Height / 2 - 14, 30, 30), Color.FromArgb(240, 190, 70),
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
            return;
        }
        // The arrow is centred 27 pixels from the right edge and is 12 wide and 6 tall.
        var cx = Width - 27; var cy = Height / 2;
        using (var pen = new Pen(ForeColor, 2.5f))
        {
            pen.StartCap = pen.EndCap = LineCap.Round;
            pen.LineJoin = LineJoin.Round;
            // Closed panels point down, expanded panels point up.
            var direction = Expanded ? -1 : 1;
            e.Graphics.DrawLines(pen, new[] {
                new Point(cx - 6, cy - 3 * direction),
                new Point(cx, cy + 3 * direction),
                new Point(cx + 6, cy - 3 * direction)});
        }
    }

    // Locked sections do not toggle.
    protected override void OnClick(EventArgs e)
    {
        // Click handlers never run while the section is locked.
        if (!Locked) base.OnClick(e);
    }
}
