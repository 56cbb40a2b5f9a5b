/*
 * Runs MainForm in the test process. Until pumps its message loop while session work and events
 * finish on other threads, and Get reads private controls by field name. The tests cover saving
 * the edited profile on Start, stopping with the same button, refusing an unreadable number,
 * statistics per range, and engine events reaching labels. ProfileStore persists the profile and
 * statistics between the form and the tests, so tests seed it before acting and read it back
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class MainFormTests
{
    /// <summary>
    /// Runs the window's message loop until done holds, for at most the given seconds.
    /// </summary>
    static void Until(Func<bool> done, int seconds = 30)
    {
        var clock = Stopwatch.StartNew();
        // DoEvents runs queued window messages, including updates passed to the form's thread,
        // with a 20 ms pause between checks.
        while (!done() && clock.Elapsed.TotalSeconds < seconds) { Application.DoEvents(); Thread.Sleep(20); }
        // If time runs out before done holds, this assertion fails the test.
        Assert.True(done());
    }

    /// <summary>
    /// A control of the window; the build doesn't give the tests the program's internals.
    /// </summary>
    static T Get<T>(MainForm form, string name) { return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form); }

    [Fact]
    public void StartSavesTheEditedProfileRunsASessionAndStopEndsIt()
    {
        // The profile is saved before the form is built so that the form loads it. An empty
        // ActiveVillage leaves the Village box unchecked.
        ProfileStore.SaveProfile(new HomeVillageProfile { MinGold = 250000, PetPriority = "Unicorn", ActiveVillage = "" });
        using (var device = new Device())
        using (var form = new MainForm())
        {
            device.Scene("home", "Attack", 40, 820, "Shop", 1460, 820);
            form.Show();
            Assert.Equal("250000", Get<Dictionary<string, Control>>(form, "Fields")["MinGold"].Text);
            Assert.False(Get<CheckBox>(form, "Village").Checked);
            // Waits until the device list has filled in before Start can be pressed.
            Until(() => Get<ComboBox>(form, "Devices").SelectedItem != null);

            ((CheckBox)Get<Dictionary<string, Control>>(form, "Fields")["ClearTombstones"]).Checked = true;
            Get<Dictionary<string, Control>>(form, "Fields")["WallsToUpgrade"].Text = "12";
            Get<CheckBox>(form, "Village").Checked = true;
            // The heading can't be chosen: the pet stays.
            Get<ComboBox>(form, "Pet").SelectedIndex = 0;
            Assert.Equal("Unicorn", Get<ComboBox>(form, "Pet").SelectedItem);

            Get<Button>(form, "Start").PerformClick();
            // The session has to pass home verification; by then Start has saved the edited
            // profile.
            Until(() => Get<TextBox>(form, "Log").Text.Contains("Home Village verified. Starting selected tasks."), 90);
            var saved = ProfileStore.LoadProfile();
            Assert.True(saved.ClearTombstones);
            Assert.Equal(12, saved.WallsToUpgrade);
            Assert.Equal(250000, saved.MinGold);
            // Checking Village saves ActiveVillage as "Home Village".
            Assert.Equal("Home Village", saved.ActiveVillage);
            Assert.Equal("Unicorn", saved.PetPriority);

            // A second click on the running button stops the session. The button returns to
            // "Start" and becomes enabled again.
            Get<Button>(form, "Start").PerformClick();
            Until(() => Get<Button>(form, "Start").Text == "Start" && Get<Button>(form, "Start").Enabled);
            Assert.Contains("Session stopped.", Get<TextBox>(form, "Log").Text);
        }
    }

    [Fact]
    public void StartRefusesANumberThatDoesNotRead()
    {
        using (var device = new Device())
        using (var form = new MainForm())
        {
            form.Show();
            Until(() => Get<ComboBox>(form, "Devices").SelectedItem != null);
            // A non-numeric entry makes Start log a message and leaves the button unchanged, so no
            // session starts.
            Get<Dictionary<string, Control>>(form, "Fields")["MinDark"].Text = "lots";
            Get<Button>(form, "Start").PerformClick();
            Assert.Contains("Min dark needs a whole number.", Get<TextBox>(form, "Log").Text);
            Assert.Equal("Start", Get<Button>(form, "Start").Text);
        }
    }

    [Fact]
    public void StatisticsShowTheChosenRangeAndRefreshOnSave()
    {
        using (var form = new MainForm())
        {
            form.Show();
            // NewSession starts a statistics session. The later save then has to refresh Figures,
            // which Until waits for.
            Get<Button>(form, "NewSession").PerformClick();
            var stats = ProfileStore.LoadStats();
            stats.GoldRaided += 3000; stats.ElixirRaided += 2000; stats.DarkElixirRaided += 40;
            stats.Attacks += 2; stats.WallsUpgraded += 5; stats.TwoStars += 1; stats.ThreeStars += 1;
            ProfileStore.SaveStats(stats);
            // N0 formatting uses the current culture, so the expected strings are formatted the
            // same way.
            Until(() => Get<Label>(form, "Figures").Text.Contains("Gold raided: " + 3000.ToString("N0") + "\n"));
            Assert.Contains("Elixir raided: " + 2000.ToString("N0") + "\nDark elixir raided: 40\nAttacks: 2\nWalls upgraded: 5\nStars: one 0, two 1, three 1", Get<Label>(form, "Figures").Text);
            // No session has run since the statistics session began.
            Assert.Contains("Per hour this session: gold —, elixir —, dark —", Get<Label>(form, "Figures").Text);

            // Range index 2 shows the stored totals from stats, not only the amounts added in this
            // session.
            Get<ComboBox>(form, "Range").SelectedIndex = 2;
            Assert.Contains("Gold raided: " + stats.GoldRaided.ToString("N0") + "\n", Get<Label>(form, "Figures").Text);
            Assert.Contains("Attacks: " + stats.Attacks + "\n", Get<Label>(form, "Figures").Text);
        }
    }

    /// <summary>
    /// Raises one of HomeAttackEngine's events from a worker thread, as a session does.
    /// </summary>
    static void Raise(string name, object value) { Task.Run(() => ((Delegate)typeof(HomeAttackEngine).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).DynamicInvoke(value)).Wait(); }

    [Fact]
    public void ScansAndWallChangesReachTheWindow()
    {
        using (var form = new MainForm())
        {
            form.Show();
            // A null Elixir shows as a dash in the resources label.
            Raise("ResourcesScanned", new VillageResources { Gold = 1500000, DarkElixir = 9000 });
            // WallTargetChanged writes the new target into the WallsToUpgrade field.
            Raise("WallTargetChanged", 3);
            Raise("WallsRemainingScanned", (int?)41);
            Until(() => Get<Label>(form, "WallsLeft").Text == "Walls remaining: 41");
            Assert.Equal("Gold " + 1500000.ToString("N0") + "   Elixir —   Dark elixir " + 9000.ToString("N0"), Get<Label>(form, "Resources").Text);
            Assert.Equal("3", Get<Dictionary<string, Control>>(form, "Fields")["WallsToUpgrade"].Text);
            // A null walls count clears the label.
            Raise("WallsRemainingScanned", null);
            Until(() => Get<Label>(form, "WallsLeft").Text == "");
        }
    }
}
