// Stand-in for the native library CYNOVIA.SIP.unmanaged.dll: the local RTP term of its media
// engine (ILocalRTPTerm): G.711 PCMA/PCMU over UDP in 20 ms frames, RFC 2833 telephone events,
// statistics as MediaStatisticsXml. No jitter buffer beyond a short queue of received samples;
// the voice processor and the echo canceller do nothing.

using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Xml;
using System.Xml.Linq;
using CYNOVIA.RFC2327;

namespace CYNOVIA.SIP.unmanaged
{
    public class RtpTerm : MediaTerm, ILocalRTPTerm
    {
        private const int FrameSamples = 160;
        private const int DefaultTelephoneEventPayloadType = 101;
        /// <summary>
        /// Received sound waiting to be played out is kept below this many samples (160 ms).
        /// </summary>
        private const int MaxQueuedSamples = 8 * FrameSamples;
        private const int NonSilenceLevel = 200;
        private const string DtmfEvents = "0123456789*#ABCD";
        private static readonly double[] jitterBinsStopTimeMs = new double[] { 10, 20, 30, 40, 60, 80, 100, 150, 200, 500, 100000 };
        private static readonly Random random = new Random();

        private readonly IRFC2833EventHandler eventHandler;
        private readonly Socket socket;
        private readonly string localAddress;
        private readonly int localPort;
        private readonly long sessionId;
        private int sdpVersion = 0;
        private string lastSdpBody;
        private readonly byte[] receiveBuffer = new byte[2048];

        /// <summary>
        /// Payload types of a local offer, until the answer is known.
        /// </summary>
        private List<int> offeredPayloadTypes;
        private int payloadType;
        private int rxEventPayloadType;
        private int txEventPayloadType = -1;
        private IPEndPoint remoteEndPoint;
        private string remoteAddress = "";
        private int remotePort = 0;
        private bool remoteSdpIsKnown = false;
        private MediaDirection localDirection;
        /// <summary>
        /// The direction the remote SDP allows, seen from here.
        /// </summary>
        private MediaDirection remoteDirection = MediaDirection.Both;

        // transmission
        private ushort sequenceNumber;
        private uint timestamp;
        private readonly uint ssrc;
        private bool marker = true;
        private readonly Queue<int> eventsToSend = new Queue<int>();
        private int sendingEvent = -1;
        private int sendingEventTicks;
        private uint sendingEventTimestamp;
        private int ticksAfterEvent;

        // reception
        private readonly Queue<short[]> receivedSamples = new Queue<short[]>();
        private int receivedSamplesCount;
        private int receivedHeadOffset;
        private uint lastReceivedEventTimestamp;
        private bool receivedEvent = false;
        private readonly DateTime createdTime = DateTime.UtcNow;
        private DateTime? lastPacketTime;
        private DateTime? lastAudioPacketTime;
        private bool receivedFirstPacket = false;
        private bool receivedPacketsFromExpectedAddressAndPort = true;
        private uint expectedSsrc;
        private int? lastSequenceNumber;

        // statistics
        private int clockCounter;
        private int totalMissingFramesDurationMs;
        private int receivedFramesDurationMs;
        private int receivedFramesDurationNonSilenceMs;
        private int transmittedFramesDurationMs;
        private int transmittedFramesDurationNonSilenceMs;
        private int receivedPayloadLength;
        private int receivedDurationMs;
        private int outOfOrderPacketsCount;
        private int lostPacketsCount;
        private int duplicatePacketsCount;
        private int receivedPacketsCount;
        private readonly JitterStatistics jitter = new JitterStatistics();
        private JitterStatistics jitterShortTerm = new JitterStatistics();

        private class JitterStatistics
        {
            public double MaxDelta;
            public readonly int[] Bins = new int[jitterBinsStopTimeMs.Length];

            public void Add(double deltaMs)
            {
                if (deltaMs > MaxDelta)
                {
                    MaxDelta = deltaMs;
                }
                for (int i = 0; i < jitterBinsStopTimeMs.Length; i++)
                {
                    if (deltaMs <= jitterBinsStopTimeMs[i] || i == jitterBinsStopTimeMs.Length - 1)
                    {
                        Bins[i]++;
                        break;
                    }
                }
            }

            public XElement ToXml(string elementName)
            {
                XElement e = new XElement(elementName, new XAttribute("maxDelta", XmlConvert.ToString(MaxDelta)));
                for (int i = 0; i < Bins.Length; i++)
                {
                    e.Add(new XElement("bin",
                        new XAttribute("stopTimeMs", XmlConvert.ToString(jitterBinsStopTimeMs[i])),
                        new XAttribute("packetsCount", Bins[i])));
                }
                return e;
            }
        }

        /// <summary>
        /// Opens the UDP socket; the SDP side is given by AnswerRemoteOffer or MakeLocalOffer.
        /// </summary>
        internal RtpTerm(MediaEngine engine, string name, IRFC2833EventHandler eventHandler, string localAddress,
            MediaDirection localDirection)
            : base(engine, name)
        {
            this.eventHandler = eventHandler;
            this.localAddress = localAddress;
            this.localDirection = localDirection;
            lock (random)
            {
                this.sessionId = random.Next(1, int.MaxValue);
                this.ssrc = (uint)random.Next() ^ ((uint)random.Next() << 1);
                this.sequenceNumber = (ushort)random.Next(0, 65536);
                this.timestamp = (uint)random.Next();
            }
            this.socket = engine.OpenRtpSocket(out localPort);
        }

        internal static bool IsG711(int pt)
        {
            return pt == (int)CYNOVIA.PayloadType.PCMA || pt == (int)CYNOVIA.PayloadType.PCMU;
        }

        /// <summary>
        /// Chooses the codec of the answer: the forced one, if offered (else the offer fails), or
        /// the desired one, if offered, or the first G.711 payload type of the offer.
        /// </summary>
        internal void AnswerRemoteOffer(RtpSdp offer, PayloadType forced, PayloadType desired)
        {
            int chosen = -1;
            if (forced != CYNOVIA.PayloadType.Unknown)
            {
                if (IsG711((int)forced) && offer.PayloadTypes.Contains((int)forced))
                {
                    chosen = (int)forced;
                }
            }
            else if (IsG711((int)desired) && offer.PayloadTypes.Contains((int)desired))
            {
                chosen = (int)desired;
            }
            else
            {
                int i = offer.PayloadTypes.FindIndex(IsG711);
                if (i >= 0)
                {
                    chosen = offer.PayloadTypes[i];
                }
            }
            if (chosen == -1)
            {
                throw new COMException(string.Format("no common audio codec in SDP offer (offered {0}, forced {1}, desired {2})",
                    string.Join(" ", offer.PayloadTypes.ConvertAll(pt => pt.ToString()).ToArray()), forced, desired));
            }
            payloadType = chosen;
            rxEventPayloadType = offer.TelephoneEventPayloadType;
            ApplyRemoteSdp(offer);
        }

        internal void MakeLocalOffer(PayloadType forced, PayloadType desired)
        {
            offeredPayloadTypes = new List<int>();
            if (forced != CYNOVIA.PayloadType.Unknown && IsG711((int)forced))
            {
                offeredPayloadTypes.Add((int)forced);
            }
            else
            {
                if (IsG711((int)desired))
                {
                    offeredPayloadTypes.Add((int)desired);
                }
                foreach (int pt in new int[] { (int)CYNOVIA.PayloadType.PCMA, (int)CYNOVIA.PayloadType.PCMU })
                {
                    if (!offeredPayloadTypes.Contains(pt))
                    {
                        offeredPayloadTypes.Add(pt);
                    }
                }
            }
            payloadType = offeredPayloadTypes[0];
            rxEventPayloadType = DefaultTelephoneEventPayloadType;
        }

        private void ApplyRemoteSdp(RtpSdp remote)
        {
            remoteSdpIsKnown = true;
            remoteDirection = RtpSdp.Opposite(remote.Direction);
            txEventPayloadType = remote.TelephoneEventPayloadType;
            remoteAddress = remote.Address ?? "";
            remotePort = remote.Port;
            // Port 0 or address 0.0.0.0 (a stream put on hold or a blackhole) sends nowhere.
            remoteEndPoint = null;
            IPAddress ip;
            if (remote.Port > 0 && remoteAddress != "")
            {
                if (!IPAddress.TryParse(remoteAddress, out ip))
                {
                    ip = Array.Find(Dns.GetHostAddresses(remoteAddress), a => a.AddressFamily == AddressFamily.InterNetwork);
                }
                if (ip != null && !ip.Equals(IPAddress.Any))
                {
                    remoteEndPoint = new IPEndPoint(ip, remote.Port);
                }
            }
        }

        #region ILocalRTPTerm

        public ISessionDescription GetMediaSessionDescription()
        {
            lock (engine.sync)
            {
                List<int> pts;
                int eventPt;
                if (offeredPayloadTypes != null)
                {
                    pts = new List<int>(offeredPayloadTypes);
                    eventPt = rxEventPayloadType;
                }
                else
                {
                    pts = new List<int>(new int[] { payloadType });
                    eventPt = rxEventPayloadType;
                }
                string body = RtpSdp.Build(Name, sessionId, 0, localAddress, localPort, pts, eventPt, Direction);
                if (body != lastSdpBody)
                {
                    if (lastSdpBody != null)
                    {
                        sdpVersion++;
                    }
                    lastSdpBody = body;
                }
                return SessionDescription.Parse(RtpSdp.Build(Name, sessionId, sdpVersion, localAddress, localPort, pts, eventPt, Direction));
            }
        }

        public ISessionDescription ModifyMediaSessionDescription(int newPayloadType)
        {
            if (!IsG711(newPayloadType))
            {
                throw new ArgumentException(string.Format("payload type {0} is not supported", newPayloadType), "newPayloadType");
            }
            lock (engine.sync)
            {
                payloadType = newPayloadType;
                if (offeredPayloadTypes != null)
                {
                    offeredPayloadTypes = new List<int>(new int[] { newPayloadType });
                }
            }
            return GetMediaSessionDescription();
        }

        public int PayloadType
        {
            get { return payloadType; }
        }

        /// <summary>
        /// Takes the address, port, direction and telephone-event payload type of the remote SDP; a
        /// local offer takes the first G.711 payload type of the answer that it offered. The local
        /// direction becomes localMediaDirectionConstraint.
        /// </summary>
        public void SetRemoteSDP(ISessionDescription remoteSDP, MediaDirection localMediaDirectionConstraint, int echoCancellerTail, int echoCancellerLatency)
        {
            RtpSdp remote = RtpSdp.Parse(remoteSDP.GetText());
            if (remote == null)
            {
                throw new ArgumentException("remote SDP has no audio stream", "remoteSDP");
            }
            lock (engine.sync)
            {
                if (offeredPayloadTypes != null)
                {
                    int i = remote.PayloadTypes.FindIndex(pt => offeredPayloadTypes.Contains(pt));
                    if (i >= 0)
                    {
                        payloadType = remote.PayloadTypes[i];
                        offeredPayloadTypes = null;
                    }
                }
                else if (!remote.PayloadTypes.Contains(payloadType))
                {
                    int i = remote.PayloadTypes.FindIndex(IsG711);
                    if (i >= 0)
                    {
                        payloadType = remote.PayloadTypes[i];
                    }
                }
                localDirection = localMediaDirectionConstraint;
                ApplyRemoteSdp(remote);
            }
        }

        public int IdleTime
        {
            get
            {
                DateTime last = lastPacketTime ?? createdTime;
                return (int)(DateTime.UtcNow - last).TotalMilliseconds;
            }
        }

        public void SendRFC2833Digit(string digit)
        {
            int e = string.IsNullOrEmpty(digit) ? -1 : DtmfEvents.IndexOf(char.ToUpperInvariant(digit[0]));
            if (e < 0)
            {
                throw new ArgumentException(string.Format("invalid DTMF digit '{0}'", digit), "digit");
            }
            lock (engine.sync)
            {
                eventsToSend.Enqueue(e);
            }
        }

        public bool CanSendDTMFWithRFC2833
        {
            get { return txEventPayloadType >= 0; }
        }

        public MediaDirection Direction
        {
            get { return localDirection & remoteDirection; }
            set
            {
                lock (engine.sync)
                {
                    localDirection = value;
                }
            }
        }

        public void CreateVoiceProcessor(bool rxOrTxStream, double expandRatio, string callDescriptor)
        {
        }

        public void DestroyVoiceProcessor()
        {
        }

        public string MediaStatisticsXml
        {
            get
            {
                lock (engine.sync)
                {
                    XElement root = new XElement("mediaStatistics",
                        new XElement("mediaSessionInfo",
                            new XAttribute("localAddress", localAddress),
                            new XAttribute("localPort", localPort),
                            new XAttribute("remoteAddress", remoteAddress),
                            new XAttribute("remotePort", remotePort),
                            new XAttribute("payloadType", payloadType),
                            new XAttribute("localMediaDirection", LocalMediaDirectionString()),
                            new XAttribute("rxEventPt", rxEventPayloadType),
                            new XAttribute("txEventPt", txEventPayloadType)),
                        new XElement("statistics",
                            new XAttribute("rtpDurationMs", clockCounter * 20),
                            new XAttribute("totalMissingFramesDurationMs", totalMissingFramesDurationMs),
                            new XAttribute("receivedFramesDurationMs", receivedFramesDurationMs),
                            new XAttribute("receivedFramesDurationNonSilenceMs", receivedFramesDurationNonSilenceMs),
                            new XAttribute("transmittedFramesDurationMs", transmittedFramesDurationMs),
                            new XAttribute("transmittedFramesDurationNonSilenceMs", transmittedFramesDurationNonSilenceMs),
                            new XAttribute("clockCounter", clockCounter)),
                        new XElement("rtpStatistics",
                            new XAttribute("receivedFirstPacket", receivedFirstPacket),
                            new XAttribute("receivedPacketsFromExpectedAddressAndPort", receivedPacketsFromExpectedAddressAndPort),
                            new XAttribute("expectedSSRC", unchecked((int)expectedSsrc)),
                            new XAttribute("receivedPayloadLength", receivedPayloadLength),
                            new XAttribute("receivedDurationMs", receivedDurationMs),
                            new XAttribute("outOfOrderPacketsCount", outOfOrderPacketsCount),
                            new XAttribute("lostPacketsCount", lostPacketsCount),
                            new XAttribute("duplicatePacketsCount", duplicatePacketsCount),
                            new XAttribute("receivedPacketsCount", receivedPacketsCount),
                            jitter.ToXml("jitterStatistics"),
                            jitterShortTerm.ToXml("jitterStatisticsST")));
                    // The short-term jitter statistics cover the time since the last reading.
                    jitterShortTerm = new JitterStatistics();
                    return root.ToString();
                }
            }
        }

        private string LocalMediaDirectionString()
        {
            switch (Direction)
            {
                case MediaDirection.Both:
                    return "sendrecv";
                case MediaDirection.ReceiveOnly:
                    return "recvonly";
                case MediaDirection.SendOnly:
                    return "sendonly";
                default:
                    return "none";
            }
        }

        #endregion

        #region clock

        internal override short[] Produce()
        {
            ReceivePackets();
            if ((Direction & MediaDirection.ReceiveOnly) == 0)
            {
                receivedSamples.Clear();
                receivedSamplesCount = 0;
                receivedHeadOffset = 0;
                return null;
            }
            if (receivedSamplesCount == 0)
            {
                if (receivedFirstPacket && remoteSdpIsKnown)
                {
                    totalMissingFramesDurationMs += 20;
                }
                return null;
            }

            short[] frame = new short[FrameSamples];
            int n = 0;
            while (n < FrameSamples && receivedSamples.Count > 0)
            {
                short[] head = receivedSamples.Peek();
                int count = Math.Min(FrameSamples - n, head.Length - receivedHeadOffset);
                Array.Copy(head, receivedHeadOffset, frame, n, count);
                n += count;
                receivedHeadOffset += count;
                receivedSamplesCount -= count;
                if (receivedHeadOffset == head.Length)
                {
                    receivedSamples.Dequeue();
                    receivedHeadOffset = 0;
                }
            }
            receivedFramesDurationMs += 20;
            if (IsNonSilence(frame))
            {
                receivedFramesDurationNonSilenceMs += 20;
            }
            return frame;
        }

        internal override void Consume(short[] frame)
        {
            clockCounter++;
            try
            {
                if ((Direction & MediaDirection.SendOnly) != 0 && remoteEndPoint != null)
                {
                    if (sendingEvent < 0 && ticksAfterEvent == 0 && eventsToSend.Count > 0)
                    {
                        sendingEvent = eventsToSend.Dequeue();
                        sendingEventTicks = 0;
                        sendingEventTimestamp = timestamp;
                    }
                    if (sendingEvent >= 0)
                    {
                        SendEventPacket();
                    }
                    else
                    {
                        if (ticksAfterEvent > 0)
                        {
                            ticksAfterEvent--;
                        }
                        if (frame == null)
                        {
                            frame = new short[FrameSamples];
                        }
                        byte[] payload = new byte[FrameSamples];
                        G711.Encode(payloadType, frame, payload, 0);
                        Send(payloadType, marker, timestamp, payload);
                        marker = false;
                        transmittedFramesDurationMs += 20;
                        if (IsNonSilence(frame))
                        {
                            transmittedFramesDurationNonSilenceMs += 20;
                        }
                    }
                }
            }
            finally
            {
                timestamp += FrameSamples;
            }
        }

        /// <summary>
        /// An event lasts 100 ms (5 packets with a growing duration) and ends with 3 packets with
        /// the E bit; 60 ms of voice follow before the next event.
        /// </summary>
        private void SendEventPacket()
        {
            sendingEventTicks++;
            bool end = sendingEventTicks > 5;
            int duration = Math.Min(sendingEventTicks, 5) * FrameSamples;
            byte[] payload = new byte[] { (byte)sendingEvent, (byte)((end ? 0x80 : 0) | 10), (byte)(duration >> 8), (byte)duration };
            Send(txEventPayloadType >= 0 ? txEventPayloadType : DefaultTelephoneEventPayloadType, sendingEventTicks == 1, sendingEventTimestamp, payload);
            if (sendingEventTicks >= 8)
            {
                sendingEvent = -1;
                ticksAfterEvent = 3;
            }
        }

        private void Send(int pt, bool markerBit, uint ts, byte[] payload)
        {
            RtpPacket p = new RtpPacket();
            p.Marker = markerBit;
            p.PayloadType = pt;
            p.SequenceNumber = sequenceNumber++;
            p.Timestamp = ts;
            p.Ssrc = ssrc;
            p.Payload = payload;
            byte[] b = p.ToBytes();
            try
            {
                socket.SendTo(b, remoteEndPoint);
            }
            catch (SocketException)
            {
                // The remote side may not listen yet (ICMP port unreachable): the next frame is
                // sent anyway.
            }
        }

        private void ReceivePackets()
        {
            while (true)
            {
                int n;
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                try
                {
                    if (socket.Available == 0)
                    {
                        return;
                    }
                    n = socket.ReceiveFrom(receiveBuffer, ref from);
                }
                catch (SocketException)
                {
                    continue;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                RtpPacket p = RtpPacket.Parse(receiveBuffer, n);
                if (p == null)
                {
                    continue;
                }
                OnPacket(p, (IPEndPoint)from);
            }
        }

        private void OnPacket(RtpPacket p, IPEndPoint from)
        {
            DateTime now = DateTime.UtcNow;
            lastPacketTime = now;
            receivedPacketsCount++;
            if (!receivedFirstPacket)
            {
                receivedFirstPacket = true;
                expectedSsrc = p.Ssrc;
                if (eventHandler != null)
                {
                    IRFC2833EventHandler h = eventHandler;
                    string address = from.Address.ToString();
                    int port = from.Port;
                    engine.Post(delegate()
                    {
                        h.OnReceivedFirstRtpPacket(address, port);
                    });
                }
            }
            if (remoteEndPoint != null && !from.Equals(remoteEndPoint))
            {
                receivedPacketsFromExpectedAddressAndPort = false;
            }

            if (p.Ssrc != expectedSsrc)
            {
                expectedSsrc = p.Ssrc;
                lastSequenceNumber = null;
            }
            if (lastSequenceNumber != null)
            {
                int diff = (ushort)(p.SequenceNumber - lastSequenceNumber.Value);
                if (diff == 0)
                {
                    duplicatePacketsCount++;
                    return;
                }
                if (diff > 32768)
                {
                    outOfOrderPacketsCount++;
                    return;
                }
                lostPacketsCount += diff - 1;
            }
            lastSequenceNumber = p.SequenceNumber;

            if (p.PayloadType == rxEventPayloadType || p.PayloadType == txEventPayloadType)
            {
                OnEventPacket(p);
                return;
            }
            if (!IsG711(p.PayloadType))
            {
                return;
            }

            if (lastAudioPacketTime != null)
            {
                double delta = (now - lastAudioPacketTime.Value).TotalMilliseconds;
                jitter.Add(delta);
                jitterShortTerm.Add(delta);
            }
            lastAudioPacketTime = now;
            receivedPayloadLength = p.Payload.Length;
            receivedDurationMs = p.Payload.Length / 8;

            if ((Direction & MediaDirection.ReceiveOnly) == 0 || p.Payload.Length == 0)
            {
                return;
            }
            short[] samples = new short[p.Payload.Length];
            G711.Decode(p.PayloadType, p.Payload, 0, p.Payload.Length, samples);
            receivedSamples.Enqueue(samples);
            receivedSamplesCount += samples.Length;
            // Keeps the delay short when packets come faster than they are played out.
            while (receivedSamplesCount > MaxQueuedSamples && receivedSamples.Count > 1)
            {
                short[] dropped = receivedSamples.Dequeue();
                receivedSamplesCount -= dropped.Length - receivedHeadOffset;
                receivedHeadOffset = 0;
            }
        }

        /// <summary>
        /// A digit is reported once, on the first packet of its event (a new timestamp).
        /// </summary>
        private void OnEventPacket(RtpPacket p)
        {
            if (p.Payload.Length < 4)
            {
                return;
            }
            if (receivedEvent && p.Timestamp == lastReceivedEventTimestamp)
            {
                return;
            }
            receivedEvent = true;
            lastReceivedEventTimestamp = p.Timestamp;
            int e = p.Payload[0];
            if (e >= DtmfEvents.Length || eventHandler == null)
            {
                return;
            }
            string digit = DtmfEvents[e].ToString();
            IRFC2833EventHandler h = eventHandler;
            engine.Post(delegate()
            {
                h.OnReceivedDigit(digit);
            });
        }

        private static bool IsNonSilence(short[] frame)
        {
            long sum = 0;
            foreach (short s in frame)
            {
                sum += Math.Abs((int)s);
            }
            return sum / frame.Length > NonSilenceLevel;
        }

        #endregion

        protected override void OnDestroy()
        {
            socket.Close();
        }
    }
}
