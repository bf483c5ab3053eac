/*
 * Tests the sendfax and receivefax script actions of the kernel. The fax library shown sends a
 * file's bytes as 400-byte UDP datagrams and ends with an empty one, so the received file must
 * equal the sent bytes. Each test first waits for the previous test's calls to be gone, registers
 * client scripts, and deletes any old received file. It then drives the calls with SipPeers and
 * compares the files or waits for an INFO that reports the error.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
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
        /// <summary>
        /// The kernel's own SIP address, so that a script can call another client of the same
        /// program.
        /// </summary>
        static readonly string self = "127.0.0.1:" + KernelFixture.SipPort;

        public FaxTests(KernelFixture kernel)
        {
            this.kernel = kernel;
        }

        static byte[] Tiff(int size)
        {
            byte[] bytes = new byte[size];
            // Seeding with size gives the same content for the same size on every run. The first
            // four bytes are then overwritten with a fixed header.
            new Random(size).NextBytes(bytes);
            new byte[] { 0x49, 0x49, 0x2A, 0x00 }.CopyTo(bytes, 0);
            return bytes;
        }

        /// <summary>Waits until the calls of the test before are gone (the stand-in takes 4 at a time).</summary>
        void WaitForNoCalls()
        {
            // The result of the wait is ignored, so after 10 seconds the test goes on even if
            // calls remain.
            KernelFixture.WaitUntil(() => kernel.OnProcessor(() => kernel.ssk.Calls.Count) == 0, 10000);
        }

        /// <summary>The file once it has the expected length, within 10 seconds; null if not.</summary>
        static byte[] WaitForFile(string path, int length)
        {
            // Waits for the full length, then sleeps 100 ms so that the writer's last bytes and
            // close complete before the read. A null return makes the caller's Assert.Equal fail.
            if (!KernelFixture.WaitUntil(() => File.Exists(path) && new FileInfo(path).Length >= length, 10000))
                return null;
            Thread.Sleep(100);
            return File.ReadAllBytes(path);
        }

        /// <summary>An IPv4 address of this host other than loopback; loopback if it has none.</summary>
        static string OwnAddress()
        {
            return NetworkInterface.GetAllNetworkInterfaces().SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(u => u.Address)
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a)).Select(a => a.ToString()).DefaultIfEmpty("127.0.0.1").First();
        }

        [Fact]
        public void AFaxSentByOneCallOfTheProgramLandsInTheReceivedFaxFolderOfTheOther()
        {
            WaitForNoCalls();
            byte[] tiff = Tiff(30000);
            // Client returns the client's folder. The sender accepts, calls 802 on the same
            // program, and on its answer sends doc.tif from its fax folder and exits.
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
            // An old file is removed so that the wait sees only this run's fax.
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
            // {0} is filled in with the fax action. An error sends the INFO "fax error"; success
            // would send "fax done".
            string script = "<callxml><accept/><on event='error'><sendsipinfo value='fax error'/><wait value='10s'/></on>{0}<sendsipinfo value='fax done'/><wait value='10s'/></callxml>";
            kernel.Client("803", string.Format(script, "<sendfax value='missing.tif'/>"));
            string receiver = kernel.Client("804", string.Format(script, "<receivefax value='nothing.tif'/>"));
            File.Delete(Path.Combine(receiver, "receivedfax", "nothing.tif"));
            using (var sending = new SipPeer())
            using (var receiving = new SipPeer())
            {
                // the program offers T.38 to send; the file is missing, and the call gets its audio back
                Assert.StartsWith("SIP/2.0 200", sending.Call("803"));
                // The program's re-INVITE offers T.38 (m=image). Once the peer accepts it, the
                // missing file fails the session, and a second re-INVITE restores audio before the
                // error INFO.
                string reinvite = sending.ReceiveRequest("INVITE");
                Assert.Contains("m=image", reinvite);
                sending.Respond(reinvite, 200, "OK", "application/sdp", sending.T38Sdp());
                string restore = sending.ReceiveRequest("INVITE");
                Assert.Contains("m=audio", restore);
                sending.Respond(restore, 200, "OK", "application/sdp", sending.Sdp());
                Assert.EndsWith("fax error", sending.ReceiveAndAnswer("INFO"));
                sending.Request("BYE");

                // the peer offers T.38 to a receiving call and sends nothing
                Assert.StartsWith("SIP/2.0 200", receiving.Call("804"));
                // Here the peer makes the T.38 offer. It sends no datagram, so the receiving
                // session times out after 5 seconds, within the 10-second wait for the INFO.
                receiving.Request("INVITE", "", "application/sdp", receiving.T38Sdp());
                string answer = receiving.Receive("^SIP/2.0 200");
                Assert.Contains("m=image", answer);
                receiving.Request("ACK");
                Assert.EndsWith("fax error", receiving.ReceiveAndAnswer("INFO", 10000));
                receiving.Request("BYE");
                // The fax library shown opens the file only on the first datagram, so nothing is
                // created.
                Assert.False(File.Exists(Path.Combine(receiver, "receivedfax", "nothing.tif")));
            }
        }

        [Fact]
        public void AT38ReinviteOfOneLegOfABridgeIsRelayedToTheOtherLegAndItsRefusalComesBack()
        {
            WaitForNoCalls();
            using (var called = new SipPeer())
            using (var caller = new SipPeer())
            {
                // Client 807 bridges the caller to the called SipPeer's port, so re-INVITEs pass
                // between the two legs.
                kernel.Client("807", "<callxml><accept/><transfer value='sip:b@127.0.0.1:" + called.Port + "' mode='bridged'/></callxml>");
                Assert.StartsWith("SIP/2.0 200", caller.Call("807"));
                called.Answer(called.ReceiveRequest("INVITE"));
                caller.Request("INVITE", "", "application/sdp", caller.T38Sdp());
                string reinvite = called.ReceiveRequest("INVITE");
                Assert.Contains("m=image", reinvite);
                // The refusal 606 must reach the caller as its own final answer.
                called.Respond(reinvite, 606, "Not Acceptable");
                Assert.NotNull(caller.Receive("^SIP/2.0 606"));
                caller.HangUp();
                // Hanging up the caller makes the program send BYE on the other leg.
                called.ReceiveAndAnswer("BYE");
            }

            WaitForNoCalls();
            byte[] tiff = Tiff(20000);
            // Client 805 transfers to 806 on the same program, where the fax is received.
            kernel.Client("805", "<callxml><transfer value='sip:806@" + self + "'/></callxml>");
            string receiver = kernel.Client("806", "<callxml><accept/><receivefax value='relayed.tif'/><exit/></callxml>");
            string received = Path.Combine(receiver, "receivedfax", "relayed.tif");
            File.Delete(received);
            using (var phone = new SipPeer())
            {
                Assert.StartsWith("SIP/2.0 200", phone.Call("805"));
                // the phone's fax media on another address of this host than the receiving leg's
                string address = OwnAddress();
                phone.Request("INVITE", "", "application/sdp", phone.T38Sdp().Replace("c=IN IP4 127.0.0.1", "c=IN IP4 " + address));
                string answer = phone.Receive("^SIP/2.0 200");
                Assert.NotNull(answer);
                phone.Request("ACK");
                // the UDP proxy of the bridge, not the receiving leg itself, on its side facing the phone
                var proxy = new IPEndPoint(IPAddress.Parse(Regex.Match(answer, @"c=IN IP4 (\S+)").Groups[1].Value),
                    int.Parse(Regex.Match(answer, @"m=image (\d+)").Groups[1].Value));
                Assert.Equal(address, proxy.Address.ToString());
                // Sends the file as the fax library's sending session would: 400-byte datagrams
                // paced by 1 ms, then an empty datagram that ends the receiving session.
                for (int offset = 0; offset < tiff.Length; offset += 400)
                {
                    byte[] datagram = new byte[Math.Min(400, tiff.Length - offset)];
                    Array.Copy(tiff, offset, datagram, 0, datagram.Length);
                    phone.rtp.Send(datagram, datagram.Length, proxy);
                    Thread.Sleep(1);
                }
                phone.rtp.Send(new byte[0], 0, proxy);
                Assert.Equal(tiff, WaitForFile(received, tiff.Length));
                // After receivefax and exit, the program ends the call with a BYE that the phone
                // answers.
                phone.ReceiveAndAnswer("BYE");
            }
        }
    }
}
