// Stand-in for the native library CYNOVIA.SIP.unmanaged.dll: its media engine. The gateway
// forwards its term-creation members (CreateLocalRTPTerm..., CreateLocalPlayer,
// CreateLocalTtsPlayer, CreateLocalRecorderWAVPCMA, CreateLocalSpeechRecognizer, CreateUdpProxy,
// LockMedia, UnlockMedia) here, and calls HandleEvents from its own HandleEvents.

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using CYNOVIA.RFC2327;

namespace CYNOVIA.SIP.unmanaged
{
    /// <summary>
    /// Terms, the connections between them and a clock thread that every 20 ms lets each term
    /// produce a frame, mixes for each term the frames of the terms connected to it (sum of the
    /// 16-bit linear samples, clipped) and lets it consume the mix. Callbacks into managed code are
    /// queued and made from HandleEvents only.
    /// </summary>
    public class MediaEngine : IDisposable
    {
        private const int FrameSamples = 160;
        private const int FrameMs = 20;
        private const int RtpMinPort = 20000;
        private const int RtpMaxPort = 30000;

        private class Connection
        {
            public MediaTerm Source;
            public MediaTerm Destination;
            public bool RxOrTx;
        }

        internal readonly MediaGateway gateway;
        /// <summary>
        /// Guards the terms and connections; held by the clock thread during a tick and by LockMedia.
        /// </summary>
        internal readonly object sync = new object();
        private readonly List<MediaTerm> terms = new List<MediaTerm>();
        private readonly List<Connection> connections = new List<Connection>();
        private readonly List<UdpProxy> udpProxies = new List<UdpProxy>();
        private readonly Queue<Action> events = new Queue<Action>();
        private readonly Thread clockThread;
        private volatile bool isDisposed = false;
        private int nextRtpPort = RtpMinPort;

        public MediaEngine(MediaGateway gateway)
        {
            this.gateway = gateway;
            clockThread = new Thread(RunClock);
            clockThread.IsBackground = true;
            clockThread.Name = "media clock";
            clockThread.Start();
        }

        #region term creation (forwarded by the gateway)

        public ILocalRTPTerm CreateLocalRTPTermOnRemoteSDPOffer(string name, ISettings settings, IRFC2833EventHandler eventHandler,
            ISessionDescription remoteOffer, MediaDirection localMediaDirectionConstraint,
            int echoCancellerTail, int echoCancellerLatency,
            PayloadType forcedPayloadType, PayloadType desiredPayloadType)
        {
            RtpSdp offer = RtpSdp.Parse(remoteOffer.GetText());
            if (offer == null)
            {
                throw new COMException("SDP offer has no audio stream");
            }
            RtpTerm term = new RtpTerm(this, name, eventHandler, GetLocalAddress(settings, offer.Address), localMediaDirectionConstraint);
            try
            {
                term.AnswerRemoteOffer(offer, forcedPayloadType, desiredPayloadType);
            }
            catch
            {
                term.Destroy();
                throw;
            }
            AddTerm(term);
            return term;
        }

        public ILocalRTPTerm CreateLocalRTPTermOnLocalSDPOffer(string name, ISettings settings, IRFC2833EventHandler eventHandler,
            MediaDirection localMediaDirection, int echoCancellerTail, int echoCancellerLatency,
            PayloadType forcedPayloadType, PayloadType desiredPayloadType)
        {
            RtpTerm term = new RtpTerm(this, name, eventHandler, GetLocalAddress(settings, null), localMediaDirection);
            term.MakeLocalOffer(forcedPayloadType, desiredPayloadType);
            AddTerm(term);
            return term;
        }

        /// <summary>
        /// The payload type is not used: terms exchange linear samples.
        /// </summary>
        public ILocalMediaTerm CreateLocalPlayer(string name, ISettings settings, string descriptor, int repeatCount,
            PayloadType payloadType, IPlayerEventHandler eventHandler)
        {
            PlayerTerm term = new PlayerTerm(this, name, repeatCount, eventHandler);
            short[] sound = null;
            string error = null;
            try
            {
                sound = PlayerTerm.ReadDescriptor(descriptor);
            }
            catch (Exception exc)
            {
                error = exc.Message;
            }
            lock (sync)
            {
                if (sound != null)
                {
                    term.SetSound(sound);
                }
                else
                {
                    term.Fail(error);
                }
                AddTerm(term);
            }
            return term;
        }

        public ILocalMediaTerm CreateLocalTtsPlayer(string name, ISettings settings, string text, string voiceToken,
            PayloadType payloadType, IPlayerEventHandler eventHandler)
        {
            TtsPlayerTerm term = new TtsPlayerTerm(this, name, text, voiceToken, eventHandler);
            AddTerm(term);
            return term;
        }

        public ILocalMediaTerm CreateLocalRecorderWAVPCMA(string name, ISettings settings, string fileName)
        {
            RecorderTerm term = new RecorderTerm(this, name, fileName);
            AddTerm(term);
            return term;
        }

        public ILocalMediaTerm CreateLocalSpeechRecognizer(string name, ISettings settings, string commandListName,
            string sourceDescriptor, ISpeechRecognitionEventHandler eventHandler)
        {
            SpeechRecognizerTerm term = new SpeechRecognizerTerm(this, name);
            AddTerm(term);
            return term;
        }

        public IUdpProxy CreateUdpProxy(string name)
        {
            UdpProxy proxy = new UdpProxy(this, name);
            lock (sync)
            {
                udpProxies.Add(proxy);
            }
            return proxy;
        }

        internal void OnDestroyedUdpProxy(UdpProxy proxy)
        {
            lock (sync)
            {
                udpProxies.Remove(proxy);
            }
        }

        /// <summary>
        /// Holds the clock between two ticks, so that several connection changes take effect at once.
        /// </summary>
        public void LockMedia(string ident)
        {
            Monitor.Enter(sync);
        }

        public void UnlockMedia(string ident)
        {
            Monitor.Exit(sync);
        }

        #endregion

        #region events

        /// <summary>
        /// Queues a callback into managed code; it is made from HandleEvents.
        /// </summary>
        internal void Post(Action callback)
        {
            lock (events)
            {
                events.Enqueue(callback);
            }
        }

        /// <summary>
        /// Makes the queued callbacks (player ends, RFC 2833 digits, first RTP packets, log lines);
        /// called by the gateway's HandleEvents on the processor thread.
        /// </summary>
        public void HandleEvents()
        {
            while (true)
            {
                Action callback;
                lock (events)
                {
                    if (events.Count == 0)
                    {
                        return;
                    }
                    callback = events.Dequeue();
                }
                try
                {
                    callback();
                }
                catch (Exception exc)
                {
                    WriteToLog(LogLevel.Error, "media engine", string.Format("media event handler failed: {0}", exc));
                }
            }
        }

        /// <summary>
        /// A log line of the module ms; the gateway writes it from HandleEvents.
        /// </summary>
        internal void WriteToLog(LogLevel level, string objectName, string message)
        {
            gateway.WriteToLog(LogModule.ms, objectName, level, message);
        }

        #endregion

        #region terms and connections

        private void AddTerm(MediaTerm term)
        {
            lock (sync)
            {
                terms.Add(term);
            }
        }

        internal void RemoveTerm(MediaTerm term)
        {
            lock (sync)
            {
                terms.Remove(term);
                connections.RemoveAll(c => c.Source == term || c.Destination == term);
            }
        }

        internal void CreateConnection(MediaTerm source, MediaTerm destination, bool rxOrTx)
        {
            lock (sync)
            {
                if (!connections.Exists(c => c.Source == source && c.Destination == destination && c.RxOrTx == rxOrTx))
                {
                    connections.Add(new Connection { Source = source, Destination = destination, RxOrTx = rxOrTx });
                }
            }
        }

        internal void DestroyConnection(MediaTerm source, MediaTerm destination, bool rxOrTx)
        {
            lock (sync)
            {
                connections.RemoveAll(c => c.Source == source && c.Destination == destination && c.RxOrTx == rxOrTx);
            }
        }

        internal void DestroyAllConnections(MediaTerm term)
        {
            lock (sync)
            {
                connections.RemoveAll(c => c.Source == term || c.Destination == term);
            }
        }

        #endregion

        #region clock

        private void RunClock()
        {
            Stopwatch sw = Stopwatch.StartNew();
            long next = 0;
            while (!isDisposed)
            {
                long now = sw.ElapsedMilliseconds;
                if (now < next)
                {
                    Thread.Sleep((int)(next - now));
                    continue;
                }
                // After a long hold (LockMedia, a stopped process) the clock starts anew instead
                // of making up for the lost ticks.
                if (now - next > 10 * FrameMs)
                {
                    next = now;
                }
                try
                {
                    Tick();
                }
                catch (Exception exc)
                {
                    WriteToLog(LogLevel.Error, "media clock", exc.ToString());
                }
                next += FrameMs;
            }
        }

        private static void AddTo(ref int[] mix, short[] frame)
        {
            if (frame == null)
            {
                return;
            }
            if (mix == null)
            {
                mix = new int[FrameSamples];
            }
            for (int i = 0; i < FrameSamples && i < frame.Length; i++)
            {
                mix[i] += frame[i];
            }
        }

        private static short[] Clip(int[] mix)
        {
            if (mix == null)
            {
                return null;
            }
            short[] frame = new short[FrameSamples];
            for (int i = 0; i < FrameSamples; i++)
            {
                frame[i] = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, mix[i]));
            }
            return frame;
        }

        /// <summary>
        /// One 20 ms step: every term produces (its Rx signal); every term gets the mix of the Rx
        /// signals of its Rx sources plus the Tx signals (their own Rx mix) of its Tx sources, and
        /// consumes it.
        /// </summary>
        private void Tick()
        {
            lock (sync)
            {
                MediaTerm[] current = terms.ToArray();
                foreach (MediaTerm t in current)
                {
                    t.rxFrame = null;
                    try
                    {
                        t.rxFrame = t.Produce();
                    }
                    catch (Exception exc)
                    {
                        WriteToLog(LogLevel.Error, t.Name, exc.ToString());
                    }
                }

                Dictionary<MediaTerm, int[]> rxMixes = new Dictionary<MediaTerm, int[]>();
                foreach (Connection c in connections)
                {
                    if (c.RxOrTx && c.Source.rxFrame != null)
                    {
                        int[] mix;
                        rxMixes.TryGetValue(c.Destination, out mix);
                        AddTo(ref mix, c.Source.rxFrame);
                        rxMixes[c.Destination] = mix;
                    }
                }
                foreach (MediaTerm t in current)
                {
                    int[] mix;
                    rxMixes.TryGetValue(t, out mix);
                    t.rxMix = Clip(mix);
                }

                Dictionary<MediaTerm, int[]> mixes = new Dictionary<MediaTerm, int[]>();
                foreach (MediaTerm t in current)
                {
                    int[] mix = null;
                    AddTo(ref mix, t.rxMix);
                    foreach (Connection c in connections)
                    {
                        if (!c.RxOrTx && c.Destination == t)
                        {
                            AddTo(ref mix, c.Source.rxMix);
                        }
                    }
                    t.mix = Clip(mix);
                }

                foreach (MediaTerm t in current)
                {
                    try
                    {
                        t.Consume(t.mix);
                    }
                    catch (Exception exc)
                    {
                        WriteToLog(LogLevel.Error, t.Name, exc.ToString());
                    }
                }
            }
        }

        #endregion

        #region network

        /// <summary>
        /// A UDP socket on the next free even port of 20000-29998, bound to every local address.
        /// No free port fails with HRESULT TooManyObjects (no free RTP terms).
        /// </summary>
        internal Socket OpenRtpSocket(out int port)
        {
            lock (sync)
            {
                for (int i = 0; i < (RtpMaxPort - RtpMinPort) / 2; i++)
                {
                    port = nextRtpPort;
                    nextRtpPort += 2;
                    if (nextRtpPort >= RtpMaxPort)
                    {
                        nextRtpPort = RtpMinPort;
                    }
                    Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                    try
                    {
                        // Mono turns address reuse on for new sockets: two terms must not share a port
                        s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false);
                        s.Bind(new IPEndPoint(IPAddress.Any, port));
                        return s;
                    }
                    catch (SocketException)
                    {
                        s.Close();
                    }
                }
            }
            throw new COMException("no free RTP ports", (int)HResultCodes.TooManyObjects);
        }

        /// <summary>
        /// The address written into SDP: the setting ForcedLocalAddress of the term, else the
        /// gateway's local address for remoteHost, else SessionDescription.LocalIpAddress (a local
        /// offer, or a remote address 0.0.0.0).
        /// </summary>
        internal string GetLocalAddress(ISettings settings, string remoteHost)
        {
            if (settings != null)
            {
                string forced = settings.GetStringSettingsValue(SettingsNames.ForcedLocalAddress);
                if (!string.IsNullOrEmpty(forced))
                {
                    return forced;
                }
            }
            IPAddress ip;
            if (!string.IsNullOrEmpty(remoteHost) && !(IPAddress.TryParse(remoteHost, out ip) && ip.Equals(IPAddress.Any)))
            {
                try
                {
                    return gateway.GetLocalAddress(remoteHost);
                }
                catch (COMException)
                {
                }
            }
            return SessionDescription.LocalIpAddress;
        }

        #endregion

        public void Dispose()
        {
            isDisposed = true;
            List<MediaTerm> toDestroy;
            List<UdpProxy> proxies;
            lock (sync)
            {
                toDestroy = new List<MediaTerm>(terms);
                proxies = new List<UdpProxy>(udpProxies);
                udpProxies.Clear();
            }
            foreach (MediaTerm t in toDestroy)
            {
                t.Destroy();
            }
            foreach (UdpProxy p in proxies)
            {
                p.Destroy();
            }
        }
    }
}
