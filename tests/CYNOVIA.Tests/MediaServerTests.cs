using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace CYNOVIA.Tests
{
    /// <summary>
    /// Calls and contexts whose media are processed on a media server (setting MediaServerSipUri):
    /// a SipPeer that answers every m-line of each offer plays the media server.
    /// </summary>
    [Collection("kernel")]
    public class MediaServerTests : IClassFixture<KernelFixture>, IDisposable
    {
        readonly KernelFixture kernel;
        readonly SipPeer mediaServer = new SipPeer();
        readonly List<string> requests = new List<string>();
        readonly Thread answering;
        volatile bool stop;
        /// <summary>How many of the next fax offers (m=image) the media server refuses with 488.</summary>
        volatile int faxOffersToRefuse;
        /// <summary>How many more INVITEs the media server answers before it refuses each with 488; below zero, all.</summary>
        volatile int invitesToAnswer = -1;

        public MediaServerTests(KernelFixture kernel)
        {
            this.kernel = kernel;
            answering = new Thread(Answer) { IsBackground = true };
            answering.Start();
            kernel.Setting(SettingsNames.MediaServerSipUri, "sip:ms@127.0.0.1:" + mediaServer.Port);
        }

        /// <summary>Answers each INVITE with an m-line on the media server's RTP port for every audio or image m-line of its offer, and each BYE.</summary>
        void Answer()
        {
            while (!stop)
            {
                string request = mediaServer.Receive("^(INVITE|BYE) ", 200);
                if (request == null)
                    continue;
                lock (requests) requests.Add(request);
                if (request.StartsWith("BYE"))
                {
                    mediaServer.Respond(request);
                    continue;
                }
                if (invitesToAnswer == 0)
                {
                    mediaServer.Respond(request, 488, "Not Acceptable Here");
                    continue;
                }
                if (invitesToAnswer > 0)
                    invitesToAnswer--;
                if (request.Contains("m=image") && faxOffersToRefuse > 0)
                {
                    faxOffersToRefuse--;
                    mediaServer.Respond(request, 488, "Not Acceptable Here");
                    continue;
                }
                string sdp = "v=0\no=ms 1 1 IN IP4 127.0.0.1\ns=-\nc=IN IP4 127.0.0.1\nt=0 0\n";
                foreach (Match m in Regex.Matches(SipPeer.Body(request), @"m=(audio|image) (\d+)[^\n]*\n(?:[^m][^\n]*\n)*"))
                {
                    if (m.Groups[1].Value == "image")
                    {
                        sdp += "m=image " + mediaServer.RtpPort + " udptl t38\n";
                        continue;
                    }
                    string direction = Regex.Match(m.Value, "a=(sendrecv|sendonly|recvonly|inactive)").Groups[1].Value;
                    direction = direction == "sendonly" ? "recvonly" : direction == "recvonly" ? "sendonly" : direction == "" ? "sendrecv" : direction;
                    sdp += "m=audio " + (m.Groups[2].Value == "0" ? 0 : mediaServer.RtpPort) + " RTP/AVP 8 101\na=rtpmap:8 PCMA/8000\na=rtpmap:101 telephone-event/8000\na=" + direction + "\n";
                }
                mediaServer.Respond(request, 200, "OK", "application/sdp", sdp);
            }
        }

        /// <summary>Whether the media server has received a request of the method from a point whose name ends so.</summary>
        bool Received(string method, string pointName)
        {
            lock (requests)
                return requests.Any(r => r.StartsWith(method + " ") && SipPeer.Header(r, "From").Contains(pointName + "@"));
        }

        public void Dispose()
        {
            kernel.Setting(SettingsNames.MediaServerSipUri, "");
            stop = true;
            answering.Join();
            mediaServer.Dispose();
        }

        [Fact]
        public void AScriptsCallGoesOutWithTheMediaServersStream()
        {
            using (var a = new SipPeer())
            using (var b = new SipPeer())
            {
                kernel.Client("ms_call", "<callxml><accept/><run><call value='sip:b@127.0.0.1:" + b.Port + "'/><wait value='5s'/></run><wait value='5s'/></callxml>");
                Assert.StartsWith("SIP/2.0 200", a.Call("ms_call"));
                string invite = b.ReceiveRequest("INVITE");
                Assert.Contains("m=audio " + mediaServer.RtpPort + " ", invite);
                a.Request("BYE");
            }
        }

        [Fact]
        public void ACallIsRefusedWhenTheMediaServerRefusesItsPointOrTheConnectionToIt()
        {
            kernel.Client("ms_refused", "<callxml><accept/><wait value='5s'/></callxml>");
            // the point's INVITE refused, then the re-INVITE that connects the call to it
            foreach (int answered in new[] { 0, 1 })
                using (var a = new SipPeer())
                {
                    invitesToAnswer = answered;
                    Assert.StartsWith("SIP/2.0 503", a.Call("ms_refused"));
                }
            invitesToAnswer = -1;
        }

        [Fact]
        public void TheMediaServerGetsAByeForTheCentralPointOfAnEndedConference()
        {
            kernel.Client("ms_conference", "<callxml><accept/><conference value='ms_room'/></callxml>");
            using (var p = new SipPeer())
            {
                Assert.StartsWith("SIP/2.0 200", p.Call("ms_conference"));
                Assert.True(KernelFixture.WaitUntil(() => Received("INVITE", ".central")));
                p.HangUp();
                Assert.True(KernelFixture.WaitUntil(() => Received("BYE", ".proxy"), 10000));
                // the central point's disconnection from the ended member completes at once
                Assert.True(KernelFixture.WaitUntil(() => Received("BYE", ".central"), 3000));
            }
        }

        [Fact]
        public void AFaxOfferRefusedByTheMediaServerOrByTheCallRaisesErrorAndTheNextFaxIsOfferedAgain()
        {
            kernel.Client("ms_fax", "<callxml><accept/><on event='sipinfo:fax1'><sendfax value='doc.tif'/></on>" +
                "<on event='sipinfo:fax2'><sendfax value='doc.tif'/></on><on event='sipinfo:fax3'><sendfax value='doc.tif'/></on>" +
                "<on event='error'><sendsipinfo value='fax error'/></on><wait value='20s'/></callxml>");
            using (var phone = new SipPeer())
            {
                Assert.StartsWith("SIP/2.0 200", phone.Call("ms_fax"));
                // refused by the media server: the fax fails and the point's next offer still goes out
                faxOffersToRefuse = 1;
                phone.Request("INFO", "", "text/plain", "fax1");
                Assert.Equal("fax error", SipPeer.Body(phone.ReceiveAndAnswer("INFO")));
                // refused by the call, twice: the failed fax leaves the point free for the next
                foreach (string info in new[] { "fax2", "fax3" })
                {
                    phone.Request("INFO", "", "text/plain", info);
                    string reinvite = phone.ReceiveRequest("INVITE");
                    Assert.Contains("m=image", reinvite);
                    phone.Respond(reinvite, 488, "Not Acceptable Here");
                    Assert.Equal("fax error", SipPeer.Body(phone.ReceiveAndAnswer("INFO")));
                }
                phone.Request("BYE");
            }
        }
    }
}
