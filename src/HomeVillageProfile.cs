using System;
using System.Collections.Generic;

/// <summary>
/// The home village settings, saved by ProfileStore.
/// </summary>
public sealed class HomeVillageProfile
{
    /// <summary>
    /// MainForm makes a check box for each bool property and a text box for each int and long one.
    /// A property added here appears in the window and is saved on Start.
    /// </summary>
    public bool ClaimClanCastleLoot { get; set; }
    public bool CollectLootCart { get; set; }
    public bool ClearTombstones { get; set; }
    public bool BuildingUpgrades { get; set; }
    public bool LaboratoryUpgrades { get; set; }
    public bool PetUpgrades { get; set; }
    /// <summary>
    /// HomeAttacks is the only toggle on in a new profile.
    /// </summary>
    public bool HomeAttacks { get; set; } = true;
    public bool RankedAttacks { get; set; }
    public bool CollectResources { get; set; }
    public bool StartHelpers { get; set; }
    public bool WallUpgrades { get; set; }
    public bool RequestTroops { get; set; }
    public bool DonateTroops { get; set; }
    public bool DonationOnly { get; set; }
    public bool StopWhenFull { get; set; }
    public bool CheckMinGold { get; set; }
    public bool CheckMinElixir { get; set; }
    public bool CheckMinDark { get; set; }
    public long MinGold { get; set; }
    public long MinElixir { get; set; }
    public long MinDark { get; set; }
    /// <summary>
    /// A storage limit of 0 leaves that resource never ready for building or laboratory upgrades.
    /// </summary>
    public long GoldStorage { get; set; }
    public long ElixirStorage { get; set; }
    public long DarkStorage { get; set; }
    public int WallsToUpgrade { get; set; }
    public int StopWallsAt { get; set; } = 99;
    public int ArmySlot { get; set; } = 1;
    /// <summary>
    /// An empty PetPriority means no pet is chosen. MainForm writes "" when the header or nothing
    /// is selected.
    /// </summary>
    public string PetPriority { get; set; } = "";
    /// <summary>
    /// MainForm checks the village box only for exactly "Home Village" and writes "" when it is
    /// unchecked.
    /// </summary>
    public string ActiveVillage { get; set; } = "Home Village";

    /// <summary>
    /// A bought batch of walls comes off the target, which never drops below zero.
    /// </summary>
    public void RecordWallBatch(int count) { WallsToUpgrade = Math.Max(0, WallsToUpgrade - count); }
}

public sealed class LifetimeStatistics
{
    public long GoldRaided { get; set; }
    public long ElixirRaided { get; set; }
    public long DarkElixirRaided { get; set; }
    public int Attacks { get; set; }
    public int WallsUpgraded { get; set; }
    public int OneStars { get; set; }
    public int TwoStars { get; set; }
    public int ThreeStars { get; set; }
    /// <summary>
    /// History starts empty rather than null for a new object.
    /// </summary>
    public List<StatisticsSample> History { get; set; } = new List<StatisticsSample>();
}

/// <summary>
/// The change in the statistics at one save, tagged with its statistics session.
/// </summary>
public sealed class StatisticsSample
{
    public DateTime AtUtc { get; set; }
    public string Session { get; set; }
    public LifetimeStatistics Values { get; set; }
}
