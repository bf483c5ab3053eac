/*
 * Callbacks for a user interface: a UDP port that can't be opened, a corrupt installation and a
 * limited license; hidden from COM.
 */
using System;
using System.Runtime.InteropServices;

namespace CYNOVIA.Softswitch
{
    [ComVisible(false)]
    public interface IGui
    {
        void OnCantOpenPort(int udpPort, Action<int> selectedNewPortCallback);
        void OnInstallationIsCorrupt();
        void OnLimitedLicense();
    }
}
