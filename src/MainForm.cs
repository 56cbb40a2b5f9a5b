using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>
/// The main window: the device, the home-village-pro profile's toggles and numbers, Start/Stop,
/// the session log and the statistics. Engine events and reports arrive on worker threads and are
/// passed to the UI thread.
/// </summary>
public sealed class MainForm : Form
{
    static readonly Color Back = Color.FromArgb(17, 18, 21), Field = Color.FromArgb(29, 32, 37), Raised = Color.FromArgb(47, 52, 60), Gold = Color.FromArgb(240, 190, 70), Ink = Color.FromArgb(238, 241, 245);
    readonly HomeVillageProfile Profile = ProfileStore.LoadProfile();
    /// <summary>
    /// A check box for each toggle and a text box for each number of the profile, by property name.
    /// </summary>
    internal readonly Dictionary<string, Control> Fields = new Dictionary<string, Control>();
    internal readonly ClashPilotCheckBox Village = new ClashPilotCheckBox { Text = "Home Village" };
    internal readonly UpgradeChoiceBox Pet = new UpgradeChoiceBox();
    internal readonly RoundedComboBox Devices = new RoundedComboBox(), Range = new RoundedComboBox();
    internal readonly RoundedButton Start = new RoundedButton { Text = "Start" }, NewSession = new RoundedButton { Text = "Begin statistics session" };
    internal readonly RoundedTextBox Log = new RoundedTextBox { BorderStyle = BorderStyle.None, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
    internal readonly Label Figures = new Label(), Resources = new Label(), WallsLeft = new Label();
    readonly FlowLayoutPanel left = Column(), middle = Column();
    /// <summary>
    /// The time sessions have run since the statistics session began.
    /// </summary>
    readonly Stopwatch runTime = new Stopwatch();
    CancellationTokenSource stop;
    /// <summary>
    /// Item 0 of the pet list is a header. Choosing it restores petIndex, and -1 clears the choice
    /// before any pet was picked.
    /// </summary>
    int petIndex = -1;

    public MainForm()
    {
        Text = "Home Village";
        BackColor = Back; ForeColor = Ink;
        ClientSize = new Size(1200, 600);

        // With 18 toggles, cells 1–18 fill rows 0–9, the pet picker takes row 10, and the section
        // has 11 rows. A 19th toggle would share row 10 with the picker.
        var home = Section(left, "Home Village", 11);
        var badge = new ProBadge { Text = "PRO", BackColor = Gold, ForeColor = Field, Font = new Font(Font, FontStyle.Bold), Bounds = new Rectangle(370 - 96, 14, 44, 20) };
        home.Item2.Controls.Add(badge);
        Place(home.Item1, Village, 0, 0, 1);
        var toggles = typeof(HomeVillageProfile).GetProperties().Where(p => p.PropertyType == typeof(bool)).ToList();
        for (int i = 0; i < toggles.Count; i++)
            Place(home.Item1, Fields[toggles[i].Name] = new ClashPilotCheckBox { Text = Caption(toggles[i].Name) }, (i + 1) % 2, (i + 1) / 2, 1);
        Pet.Items.Add("— Pets");
        Pet.Items.AddRange(PetUpgradeEngine.Names);
        Pet.SelectedIndexChanged += (s, e) => { if (Pet.SelectedIndex == 0) Pet.SelectedIndex = petIndex; else petIndex = Pet.SelectedIndex; };
        Place(home.Item1, new Label { Text = "Pet to upgrade", TextAlign = ContentAlignment.MiddleLeft }, 0, 10, 1);
        Place(home.Item1, Pet, 1, 10, 1);

        var numbers = typeof(HomeVillageProfile).GetProperties().Where(p => p.PropertyType == typeof(long) || p.PropertyType == typeof(int)).ToList();
        // Nine numbers give (9 + 1) / 2 = 5 rows of two.
        var limits = Section(middle, "Resources and walls", (numbers.Count + 1) / 2).Item1;
        for (int i = 0; i < numbers.Count; i++)
        {
            // The box goes in first so that it lies above the end of a long label.
            Place(limits, Fields[numbers[i].Name] = new RoundedTextBox { BackColor = Raised, ForeColor = Ink, BorderStyle = BorderStyle.None, AutoSize = false, Size = new Size(64, 20), TextAlign = HorizontalAlignment.Center }, i % 2, i / 2, 0);
            Place(limits, new Label { Text = Caption(numbers[i].Name), TextAlign = ContentAlignment.MiddleLeft }, i % 2, i / 2, 1);
        }

        var statistics = Section(middle, "Statistics", 6).Item1;
        // The index is handed to FilterStatistics, and ShowStatistics treats 0 as the current
        // session, so reordering these items changes what each one filters.
        Range.Items.AddRange(new object[] { "Current session", "Last 7 days", "All time", "Last 30 days" });
        Range.SelectedIndexChanged += (s, e) => ShowStatistics();
        Place(statistics, Range, 0, 0, 1);
        Place(statistics, NewSession, 1, 0, 1);
        // Restart keeps the clock running when a session is active. Reset leaves it at zero until
        // the next Start.
        NewSession.Click += (s, e) => { if (runTime.IsRunning) runTime.Restart(); else runTime.Reset(); ProfileStore.BeginStatisticsSession(); };
        Place(statistics, Figures, 0, 1, 2);
        Figures.Height = 5 * 32 - 4;

        var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 84, Padding = new Padding(0, 8, 8, 0) };
        Devices.Width = 250;
        Start.Size = new Size(120, 30);
        Start.Click += StartOrStop;
        Resources.AutoSize = WallsLeft.AutoSize = true;
        Resources.Margin = WallsLeft.Margin = new Padding(3, 6, 3, 0);
        top.Controls.AddRange(new Control[] { Devices, Start, Resources, WallsLeft });
        top.SetFlowBreak(Start, true);
        var right = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 0, 8, 8) };
        Log.BackColor = Field; Log.ForeColor = Ink;
        var logPanel = new RoundedPanel { BackColor = Field, Dock = DockStyle.Fill, Padding = new Padding(10) };
        logPanel.Controls.Add(Log);
        // Docking lays out the last-added control first. Here top and then left and middle take
        // their edges, and the fill controls take what remains.
        right.Controls.AddRange(new Control[] { logPanel, top });
        Controls.AddRange(new Control[] { right, middle, left });

        Village.Checked = Profile.ActiveVillage == "Home Village";
        foreach (var field in Fields)
        {
            var value = typeof(HomeVillageProfile).GetProperty(field.Key).GetValue(Profile);
            if (field.Value is CheckBox box) box.Checked = (bool)value; else field.Value.Text = value.ToString();
        }
        Pet.SelectedIndex = Pet.Items.IndexOf(Profile.PetPriority);
        Range.SelectedIndex = 0;
        Pet.BackColor = Range.BackColor = Raised;

        ProfileStore.StatisticsChanged += StatisticsChanged;
        HomeAttackEngine.ResourcesScanned += ResourcesScanned;
        HomeAttackEngine.WallTargetChanged += WallTargetChanged;
        HomeAttackEngine.WallsRemainingScanned += WallsRemainingScanned;
        Load += async (s, e) =>
        {
            try { Devices.Items.AddRange((await EmulatorEngine.ListInstances(CancellationToken.None)).ToArray()); }
            catch (Exception ex) { Write(ex.Message); }
            if (Devices.Items.Count > 0) Devices.SelectedIndex = 0; else Write("No emulator instance found.");
        };
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // The engine and store events are static and would keep holding this form after it closes.
        ProfileStore.StatisticsChanged -= StatisticsChanged;
        HomeAttackEngine.ResourcesScanned -= ResourcesScanned;
        HomeAttackEngine.WallTargetChanged -= WallTargetChanged;
        HomeAttackEngine.WallsRemainingScanned -= WallsRemainingScanned;
        base.OnFormClosed(e);
    }

    /// <summary>
    /// "ClaimClanCastleLoot" reads "Claim clan castle loot".
    /// </summary>
    static string Caption(string property) { var words = Regex.Replace(property, "(?<=[a-z])(?=[A-Z])", " "); return words[0] + words.Substring(1).ToLowerInvariant(); }

    static FlowLayoutPanel Column() { return new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, Dock = DockStyle.Left, Width = 390, Padding = new Padding(8, 8, 0, 8) }; }

    /// <summary>
    /// A header that shows or hides its body of the given number of 32-pixel rows.
    /// </summary>
    Tuple<RoundedPanel, SectionDropdown> Section(FlowLayoutPanel column, string title, int rows)
    {
        var header = new SectionDropdown { Text = title, Expanded = true, Font = new Font(Font, FontStyle.Bold) };
        // Example: 11 rows give a body 11 * 32 + 16 = 368 pixels high.
        var body = new RoundedPanel { BackColor = Field, Size = new Size(370, rows * 32 + 16), Margin = new Padding(3, 0, 3, 12) };
        header.Click += (s, e) => { header.Expanded = !header.Expanded; body.Visible = header.Expanded; header.Invalidate(); };
        column.Controls.Add(header);
        column.Controls.Add(body);
        return Tuple.Create(body, header);
    }

    /// <summary>
    /// Puts a control in a body's grid of two 175-pixel columns; span 0 is the right end of a cell.
    /// </summary>
    static void Place(Control body, Control item, int column, int row, int span)
    {
        // Example: a 64×20 box in column 1, row 0 lands at x = 12 + 175 + 165 - 64 = 288, y = 10 +
        // 2, centred in a 24-pixel row.
        if (span == 0) item.Location = new Point(12 + column * 175 + 165 - item.Width, 10 + row * 32 + (24 - item.Height) / 2);
        else item.Bounds = new Rectangle(12 + column * 175, 10 + row * 32, span * 175 - 10, item.Height);
        body.Controls.Add(item);
    }

    void Write(string line) { Log.AppendText(DateTime.Now.ToString("HH:mm:ss ") + line + Environment.NewLine); }

    /// <summary>
    /// Calls made before the window handle exists are dropped.
    /// </summary>
    void OnUi(Action action) { if (IsHandleCreated) BeginInvoke(action); }

    /// <summary>
    /// Copies the controls into the profile; false after logging a number that doesn't read.
    /// </summary>
    bool ReadProfile()
    {
        foreach (var field in Fields)
        {
            var property = typeof(HomeVillageProfile).GetProperty(field.Key);
            // Blank text or text that isn't a whole number throws. Fields read before the bad one
            // are already written into Profile.
            try { property.SetValue(Profile, field.Value is CheckBox box ? box.Checked : Convert.ChangeType(field.Value.Text.Trim(), property.PropertyType)); }
            catch (Exception) { Write(Caption(field.Key) + " needs a whole number."); return false; }
        }
        Profile.ActiveVillage = Village.Checked ? "Home Village" : "";
        Profile.PetPriority = Pet.SelectedIndex > 0 ? (string)Pet.SelectedItem : "";
        return true;
    }

    async void StartOrStop(object sender, EventArgs e)
    {
        // A second click only cancels. The button stays disabled until the run has unwound, so no
        // new session starts before cleanup.
        if (stop != null) { stop.Cancel(); Start.Enabled = false; return; }
        var device = Devices.SelectedItem as EmulatorInstance;
        if (device == null) { Write("No emulator instance selected."); return; }
        if (!ReadProfile()) return;
        ProfileStore.SaveProfile(Profile);
        stop = new CancellationTokenSource();
        Start.Text = "Stop";
        runTime.Start();
        Write("Session started on " + device + ".");
        try
        {
            // The engine runs off the UI thread, and its reports come back through OnUi. The code
            // after the await resumes on the UI thread.
            await Task.Run(() => HomeAttackEngine.Run(device, Profile, stop.Token, line => OnUi(() => Write(line))));
            Write("Session finished.");
        }
        catch (OperationCanceledException) { Write("Session stopped."); }
        catch (Exception ex) { Write("Session ended: " + ex.Message); }
        // The clock runs only while sessions run, so per-hour rates leave idle time out.
        runTime.Stop();
        stop.Dispose(); stop = null;
        Start.Text = "Start"; Start.Enabled = true;
        ShowStatistics();
    }

    void ShowStatistics()
    {
        var totals = ProfileStore.LoadStats();
        var now = DateTime.UtcNow;
        var shown = ProfileStore.FilterStatistics(totals, Range.SelectedIndex, ProfileStore.CurrentSessionId, now);
        // Per-hour figures always use the current session, whatever the range shows, to match
        // runTime.
        var session = ProfileStore.FilterStatistics(totals, 0, ProfileStore.CurrentSessionId, now);
        Func<long, string> perHour = loot => { var rate = StatisticsMath.PerHour(loot, runTime.Elapsed); return rate == null ? "—" : rate.Value.ToString("N0"); };
        Figures.Text = "Gold raided: " + shown.GoldRaided.ToString("N0") + "\nElixir raided: " + shown.ElixirRaided.ToString("N0")
            + "\nDark elixir raided: " + shown.DarkElixirRaided.ToString("N0") + "\nAttacks: " + shown.Attacks + "\nWalls upgraded: " + shown.WallsUpgraded
            + "\nStars: one " + shown.OneStars + ", two " + shown.TwoStars + ", three " + shown.ThreeStars
            + "\n\nPer hour this session: gold " + perHour(session.GoldRaided) + ", elixir " + perHour(session.ElixirRaided) + ", dark " + perHour(session.DarkElixirRaided);
    }

    void StatisticsChanged() { OnUi(ShowStatistics); }

    void ResourcesScanned(VillageResources scan)
    {
        Func<long?, string> show = value => value == null ? "—" : value.Value.ToString("N0");
        OnUi(() => Resources.Text = "Gold " + show(scan.Gold) + "   Elixir " + show(scan.Elixir) + "   Dark elixir " + show(scan.DarkElixir));
    }

    /// <summary>
    /// This keeps the box in step with the engine's lowered target, so the next Start doesn't
    /// restore the old number.
    /// </summary>
    void WallTargetChanged(int walls) { OnUi(() => Fields["WallsToUpgrade"].Text = walls.ToString()); }

    void WallsRemainingScanned(int? walls) { OnUi(() => WallsLeft.Text = walls == null ? "" : "Walls remaining: " + walls); }
}
