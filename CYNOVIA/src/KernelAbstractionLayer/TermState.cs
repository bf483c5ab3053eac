/*
 * States reported with a term in IMediaEventSink.TermInfo; only active exists.
 */
using System;
using System.Runtime.InteropServices;

namespace CYNOVIA.KernelAbstractionLayer
{
    [ComVisible(true)]
    [Guid("64495FC7-3341-4B4B-9787-2EF0E6D6B02D")]
    public enum TermState
    {
        active
    }
}
