using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Windows.Media.Ocr;

/// <summary>
/// Finds buildings, panels and their controls on the home village.
/// </summary>
public static class BuildingNavigator
{
    /// <summary>
    /// A pet card in the Pet House, or the pet named by a confirmation.
    /// </summary>
    public sealed class HeroCard
    {
        public string name;
        public string state;
        public bool red;
        public int resource;
        public long cost;
        public int x, y;
    }

    /// <summary>
    /// What Inspect found: the screen it shows, how much evidence agreed, and where to tap.
    /// </summary>
    public sealed class Location
    {
        public string screen;
        public int matches;
        public int x, y;
        public string name;
        public bool red;
        public int resource;
        public long cost;
        public HeroCard[] cards;
    }

    /// <summary>
    /// English text recognition carries every recognizer here; checked once.
    /// </summary>
    public static bool Enabled { get; } = Windows.Media.Ocr.OcrEngine.TryCreateFromLanguage(new Windows.Globalization.Language("en-US")) != null;

    /// <summary>
    /// A selected building's name and level show in the title strip, its buttons in the row below;
    /// a full-screen panel's title is read where CloseKnownTaskPanel reads it.
    /// </summary>
    internal static readonly Rectangle TitleStrip = new Rectangle(480, 560, 640, 65), ButtonRow = new Rectangle(250, 740, 1100, 140), PanelTitle = new Rectangle(360, 25, 900, 70);

    /// <summary>
    /// Tap points over the village (x 250..1350, y 150..720), from its centre outward, kept clear of
    /// the title strip; and the point that last selected each building, by device.
    /// </summary>
    static readonly Point[] Candidates = (from y in new[] { 215, 365, 515 } from x in new[] { 360, 580, 800, 1020, 1240 } orderby Math.Abs(x - 800) + Math.Abs(y - 435) select new Point(x, y)).ToArray();
    static readonly ConcurrentDictionary<string, Point> Remembered = new ConcurrentDictionary<string, Point>();

    internal static string Clean(string text) => Regex.Replace((text ?? "").ToLowerInvariant(), "[^a-z]", "");
    static IEnumerable<OcrWord> Words(OcrResult text) => text.Lines.SelectMany(line => line.Words);
    internal static Point Centre(OcrWord word) => new Point((int)(word.BoundingRect.X + word.BoundingRect.Width / 2), (int)(word.BoundingRect.Y + word.BoundingRect.Height / 2));
    static Rectangle Box(IEnumerable<OcrWord> words) => Rectangle.FromLTRB((int)words.Min(w => w.BoundingRect.X), (int)words.Min(w => w.BoundingRect.Y), (int)words.Max(w => w.BoundingRect.Right), (int)words.Max(w => w.BoundingRect.Bottom));
    /// <summary>
    /// The letters of the words whose centres lie in area.
    /// </summary>
    static string Read(OcrResult text, Rectangle area) => Clean(string.Concat(Words(text).Where(w => area.Contains(Centre(w))).Select(w => w.Text)));
    internal static Point? Find(OcrResult text, Rectangle area, string label) => FindAll(text, area, label).Select(p => (Point?)p).FirstOrDefault();
    internal static IEnumerable<Point> FindAll(OcrResult text, Rectangle area, string label) => Words(text).Where(w => Clean(w.Text) == Clean(label) && area.Contains(Centre(w))).Select(Centre);
    /// <summary>
    /// Words of digits only, as a cost shows.
    /// </summary>
    static bool Digits(OcrWord word) => Clean(word.Text).Length == 0 && Regex.IsMatch(word.Text, "[0-9]");

    internal static bool Red(Color c) => c.R > 140 && c.R > c.G * 1.5 && c.R > c.B * 1.4;
    internal static bool Green(Color c) => c.G > 140 && c.G > c.R * 1.10 && c.G > c.B * 1.40;
    internal static int Count(Bitmap image, Rectangle area, Func<Color, bool> test, int step = 2)
    {
        area.Intersect(new Rectangle(0, 0, image.Width, image.Height));
        int count = 0;
        for (int y = area.Top; y < area.Bottom; y += step)
            for (int x = area.Left; x < area.Right; x += step)
                if (test(image.GetPixel(x, y))) count++;
        return count;
    }
    /// <summary>
    /// Green over more than a third of the points sampled every step in area, as
    /// ArmySlotEngine.Confirmation tests its OKAY button.
    /// </summary>
    internal static bool MostlyGreen(Bitmap image, Rectangle area, int step)
    {
        area.Intersect(new Rectangle(0, 0, image.Width, image.Height));
        return Count(image, area, Green, step) > (area.Width + step - 1) / step * ((area.Height + step - 1) / step) / 3;
    }
    /// <summary>
    /// The box of the pixels in area that pass test, or null when none does.
    /// </summary>
    static Rectangle? Bounds(Bitmap image, Rectangle area, Func<Color, bool> test)
    {
        int left = int.MaxValue, top = int.MaxValue, right = -1, bottom = -1;
        for (int y = area.Top; y < area.Bottom; y++)
            for (int x = area.Left; x < area.Right; x++)
                if (test(image.GetPixel(x, y))) { left = Math.Min(left, x); top = Math.Min(top, y); right = Math.Max(right, x); bottom = Math.Max(bottom, y); }
        return right < 0 ? null : Rectangle.FromLTRB(left, top, right + 1, bottom + 1);
    }

    /// <summary>
    /// The resource of a cost by its icon's colour: 0 gold (yellow), 1 elixir (pink), 2 dark elixir
    /// (dark violet); -1 when none shows. Pixels are sampled every step.
    /// </summary>
    internal static int Resource(Bitmap image, Rectangle icon, int step = 2)
    {
        var counts = new[] {
            Count(image, icon, c => c.R > 180 && c.G > 140 && c.B < 90, step),
            Count(image, icon, c => c.R > 150 && c.B > 120 && c.G < c.R * 0.7, step),
            Count(image, icon, c => c.B > c.G + 20 && c.R > c.G && c.R + c.G + c.B < 330, step) };
        int best = Array.IndexOf(counts, counts.Max());
        return counts[best] >= 10 ? best : -1;
    }

    /// <summary>
    /// A cost from its words of digits: the number, whether it shows in red, and the resource of the
    /// icon that follows it.
    /// </summary>
    static (long cost, bool red, int resource) Price(Bitmap image, List<OcrWord> digits)
    {
        if (digits.Count == 0) return (0, false, -1);
        var box = Box(digits);
        long.TryParse(Regex.Replace(string.Concat(digits.Select(w => w.Text)), "[^0-9]", ""), out long cost);
        return (cost, Count(image, box, Red, 1) >= 10, Resource(image, new Rectangle(box.Right, box.Top - 5, 50, box.Height + 10)));
    }

    /// <summary>
    /// A red square with a white X at a panel's top right: the red pixels' box must be about square,
    /// and the white pixels of the X inside it are the matches.
    /// </summary>
    static Location PanelClose(Bitmap image)
    {
        var red = Bounds(image, new Rectangle(1100, 10, 490, 190), Red);
        if (red == null) return null;
        var box = red.Value;
        if (box.Width < 20 || box.Height < 20 || box.Width > 100 || box.Height > 100 || Math.Abs(box.Width - box.Height) > Math.Max(box.Width, box.Height) / 4) return null;
        return new Location { screen = "panel", matches = Count(image, box, c => Math.Min(c.R, Math.Min(c.G, c.B)) > 200), x = box.X + box.Width / 2, y = box.Y + box.Height / 2 };
    }

    /// <summary>
    /// The building selected with its button showing; matches are the letters of the name and the
    /// label that agree.
    /// </summary>
    static Location Selected(OcrResult text, string building, string button)
    {
        var at = Find(text, ButtonRow, button);
        if (at == null || !Read(text, TitleStrip).Contains(Clean(building))) return null;
        return new Location { screen = "selected", matches = Clean(building).Length + Clean(button).Length, x = at.Value.X, y = at.Value.Y };
    }

    /// <summary>
    /// A button found by its label, written on or under it; matches are the green pixels of the
    /// button, so a greyed one shows under 10.
    /// </summary>
    static Location Button(Bitmap image, string screen, Point? at)
    {
        if (at == null) return new Location { screen = screen };
        return new Location { screen = screen, matches = Count(image, new Rectangle(at.Value.X - 60, at.Value.Y - 60, 120, 85), Green), x = at.Value.X, y = at.Value.Y };
    }

    /// <summary>
    /// The collect confirmation (its Okay, asking to collect) over the treasury panel (its title
    /// above the village, its Collect button).
    /// </summary>
    static Location ClanCastle(Bitmap image, OcrResult text)
    {
        var screen = new Rectangle(0, 0, image.Width, image.Height);
        var okay = Find(text, screen, "Okay");
        if (okay != null && Clean(text.Text).Contains("collect")) return Button(image, "confirm", okay);
        if (Find(text, new Rectangle(0, 0, image.Width, 300), "Treasury") != null) return Button(image, "treasury", Find(text, screen, "Collect"));
        return Selected(text, "Clan Castle", "Treasury");
    }

    /// <summary>
    /// The pet cards: each pet name, then in its column below it the button label (its state, where
    /// the upgrade button is) and under that the cost.
    /// </summary>
    static HeroCard[] Cards(Bitmap image, OcrResult text)
    {
        var cards = new List<HeroCard>();
        foreach (var line in text.Lines)
            for (int i = 0; i < line.Words.Count; i++)
                foreach (var pet in PetUpgradeEngine.Names)
                {
                    int n = pet.Split(' ').Length;
                    if (i + n > line.Words.Count || Clean(string.Concat(line.Words.Skip(i).Take(n).Select(w => w.Text))) != Clean(pet)) continue;
                    var nameBox = Box(line.Words.Skip(i).Take(n));
                    var column = Words(text).Where(w => Math.Abs(Centre(w).X - (nameBox.Left + nameBox.Right) / 2) < 130 && w.BoundingRect.Y > nameBox.Bottom).OrderBy(w => w.BoundingRect.Y).ToList();
                    var label = column.FirstOrDefault(w => Clean(w.Text).Length > 0);
                    var card = new HeroCard { name = pet, state = label == null ? "" : Clean(label.Text) };
                    if (label != null)
                    {
                        card.x = Centre(label).X; card.y = Centre(label).Y;
                        var digits = column.Where(w => w.BoundingRect.Y > label.BoundingRect.Bottom && Digits(w)).ToList();
                        (card.cost, card.red, card.resource) = Price(image, digits.Where(w => Math.Abs(w.BoundingRect.Y - digits[0].BoundingRect.Y) < 10).ToList());
                    }
                    cards.Add(card);
                }
        return cards.ToArray();
    }

    /// <summary>
    /// The Pet House panel, busy when a card shows its pet upgrading; matches are the letters of the
    /// title and of the pet names that agree.
    /// </summary>
    static Location PetPanel(Bitmap image, OcrResult text)
    {
        if (!Read(text, PanelTitle).Contains("pethouse")) return null;
        var cards = Cards(image, text);
        var busy = cards.FirstOrDefault(c => c.state == "upgrading");
        return new Location { screen = busy == null ? "pets" : "busy", matches = "pethouse".Length + cards.Sum(c => Clean(c.name).Length), name = busy?.name, cards = cards };
    }

    /// <summary>
    /// A pet's upgrade panel: "Upgrade to Level" title, the pet's name, and the green confirm button
    /// at its bottom right with the cost on or under it; matches are the button's green pixels.
    /// </summary>
    static Location PetConfirm(Bitmap image, OcrResult text)
    {
        string title = Read(text, PanelTitle), all = Clean(text.Text);
        var pet = PetUpgradeEngine.Names.FirstOrDefault(n => all.Contains(Clean(n)));
        if (!title.StartsWith("upgrade") || !title.Contains("tolevel") || pet == null) return null;
        var button = Bounds(image, new Rectangle(900, 680, 500, 190), Green);
        if (button == null) return new Location { screen = "confirmation", name = pet };
        var cost = Rectangle.FromLTRB(button.Value.Left, button.Value.Top, button.Value.Right, button.Value.Bottom + 50);
        var price = Price(image, Words(text).Where(w => cost.Contains(Centre(w)) && Digits(w)).ToList());
        return new Location { screen = "confirmation", matches = Count(image, button.Value, Green), name = pet, cost = price.cost, red = price.red, resource = price.resource, x = button.Value.X + button.Value.Width / 2, y = button.Value.Y + button.Value.Height / 2 };
    }

    /// <summary>
    /// What the frame shows of mode, or null. The Pet House on the unselected village shows no word,
    /// so "building" is never found and callers select it instead.
    /// </summary>
    public static async Task<Location> Inspect(Bitmap image, string mode, CancellationToken token)
    {
        if (mode == "@panel-close") return PanelClose(image);
        var text = await HomeAttackEngine.Ocr(image, token);
        return mode switch
        {
            "@cc-controls" => ClanCastle(image, text),
            "@pet-controls" => PetPanel(image, text) ?? Selected(text, "Pet House", "Pets"),
            "@pet-cards" or "@pet-status" => PetPanel(image, text),
            "@pet-confirm" => PetConfirm(image, text),
            _ => null
        };
    }

    /// <summary>
    /// Selects building on the home village: true once the title strip names it, whether already
    /// selected or after a tap at the point that worked last time or at the next candidate.
    /// </summary>
    public static async Task<bool> Select(EmulatorInstance device, string building, CancellationToken token, Action<string> report)
    {
        var points = new List<Point?> { null };
        string key = device.Serial + "/" + building;
        if (Remembered.TryGetValue(key, out var last)) points.Add(last);
        points.AddRange(Candidates.Select(p => (Point?)p));
        foreach (var point in points)
        {
            if (point != null)
            {
                await HomeAttackEngine.Tap(device, point.Value, token);
                await Task.Delay(300, token);
            }
            using (var png = new MemoryStream(await EmulatorEngine.CaptureScreen(device, token)))
            using (var image = new Bitmap(png))
                if (!Clean(await HomeAttackEngine.RegionText(image, TitleStrip, token)).Contains(Clean(building))) continue;
            if (point != null) Remembered[key] = point.Value;
            report(building + " selected.");
            return true;
        }
        return false;
    }
}

public static class VillageExtrasEngine
{
    /// <summary>
    /// The loot cart and tombstones show no word on the village; selected, each shows its name in
    /// the title strip like a building, with its Collect or Remove button.
    /// </summary>
    public static async Task Run(EmulatorInstance device, HomeVillageProfile profile, CancellationToken token, Action<string> report)
    {
        if (profile.ClaimClanCastleLoot) await ClanCastleLootEngine.Run(device, token, report);
        if ((profile.CollectLootCart || profile.ClearTombstones) && !BuildingNavigator.Enabled)
            report("Village recognition unavailable; skipping loot cart and tombstones.");
        else
        {
            if (profile.CollectLootCart)
            {
                if (!await BuildingNavigator.Select(device, "Loot Cart", token, _ => { })) report("No loot cart on the village.");
                else report(await Press(device, "Collect", token) ? "Collected the loot cart." : "Loot cart Collect button not found.");
            }
            // One tombstone a pass: each search sweeps the village, and the next pass finds the next.
            if (profile.ClearTombstones)
            {
                if (!await BuildingNavigator.Select(device, "Tombstone", token, _ => { })) report("No tombstone on the village.");
                else report(await Press(device, "Remove", token) ? "Removed a tombstone." : "Tombstone Remove button not found.");
            }
        }
        // Panels left open are closed until the home village shows.
        for (int i = 0; i < 3; i++)
            using (var frame = await HomeAttackEngine.Capture(device, token))
            {
                if (frame.Screen == GameScreen.HomeVillage || !await HomeAttackEngine.CloseKnownTaskPanel(frame, device, token)) return;
                await Task.Delay(450, token);
            }
    }

    /// <summary>
    /// Taps the selected object's button named label in the row below its title; false when it
    /// does not show.
    /// </summary>
    static async Task<bool> Press(EmulatorInstance device, string label, CancellationToken token)
    {
        using (var frame = await HomeAttackEngine.Capture(device, token))
        {
            var at = BuildingNavigator.Find(frame.Text, BuildingNavigator.ButtonRow, label);
            if (at == null) return false;
            await HomeAttackEngine.Tap(device, at.Value, token);
        }
        await Task.Delay(400, token);
        return true;
    }
}
