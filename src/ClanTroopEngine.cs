using System;
using System.Threading;
using System.Threading.Tasks;

public static class ClanTroopEngine
{
    public static void BeginSession(string serial) { throw new NotImplementedException("[clan]"); }
    public static Task Run(EmulatorInstance device, HomeVillageProfile profile, CancellationToken token, Action<string> report) { throw new NotImplementedException("[clan]"); }
    public static Task RunDonationOnly(EmulatorInstance device, CancellationToken token, Action<string> report) { throw new NotImplementedException("[clan]"); }
}
