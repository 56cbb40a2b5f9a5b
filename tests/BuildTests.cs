/*
 * Checks pieces outside the engines: the battle monitor's self test, screen detection on a drawn
 * home screen, saved statistics with their history and range filter, and the per-hour rate.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using Xunit;

public class BuildTests
{
    [Fact]
    public void SelfTestPasses()
    {
        BattleScreenMonitor.SelfTest();
    }

    [Fact]
    public void DrawnHomeScreenReadsAsHomeVillage()
    {
        using (var image = Device.Picture(null, 1600, 900, "Attack", 40, 820, "Shop", 1460, 820))
        using (var png = new MemoryStream())
        {
            image.Save(png, ImageFormat.Png);
            Assert.Equal(GameScreen.HomeVillage, ScreenDetector.Read(png.ToArray(), CancellationToken.None).GetAwaiter().GetResult());
        }
    }

    [Fact]
    public void SavedStatisticsKeepHistoryForEachRange()
    {
        var stats = ProfileStore.LoadStats();
        stats.GoldRaided += 1000; stats.Attacks += 1;
        ProfileStore.SaveStats(stats);
        var saved = ProfileStore.LoadStats();
        // The newest history sample must hold the 1000 added by this save and the current session
        // id.
        var sample = saved.History[saved.History.Count - 1];
        Assert.Equal(1000, sample.Values.GoldRaided);
        Assert.Equal(ProfileStore.CurrentSessionId, sample.Session);

        var now = DateTime.UtcNow;
        Func<double, string, StatisticsSample> at = (days, session) => new StatisticsSample { AtUtc = now.AddDays(-days), Session = session, Values = new LifetimeStatistics { Attacks = 1 } };
        // Samples are 0.1, 3, 20 and 60 days old, plus one dated a day ahead. Range 0 counts only
        // the current session's past sample, 2 returns the stored total 99, 3 counts up to 20 days
        // and 1 counts up to 3 days. The future sample never counts.
        var totals = new LifetimeStatistics { Attacks = 99, History = new List<StatisticsSample> { at(0.1, "this"), at(3, "old"), at(20, "old"), at(60, "old"), at(-1, "this") } };
        Assert.Equal(1, ProfileStore.FilterStatistics(totals, 0, "this", now).Attacks);
        Assert.Equal(99, ProfileStore.FilterStatistics(totals, 2, "this", now).Attacks);
        Assert.Equal(3, ProfileStore.FilterStatistics(totals, 3, "this", now).Attacks);
        Assert.Equal(2, ProfileStore.FilterStatistics(totals, 1, "this", now).Attacks);
    }

    [Fact]
    public void PerHourScalesLootAndRefusesNoRuntime()
    {
        // 12000 in 1800 seconds is 24000 an hour; a negative amount or half a second of runtime
        // gives null.
        Assert.Equal(24000, StatisticsMath.PerHour(12000, TimeSpan.FromSeconds(1800)));
        Assert.Null(StatisticsMath.PerHour(-1, TimeSpan.FromHours(1)));
        Assert.Null(StatisticsMath.PerHour(100, TimeSpan.FromMilliseconds(500)));
    }
}
