/*
 * Sends the fax file named by the value attribute over the session's call, resolving the name
 * inside the client's fax directory. The path is checked before the fax operation starts, so a
 * name outside the directory throws from BeginExecute itself. Failures of the fax operation are
 * handed to the operation, and its callback then runs in either case.
 */
using System;
using System.Xml.Linq;

namespace CYNOVIA.Application
{
    [Action("sendfax")]
    public class SendFaxAction : Action
    {
        const string attr_value = "value";

        public override IAsyncResult BeginExecute(Session session, XElement e, AsyncCallback userCallback)
        {
            Operation op = new Operation(userCallback);
            string operationPath = GetPathInDirectory(Directories.GetApplicationFaxDirectory(session.ClientData.stringId), session.GetAttribute(e, attr_value));
            // The true flag is the value that ReceiveFaxAction passes as false.
            session.Call.BeginFaxOperation(operationPath, true,
                ar =>
                {
                    try
                    {
                        session.Call.EndFaxOperation(ar);
                    }
                    catch (Exception exc)
                    {
                        op.OnException(exc);
                    }
                    op.DoCallback();
                }
                );
            return op;
        }

        public override void EndExecute(IAsyncResult ar)
        {
            Operation.End(ar);
        }

        /// <summary>
        /// Example: directory "fax" with name "sub/a.tiff" gives a full path under fax/. The name
        /// "../a.tiff" resolves outside that directory and throws ArgumentException.
        /// </summary>
        private static string GetPathInDirectory(string directory, string fileName)
        {
            string basePath = System.IO.Path.GetFullPath(string.IsNullOrEmpty(directory) ? "." : directory);
            if (!basePath.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
            {
                basePath += System.IO.Path.DirectorySeparatorChar;
            }
            string fullPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(basePath, fileName));
            if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException(string.Format("fax file '{0}' is outside of the fax directory", fileName));
            }
            return fullPath;
        }
    }
}
