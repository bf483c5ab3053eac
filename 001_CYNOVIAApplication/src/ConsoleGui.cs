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
            Console.WriteLine("SIP port {0} is busy. Enter another port:", udpPort);
            string line = Console.ReadLine();
            int port;
            if (line != null && int.TryParse(line.Trim(), out port))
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
