/*
 * COM-visible enum, with a fixed Guid, that chooses whether a fax session sends or receives.
 */
using System;
using System.Runtime.InteropServices;

namespace CYNOVIA.T38Termination
{
    [Guid("3A76A03E-6E93-49c0-8FCA-57AEB74FA665")]
    [ComVisible(true)]
    public enum FaxSessionMode { Send, Receive }
}
