using System;
using System.Threading;
using CYNOVIA.Softswitch;

namespace CYNOVIA.Application
{
    /// <summary>
    /// The start: creates the softswitch kernel and the application server on it, and runs until
    /// Ctrl+C or the end of standard input.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string settingsFile = args.Length > 0 ? args[0] : "is_al_sip_settings.xml";
            var creator = new SoftswitchKernelCreator();
            SoftswitchKernel ssk = creator.CreateSync(settingsFile, "CYNOVIA", null, null, false, new ConsoleGui());
            Console.WriteLine("CYNOVIA started. Ctrl+C or the end of input stops it.");

            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            new Thread(() => { while (Console.ReadLine() != null) { } stop.Set(); }) { IsBackground = true }.Start();
            stop.WaitOne();

            creator.Dispose();
            return 0;
        }
    }
}
