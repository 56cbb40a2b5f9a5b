using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;

public static partial class HomeAttackEngine
{
    public static readonly string[] Names = new string[0];
    static AttackContext Prepare(Bitmap image, HomeVillageProfile profile, Action<string> report) { throw new NotImplementedException("[deploy]"); }
    static Task Deploy(EmulatorInstance device, AttackContext context, CancellationToken token, Action<string> report) { throw new NotImplementedException("[deploy]"); }
    static Task TickHeroes(AttackContext context, EmulatorInstance device, CancellationToken token, Action<string> report, BattleFrame frame) { throw new NotImplementedException("[deploy]"); }
    static Task AuditDeployment(EmulatorInstance device, AttackContext context, CancellationToken token, Action<string> report) { throw new NotImplementedException("[deploy]"); }
    static void SaveDeploymentFrame(AttackContext context, Bitmap image, string name) { throw new NotImplementedException("[deploy]"); }
    static Point DeploymentPoint(AttackContext context, int n, int total) { throw new NotImplementedException("[deploy]"); }
    static Point CameraPoint(AttackContext context, Point point) { throw new NotImplementedException("[deploy]"); }
    static bool SafeDeployment(Point point) { throw new NotImplementedException("[deploy]"); }
    static Point HeroDeploymentPoint(AttackContext context, int kind) { throw new NotImplementedException("[deploy]"); }
    static PointF RingTilePosition(int side, int index, int total, int percent) { throw new NotImplementedException("[deploy]"); }
    static Point ProjectRing(PointF tile) { throw new NotImplementedException("[deploy]"); }
    static double BorderSpreadRadius(int spread) { throw new NotImplementedException("[deploy]"); }
    static int PatternSpellCount(AttackContext context) { throw new NotImplementedException("[deploy]"); }
    static Point ConfiguredSpellPoint(AttackContext context, int index) { throw new NotImplementedException("[deploy]"); }
    static Point CalibratedSpellPoint(int side, int index) { throw new NotImplementedException("[deploy]"); }
    static List<Rectangle> FindBarSlots(Bitmap image) { throw new NotImplementedException("[deploy]"); }
    static Task<int?> Count(Bitmap image, Rectangle slot, CancellationToken token) { throw new NotImplementedException("[deploy]"); }
    static Rectangle? FindIcon(Bitmap image, int kind) { throw new NotImplementedException("[deploy]"); }
}
