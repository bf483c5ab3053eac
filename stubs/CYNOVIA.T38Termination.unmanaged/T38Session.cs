// Stand-in for the native library CYNOVIA.T38Termination.unmanaged.dll: a fax session
// (IT38Session). In place of the fax modem, a sending session sends the bytes of its file as UDP
// datagrams to the remote address and port and ends them with an empty datagram; a receiving
// session writes the datagrams it gets into its file until the empty one. A missing file, or no
// datagram for NothingReceivedTimeoutMs, ends the session with a failure. The end is reported to
// the event handler from PollEvents, on the thread that calls it.

using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace CYNOVIA.T38Termination.unmanaged
{
    public class T38Session : IT38Session
    {
        /// <summary>
        /// The size of the datagrams sent, as a=T38FaxMaxDatagram of the local SDP.
        /// </summary>
        private const int DatagramSize = 400;
        private const int NothingReceivedTimeoutMs = 5000;

        private readonly FaxLibrary library;
        private readonly string name;
        private readonly IT38SessionEventHandler eventHandler;
        private readonly FaxSessionMode mode;
        private readonly string fileName;
        private readonly int localPort;
        private readonly string remoteAddress;
        private readonly int remotePort;
        private readonly object sync = new object();
        private Socket socket;
        private FileStream file;
        private volatile bool destroyed = false;
        private volatile bool finished = false;
        private bool succeeded;
        private string cause;
        private bool reported = false;

        internal T38Session(FaxLibrary library, string name, IT38SessionEventHandler eventHandler, FaxSessionMode mode,
            string fileName, int localPort, string remoteAddress, int remotePort)
        {
            this.library = library;
            this.name = name;
            this.eventHandler = eventHandler;
            this.mode = mode;
            this.fileName = fileName;
            this.localPort = localPort;
            this.remoteAddress = remoteAddress;
            this.remotePort = remotePort;
        }

        public override string ToString()
        {
            return name;
        }

        /// <summary>
        /// Opens the local port and starts sending or receiving on a thread of its own.
        /// </summary>
        internal void Start()
        {
            try
            {
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                // Mono turns address reuse on for new sockets: two sessions must not share a port
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false);
                socket.Bind(new IPEndPoint(IPAddress.Any, localPort));
            }
            catch (Exception exc)
            {
                Finish(false, string.Format("cannot open local port {0}: {1}", localPort, exc.Message));
                return;
            }
            Thread thread = new Thread(mode == FaxSessionMode.Send ? (ThreadStart)Send : Receive);
            thread.IsBackground = true;
            thread.Name = name;
            thread.Start();
        }

        private void Send()
        {
            byte[] bytes;
            try
            {
                bytes = File.ReadAllBytes(fileName);
            }
            catch (Exception exc)
            {
                Finish(false, string.Format("cannot read file '{0}': {1}", fileName, exc.Message));
                return;
            }
            try
            {
                IPAddress ip;
                if (!IPAddress.TryParse(remoteAddress, out ip))
                {
                    ip = Array.Find(Dns.GetHostAddresses(remoteAddress), a => a.AddressFamily == AddressFamily.InterNetwork);
                }
                IPEndPoint remote = new IPEndPoint(ip, remotePort);
                for (int offset = 0; offset < bytes.Length && !destroyed; offset += DatagramSize)
                {
                    socket.SendTo(bytes, offset, Math.Min(DatagramSize, bytes.Length - offset), SocketFlags.None, remote);
                    // paced, so that the receiver's socket buffer is not overrun
                    Thread.Sleep(1);
                }
                socket.SendTo(new byte[0], remote);
            }
            catch (Exception exc)
            {
                if (!destroyed)
                {
                    Finish(false, string.Format("cannot send to {0}:{1}: {2}", remoteAddress, remotePort, exc.Message));
                }
                return;
            }
            Finish(true, string.Format("sent {0} bytes of '{1}'", bytes.Length, fileName));
        }

        private void Receive()
        {
            byte[] buffer = new byte[65536];
            long received = 0;
            try
            {
                socket.ReceiveTimeout = NothingReceivedTimeoutMs;
                while (!destroyed)
                {
                    EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    int n;
                    try
                    {
                        n = socket.ReceiveFrom(buffer, ref from);
                    }
                    catch (SocketException exc)
                    {
                        if (exc.SocketErrorCode != SocketError.TimedOut && exc.SocketErrorCode != SocketError.WouldBlock)
                        {
                            throw;
                        }
                        CloseFile();
                        Finish(false, received == 0 ? "nothing received" : string.Format("nothing received after {0} bytes", received));
                        return;
                    }
                    if (n == 0)
                    {
                        CloseFile();
                        Finish(received != 0, received != 0 ? string.Format("received {0} bytes into '{1}'", received, fileName) : "nothing received");
                        return;
                    }
                    lock (sync)
                    {
                        if (destroyed)
                        {
                            return;
                        }
                        if (file == null)
                        {
                            file = new FileStream(fileName, FileMode.Create, FileAccess.Write);
                        }
                        file.Write(buffer, 0, n);
                    }
                    received += n;
                }
            }
            catch (Exception exc)
            {
                CloseFile();
                if (!destroyed)
                {
                    Finish(false, string.Format("cannot receive into '{0}': {1}", fileName, exc.Message));
                }
            }
        }

        private void CloseFile()
        {
            lock (sync)
            {
                if (file != null)
                {
                    file.Close();
                    file = null;
                }
            }
        }

        private void Finish(bool succeeded, string cause)
        {
            lock (sync)
            {
                this.succeeded = succeeded;
                this.cause = cause;
                finished = true;
            }
        }

        public void PollEvents()
        {
            bool report;
            lock (sync)
            {
                report = finished && !reported && !destroyed;
                reported = reported || report;
            }
            if (report)
            {
                library.WriteToLog(name, "session ended: " + cause, !succeeded);
                eventHandler.OnDestroyed(succeeded, cause);
            }
        }

        public void Destroy()
        {
            lock (sync)
            {
                if (destroyed)
                {
                    return;
                }
                destroyed = true;
                if (socket != null)
                {
                    socket.Close();
                }
                if (file != null)
                {
                    file.Close();
                    file = null;
                }
            }
            library.OnDestroyedSession(this);
        }

        /// <summary>
        /// Not used by the program.
        /// </summary>
        public void EndCreate(FaxSessionMode mode, string fileName, string remoteAddress, int remotePort, string identity, string pageHeaderInfo, bool useEcm)
        {
            throw new NotSupportedException("EndCreate is not supported by the stand-in");
        }
    }
}
