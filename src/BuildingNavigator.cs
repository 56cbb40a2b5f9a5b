using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;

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

    public static bool Enabled { get { throw new NotImplementedException("[buildings]"); } }
    public static Task<Location> Inspect(Bitmap image, string mode, CancellationToken token) { throw new NotImplementedException("[buildings]"); }
    public static Task<bool> Select(EmulatorInstance device, string building, CancellationToken token, Action<string> report) { throw new NotImplementedException("[buildings]"); }
}

public static class VillageExtrasEngine
{
    public static Task Run(EmulatorInstance device, HomeVillageProfile profile, CancellationToken token, Action<string> report) { throw new NotImplementedException("[buildings]"); }
}
