using System;
using System.Threading;
using System.Threading.Tasks;

public static class BuilderUpgradeEngine
{
    public static int ReadyResources(HomeVillageProfile profile, VillageResources resources) { throw new NotImplementedException("[upgrades]"); }
    public static Task Run(EmulatorInstance device, HomeVillageProfile profile, CancellationToken token, Action<string> report) { throw new NotImplementedException("[upgrades]"); }
}

public static class LaboratoryUpgradeEngine
{
    public static Task Run(EmulatorInstance device, HomeVillageProfile profile, CancellationToken token, Action<string> report) { throw new NotImplementedException("[upgrades]"); }
}
