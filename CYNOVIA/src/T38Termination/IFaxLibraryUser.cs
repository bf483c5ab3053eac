/*
 * COM callback through which the fax library passes log lines, each flagged as an error or a
 * warning.
 */
using System;
using System.Runtime.InteropServices;

namespace CYNOVIA.T38Termination
{
    [Guid("79BC6324-9B4E-4e2b-9B65-D70B12974E56")]
    [ComVisible(true)]
    public interface IFaxLibraryUser
    {
        void WriteToLog(string module, string objectName, string message, bool isError, bool isWarning);
    }
}
