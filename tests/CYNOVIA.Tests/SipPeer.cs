using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace CYNOVIA.Tests
{
    /// <summary>
    /// The far end of the tests: sends SIP requests over UDP to the program on 127.0.0.1 and
    /// reads what comes back.
    /// </summary>
    public class SipPeer : IDisposable
    {
        public readonly UdpClient udp = OpenUdp();
        /// <summary>The peer's RTP socket, offered in its SDP.</summary>
        public readonly UdpClient rtp = OpenUdp();
        public string callId = Guid.NewGuid().ToString("N");
        public readonly string localTag = "p" + Guid.NewGuid().ToString("N").Substring(0, 8);
        public string remoteTag;
        public string requestUri;
        /// <summary>The user part of the From URI of this peer's requests (the caller id the program sees).</summary>
        public string user = "peer";
        int cseq = 1;
        readonly IPEndPoint program = new IPEndPoint(IPAddress.Loopback, KernelFixture.SipPort);
        public int Port { get { return ((IPEndPoint)udp.Client.LocalEndPoint).Port; } }

        public void Send(string message)
        {
            byte[] data = Encoding.ASCII.GetBytes(message.Replace("\r\n", "\n").Replace("\n", "\r\n"));
            udp.Send(data, data.Length, program);
        }

        /// <summary>The next message whose first line matches, within the timeout; null if none.</summary>
        public string Receive(string firstLinePattern, int timeoutMs = 5000)
        {
            DateTime deadline = DateTime.Now.AddMilliseconds(timeoutMs);
            while (DateTime.Now < deadline)
            {
                udp.Client.ReceiveTimeout = Math.Max(1, (int)(deadline - DateTime.Now).TotalMilliseconds);
                IPEndPoint from = null;
                string message;
                try
                {
                    message = Encoding.ASCII.GetString(udp.Receive(ref from));
                }
                catch (SocketException)
                {
                    return null;
                }
                if (Regex.IsMatch(message.Split('\r')[0], firstLinePattern))
                    return message;
            }
            return null;
        }

        public static string Header(string message, string name)
        {
            Match m = Regex.Match(message, "^" + name + @":\s*(.*?)\r?$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value : null;
        }

        public string Register(string user, int cseq, string authorization)
        {
            return string.Format(@"REGISTER sip:127.0.0.1:{0} SIP/2.0
Via: SIP/2.0/UDP 127.0.0.1:{1};branch=z9hG4bK{2}
From: <sip:{3}@127.0.0.1>;tag=t{3}
To: <sip:{3}@127.0.0.1>
Call-ID: reg-{3}-{1}
CSeq: {4} REGISTER
Contact: <sip:{3}@127.0.0.1:{1}>
Expires: 300
Max-Forwards: 70
{5}Content-Length: 0

", KernelFixture.SipPort, Port, Guid.NewGuid().ToString("N"), user, cseq, authorization == null ? "" : "Authorization: " + authorization + "\n");
        }

        /// <summary>The Authorization value answering a 401's digest challenge (RFC 2617, MD5).</summary>
        public static string Digest(string challenge, string method, string uri, string user, string password)
        {
            string realm = Regex.Match(challenge, "realm=\"([^\"]*)\"").Groups[1].Value;
            string nonce = Regex.Match(challenge, "nonce=\"([^\"]*)\"").Groups[1].Value;
            bool qop = challenge.Contains("qop");
            string ha1 = Md5(user + ":" + realm + ":" + password);
            string ha2 = Md5(method + ":" + uri);
            string response = qop ? Md5(ha1 + ":" + nonce + ":00000001:abcdef:auth:" + ha2) : Md5(ha1 + ":" + nonce + ":" + ha2);
            return string.Format("Digest username=\"{0}\", realm=\"{1}\", nonce=\"{2}\", uri=\"{3}\", response=\"{4}\", algorithm=MD5{5}",
                user, realm, nonce, uri, response, qop ? ", qop=auth, nc=00000001, cnonce=\"abcdef\"" : "");
        }

        static string Md5(string text)
        {
            using (MD5 md5 = MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
        }

        public string Sdp()
        {
            return "v=0\no=peer 1 1 IN IP4 127.0.0.1\ns=-\nc=IN IP4 127.0.0.1\nt=0 0\nm=audio " + RtpPort +
                " RTP/AVP 8 0 101\na=rtpmap:8 PCMA/8000\na=rtpmap:0 PCMU/8000\na=rtpmap:101 telephone-event/8000\na=fmtp:101 0-15\na=sendrecv\n";
        }

        /// <summary>Sends a request in the dialog of this peer's call; returns the message.</summary>
        public string Request(string method, string extraHeaders = "", string contentType = null, string body = "")
        {
            body = body.Replace("\r\n", "\n").Replace("\n", "\r\n");
            int number = method == "ACK" || method == "CANCEL" ? cseq - 1 : cseq++;
            string message = string.Format(@"{0} {1} SIP/2.0
Via: SIP/2.0/UDP 127.0.0.1:{2};branch=z9hG4bK{3}
From: <sip:{12}@127.0.0.1:{2}>;tag={4}
To: <{1}>{5}
Call-ID: {6}
CSeq: {7} {0}
Contact: <sip:peer@127.0.0.1:{2}>
Max-Forwards: 70
{8}{9}Content-Length: {10}

{11}", method, requestUri, Port, method == "CANCEL" ? inviteBranch : (method == "INVITE" ? inviteBranch = Guid.NewGuid().ToString("N") : Guid.NewGuid().ToString("N")),
                localTag, remoteTag == null ? "" : ";tag=" + remoteTag, callId, number, extraHeaders,
                contentType == null ? "" : "Content-Type: " + contentType + "\n", Encoding.ASCII.GetByteCount(body), body, user);
            Send(message);
            return message;
        }
        string inviteBranch;

        /// <summary>Calls <paramref name="user"/> at the program; returns the final response (provisional ones are skipped) and ACKs a 2xx.</summary>
        public string Call(string user, string extraHeaders = "", bool withSdp = true)
        {
            requestUri = "sip:" + user + "@127.0.0.1:" + KernelFixture.SipPort;
            Request("INVITE", extraHeaders, withSdp ? "application/sdp" : null, withSdp ? Sdp() : "");
            string response = Receive(@"^SIP/2.0 [2-6]\d\d", 10000);
            if (response != null)
            {
                remoteTag = Regex.Match(Header(response, "To"), "tag=([^;>]+)").Groups[1].Value;
                if (response.StartsWith("SIP/2.0 2"))
                    Request("ACK");
            }
            return response;
        }

        /// <summary>
        /// Answers a request of the program (BYE, INFO, INVITE ...) with the given status; a To
        /// without tag gets this peer's tag, and a Contact in the extra headers replaces the peer's.
        /// </summary>
        public void Respond(string request, int code = 200, string reason = "OK", string contentType = null, string body = "", string extraHeaders = "")
        {
            string headers = "";
            foreach (string name in new[] { "Via", "From", "To", "Call-ID", "CSeq" })
                headers += name + ": " + Header(request, name) + (name == "To" && !Header(request, name).Contains("tag=") ? ";tag=" + localTag : "") + "\n";
            if (!extraHeaders.StartsWith("Contact:"))
                headers += "Contact: <sip:peer@127.0.0.1:" + Port + ">\n";
            body = body.Replace("\r\n", "\n").Replace("\n", "\r\n");
            Send("SIP/2.0 " + code + " " + reason + "\n" + headers + extraHeaders +
                (contentType == null ? "" : "Content-Type: " + contentType + "\n") + "Content-Length: " + Encoding.ASCII.GetByteCount(body) + "\n\n" + body);
        }

        public void Dispose()
        {
            udp.Close();
            rtp.Close();
        }

        public int RtpPort { get { return ((IPEndPoint)rtp.Client.LocalEndPoint).Port; } }

        /// <summary>An SDP offering T.38 fax on the peer's RTP socket.</summary>
        public string T38Sdp()
        {
            return "v=0\no=peer 2 2 IN IP4 127.0.0.1\ns=-\nc=IN IP4 127.0.0.1\nt=0 0\nm=image " + RtpPort +
                " udptl t38\na=T38FaxVersion:0\na=T38FaxRateManagement:transferredTCF\na=T38FaxMaxDatagram:400\n";
        }

        /// <summary>
        /// A UDP socket on a free port of 127.0.0.1. Mono turns address reuse on for new sockets,
        /// and Linux then may give two of them (of this or another test run) the same port: this
        /// one has it off.
        /// </summary>
        public static UdpClient OpenUdp()
        {
            var client = new UdpClient(AddressFamily.InterNetwork);
            client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false);
            client.Client.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            return client;
        }

        /// <summary>The body of a SIP message.</summary>
        public static string Body(string message)
        {
            return message.Substring(message.IndexOf("\r\n\r\n") + 4);
        }

        /// <summary>The next request of the method from the program; the test fails if none comes within the timeout.</summary>
        public string ReceiveRequest(string method, int timeoutMs = 5000)
        {
            string request = Receive("^" + method + " ", timeoutMs);
            Assert.True(request != null, "no " + method);
            return request;
        }

        /// <summary>The next request of the method from the program, answered with 200.</summary>
        public string ReceiveAndAnswer(string method, int timeoutMs = 5000)
        {
            string request = ReceiveRequest(method, timeoutMs);
            Respond(request);
            return request;
        }

        /// <summary>Answers the program's INVITE with this peer's SDP, takes over its dialog (so the peer can send requests in it) and waits for the ACK.</summary>
        public void Answer(string invite)
        {
            Respond(invite, 200, "OK", "application/sdp", Sdp());
            callId = Header(invite, "Call-ID");
            remoteTag = Regex.Match(Header(invite, "From"), "tag=([^;>]+)").Groups[1].Value;
            requestUri = Regex.Match(Header(invite, "Contact"), "<([^>]+)>").Groups[1].Value;
            ReceiveRequest("ACK");
        }

        /// <summary>Ends the call with a BYE that the program answers with 200.</summary>
        public void HangUp()
        {
            Request("BYE");
            Assert.NotNull(Receive("^SIP/2.0 200"));
        }

        /// <summary>Sends a DTMF digit in an INFO (application/dtmf-relay) in the peer's call.</summary>
        public void SendDigitByInfo(string digit)
        {
            Request("INFO", "", "application/dtmf-relay", "Signal=" + digit + "\nDuration=160\n");
        }

        /// <summary>
        /// Sends a 500 Hz square wave (16-bit amplitude 8000) as PCMA for ms milliseconds from the
        /// RTP socket to the RTP port of the program's SDP <paramref name="answer"/>, on a thread
        /// of its own, which ends early when it is interrupted or the peer is disposed.
        /// </summary>
        public Thread SendTone(string answer, int ms)
        {
            var to = new IPEndPoint(IPAddress.Loopback, int.Parse(Regex.Match(answer, @"m=audio (\d+)").Groups[1].Value));
            byte high = Audio.AlawCode(8000), low = Audio.AlawCode(-8000);
            var thread = new Thread(() =>
            {
                var packet = new byte[172];
                packet[0] = 0x80;
                packet[1] = 8;
                packet[8] = 0x12;
                for (int i = 12; i < packet.Length; i++)
                    packet[i] = (i - 12) / 8 % 2 == 0 ? high : low;
                try
                {
                    for (int n = 0; n < ms / 20; n++)
                    {
                        packet[2] = (byte)(n >> 8); packet[3] = (byte)n;
                        int timestamp = n * 160;
                        packet[4] = (byte)(timestamp >> 24); packet[5] = (byte)(timestamp >> 16); packet[6] = (byte)(timestamp >> 8); packet[7] = (byte)timestamp;
                        rtp.Send(packet, packet.Length, to);
                        Thread.Sleep(20);
                    }
                }
                catch (ObjectDisposedException)
                {
                }
                catch (ThreadInterruptedException)
                {
                }
            }) { IsBackground = true };
            thread.Start();
            return thread;
        }
    }

    /// <summary>What arrives on a peer's RTP socket: the arrival time of each PCMA packet and whether it carries sound.</summary>
    public sealed class RtpListener : IDisposable
    {
        readonly List<KeyValuePair<DateTime, bool>> frames = new List<KeyValuePair<DateTime, bool>>();
        readonly Thread thread;
        volatile bool stop;

        public RtpListener(SipPeer phone)
        {
            phone.rtp.Client.ReceiveTimeout = 100;
            thread = new Thread(() =>
            {
                while (!stop)
                {
                    try
                    {
                        IPEndPoint from = null;
                        byte[] p = phone.rtp.Receive(ref from);
                        if (p.Length > 12 && (p[1] & 0x7f) == 8)
                            lock (frames)
                                frames.Add(new KeyValuePair<DateTime, bool>(DateTime.Now, Audio.IsLoud(p, 12, p.Length - 12)));
                    }
                    catch (SocketException)
                    {
                    }
                    catch (ObjectDisposedException)
                    {
                        return;
                    }
                }
            }) { IsBackground = true };
            thread.Start();
        }

        /// <summary>Frames of sound that arrived between the two times.</summary>
        public int Loud(DateTime from, DateTime to)
        {
            lock (frames)
                return frames.Count(f => f.Value && f.Key >= from && f.Key <= to);
        }

        /// <summary>Whether <paramref name="count"/> frames of sound arrive after <paramref name="from"/> within the timeout.</summary>
        public bool WaitForLoud(DateTime from, int count, int timeoutMs = 5000)
        {
            return KernelFixture.WaitUntil(() => Loud(from, DateTime.MaxValue) >= count, timeoutMs);
        }

        /// <summary>Lengths in frames of the runs of sound (positive) and silence (negative) after the first sound.</summary>
        public List<int> Runs()
        {
            var runs = new List<int>();
            lock (frames)
                foreach (var f in frames.SkipWhile(f => !f.Value))
                    if (runs.Count > 0 && runs[runs.Count - 1] > 0 == f.Value)
                        runs[runs.Count - 1] += f.Value ? 1 : -1;
                    else
                        runs.Add(f.Value ? 1 : -1);
            return runs;
        }

        public void Dispose()
        {
            stop = true;
            thread.Join(1000);
        }
    }

    /// <summary>A-law sound: what the peers send, hear and find in recordings.</summary>
    public static class Audio
    {
        public static int Alaw(byte code)
        {
            int a = code ^ 0x55;
            int t = (a & 0x0f) << 4;
            int segment = (a & 0x70) >> 4;
            t = segment == 0 ? t + 8 : (t + 0x108) << (segment - 1);
            return (a & 0x80) != 0 ? t : -t;
        }

        /// <summary>The A-law code nearest to a 16-bit sample.</summary>
        public static byte AlawCode(int sample)
        {
            return (byte)Enumerable.Range(0, 256).OrderBy(c => Math.Abs(Alaw((byte)c) - sample)).First();
        }

        /// <summary>Whether A-law samples carry sound (a mean level above 300), not silence.</summary>
        public static bool IsLoud(byte[] data, int offset, int count)
        {
            long sum = 0;
            for (int i = offset; i < offset + count; i++)
                sum += Math.Abs(Alaw(data[i]));
            return sum / count > 300;
        }

        /// <summary>Writes a WAV file (16-bit 8 kHz mono) of a 500 Hz square wave lasting ms milliseconds.</summary>
        public static void WriteToneWav(string file, int ms)
        {
            int samples = ms * 8;
            using (var w = new BinaryWriter(File.Create(file)))
            {
                w.Write("RIFF".ToCharArray()); w.Write(36 + samples * 2); w.Write("WAVEfmt ".ToCharArray());
                w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
                w.Write("data".ToCharArray()); w.Write(samples * 2);
                for (int i = 0; i < samples; i++)
                    w.Write((short)(i / 8 % 2 == 0 ? 8000 : -8000));
            }
        }
    }
}
