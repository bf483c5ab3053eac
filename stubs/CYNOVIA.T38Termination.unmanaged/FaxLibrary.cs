// Stand-in for the native library CYNOVIA.T38Termination.unmanaged.dll: its root object, the fax
// library (IFaxLibrary). The fax modem (T.30 over T.38) is not rebuilt: a session moves the bytes
// of its file as plain UDP datagrams (see T38Session), so a fax sent by one call of the program is
// received by another.

using System;
using System.Collections.Generic;

namespace CYNOVIA.T38Termination.unmanaged
{
    public class FaxLibrary : IFaxLibrary
    {
        private readonly List<T38Session> sessions = new List<T38Session>();
        private IFaxLibraryUser user;

        public void Create(IFaxLibraryUser user)
        {
            this.user = user;
        }

        internal void WriteToLog(string objectName, string message, bool isError)
        {
            if (user != null)
            {
                user.WriteToLog("fax", objectName, message, isError, false);
            }
        }

        public IT38Session CreateT38Session(string name, IT38SessionEventHandler eventHandler,
            FaxSessionMode mode, string fileName, string localAddress, int localPort,
            string remoteAddress, int remotePort, string identity, string pageHeaderInfo, bool useEcm)
        {
            T38Session session = new T38Session(this, name, eventHandler, mode, fileName, localPort, remoteAddress, remotePort);
            lock (sessions)
            {
                sessions.Add(session);
            }
            WriteToLog(name, string.Format("{0} session: file '{1}', local port {2}, remote {3}:{4}",
                mode == FaxSessionMode.Send ? "send" : "receive", fileName, localPort, remoteAddress, remotePort), false);
            session.Start();
            return session;
        }

        internal void OnDestroyedSession(T38Session session)
        {
            lock (sessions)
            {
                sessions.Remove(session);
            }
        }

        public void Destroy()
        {
            List<T38Session> open;
            lock (sessions)
            {
                open = new List<T38Session>(sessions);
            }
            foreach (T38Session session in open)
            {
                session.Destroy();
            }
            user = null;
        }

        /// <summary>
        /// Not used by the program.
        /// </summary>
        public IT38Session BeginCreateT38Session(string name, IT38SessionEventHandler eventHandler,
            string localAddress, ref int localPort)
        {
            throw new NotSupportedException("BeginCreateT38Session is not supported by the stand-in");
        }
    }
}
