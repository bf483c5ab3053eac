// Stand-in for the native library CYNOVIA.SIP.unmanaged.dll: the UDP relay of its media engine
// (IMediaGateway.CreateUdpProxy), used to pass T.38 between two calls.

using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace CYNOVIA.SIP.unmanaged
{
    /// <summary>
    /// Two local UDP ports: what side 1 receives is sent from side 2 to the remote end of side 2,
    /// and back. Datagrams for a side whose remote end is not known yet are dropped.
    /// </summary>
    public class UdpProxy : IUdpProxy
    {
        private readonly MediaEngine engine;
        private readonly string name;
        private readonly object sync = new object();
        private Socket socket1;
        private Socket socket2;
        private IPEndPoint remote1;
        private IPEndPoint remote2;
        private Thread thread;
        private volatile bool destroyed = false;

        internal UdpProxy(MediaEngine engine, string name)
        {
            this.engine = engine;
            this.name = name;
        }

        public override string ToString()
        {
            return name;
        }

        public void Connect1(string remoteAddress, int remotePort, out string localAddress, out int localPort)
        {
            lock (sync)
            {
                remote1 = engine.gateway.Resolve(remoteAddress, remotePort);
                socket1 = engine.OpenRtpSocket(out localPort);
                localAddress = engine.GetLocalAddress(null, remoteAddress);
            }
            Start();
        }

        public void BeginConnect2(string remoteHost, out string localAddress, out int localPort)
        {
            lock (sync)
            {
                socket2 = engine.OpenRtpSocket(out localPort);
                localAddress = engine.GetLocalAddress(null, remoteHost);
            }
            Start();
        }

        public void EndConnect2(string remoteAddress, int remotePort)
        {
            lock (sync)
            {
                remote2 = engine.gateway.Resolve(remoteAddress, remotePort);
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
                engine.OnDestroyedUdpProxy(this);
                if (socket1 != null)
                {
                    socket1.Close();
                }
                if (socket2 != null)
                {
                    socket2.Close();
                }
            }
        }

        private void Start()
        {
            lock (sync)
            {
                if (thread != null)
                {
                    return;
                }
                thread = new Thread(Relay);
                thread.IsBackground = true;
                thread.Name = name;
                thread.Start();
            }
        }

        private void Relay()
        {
            byte[] buffer = new byte[65536];
            while (!destroyed)
            {
                List<Socket> readable = new List<Socket>();
                lock (sync)
                {
                    if (socket1 != null)
                    {
                        readable.Add(socket1);
                    }
                    if (socket2 != null)
                    {
                        readable.Add(socket2);
                    }
                }
                try
                {
                    Socket.Select(readable, null, null, 200000);
                    foreach (Socket s in readable)
                    {
                        EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                        int n = s.ReceiveFrom(buffer, ref from);
                        Socket to;
                        IPEndPoint remote;
                        lock (sync)
                        {
                            to = s == socket1 ? socket2 : socket1;
                            remote = s == socket1 ? remote2 : remote1;
                        }
                        if (to != null && remote != null)
                        {
                            to.SendTo(buffer, n, SocketFlags.None, remote);
                        }
                    }
                }
                catch (SocketException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }
    }
}
