using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace CYNOVIA.Tests
{
    /// <summary>
    /// Calls the program makes for a script: call, callgroup and transfer, with SipPeers as the
    /// caller A and as the called phones, and the CDR they leave.
    /// </summary>
    [Collection("kernel")]
    public class OutgoingCallTests : IClassFixture<KernelFixture>
    {
        readonly KernelFixture kernel;

        public OutgoingCallTests(KernelFixture kernel)
        {
            this.kernel = kernel;
        }

        static string At(SipPeer peer)
        {
            return "@127.0.0.1:" + peer.Port;
        }

        /// <summary>Responds to a request the peer received, with its own To tag, and with its SDP on a 200 to an INVITE.</summary>
        static void Reply(SipPeer peer, string request, int code, string extraHeaders = "")
        {
            string headers = "";
            foreach (string name in new[] { "Via", "From", "To", "Call-ID", "CSeq" })
            {
                string value = SipPeer.Header(request, name);
                headers += name + ": " + value + (name == "To" && !value.Contains("tag=") ? ";tag=" + peer.localTag : "") + "\n";
            }
            string body = code == 200 && request.StartsWith("INVITE") ? peer.Sdp().Replace("\n", "\r\n") : "";
            peer.Send("SIP/2.0 " + code + " Reason\n" + headers + (extraHeaders.StartsWith("Contact") ? "" : "Contact: <sip:b" + At(peer) + ">\n") + extraHeaders +
                (body == "" ? "" : "Content-Type: application/sdp\n") + "Content-Length: " + body.Length + "\n\n" + body);
        }

        /// <summary>Answers an INVITE and takes its dialog, so the peer can send requests in it.</summary>
        static void Answer(SipPeer peer, string invite)
        {
            Reply(peer, invite, 200);
            peer.callId = SipPeer.Header(invite, "Call-ID");
            peer.remoteTag = Regex.Match(SipPeer.Header(invite, "From"), "tag=([^;>]+)").Groups[1].Value;
            peer.requestUri = Regex.Match(SipPeer.Header(invite, "Contact"), "<([^>]+)>").Groups[1].Value;
        }

        static string Invite(SipPeer peer)
        {
            string invite = peer.Receive("^INVITE");
            Assert.NotNull(invite);
            return invite;
        }

        /// <summary>RTP packets that carry a sound (not one repeated byte) within the time.</summary>
        static int VoicedPackets(SipPeer peer, int ms)
        {
            int count = 0;
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (DateTime.Now < end)
            {
                peer.rtp.Client.ReceiveTimeout = 100;
                IPEndPoint from = null;
                try
                {
                    byte[] p = peer.rtp.Receive(ref from);
                    if (p.Length > 12 && (p[1] & 0x7f) != 101 && p.Skip(12).Distinct().Count() > 8)
                        count++;
                }
                catch (SocketException)
                {
                }
            }
            return count;
        }

        /// <summary>Sends a 400 Hz tone in PCMA from the peer's RTP socket to the RTP port of the program's answer.</summary>
        static Thread SendTone(SipPeer peer, string answer, int ms)
        {
            int port = int.Parse(Regex.Match(answer, @"m=audio (\d+)").Groups[1].Value);
            var thread = new Thread(() =>
            {
                for (int n = 0; n < ms / 20; n++)
                {
                    byte[] p = new byte[172];
                    p[0] = 0x80; p[1] = 8; p[2] = (byte)(n >> 8); p[3] = (byte)n;
                    p[4] = (byte)(n * 160 >> 24); p[5] = (byte)(n * 160 >> 16); p[6] = (byte)(n * 160 >> 8); p[7] = (byte)(n * 160); p[11] = 7;
                    for (int i = 0; i < 160; i++)
                        p[12 + i] = G711ALaw((short)(8000 * Math.Sin(2 * Math.PI * 400 * (n * 160 + i) / 8000)));
                    peer.rtp.Send(p, p.Length, new IPEndPoint(IPAddress.Loopback, port));
                    Thread.Sleep(20);
                }
            }) { IsBackground = true };
            thread.Start();
            return thread;
        }

        static byte G711ALaw(short pcm)
        {
            int sign = pcm >= 0 ? 0x80 : 0, value = Math.Min(Math.Abs((int)pcm), 32635), exponent = 7;
            for (int mask = 0x4000; (value & mask) == 0 && exponent > 0; mask >>= 1)
                exponent--;
            int mantissa = (value >> (exponent == 0 ? 4 : exponent + 3)) & 0x0f;
            return (byte)((sign | (exponent << 4) | mantissa) ^ 0x55);
        }

        /// <summary>A second of 425 Hz, 8 kHz 16-bit mono, as ringback tone.</summary>
        static void WriteTone(string fileName)
        {
            using (var w = new BinaryWriter(File.Create(fileName)))
            {
                w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + 16000); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
                w.Write(Encoding.ASCII.GetBytes("data")); w.Write(16000);
                for (int i = 0; i < 8000; i++)
                    w.Write((short)(8000 * Math.Sin(2 * Math.PI * 425 * i / 8000)));
            }
        }

        [Fact]
        public void CallPlacesTheCallWithCallerIdHeadersAndCodecAndRaisesAnswer()
        {
            using (var a = new SipPeer())
            using (var b = new SipPeer())
            {
                kernel.Client("6101", "<callxml><accept/><run>" +
                    "<call value='sip:b" + At(b) + "' callerId='777' headers='X-Test: yes|X-Other: 2' codec='PCMU'/>" +
                    "<on event='answer'><exit/></on><wait value='5s'/></run><wait value='5s'/></callxml>");
                Assert.StartsWith("SIP/2.0 200", a.Call("6101"));
                string invite = Invite(b);
                Assert.StartsWith("INVITE sip:b" + At(b), invite);
                Assert.Contains("sip:777@", SipPeer.Header(invite, "From"));
                Assert.Equal("yes", SipPeer.Header(invite, "X-Test"));
                Assert.Equal("2", SipPeer.Header(invite, "X-Other"));
                Assert.Matches(@"m=audio \d+ RTP/AVP 0( 101)?\r", invite);
                Answer(b, invite);
                Assert.NotNull(b.Receive("^BYE"));
                a.Request("BYE");
            }
        }

        [Fact]
        public void CallFollowsARedirectRaisesMaxtimeOnlyWhileRingingAndCallfailureWithTheCode()
        {
            using (var b = new SipPeer())
            {
                kernel.Client("6102", "<callxml><accept/><run>" +
                    "<call value='sip:b" + At(b) + "' maxtime='1s'/><wait value='5s'/>" +
                    "<on event='maxtime'><call value='sip:maxtime" + At(b) + "'/><wait value='5s'/></on>" +
                    "<on event='callfailure'><call value='sip:failed$session.eventSubType;" + At(b) + "'/><exit/></on>" +
                    "</run><wait value='5s'/></callxml>");
                using (var a = new SipPeer())
                {
                    Assert.StartsWith("SIP/2.0 200", a.Call("6102"));
                    Reply(b, Invite(b), 302, "Contact: <sip:moved" + At(b) + ">\n");
                    string moved = Invite(b);
                    Assert.StartsWith("INVITE sip:moved" + At(b), moved);
                    Answer(b, moved);
                    // the redirected call is answered: maxtime no longer applies to it
                    Assert.Null(b.Receive("^(BYE|INVITE)", 1500));
                    b.Request("BYE");
                    a.Request("BYE");
                }
                using (var a = new SipPeer())
                {
                    Assert.StartsWith("SIP/2.0 200", a.Call("6102"));
                    Reply(b, Invite(b), 180);
                    Assert.NotNull(b.Receive("^CANCEL", 3000));
                    string invite = Invite(b);
                    Assert.StartsWith("INVITE sip:maxtime" + At(b), invite);
                    Reply(b, invite, 486);
                    invite = Invite(b);
                    Assert.StartsWith("INVITE sip:failed486" + At(b), invite);
                    Answer(b, invite);
                    b.Request("BYE");
                    a.Request("BYE");
                }
            }
        }

        [Fact]
        public void ARefusedCallOverMaxcurrentcallsRaisesError()
        {
            using (var a = new SipPeer())
            using (var b = new SipPeer())
            {
                kernel.Client("6103", "<callxml><accept/><on event='error'><transfer value='sip:error" + At(b) + "'/></on>" +
                    "<transfer value='sip:b" + At(b) + "' maxcurrentcalls='1'/></callxml>");
                Assert.StartsWith("SIP/2.0 200", a.Call("6103"));
                string invite = Invite(b);
                Assert.StartsWith("INVITE sip:error" + At(b), invite);
                Reply(b, invite, 486);
                a.Request("BYE");
            }
        }

        [Fact]
        public void ParallelCallGroupRoutesNumbersRingsBackBridgesTheFirstAnswerAndCancelsTheOthers()
        {
            using (var a = new SipPeer())
            using (var phone = new SipPeer())
            using (var proxy = new SipPeer())
            {
                // the phone registers as 300 at the program's registrar; 555 is nobody's and goes to the client's proxy
                string registrar = "sip:127.0.0.1:" + KernelFixture.SipPort;
                phone.Send(phone.Register("300", 1, null));
                string challenge = SipPeer.Header(phone.Receive("^SIP/2.0 401"), "WWW-Authenticate");
                phone.Send(phone.Register("300", 2, SipPeer.Digest(challenge, "REGISTER", registrar, "300", "secret300")));
                Assert.NotNull(phone.Receive("^SIP/2.0 200"));

                string folder = kernel.Client("6104", "<callxml><accept/><callgroups><g name='p' mode='parallel'>" +
                    "<callgroupitem value='300'/><callgroupitem value='555'/></g></callgroups>" +
                    "<callgroup value='p' ringbacktone='tone.wav'/><wait value='10s'/></callxml>", "defaultOutboundProxy='sip:127.0.0.1:" + proxy.Port + "'");
                WriteTone(Path.Combine(folder, "tone.wav"));
                string answer = a.Call("6104");
                Assert.StartsWith("SIP/2.0 200", answer);
                string toPhone = Invite(phone), toProxy = Invite(proxy);
                Assert.StartsWith("INVITE sip:300" + At(phone), toPhone);
                Assert.StartsWith("INVITE sip:555" + At(proxy), toProxy);
                Reply(phone, toPhone, 180);
                Reply(proxy, toProxy, 180);
                Assert.True(VoicedPackets(a, 500) > 10, "no ringback tone");

                Answer(proxy, toProxy);
                Assert.NotNull(phone.Receive("^CANCEL"));
                Reply(phone, toPhone, 487);
                SendTone(a, answer, 1500);
                Assert.True(VoicedPackets(proxy, 1500) > 20, "A is not bridged with the answered phone");
                a.Request("BYE");
                Assert.NotNull(proxy.Receive("^BYE"));
            }
        }

        [Fact]
        public void SerialCallGroupStartsAtFirstitemBridgesTheAnswerAndGoesOnAfterFailures()
        {
            using (var b = new SipPeer())
            {
                kernel.Client("6105", "<callxml><accept/><callgroups><g name='s' mode='serial'>" +
                    "<callgroupitem value='sip:one" + At(b) + "'/><callgroupitem value='sip:two" + At(b) + "'/><callgroupitem value='sip:three" + At(b) + "'/>" +
                    "</g></callgroups><callgroup value='s' firstitem='2'/><wait value='5s'/></callxml>");
                using (var a = new SipPeer())
                {
                    string answer = a.Call("6105");
                    Assert.StartsWith("SIP/2.0 200", answer);
                    string two = Invite(b);
                    Assert.StartsWith("INVITE sip:two" + At(b), two);
                    Answer(b, two);
                    SendTone(a, answer, 1500);
                    Assert.True(VoicedPackets(b, 1500) > 20, "A is not bridged with B");
                    a.Request("BYE");
                    Assert.NotNull(b.Receive("^BYE"));
                }
                using (var a = new SipPeer())
                {
                    Assert.StartsWith("SIP/2.0 200", a.Call("6105"));
                    foreach (string item in new[] { "two", "three", "one" })
                    {
                        string invite = Invite(b);
                        Assert.StartsWith("INVITE sip:" + item + At(b), invite);
                        Reply(b, invite, 486);
                    }
                    a.Request("BYE");
                }
            }
        }

        [Fact]
        public void BridgedTransferRingsBackProxiesDtmfAndWritesTheCdr()
        {
            using (var a = new SipPeer())
            using (var b = new SipPeer())
            {
                string folder = kernel.Client("6106", "<callxml><accept/>" +
                    "<transfer mode='bridged;proxydtmf' value='sip:b" + At(b) + "' ringbacktone='tone.wav'/><exit/></callxml>", "saveCDR='true'");
                WriteTone(Path.Combine(folder, "tone.wav"));
                string cdrFolder = Directories.GetApplicationCdrDirectory("6106");
                if (Directory.Exists(cdrFolder))
                    Directory.Delete(cdrFolder, true);
                string answer = a.Call("6106");
                Assert.StartsWith("SIP/2.0 200", answer);
                string invite = Invite(b);
                Reply(b, invite, 180);
                Assert.True(VoicedPackets(a, 500) > 10, "no ringback tone");
                Answer(b, invite);
                Thread.Sleep(300);

                a.Request("INFO", "", "application/dtmf-relay", "Signal=5\nDuration=160\n");
                string info = b.Receive("^INFO");
                Assert.NotNull(info);
                Assert.Contains("Signal=5", info);
                Reply(b, info, 200);
                SendTone(a, answer, 1500);
                Assert.True(VoicedPackets(b, 1500) > 20, "A is not bridged with B");
                a.Request("BYE");
                Assert.NotNull(b.Receive("^BYE"));

                foreach (string file in new[] { "today.cdr", "thisweek.cdr", "thismonth.cdr" })
                {
                    string path = Path.Combine(cdrFolder, file), cdr = null;
                    for (int i = 0; i < 50 && (cdr == null || !cdr.Contains("callerId")); i++, Thread.Sleep(100))
                        cdr = File.Exists(path) ? File.ReadAllText(path) : null;
                    Assert.NotNull(cdr);
                    Assert.Single(Regex.Matches(cdr, "<cdr date"));
                    Assert.Matches("<cdr date=\"[-0-9]+\" time=\"[:0-9]+\" callerId=\"peer\" calledId=\"b\" duration=\"00:00:0[1-4]\" abortStatusCode=\"200\"", cdr);
                }
            }
        }

        [Fact]
        public void TransferFollowsARedirectAndItsMaxtimeLimitsOnlyTheRinging()
        {
            using (var b = new SipPeer())
            {
                kernel.Client("6107", "<callxml><accept/><on event='maxtime'><transfer value='sip:late" + At(b) + "'/></on>" +
                    "<transfer value='sip:b" + At(b) + "' maxtime='1s'/></callxml>");
                using (var a = new SipPeer())
                {
                    Assert.StartsWith("SIP/2.0 200", a.Call("6107"));
                    Reply(b, Invite(b), 302, "Contact: <sip:moved" + At(b) + ">\n");
                    string moved = Invite(b);
                    Assert.StartsWith("INVITE sip:moved" + At(b), moved);
                    Answer(b, moved);
                    // the redirected call is answered: maxtime no longer applies to it
                    Assert.Null(b.Receive("^(BYE|INVITE)", 1500));
                    a.Request("BYE");
                    Assert.NotNull(b.Receive("^BYE"));
                }
                using (var a = new SipPeer())
                {
                    Assert.StartsWith("SIP/2.0 200", a.Call("6107"));
                    Reply(b, Invite(b), 180);
                    Assert.NotNull(b.Receive("^CANCEL", 3000));
                    string late = Invite(b);
                    Assert.StartsWith("INVITE sip:late" + At(b), late);
                    Reply(b, late, 486);
                    a.Request("BYE");
                }
            }
        }

        [Fact]
        public void BlindTransferRefersOnceItSucceedsAndRaisesCallfailureWithTheNotifiedCode()
        {
            using (var a = new SipPeer())
            {
                kernel.Client("6108", "<callxml><accept/>" +
                    "<on event='callfailure'><transfer mode='blind' value='sip:failed$session.eventSubType;@127.0.0.1'/><exit/></on>" +
                    "<transfer mode='blind' value='sip:b@127.0.0.1;sip:c@127.0.0.1'/><exit/></callxml>");
                Assert.StartsWith("SIP/2.0 200", a.Call("6108"));
                foreach (var step in new[] { Tuple.Create("b", 486), Tuple.Create("c", 603), Tuple.Create("failed603", 200) })
                {
                    string refer = a.Receive("^REFER");
                    Assert.NotNull(refer);
                    Assert.Equal("<sip:" + step.Item1 + "@127.0.0.1>", SipPeer.Header(refer, "Refer-To"));
                    a.Respond(refer, 202, "Accepted");
                    a.Request("NOTIFY", "Event: refer\nSubscription-State: terminated\n", "message/sipfrag", "SIP/2.0 " + step.Item2 + " Result\n");
                }
                Assert.NotNull(a.Receive("^BYE"));
                Assert.Null(a.Receive("^REFER", 1000));
            }
        }

        [Fact]
        public void BInABridgedTransferAddsAThirdPartyWithStarNumberHash()
        {
            using (var a = new SipPeer())
            using (var b = new SipPeer())
            using (var c = new SipPeer())
            {
                kernel.Client("6109", "<callxml><accept/><transfer value='sip:b" + At(b) + "'/><exit/></callxml>", "defaultOutboundProxy='sip:127.0.0.1:" + c.Port + "'");
                string answer = a.Call("6109");
                Assert.StartsWith("SIP/2.0 200", answer);
                Answer(b, Invite(b));
                Thread.Sleep(300);
                foreach (string digit in new[] { "*", "6", "#" })
                {
                    b.Request("INFO", "", "application/dtmf-relay", "Signal=" + digit + "\nDuration=160\n");
                    Assert.NotNull(b.Receive("^SIP/2.0 200"));
                }
                string invite = Invite(c);
                Assert.StartsWith("INVITE sip:6" + At(c), invite);
                Answer(c, invite);
                SendTone(a, answer, 1500);
                Assert.True(VoicedPackets(c, 1500) > 20, "A is not heard by the third party");
                c.Request("BYE");
                a.Request("BYE");
                Assert.NotNull(b.Receive("^BYE"));
            }
        }

        [Fact]
        public void OutgoingCallsTakeCredentialsFromRegistrationsAndTheLeastBusyRegistration()
        {
            var registrations = kernel.OnProcessor(() => kernel.ssk.sipModule.RegisterClients.Clients.Select(c => c.RegistrationInfo).ToList());
            using (var server = new SipPeer())
            {
                var registration = new RegisterClients.RegistrationInfo(AbstractCallUri.ParseUri("sip:127.0.0.1:" + server.Port), "400", "secret400", 600, null);
                try
                {
                    kernel.OnProcessor(() => { kernel.ssk.sipModule.RegisterClients.ApplyRegistrations(new[] { registration }); return 0; });
                    kernel.Client("6110", "<callxml><accept/><transfer value='sip:555" + At(server) + "'/></callxml>");
                    kernel.Client("6111", "<callxml><accept/><transfer value='$random_least_busy_uac_registration;'/></callxml>");
                    using (var a = new SipPeer())
                    {
                        Assert.StartsWith("SIP/2.0 200", a.Call("6110"));
                        string invite = Invite(server);
                        Assert.Contains("sip:400@", SipPeer.Header(invite, "From"));
                        string challenge = "Digest realm=\"test\", nonce=\"n0nce\", algorithm=MD5";
                        Reply(server, invite, 401, "WWW-Authenticate: " + challenge + "\n");
                        invite = Invite(server);
                        string expected = SipPeer.Digest(challenge, "INVITE", "sip:555" + At(server), "400", "secret400");
                        string authorization = SipPeer.Header(invite, "Authorization");
                        Assert.Contains("username=\"400\"", authorization);
                        Assert.Equal(Regex.Match(expected, "response=\"([^\"]+)\"").Groups[1].Value, Regex.Match(authorization, "response=\"([^\"]+)\"").Groups[1].Value);
                        Reply(server, invite, 486);
                    }
                    using (var a = new SipPeer())
                    {
                        Assert.StartsWith("SIP/2.0 200", a.Call("6111"));
                        string invite = Invite(server);
                        Assert.StartsWith("INVITE sip:400" + At(server), invite);
                        Answer(server, invite);
                        a.Request("BYE");
                        Assert.NotNull(server.Receive("^BYE"));
                    }
                }
                finally
                {
                    kernel.OnProcessor(() => { kernel.ssk.sipModule.RegisterClients.ApplyRegistrations(registrations); return 0; });
                }
            }
        }
    }
}
