using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;

/// <summary>
/// One emulator reached through adb, named by its serial.
/// </summary>
public sealed class EmulatorInstance
{
    public string Serial { get; set; }
    public override string ToString() { return Serial; }
}

public enum GameScreen { Unknown, HomeVillage, EnemyPreview, Battle, Results, Reward, Army, Matchmaking, Dialog }

/// <summary>
/// One captured screen with its text and the screen it shows. Disposing frees the image.
/// </summary>
public sealed class BattleFrame : IDisposable
{
    public Bitmap Image { get; set; }
    public Windows.Media.Ocr.OcrResult Text { get; set; }
    public GameScreen Screen { get; set; }
    public Point? ReturnHome { get; set; }
    public void Dispose() { if (Image != null) Image.Dispose(); }
}

/// <summary>
/// Gold, elixir and dark elixir read from a screen; null is unread. BlockingDialog marks a
/// resource scan that found the home village covered.
/// </summary>
public sealed class VillageResources
{
    public long? Gold { get; set; }
    public long? Elixir { get; set; }
    public long? DarkElixir { get; set; }
    public bool BlockingDialog { get; set; }
}

public sealed class CameraTransform
{
    public double Scale { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public double Error { get; set; }
}

public sealed class CameraSample
{
    public int X { get; set; }
    public int Y { get; set; }
    public Color Color { get; set; }
}

public sealed class WallPanel
{
    public int Level { get; set; }
    public int Count { get; set; }
    public bool CanAdd { get; set; }
    public bool CanUpgradeMore { get; set; }
    public long Gold { get; set; }
    public long Elixir { get; set; }
    public bool GoldRed { get; set; }
    public bool ElixirRed { get; set; }
}

public sealed class ArmySlotSession
{
    public bool Applied { get; set; }
    public int AppliedSlot { get; set; }
    public bool HomeCameraPrepared { get; set; }
}

/// <summary>
/// Everything one battle's deployment and tracking keep.
/// </summary>
public sealed class AttackContext
{
    public HomeVillageProfile Profile { get; set; }
    public bool Calibrated { get; set; }
    public int Side { get; set; }
    public int Spread { get; set; }
    public string Strategy { get; set; }
    public double CameraScale { get; set; } = 1;
    public double CameraX { get; set; }
    public double CameraY { get; set; }
    public double DeploymentScale { get; set; } = 1;
    public List<HeroTimer> Heroes { get; set; } = new List<HeroTimer>();
    public long? InitialGold { get; set; }
    public long? InitialElixir { get; set; }
    public long? InitialDark { get; set; }
    public long? GoldEarned { get; set; }
    public long? ElixirEarned { get; set; }
    public long? DarkEarned { get; set; }
    public int Stars { get; set; }
    public int DeploymentAudits { get; set; }
    public long LastDeploymentAudit { get; set; }
    public Stopwatch Clock { get; set; } = new Stopwatch();
}

/// <summary>
/// A hero in the troop bar; Kind is its index in HomeAttackEngine.Names. AbilityAt is the time on
/// the attack's Clock (ms) when its ability is due: set when the hero is deployed, cleared once used.
/// </summary>
public sealed class HeroTimer
{
    public int Kind { get; set; }
    public Rectangle Slot { get; set; }
    public long? AbilityAt { get; set; }
}

/// <summary>
/// Counts completed attacks from the screens seen and names the side of the next one.
/// </summary>
public sealed class AttackRotation
{
    public static readonly string[] Sides = { "Southwest", "Northwest", "Northeast", "Southeast" };
    public long Completed { get; set; }
    public string Side { get { return Sides[HomeAttackEngine.AttackSideFor(Completed)]; } }
    bool battle;

    /// <summary>
    /// True when a Results screen follows a Battle: that attack is counted once.
    /// </summary>
    public bool Observe(GameScreen screen)
    {
        if (screen == GameScreen.Battle) battle = true;
        if (screen != GameScreen.Results || !battle) return false;
        battle = false;
        Completed++;
        return true;
    }
}

public sealed class WallConfirmationException : Exception
{
    public WallConfirmationException(string message) : base(message) { }
}

public sealed class LicenseExpiredException : Exception
{
    public LicenseExpiredException() : base("The licence has expired.") { }
}
