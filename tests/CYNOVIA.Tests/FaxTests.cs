using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace CYNOVIA.Tests
{
    /// <summary>
    /// sendfax and receivefax over T.38 (the stand-in of the fax library moves the file's bytes as
    /// UDP datagrams), between two calls of the program and through a bridge.
    /// </summary>
    [Collection("kernel")]
    public class FaxTests : IClassFixture<KernelFixture>
    {
        readonly KernelFixture kernel;
        static readonly string self = "127.0.0.1:" + KernelFixture.SipPort;

        public FaxTests(KernelFixture kernel)
        {
            this.kernel = kernel;
        }

        static byte[] Tiff(int size)
        {
            byte[] bytes = new byte[size];
            new Random(size).NextBytes(bytes);
            new byte[] { 0x49, 0x49, 0x2A, 0x00 }.CopyTo(bytes, 0);
            return bytes;
        }

        static string T38Sdp(int port)
        {
            return "v=0\no=peer 2 2 IN IP4 127.0.0.1\ns=-\nc=IN IP4 127.0.0.1\nt=0 0\nm=image " + port +
                " udptl t38\na=T38FaxVersion:0\na=T38FaxRateManagement:transferredTCF\na=T38FaxMaxDatagram:400\n";
        }

        static int Port(SipPeer peer)
        {
            return ((IPEndPoint)peer.rtp.Client.LocalEndPoint).Port;
        }

        /// <summary>Waits until the calls of the test before are gone (the stand-in takes 4 at a time).</summary>
        void WaitForNoCalls()
        {
            for (int i = 0; i < 100 && kernel.OnProcessor(() => kernel.ssk.Calls.Count) != 0; i++)
                Thread.Sleep(100);
        }

        /// <summary>The file once it has the expected length, within the timeout; null if not.</summary>
        static byte[] WaitForFile(string path, int length, int timeoutMs = 10000)
        {
            for (DateTime deadline = DateTime.Now.AddMilliseconds(timeoutMs); DateTime.Now < deadline; Thread.Sleep(100))
                if (File.Exists(path) && new FileInfo(path).Length >= length)
                {
                    Thread.Sleep(100);
                    return File.ReadAllBytes(path);
                }
            return null;
        }

        [Fact]
        public void AFaxSentByOneCallOfTheProgramLandsInTheReceivedFaxFolderOfTheOther()
        {
            WaitForNoCalls();
            byte[] tiff = Tiff(30000);
            string sender = kernel.Client("801", @"<callxml>
  <accept/>
  <run>
    <on event='answer'><sendfax value='doc.tif'/><exit/></on>
    <call value='sip:802@" + self + @"'/>
  </run>
  <wait value='20s'/>
  <exit/>
</callxml>");
            Directory.CreateDirectory(Path.Combine(sender, "fax"));
            File.WriteAllBytes(Path.Combine(sender, "fax", "doc.tif"), tiff);
            string receiver = kernel.Client("802", "<callxml><accept/><receivefax value='doc.tif'/><exit/></callxml>");
            string received = Path.Combine(receiver, "receivedfax", "doc.tif");
            File.Delete(received);
            using (var phone = new SipPeer())
            {
                Assert.StartsWith("SIP/2.0 200", phone.Call("801"));
                Assert.Equal(tiff, WaitForFile(received, tiff.Length));
                phone.Request("BYE");
            }
        }

        [Fact]
        public void AMissingFileAndNothingReceivedRaiseError()
        {
            WaitForNoCalls();
            string script = "<callxml><accept/><on event='error'><sendsipinfo value='fax error'/><wait value='10s'/></on>{0}<sendsipinfo value='fax done'/><wait value='10s'/></callxml>";
            kernel.Client("803", string.Format(script, "<sendfax value='missing.tif'/>"));
            string receiver = kernel.Client("804", string.Format(script, "<receivefax value='nothing.tif'/>"));
            using (var sending = new SipPeer())
            using (var receiving = new SipPeer())
            {
                // the program offers T.38 to send; the file is missing, and the call gets its audio back
                Assert.StartsWith("SIP/2.0 200", sending.Call("803"));
                string reinvite = sending.Receive("^INVITE");
                Assert.Contains("m=image", reinvite);
                sending.Respond(reinvite, 200, "OK", "application/sdp", T38Sdp(Port(sending)));
                string restore = sending.Receive("^INVITE");
                Assert.Contains("m=audio", restore);
                sending.Respond(restore, 200, "OK", "application/sdp", sending.Sdp());
                string info = sending.Receive("^INFO");
                Assert.EndsWith("fax error", info);
                sending.Respond(info);
                sending.Request("BYE");

                // the peer offers T.38 to a receiving call and sends nothing
                Assert.StartsWith("SIP/2.0 200", receiving.Call("804"));
                receiving.Request("INVITE", "", "application/sdp", T38Sdp(Port(receiving)));
                string answer = receiving.Receive("^SIP/2.0 200");
                Assert.Contains("m=image", answer);
                receiving.Request("ACK");
                info = receiving.Receive("^INFO", 10000);
                Assert.EndsWith("fax error", info);
                receiving.Respond(info);
                receiving.Request("BYE");
                Assert.False(File.Exists(Path.Combine(receiver, "receivedfax", "nothing.tif")));
            }
        }

        [Fact]
        public void AT38ReinviteOfOneLegOfABridgeIsRelayedToTheOtherLeg()
        {
            WaitForNoCalls();
            byte[] tiff = Tiff(20000);
            kernel.Client("805", "<callxml><transfer value='sip:806@" + self + "'/></callxml>");
            string receiver = kernel.Client("806", "<callxml><accept/><receivefax value='relayed.tif'/><exit/></callxml>");
            string received = Path.Combine(receiver, "receivedfax", "relayed.tif");
            File.Delete(received);
            using (var phone = new SipPeer())
            {
                Assert.StartsWith("SIP/2.0 200", phone.Call("805"));
                phone.Request("INVITE", "", "application/sdp", T38Sdp(Port(phone)));
                string answer = phone.Receive("^SIP/2.0 200");
                Assert.NotNull(answer);
                phone.Request("ACK");
                // the UDP proxy of the bridge, not the receiving leg itself
                var proxy = new IPEndPoint(IPAddress.Parse(Regex.Match(answer, @"c=IN IP4 (\S+)").Groups[1].Value),
                    int.Parse(Regex.Match(answer, @"m=image (\d+)").Groups[1].Value));
                for (int offset = 0; offset < tiff.Length; offset += 400)
                {
                    byte[] datagram = new byte[Math.Min(400, tiff.Length - offset)];
                    Array.Copy(tiff, offset, datagram, 0, datagram.Length);
                    phone.rtp.Send(datagram, datagram.Length, proxy);
                    Thread.Sleep(1);
                }
                phone.rtp.Send(new byte[0], 0, proxy);
                Assert.Equal(tiff, WaitForFile(received, tiff.Length));
                string bye = phone.Receive("^BYE", 5000);
                Assert.NotNull(bye);
                phone.Respond(bye);
            }
        }
    }
}
