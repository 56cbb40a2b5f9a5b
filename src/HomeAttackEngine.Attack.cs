using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;

public static partial class HomeAttackEngine
{
    static Task<bool> ClickUnranked(BattleFrame frame, EmulatorInstance device, CancellationToken token) { throw new NotImplementedException("[attack]"); }
    static Task ClickRanked(BattleFrame frame, EmulatorInstance device, CancellationToken token) { throw new NotImplementedException("[attack]"); }
    static Task<Point?> FindRankedConfirmation(Bitmap image, CancellationToken token) { throw new NotImplementedException("[attack]"); }
    static Task<Point?> FindArmyAttack(Bitmap image, CancellationToken token) { throw new NotImplementedException("[attack]"); }
    static Task<string> ReadAttackCooldown(Bitmap image, CancellationToken token) { throw new NotImplementedException("[attack]"); }
    static Task SelectReward(BattleFrame frame, EmulatorInstance device, CancellationToken token, Action<string> report) { throw new NotImplementedException("[attack]"); }
    static Task<long?> Loot(Bitmap image, int row, CancellationToken token) { throw new NotImplementedException("[attack]"); }
    static string LootAcceptedMessage(long? gold, long? elixir, long? dark) { throw new NotImplementedException("[attack]"); }
    static void ReportStars(Bitmap image, AttackContext context, Action<string> report) { throw new NotImplementedException("[attack]"); }
    static Task TrackRaidedLoot(AttackContext context, Bitmap image, CancellationToken token) { throw new NotImplementedException("[attack]"); }
    static Task<bool> IncreaseBattleSpeed(BattleFrame frame, EmulatorInstance device, CancellationToken token, Action<string> report) { throw new NotImplementedException("[attack]"); }
    static Task<VillageResources> ReadResultLoot(Bitmap image, CancellationToken token) { throw new NotImplementedException("[attack]"); }
    static Task<int> ConfirmResultStars(EmulatorInstance device, int stars, CancellationToken token) { throw new NotImplementedException("[attack]"); }
    static void AddBattleStatistics(LifetimeStatistics stats, VillageResources loot, int stars) { throw new NotImplementedException("[attack]"); }
}
