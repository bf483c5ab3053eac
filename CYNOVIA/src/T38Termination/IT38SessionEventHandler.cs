/*
 * COM callback that reports a session's destruction, whether it succeeded, and a cause text.
 */
using System;
using System.Runtime.InteropServices;

namespace CYNOVIA.T38Termination
{
    [Guid("A402F341-CB07-4c9a-B11E-DE2643C9B19F")]
    [ComVisible(true)]
    public interface IT38SessionEventHandler
    {
        void OnDestroyed(bool suceeded, string cause);
    }
}
