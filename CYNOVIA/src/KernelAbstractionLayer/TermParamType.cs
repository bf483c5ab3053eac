using System;
using System.Runtime.InteropServices;

namespace CYNOVIA.KernelAbstractionLayer
{
    /// <summary>
    /// Names of the parameters of <see cref="ITerm.GetParam"/>, parsed without regard to case.
    /// </summary>
    [ComVisible(true)]
    [Guid("7B5E4CDE-0E05-4285-B867-A1B15D30A5BA")]
    public enum TermParamType
    {
        called,
        cid,
        direction,
        redirectedNumber,
        state,
        description,
        headsetAddressOut
    }
}
