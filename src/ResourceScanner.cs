using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;

public static class ResourceScanner
{
    public static VillageResources ReadHud(Bitmap image) { throw new NotImplementedException("[home]"); }
    public static VillageResources ReadVisibleHud(Bitmap image) { throw new NotImplementedException("[home]"); }
    public static Task<VillageResources> Scan(EmulatorInstance device, CancellationToken token) { throw new NotImplementedException("[home]"); }
}
