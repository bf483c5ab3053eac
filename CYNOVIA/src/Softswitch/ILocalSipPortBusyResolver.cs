/*
 * Declares a hook for reacting when a UDP port cannot be opened.
 */
using System;

namespace CYNOVIA.Softswitch
{
    public interface ILocalSipPortBusyResolver
    {
        /// <summary>
        /// The callback receives the replacement port number that the implementation chooses.
        /// </summary>
        void OnCantOpenPort(int udpPort, Action<int> selectedNewPortCallback);
    }
}
