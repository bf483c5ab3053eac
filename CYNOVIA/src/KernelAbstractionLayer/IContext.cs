using System;
using System.Runtime.InteropServices;

namespace CYNOVIA.KernelAbstractionLayer
{
    /// <summary>
    /// A context (bridge or conference) as the media control client sees it.
    /// </summary>
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("1424D611-F1BC-4C07-883F-37578E85D4F0")]
    public interface IContext
    {
    }
}
