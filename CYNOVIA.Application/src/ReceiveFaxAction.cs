/*
 * Receives a fax on the session's call into the client's received-fax directory, and completes its
 * operation when the fax operation ends. The file name comes from the optional value attribute,
 * which is kept inside that directory, or is generated from the current time and the caller id. An
 * ObjectDisposedException at the end is only logged, so the step completes without error. Other
 * failures are handed to the operation before its callback runs.
 */
using System;
using System.Xml.Linq;

namespace CYNOVIA.Application
{
    [Action("receivefax")]
    public class ReceiveFaxAction : Action
    {
        public override IAsyncResult BeginExecute(Session session, XElement e, AsyncCallback userCallback)
        {
            Operation op = new Operation(userCallback);
            string receiveFilepath;

            string attr_value=session.GetOptionalAttribute(e, "value");
            if (string.IsNullOrEmpty(attr_value))
            {
                receiveFilepath=System.IO.Path.Combine(Directories.GetApplicationReceivedFaxDirectory(session.ClientData.stringId), GetFaxFileName(session));
            }
            else
            {
                receiveFilepath=GetPathInDirectory(Directories.GetApplicationReceivedFaxDirectory(session.ClientData.stringId), attr_value);
            }

            // The false flag is the value that SendFaxAction passes as true for the same call.
            session.Call.BeginFaxOperation(receiveFilepath, false,
                ar =>
                {
                    try
                    {
                        session.Call.EndFaxOperation(ar);
                    }
                    catch (Exception exc)
                    {
                        if (Logs.GetInnerException(exc) is System.ObjectDisposedException)
                        {
                            Logs.OnException(exc, session, "receiving fax", false);
                        }
                        else
                        {
                            op.OnException(exc);
                        }
                    }
                    // Reached after success and after either catch branch, so the step finishes
                    // once the fax operation ends.
                    op.DoCallback();
                }
            );
            return op;
        }

        public override void EndExecute(IAsyncResult ar)
        {
            Operation.End(ar);
        }

        string GetFaxFileName(Session session)
        {
            DateTime now = DateTime.Now;
            // Example: caller id "12/34" at 09:05:07 gives a name ending in "_090507_12_34.tiff".
            // Slashes become underscores so the caller id cannot add path levels. A null caller id
            // gives a name ending in "_.tiff".
            return string.Format("{0}{1:D2}{2:D2}_{3:D2}{4:D2}{5:D2}_{6}.tiff", now.Year,
                now.Month, now.Day, now.Hour, now.Minute, now.Second, (session.Call.CallerId ?? "").Replace('/', '_').Replace('\\', '_'));
        }

        private static string GetPathInDirectory(string directory, string fileName)
        {
            string basePath = System.IO.Path.GetFullPath(string.IsNullOrEmpty(directory) ? "." : directory);
            if (!basePath.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
            {
                basePath += System.IO.Path.DirectorySeparatorChar;
            }
            string fullPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(basePath, fileName));
            // The test is a case-insensitive prefix check made after full resolution. With
            // directory "faxes", the name "../x.tiff" resolves beside faxes, so the check fails
            // and ArgumentException is thrown.
            if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException(string.Format("fax file '{0}' is outside of the received fax directory", fileName));
            }
            return fullPath;
        }
    }
}
