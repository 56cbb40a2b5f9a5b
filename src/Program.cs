using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

static class Program
{
    /// <summary>
    /// --self-test runs the screen and rotation checks, --inspect FILE OUT writes a screenshot's
    /// diagnostics, --monitor follows the first device's battles on the console; no switch opens
    /// the main window.
    /// </summary>
    [STAThread]
    static int Main(string[] args)
    {
        if (args.Length == 1 && args[0] == "--self-test")
        {
            BattleScreenMonitor.SelfTest();
            Console.WriteLine("Self-test passed.");
            return 0;
        }
        if (args.Length == 3 && args[0] == "--inspect")
        {
            HomeAttackEngine.Inspect(args[1], args[2]).GetAwaiter().GetResult();
            return 0;
        }
        if (args.Length == 1 && args[0] == "--monitor")
        {
            using (var stop = new CancellationTokenSource())
            {
                Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Cancel(); };
                var device = EmulatorEngine.ListInstances(stop.Token).GetAwaiter().GetResult().FirstOrDefault();
                if (device == null) { Console.Error.WriteLine("No emulator instance found."); return 1; }
                try { BattleScreenMonitor.Run(device, stop.Token, Console.WriteLine).GetAwaiter().GetResult(); }
                catch (OperationCanceledException) { }
                return 0;
            }
        }
        Application.EnableVisualStyles();
        Application.Run(new MainForm());
        return 0;
    }
}
