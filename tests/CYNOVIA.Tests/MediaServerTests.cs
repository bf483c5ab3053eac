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

        public MediaServerTests(KernelFixture kernel)
        {
            this.kernel = kernel;
            answering = new Thread(Answer) { IsBackground = true };
            answering.Start();
            kernel.Setting(SettingsNames.MediaServerSipUri, "sip:ms@127.0.0.1:" + mediaServer.Port);
        }

        /// <summary>Answers each INVITE with an m-line on the media server's RTP port for every m-line of its offer, and each BYE.</summary>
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
                string sdp = "v=0\no=ms 1 1 IN IP4 127.0.0.1\ns=-\nc=IN IP4 127.0.0.1\nt=0 0\n";
                foreach (Match m in Regex.Matches(SipPeer.Body(request), @"m=audio (\d+)[^\n]*\n(?:[^m][^\n]*\n)*"))
                {
                    string direction = Regex.Match(m.Value, "a=(sendrecv|sendonly|recvonly|inactive)").Groups[1].Value;
                    direction = direction == "sendonly" ? "recvonly" : direction == "recvonly" ? "sendonly" : direction == "" ? "sendrecv" : direction;
                    sdp += "m=audio " + (m.Groups[1].Value == "0" ? 0 : mediaServer.RtpPort) + " RTP/AVP 8 101\na=rtpmap:8 PCMA/8000\na=rtpmap:101 telephone-event/8000\na=" + direction + "\n";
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
        public void TheMediaServerGetsAByeForTheCentralPointOfAnEndedConference()
        {
            kernel.Client("ms_conference", "<callxml><accept/><conference value='ms_room'/></callxml>");
            using (var p = new SipPeer())
            {
                Assert.StartsWith("SIP/2.0 200", p.Call("ms_conference"));
                Assert.True(KernelFixture.WaitUntil(() => Received("INVITE", ".central")));
                p.HangUp();
                Assert.True(KernelFixture.WaitUntil(() => Received("BYE", ".proxy") && Received("BYE", ".central"), 10000));
            }
        }
    }
}
