/*
 * Checks the startup, reconnect and display routines through their public entry points. Each test
 * draws screens into its own scenes folder, maps tap rectangles to the next scene, sets the
 * current scene, then checks which scene is showing and what was reported.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using Xunit;

public class DeviceTests
{
    [Fact]
    public void StartupTapsReturnHomeAndVerifiesHome()
    {
        using (var device = new Device())
        {
            device.Scene("home", "Attack", 40, 820, "Shop", 1460, 820);
            device.Scene("results", "Victory", 700, 300, "Return Home", 700, 780);
            // A tap inside 600..1000 by 740..860, where Return Home is drawn, switches to the home
            // scene.
            device.Tap("results", new Rectangle(600, 740, 400, 120), "home");
            device.Show("results");
            var reports = new List<string>();
            HomeAttackEngine.EnsureHomeVillageAtStartup(device.Instance, CancellationToken.None, reports.Add).Wait();
            Assert.Equal("home", device.Current);
            Assert.Contains("Home Village verified. Starting selected tasks.", reports);
        }
    }

    [Fact]
    public void ReconnectDialogRaisesAndReloadResumes()
    {
        using (var device = new Device())
        {
            device.Scene("home", "Attack", 40, 820, "Shop", 1460, 820);
            device.Scene("lost", "Connection lost", 600, 350, "Reload", 740, 560);
            device.Tap("lost", new Rectangle(700, 530, 200, 100), "home");
            device.Show("lost");
            // Wait() wraps the SessionDisconnectedException in an AggregateException; rethrowing
            // the inner exception lets Assert.Throws match the exact type.
            Assert.Throws<SessionDisconnectedException>(() => { try { HomeAttackEngine.Capture(device.Instance, CancellationToken.None).Wait(); } catch (AggregateException e) { throw e.InnerException; } });
            var reports = new List<string>();
            // Reload is drawn inside the tap box at 700..900 by 530..630, so resuming has to tap
            // there to reach home.
            SessionRecovery.ReloadAndResume(device.Instance, CancellationToken.None, reports.Add).Wait();
            Assert.Equal("home", device.Current);
            Assert.Contains("Clash of Clans reloaded. Resuming session.", reports);
        }
    }

    [Fact]
    public void DisplaySizeAndClosedGameAreHandled()
    {
        using (var device = new Device())
        {
            // A 1280x720 home scene makes RequireBattleDisplay fail with a message naming
            // 1600x900.
            device.Scene("home", null, 1280, 720);
            var error = Assert.Throws<AggregateException>(() => EmulatorEngine.RequireBattleDisplay(device.Instance, CancellationToken.None).Wait());
            Assert.Contains("1600x900", error.InnerException.Message);

            // The stopped file marks the game as closed. Without it, the reopen call returns
            // false; with it, the call returns true and deletes the file; a third call is false
            // again.
            string stopped = Path.Combine(device.Folder, "stopped");
            Assert.False(EmulatorEngine.ReopenClashIfClosed(device.Instance, CancellationToken.None, _ => { }).Result);
            File.WriteAllText(stopped, "");
            Assert.True(EmulatorEngine.ReopenClashIfClosed(device.Instance, CancellationToken.None, _ => { }).Result);
            Assert.False(File.Exists(stopped));
            Assert.False(EmulatorEngine.ReopenClashIfClosed(device.Instance, CancellationToken.None, _ => { }).Result);
        }
    }
}
