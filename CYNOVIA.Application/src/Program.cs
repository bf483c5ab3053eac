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
            ApplicationServer applicationServer = null;
            // made as soon as the kernel is created, on the processor thread before the first SIP
            // event is handled, so that a call arriving during the start finds it subscribed
            creator.BeginGetSSK(ar => applicationServer = new ApplicationServer(creator.EndGetSSK(ar)));
            creator.CreateSync(settingsFile, "CYNOVIA", null, null, false, new ConsoleGui());
            Console.WriteLine("CYNOVIA started. Ctrl+C or the end of input stops it.");

            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            new Thread(() => { while (Console.ReadLine() != null) { } stop.Set(); }) { IsBackground = true }.Start();
            stop.WaitOne();

            // sessions live on the processor thread, so they are ended there
            RunOnProcessor(() => applicationServer.Dispose());
            creator.Dispose();
            return 0;
        }

        /// <summary>Runs the action on the processor thread, waits for it and throws what it threw.</summary>
        public static void RunOnProcessor(CYNOVIA.Action action)
        {
            var done = new ManualResetEvent(false);
            Exception error = null;
            StaticObjects.Processor.Enqueue(() => { try { action(); } catch (Exception exc) { error = exc; } finally { done.Set(); } });
            done.WaitOne();
            if (error != null)
                throw error;
        }
    }
}
