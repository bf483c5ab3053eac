using System;
using System.Runtime.InteropServices;

namespace CYNOVIA.KernelAbstractionLayer
{
    /// <summary>
    /// Direction of a term in a context: input is what the term receives (ReceiveOnly), output what it sends.
    /// </summary>
    [ComVisible(true)]
    [Guid("045A72D4-91ED-4AB6-B02E-09E3D34E9B16")]
    public enum TermDirection
    {
        neither,
        input,
        output,
        both
    }
}
