using System;
using CYNOVIA.Softswitch;

namespace CYNOVIA.Application
{
    /// <summary>
    /// The program's GUI is the console: it prints the kernel's notices and asks for another SIP
    /// port when the configured one is busy.
    /// </summary>
    public class ConsoleGui : IGui
    {
        public void OnCantOpenPort(int udpPort, Action<int> selectedNewPortCallback)
        {
            int port;
            string line;
            do
            {
                Console.WriteLine("SIP port {0} is busy. Enter another port:", udpPort);
                line = Console.ReadLine();
                if (line == null)
                {
                    // no one to ask: the program cannot start
                    Environment.Exit(1);
                }
            }
            while (!int.TryParse(line.Trim(), out port));
            selectedNewPortCallback(port);
        }

        public void OnInstallationIsCorrupt()
        {
            Console.WriteLine("The installation is corrupt: reinstall the program.");
        }

        public void OnLimitedLicense()
        {
            Console.WriteLine("No licence: the program runs with limited calls.");
        }
    }
}
