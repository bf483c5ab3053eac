/*
 * Checks the SIP signalling that scripts send and receive in an answered call. CallClient writes a
 * client through KernelFixture and places an answered call with a SipPeer. The peer then sends
 * INFO, INVITE, UPDATE, NOTIFY or REFER, and waits for the requests and responses the program
 * sends. Tests that change kernel settings set them back in finally blocks, so later tests of the
 * collection start from those values. Two tests reach into the running softswitch through
 * OnProcessor, find the SipCall by its Call-ID and drive its media Point directly. Every peer
 * CallClient opens is hung up in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using CYNOVIA.Softswitch;
using Xunit;

namespace CYNOVIA.Tests
{
    /// <summary>
    /// SIP requests and events in scripts (sendsipinfo, sendsiprequest, sendsipmessage, reinvite,
    /// sipinfo and pr events, DTMF sent to a call) and the call timers.
    /// </summary>
    [Collection("kernel")]
    public class SipRequestsTests : IClassFixture<KernelFixture>, IDisposable
    {
        readonly KernelFixture kernel;
        /// <summary>
        /// xUnit creates a new instance for each test, so this list holds only the current test's
        /// calls.
        /// </summary>
        readonly List<SipPeer> callers = new List<SipPeer>();

        public SipRequestsTests(KernelFixture kernel)
        {
            this.kernel = kernel;
        }

        /// <summary>Writes client <paramref name="id"/> with the script and calls it; the call is answered, and hung up after the test.</summary>
        SipPeer CallClient(string id, string script)
        {
            kernel.Client(id, "<callxml>" + script + "</callxml>");
            var phone = new SipPeer();
            callers.Add(phone);
            // Call has already ACKed the 200, so the returned peer is inside the dialog and can
            // send requests in it.
            Assert.StartsWith("SIP/2.0 200", phone.Call(id));
            return phone;
        }

        /// <summary>The calls of a test end with it: the stand-in takes 4 calls at a time.</summary>
        public void Dispose()
        {
            // Each BYE's answer is read with a one-second limit and not asserted, so a call the
            // program already ended does not fail Dispose.
            foreach (SipPeer phone in callers)
            {
                phone.Request("BYE");
                phone.Receive("^SIP/2.0 ", 1000);
                phone.Dispose();
            }
        }

        [Fact]
        public void SendSipInfoSendsItsValueInTheCall()
        {
            // The ten-second wait keeps the call up while the INFO is checked; Dispose ends it.
            SipPeer phone = CallClient("710", "<accept/><sendsipinfo value='hello'/><wait value='10s'/>");
            string info = phone.ReceiveAndAnswer("INFO");
            Assert.Equal(phone.callId, SipPeer.Header(info, "Call-ID"));
            Assert.Equal("hello", SipPeer.Body(info));
        }

        [Fact]
        public void SendSipInfoInAConferenceGoesToTheOtherMembersOnly()
        {
            // Both calls run the same script and join room711. The second peer's INFO "ping"
            // raises sipinfo:ping in its own session, and that session's sendsipinfo is expected
            // at the first member only.
            string script = "<accept/><on event='sipinfo:ping'><sendsipinfo value='to the others'/></on><conference value='room711'/>";
            SipPeer first = CallClient("711", script);
            SipPeer second = CallClient("711", script);
            second.Request("INFO", "", "text/plain", "ping");
            Assert.NotNull(second.Receive("^SIP/2.0 200"));
            Assert.Equal("to the others", SipPeer.Body(first.ReceiveAndAnswer("INFO")));
            // No INFO within 500 ms on the sender counts as nothing sent back to it.
            Assert.Null(second.Receive("^INFO ", 500));
        }

        [Fact]
        public void SendSipRequestSendsItsTextInTheCallsDialog()
        {
            // The text gives the method line, the headers, a blank line and the body. The program
            // sends it from its side of the dialog, so To carries the peer's tag and From carries
            // the program's.
            SipPeer phone = CallClient("712", "<accept/><sendsiprequest>NOTIFY\nEvent: test\nContent-Type: text/plain\n\nnote</sendsiprequest><wait value='10s'/>");
            string notify = phone.ReceiveAndAnswer("NOTIFY");
            Assert.Equal(phone.callId, SipPeer.Header(notify, "Call-ID"));
            Assert.Contains("tag=" + phone.localTag, SipPeer.Header(notify, "To"));
            Assert.Contains("tag=" + phone.remoteTag, SipPeer.Header(notify, "From"));
            Assert.Equal("test", SipPeer.Header(notify, "Event"));
            Assert.StartsWith("note", SipPeer.Body(notify));
        }

        [Fact]
        public void SendSipMessageSendsItsTextAsItIsWritten()
        {
            using (var listener = new SipPeer())
            {
                // The MESSAGE is written in full, with the listener's port in its request URI. The
                // fixed Call-ID "message-713" arriving unchanged shows that it went out as
                // written.
                string message = string.Format("MESSAGE sip:listener@127.0.0.1:{0} SIP/2.0\nVia: SIP/2.0/UDP 127.0.0.1:{1};branch=z9hG4bKm713\n" +
                    "From: <sip:713@127.0.0.1>;tag=m\nTo: <sip:listener@127.0.0.1>\nCall-ID: message-713\nCSeq: 1 MESSAGE\n" +
                    "Content-Type: text/plain\n\ncalled", listener.Port, KernelFixture.SipPort);
                CallClient("713", "<accept/><sendsipmessage><![CDATA[" + message + "]]></sendsipmessage><wait value='10s'/>");
                string received = listener.ReceiveRequest("MESSAGE");
                Assert.Equal("message-713", SipPeer.Header(received, "Call-ID"));
                Assert.StartsWith("called", SipPeer.Body(received));
            }
        }

        [Fact]
        public void ReinviteOffersTheDirectionAndARefusedOneDoesNotBlockTheNext()
        {
            kernel.Client("714", "<callxml><accept/><on event='sipinfo:go'><reinvite/></on>" +
                "<on event='sipinfo:again'><reinvite direction='SendOnly'/><sendsipinfo value='done'/></on><wait value='10s'/></callxml>");
            var phone = new SipPeer();
            callers.Add(phone);
            // The 200's SDP is the program's first offer, the base for the o= comparisons below.
            string answer = phone.Call("714");
            phone.Request("INFO", "", "text/plain", "go");
            string reinvite = phone.ReceiveRequest("INVITE");
            Assert.Contains("a=sendrecv", reinvite);
            // the o= line of an unchanged SDP keeps its version, a changed one has it one higher
            Assert.Equal(SdpOrigin(answer, 0), SdpOrigin(reinvite, 0));
            // Refusing with 488 must not stop the next re-INVITE that the script asks for.
            phone.Respond(reinvite, 488, "Not Acceptable Here");

            phone.Request("INFO", "", "text/plain", "again");
            string changed = phone.ReceiveRequest("INVITE");
            Assert.Contains("a=sendonly", changed);
            Assert.Equal(SdpOrigin(reinvite, 1), SdpOrigin(changed, 0));
            // The peer answers the sendonly offer with recvonly. sendsipinfo "done" follows
            // reinvite in the handler, so its INFO arrives once the re-INVITE has been answered.
            phone.Respond(changed, 200, "OK", "application/sdp", phone.Sdp().Replace("a=sendrecv", "a=recvonly"));
            Assert.Equal("done", SipPeer.Body(phone.ReceiveAndAnswer("INFO")));
        }

        /// <summary>The o= line of the message's SDP, its version raised by <paramref name="versionStep"/>.</summary>
        static string SdpOrigin(string message, int versionStep)
        {
            // The o= fields are username, session id, version and the address fields, so index 2
            // is the version; e.g. "o=x 1 5 ..." with step 1 gives "o=x 1 6 ...". A message with
            // no o= line yields a single field, and indexing it throws.
            string[] fields = Regex.Match(message, @"^o=[^\r\n]*", RegexOptions.Multiline).Value.Split(' ');
            fields[2] = (long.Parse(fields[2]) + versionStep).ToString();
            return string.Join(" ", fields);
        }

        [Fact]
        public void InfoBodiesRaiseSipInfoEventsAndDigitsIncludingLettersRaiseDtmfEvents()
        {
            // A digit sent by INFO, here the letter A, is expected to raise dtmf:A in the same way
            // as a sipinfo body raises its event.
            SipPeer phone = CallClient("715", "<accept/><on event='sipinfo:ping'><sendsipinfo value='pong'/></on>" +
                "<on event='dtmf:A'><sendsipinfo value='digit A'/></on><wait value='10s'/>");
            phone.Request("INFO", "", "text/plain", "ping");
            Assert.Equal("pong", SipPeer.Body(phone.ReceiveAndAnswer("INFO")));
            phone.SendDigitByInfo("A");
            Assert.Equal("digit A", SipPeer.Body(phone.ReceiveAndAnswer("INFO")));
        }

        [Fact]
        public void AProvisionalResponseRaisesThePrEvent()
        {
            using (var called = new SipPeer())
            {
                // run starts a child session that calls the peer "called". The child's pr:180
                // handler sends a MESSAGE to that same peer with $session.eventSubType;, so the
                // body "pr 180" shows the provisional code.
                CallClient("716", string.Format("<accept/><run><on event='pr:180'><sendsipmessage><![CDATA[MESSAGE sip:b@127.0.0.1:{0} SIP/2.0\n" +
                    "Via: SIP/2.0/UDP 127.0.0.1:{1};branch=z9hG4bKpr716\nFrom: <sip:716@127.0.0.1>;tag=pr\nTo: <sip:b@127.0.0.1>\nCall-ID: pr-716\n" +
                    "CSeq: 1 MESSAGE\nContent-Type: text/plain\n\npr $session.eventSubType;]]></sendsipmessage></on>" +
                    "<call value='sip:b@127.0.0.1:{0}'/></run><wait value='10s'/>", called.Port, KernelFixture.SipPort));
                string invite = called.ReceiveRequest("INVITE");
                called.Respond(invite, 180, "Ringing");
                Assert.StartsWith("pr 180", SipPeer.Body(called.ReceiveRequest("MESSAGE")));
                // 486 ends the outgoing attempt before the test leaves.
                called.Respond(invite, 486, "Busy Here");
            }
        }

        [Fact]
        public void DigitsOfABridgedCallAreSentByInfoOrByRfc2833()
        {
            using (var called = new SipPeer())
            {
                // With bridged;proxydtmf, digits from the caller are passed on to the bridged leg;
                // the called peer answers the INVITE and takes over its dialog.
                SipPeer caller = CallClient("717", "<accept/><transfer value='sip:b@127.0.0.1:" + called.Port + "' mode='bridged;proxydtmf'/>");
                called.Answer(called.ReceiveRequest("INVITE"));
                caller.SendDigitByInfo("A");
                Assert.StartsWith("Signal=A", SipPeer.Body(called.ReceiveAndAnswer("INFO")));

                // From here on the program should send the digit as an RFC 2833 event on RTP
                // instead of INFO; finally sets it back to 0.
                kernel.Setting(SettingsNames.UseRFC2833ToSendDTMF, "1");
                try
                {
                    caller.SendDigitByInfo("7");
                    called.rtp.Client.ReceiveTimeout = 5000;
                    IPEndPoint from = null;
                    byte[] packet = null;
                    // The RTP socket may also receive audio, so packets are read until payload
                    // type 101, the telephone-event type the peer's SDP offers, or the deadline. A
                    // read past ReceiveTimeout throws and fails the test.
                    for (DateTime deadline = DateTime.Now.AddSeconds(5); DateTime.Now < deadline && (packet == null || (packet[1] & 0x7f) != 101); )
                        packet = called.rtp.Receive(ref from);
                    Assert.Equal(101, packet[1] & 0x7f);
                    // The first payload byte of an RFC 2833 event is the event code, 7 for the
                    // digit 7.
                    Assert.Equal(7, packet[12]);
                }
                finally
                {
                    kernel.Setting(SettingsNames.UseRFC2833ToSendDTMF, "0");
                }
                // No INFO may carry the digit sent while RFC 2833 was on.
                Assert.Null(called.Receive("^INFO ", 500));
            }
        }

        [Fact]
        public void TheSessionIsRefreshedAndEndsWhenThePeerStopsAnswering()
        {
            // The call must start with a one-second refresh interval. The setting is put back once
            // the call is up, and the test relies on the call keeping the interval it started
            // with.
            kernel.Setting(SettingsNames.SessionRefreshIntervalSeconds, "1");
            SipPeer phone;
            try
            {
                phone = CallClient("718", "<accept/><wait value='30s'/>");
            }
            finally
            {
                kernel.Setting(SettingsNames.SessionRefreshIntervalSeconds, "600");
            }
            // a refused refresh still shows the peer alive, and the next one follows
            string reinvite = phone.ReceiveRequest("INVITE");
            phone.Respond(reinvite, 488, "Not Acceptable Here");
            // 4000 ms leaves room for the next refresh at a one-second interval.
            Assert.NotNull(phone.Receive("^INVITE ", 4000));
            // unanswered, the session expires after four intervals
            phone.ReceiveAndAnswer("BYE");
        }

        [Fact]
        public void TheCallEndsAfterItsMaximalLifeTime()
        {
            // With a lifetime of zero hours, the BYE is expected well before the script's
            // 30-second wait ends.
            kernel.Setting(SettingsNames.MaxCallLifeTimeInHours, "0");
            try
            {
                CallClient("719", "<accept/><wait value='30s'/>").ReceiveAndAnswer("BYE");
            }
            finally
            {
                kernel.Setting(SettingsNames.MaxCallLifeTimeInHours, "72");
            }
        }

        [Fact]
        public void IdleMediaLongerThanTheSettingEndsTheCall()
        {
            SipPeer phone = CallClient("720", "<accept/><wait value='30s'/>");
            // the in-process point reports idle media after a minute at the soonest: the report is raised here
            SipCall call = kernel.OnProcessor(() => kernel.ssk.Calls.Find(c => c.SipCallId == phone.callId));
            Point proxy = null;
            kernel.OnProcessor(() => { call.BeginGetPoint(ar => proxy = call.EndGetPoint(ar)); return 0; });
            // RaiseIdleMediaEvent is non-public, so it is called through reflection.
            MethodInfo raise = typeof(Point).GetMethod("RaiseIdleMediaEvent", BindingFlags.Instance | BindingFlags.NonPublic);
            // 150 s of reported idle media leaves the call up (no BYE within 500 ms) while 250 s
            // ends it, so the setting lies between the two.
            kernel.OnProcessor(() => raise.Invoke(proxy, new object[] { call.callPoint, TimeSpan.FromSeconds(150) }));
            Assert.Null(phone.Receive("^BYE ", 500));
            kernel.OnProcessor(() => raise.Invoke(proxy, new object[] { call.callPoint, TimeSpan.FromSeconds(250) }));
            phone.ReceiveAndAnswer("BYE");
        }

        [Fact]
        public void AReferOfTheCallerIsDeclined()
        {
            SipPeer phone = CallClient("722", "<accept/><wait value='10s'/>");
            // The program must answer the caller's REFER with 603.
            phone.Request("REFER", "Refer-To: <sip:x@127.0.0.1>\n");
            Assert.NotNull(phone.Receive("^SIP/2.0 603"));
        }

        [Fact]
        public void AProvisionalNotifyOfABlindTransferIsNoFailure()
        {
            SipPeer phone = CallClient("724", "<accept/><on event='callfailure'><sendsipinfo value='failed'/></on>" +
                "<transfer mode='blind' value='sip:b@127.0.0.1'/><wait value='10s'/>");
            // The peer accepts the REFER with 202. A NOTIFY carrying 100 Trying must not raise
            // callfailure, so no "failed" INFO may arrive within a second.
            phone.Respond(phone.ReceiveRequest("REFER"), 202, "Accepted");
            phone.Request("NOTIFY", "Event: refer\nSubscription-State: active\n", "message/sipfrag", "SIP/2.0 100 Trying\n");
            Assert.Null(phone.Receive("^INFO ", 1000));
            // The final NOTIFY reports 200 OK, after which the program ends the call with a BYE.
            phone.Request("NOTIFY", "Event: refer\nSubscription-State: terminated\n", "message/sipfrag", "SIP/2.0 200 OK\n");
            phone.ReceiveAndAnswer("BYE");
        }

        [Fact]
        public void AReconnectionOfTheCallsPointThatTheCallRefusesCompletesWithTheError()
        {
            SipPeer phone = CallClient("725", "<accept/><wait value='10s'/>");
            SipCall call = kernel.OnProcessor(() => kernel.ssk.Calls.Find(c => c.SipCallId == phone.callId));
            Point proxy = null;
            kernel.OnProcessor(() => { call.BeginGetPoint(ar => proxy = call.EndGetPoint(ar)); return 0; });
            // as after a T.38 relay: the proxy point is disconnected and connected again by a re-INVITE
            Exception error = null;
            var done = new ManualResetEvent(false);
            kernel.OnProcessor(() =>
            {
                // Both directions of the connection are torn down, then built again; building it
                // makes the program send a re-INVITE.
                proxy.BeginDestroyConnection(call.callPoint, ar => proxy.EndDestroyConnection(ar));
                call.callPoint.BeginDestroyConnection(proxy, ar => call.callPoint.EndDestroyConnection(ar));
                proxy.BeginCreateOrModifyConnection(call.callPoint, MediaDirection.Both, ar =>
                {
                    // The callback records the exception from End and signals done, so the test
                    // thread can assert on both.
                    try { proxy.EndCreateOrModifyConnection(ar); } catch (Exception e) { error = e; }
                    done.Set();
                });
                return 0;
            });
            // Refusing the re-INVITE with 488 should make EndCreateOrModifyConnection throw.
            phone.Respond(phone.ReceiveRequest("INVITE"), 488, "Not Acceptable Here");
            Assert.True(done.WaitOne(5000), "the connection never completes");
            Assert.NotNull(error);
        }

        [Fact]
        public void TheCallsRtpFollowsTheCallerMovedByTheAckOfAReinviteWithoutSdpAndByUpdate()
        {
            SipPeer phone = CallClient("723", "<accept/><wait value='10s'/>");
            string port = phone.RtpPort.ToString();
            using (var first = SipPeer.OpenUdp())
            using (var second = SipPeer.OpenUdp())
            {
                // The INVITE has no SDP, so the program's 200 carries an offer; the peer's answer
                // goes in the ACK and points RTP at first.
                phone.Request("INVITE");
                Assert.Contains("m=audio", phone.Receive("^SIP/2.0 200"));
                phone.Request("ACK", "", "application/sdp", phone.Sdp().Replace(port, ((IPEndPoint)first.Client.LocalEndPoint).Port.ToString()));
                first.Client.ReceiveTimeout = 2000;
                IPEndPoint from = null;
                // Any packet arriving on first within two seconds shows that the media moved
                // there.
                Assert.NotEmpty(first.Receive(ref from));
                // An UPDATE with SDP moves the RTP again, this time to second.
                phone.Request("UPDATE", "", "application/sdp", phone.Sdp().Replace(port, ((IPEndPoint)second.Client.LocalEndPoint).Port.ToString()));
                Assert.Contains("m=audio", phone.Receive("^SIP/2.0 200"));
                second.Client.ReceiveTimeout = 2000;
                Assert.NotEmpty(second.Receive(ref from));
            }
        }
    }
}
