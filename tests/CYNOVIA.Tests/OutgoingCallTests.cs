/*
 * These tests drive the running kernel through KernelFixture. Each test first registers a client
 * script under its own number with kernel.Client. A SipPeer then dials that number as caller A,
 * while other SipPeers act as the called phones, proxies or servers and answer, refuse, redirect
 * or ring the INVITEs the program sends. Assertions check the request lines and headers the
 * program emits, the CANCEL, BYE, REFER and INFO that follow, RTP sound heard through RtpListener,
 * mail caught by SmtpSink, and the CDR files in the client's CDR folder. Tests in the same xUnit
 * collection run one after another, so they share the single kernel without overlapping.
 */
using System;
using System.IO;
using System.Linq;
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
        /// <summary>
        /// The one kernel shared by every test in the class; scripts, registrations and the CDR
        /// writer all live in it.
        /// </summary>
        readonly KernelFixture kernel;

        /// <summary>
        /// xUnit passes in the class fixture, so every test sees the same kernel instance.
        /// </summary>
        public OutgoingCallTests(KernelFixture kernel)
        {
            this.kernel = kernel;
        }

        static string At(SipPeer peer)
        {
            return "@127.0.0.1:" + peer.Port;
        }

        /// <summary>Whether frames of sound reach the peer within 5 seconds.</summary>
        static bool HearsSound(SipPeer peer, int frames)
        {
            // The listener exists only for this check and is disposed on return, whether or not
            // enough loud frames arrived.
            using (var heard = new RtpListener(peer))
                return heard.WaitForLoud(DateTime.MinValue, frames);
        }

        [Fact]
        public void CallPlacesTheCallWithCallerIdHeadersAndCodecAndRaisesAnswer()
        {
            using (var a = new SipPeer())
            using (var b = new SipPeer())
            {
                // The headers attribute holds two headers split at '|'. The answer handler's exit
                // ends the script, so B gets a BYE once it answers, while the trailing waits keep
                // A's leg open until then.
                kernel.Client("6101", "<callxml><accept/><run>" +
                    "<call value='sip:b" + At(b) + "' callerId='777' headers='X-Test: yes|X-Other: 2' codec='PCMU'/>" +
                    "<on event='answer'><exit/></on><wait value='5s'/></run><wait value='5s'/></callxml>");
                Assert.StartsWith("SIP/2.0 200", a.Call("6101"));
                string invite = b.ReceiveRequest("INVITE");
                Assert.StartsWith("INVITE sip:b" + At(b), invite);
                Assert.Contains("sip:777@", SipPeer.Header(invite, "From"));
                Assert.Equal("yes", SipPeer.Header(invite, "X-Test"));
                Assert.Equal("2", SipPeer.Header(invite, "X-Other"));
                // Payload type 0 is PCMU in the RTP/AVP profile, so the offer must carry PCMU
                // alone; a trailing 101 is also accepted.
                Assert.Matches(@"m=audio \d+ RTP/AVP 0( 101)?\r", invite);
                b.Answer(invite);
                // B gets the BYE because the answer event ran exit; A still has to end its own
                // leg.
                b.ReceiveAndAnswer("BYE");
                a.Request("BYE");
            }
        }

        [Fact]
        public void CallFollowsARedirectRaisesMaxtimeOnlyWhileRingingAndCallfailureWithTheCode()
        {
            using (var b = new SipPeer())
            {
                // The callfailure handler puts the failure code into the dialled user part through
                // $session.eventSubType;, so a 486 turns into sip:failed486. The maxtime handler
                // places a second call to sip:maxtime.
                kernel.Client("6102", "<callxml><accept/><run>" +
                    "<call value='sip:b" + At(b) + "' maxtime='1s'/><wait value='5s'/>" +
                    "<on event='maxtime'><call value='sip:maxtime" + At(b) + "'/><wait value='5s'/></on>" +
                    "<on event='callfailure'><call value='sip:failed$session.eventSubType;" + At(b) + "'/><exit/></on>" +
                    "</run><wait value='5s'/></callxml>");
                using (var a = new SipPeer())
                {
                    Assert.StartsWith("SIP/2.0 200", a.Call("6102"));
                    // A 302 with a Contact header makes the program send a fresh INVITE to the
                    // moved URI rather than failing the call.
                    b.Respond(b.ReceiveRequest("INVITE"), 302, "Moved Temporarily", extraHeaders: "Contact: <sip:moved" + At(b) + ">\n");
                    string moved = b.ReceiveRequest("INVITE");
                    Assert.StartsWith("INVITE sip:moved" + At(b), moved);
                    b.Answer(moved);
                    // the redirected call is answered: maxtime no longer applies to it
                    Assert.Null(b.Receive("^(BYE|INVITE)", 1500));
                    b.Request("BYE");
                    a.Request("BYE");
                }
                using (var a = new SipPeer())
                {
                    Assert.StartsWith("SIP/2.0 200", a.Call("6102"));
                    // This round only rings, so the 1 s maxtime runs out: B must see a CANCEL
                    // within 3 s, and the maxtime handler then dials sip:maxtime.
                    b.Respond(b.ReceiveRequest("INVITE"), 180, "Ringing");
                    Assert.NotNull(b.Receive("^CANCEL", 3000));
                    string invite = b.ReceiveRequest("INVITE");
                    Assert.StartsWith("INVITE sip:maxtime" + At(b), invite);
                    // A busy answer to the maxtime handler's call raises callfailure with subtype
                    // 486, which the next INVITE's user part shows.
                    b.Respond(invite, 486, "Busy Here");
                    invite = b.ReceiveRequest("INVITE");
                    Assert.StartsWith("INVITE sip:failed486" + At(b), invite);
                    b.Answer(invite);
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
                // With maxcurrentcalls set to 1 the transfer to sip:b is refused before any INVITE
                // reaches it. The error handler's transfer is therefore the first INVITE B sees.
                kernel.Client("6103", "<callxml><accept/><on event='error'><transfer value='sip:error" + At(b) + "'/></on>" +
                    "<transfer value='sip:b" + At(b) + "' maxcurrentcalls='1'/></callxml>");
                Assert.StartsWith("SIP/2.0 200", a.Call("6103"));
                string invite = b.ReceiveRequest("INVITE");
                Assert.StartsWith("INVITE sip:error" + At(b), invite);
                b.Respond(invite, 486, "Busy Here");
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
                // The first REGISTER goes without credentials to draw a 401 challenge. The second
                // answers that challenge with a digest over the registrar URI, and the 200
                // confirms that 300 is bound to this phone's address.
                phone.Send(phone.Register("300", 1, null));
                string challenge = SipPeer.Header(phone.Receive("^SIP/2.0 401"), "WWW-Authenticate");
                phone.Send(phone.Register("300", 2, SipPeer.Digest(challenge, "REGISTER", registrar, "300", "secret300")));
                Assert.NotNull(phone.Receive("^SIP/2.0 200"));

                // Both items ring at once: 300 resolves to the registered phone's contact, and 555
                // goes to the client's defaultOutboundProxy, which the proxy peer stands in for.
                string folder = kernel.Client("6104", "<callxml><accept/><callgroups><g name='p' mode='parallel'>" +
                    "<callgroupitem value='300'/><callgroupitem value='555'/></g></callgroups>" +
                    "<callgroup value='p' ringbacktone='tone.wav'/><wait value='10s'/></callxml>", "defaultOutboundProxy='sip:127.0.0.1:" + proxy.Port + "'");
                // The tone file is written into the folder that Client returns, before the call
                // that plays it is placed.
                Audio.WriteToneWav(Path.Combine(folder, "tone.wav"), 1000);
                string answer = a.Call("6104");
                Assert.StartsWith("SIP/2.0 200", answer);
                string toPhone = phone.ReceiveRequest("INVITE"), toProxy = proxy.ReceiveRequest("INVITE");
                Assert.StartsWith("INVITE sip:300" + At(phone), toPhone);
                Assert.StartsWith("INVITE sip:555" + At(proxy), toProxy);
                phone.Respond(toPhone, 180, "Ringing");
                proxy.Respond(toProxy, 180, "Ringing");
                // Both items answer only 180, so the sound A hears can only be the ringback tone.
                Assert.True(HearsSound(a, 10), "no ringback tone");

                // When the first item answers, the program must CANCEL every other ringing item;
                // the phone closes its INVITE with 487 as SIP requires.
                proxy.Answer(toProxy);
                Assert.NotNull(phone.Receive("^CANCEL"));
                phone.Respond(toPhone, 487, "Request Terminated");
                a.SendTone(answer, 5000);
                // A's tone reaching the proxy proves A is bridged to the item that answered.
                Assert.True(HearsSound(proxy, 20), "A is not bridged with the answered phone");
                a.Request("BYE");
                proxy.ReceiveAndAnswer("BYE");
            }
        }

        [Fact]
        public void ParallelCallGroupCallsPastANumberWithoutRouteAndEndsAtOnceWithoutItems()
        {
            using (var a = new SipPeer())
            using (var b = new SipPeer())
            {
                // nobody is registered as 556 and the client has no proxy
                kernel.Client("6113", "<callxml><accept/><callgroups><g name='p' mode='parallel'>" +
                    "<callgroupitem value='556'/><callgroupitem value='sip:b" + At(b) + "'/></g></callgroups>" +
                    "<callgroup value='p'/><exit/></callxml>");
                Assert.StartsWith("SIP/2.0 200", a.Call("6113"));
                b.Answer(b.ReceiveRequest("INVITE"));
                // Callgroup blocks while the bridge lasts, so exit does not run and A gets no BYE
                // within 1 s. Once B hangs up, the script reaches exit and A is hung up.
                Assert.Null(a.Receive("^BYE", 1000));
                b.HangUp();
                a.ReceiveAndAnswer("BYE");
            }
            // With no items, the group returns at once and the script goes on to reject. There is
            // no accept, so A's INVITE gets the 486 with the given text.
            kernel.Client("6114", "<callxml><callgroups><g name='e' mode='parallel'/></callgroups>" +
                "<callgroup value='e'/><reject value='486' text='went on'/></callxml>");
            using (var a = new SipPeer())
                Assert.StartsWith("SIP/2.0 486 went on", a.Call("6114"));
        }

        [Fact]
        public void SerialCallGroupStartsAtFirstitemBridgesTheAnswerAndGoesOnAfterFailures()
        {
            using (var b = new SipPeer())
            {
                string group = "<callgroups><g name='s' mode='serial'>" +
                    "<callgroupitem value='sip:one" + At(b) + "'/><callgroupitem value='sip:two" + At(b) + "'/><callgroupitem value='sip:three" + At(b) + "'/>" +
                    "</g></callgroups>";
                // firstitem counts from 1, so '2' starts the group at sip:two.
                kernel.Client("6105", "<callxml><accept/>" + group + "<callgroup value='s' firstitem='2'/><wait value='5s'/></callxml>");
                // no item 0: the group starts at its first item
                kernel.Client("6115", "<callxml><accept/>" + group + "<callgroup value='s' firstitem='0'/><exit/></callxml>");
                using (var a = new SipPeer())
                {
                    string answer = a.Call("6105");
                    Assert.StartsWith("SIP/2.0 200", answer);
                    string two = b.ReceiveRequest("INVITE");
                    Assert.StartsWith("INVITE sip:two" + At(b), two);
                    b.Answer(two);
                    // A's tone heard at B proves the answered item is bridged to A.
                    a.SendTone(answer, 5000);
                    Assert.True(HearsSound(b, 20), "A is not bridged with B");
                    a.Request("BYE");
                    b.ReceiveAndAnswer("BYE");
                }
                using (var a = new SipPeer())
                {
                    Assert.StartsWith("SIP/2.0 200", a.Call("6105"));
                    // After each busy the group moves to the next item and wraps around to the
                    // first, so starting at two gives two, three, one. All three are tried once,
                    // and then the wait leaves A to hang up itself.
                    foreach (string item in new[] { "two", "three", "one" })
                    {
                        string invite = b.ReceiveRequest("INVITE");
                        Assert.StartsWith("INVITE sip:" + item + At(b), invite);
                        b.Respond(invite, 486, "Busy Here");
                    }
                    a.Request("BYE");
                }
                using (var a = new SipPeer())
                {
                    Assert.StartsWith("SIP/2.0 200", a.Call("6115"));
                    // Starting at item one, the order is one, two, three. After the last failure
                    // the script reaches exit, so A receives the BYE.
                    foreach (string item in new[] { "one", "two", "three" })
                    {
                        string invite = b.ReceiveRequest("INVITE");
                        Assert.StartsWith("INVITE sip:" + item + At(b), invite);
                        b.Respond(invite, 486, "Busy Here");
                    }
                    a.ReceiveAndAnswer("BYE");
                }
            }
        }

        [Fact]
        public void BridgedTransferRingsBackProxiesDtmfAndWritesTheCdr()
        {
            using (var a = new SipPeer())
            using (var b = new SipPeer())
            {
                // The proxydtmf mode relays A's DTMF to B, and saveCDR makes the call write
                // records.
                string folder = kernel.Client("6106", "<callxml><accept/>" +
                    "<transfer mode='bridged;proxydtmf' value='sip:b" + At(b) + "' ringbacktone='tone.wav'/><exit/></callxml>", "saveCDR='true'");
                Audio.WriteToneWav(Path.Combine(folder, "tone.wav"), 1000);
                string cdrFolder = Directories.GetApplicationCdrDirectory("6106");
                // The folder is cleared first so that each CDR file can hold only this call's
                // record, which Assert.Single then checks.
                if (Directory.Exists(cdrFolder))
                    Directory.Delete(cdrFolder, true);
                string answer = a.Call("6106");
                Assert.StartsWith("SIP/2.0 200", answer);
                string invite = b.ReceiveRequest("INVITE");
                b.Respond(invite, 180, "Ringing");
                Assert.True(HearsSound(a, 10), "no ringback tone");
                b.Answer(invite);

                a.SendDigitByInfo("5");
                // B must receive the digit as an INFO whose body carries Signal=5.
                Assert.Contains("Signal=5", b.ReceiveAndAnswer("INFO"));
                // A sends tone for 1.5 s and the test joins that thread before hanging up, so the
                // recorded duration falls in the 1 to 4 second range the pattern allows.
                Thread talk = a.SendTone(answer, 1500);
                Assert.True(HearsSound(b, 20), "A is not bridged with B");
                talk.Join();
                a.Request("BYE");
                b.ReceiveAndAnswer("BYE");

                foreach (string file in new[] { "today.cdr", "thisweek.cdr", "thismonth.cdr" })
                {
                    string path = Path.Combine(cdrFolder, file), cdr = null;
                    // The records are written in the background, so the test polls until each file
                    // exists and names a caller.
                    Assert.True(KernelFixture.WaitUntil(() => File.Exists(path) && (cdr = File.ReadAllText(path)).Contains("callerId")), "no CDR in " + file);
                    Assert.Single(Regex.Matches(cdr, "<cdr date"));
                    // callerId and calledId are the user parts of A's and B's URIs; the program's
                    // answer to B, 200, is kept as abortStatusCode.
                    Assert.Matches("<cdr date=\"[-0-9]+\" time=\"[:0-9]+\" callerId=\"peer\" calledId=\"b\" duration=\"00:00:0[1-4]\" abortStatusCode=\"200\"", cdr);
                }
            }
        }

        [Fact]
        public void TheHourlyRolloverMakesLastMonthsFileAndACallBegunBeforeARolloverKeepsYesterdaysFile()
        {
            kernel.Client("6112", "<callxml><exit/></callxml>");
            string cdrFolder = Directories.GetApplicationCdrDirectory("6112");
            // The folder is rebuilt with hand-written files. Yesterday's and today's files carry
            // matching start dates, while thismonth.cdr carries a start date one month back, which
            // a rollover must move to lastmonth.cdr.
            if (Directory.Exists(cdrFolder))
                Directory.Delete(cdrFolder, true);
            Directory.CreateDirectory(cdrFolder);
            DateTime now = DateTime.Now;
            string yesterday = "<cdr start=\"" + now.AddDays(-1).ToString("yyyy-MM-dd") + "\"><cdr callerId=\"old\" /></cdr>";
            File.WriteAllText(Path.Combine(cdrFolder, "yesterday.cdr"), yesterday);
            File.WriteAllText(Path.Combine(cdrFolder, "today.cdr"), "<cdr start=\"" + now.ToString("yyyy-MM-dd") + "\" />");
            File.WriteAllText(Path.Combine(cdrFolder, "thismonth.cdr"), "<cdr start=\"" + now.AddMonths(-1).ToString("yyyy-MM-dd") + "\" />");
            // a writer's first tick of its timer does what each hour's does
            using (new CYNOVIA.Application.CdrWriter())
                Assert.True(KernelFixture.WaitUntil(() => File.Exists(Path.Combine(cdrFolder, "lastmonth.cdr"))), "no lastmonth.cdr");

            // a call begun a minute before midnight, written after the rollover to the new day
            var record = new CYNOVIA.Application.CallDetailRecord { callerId = "peer", calledId = "b", startCallB = now.Date.AddMinutes(-1) };
            // now.Date.AddMinutes(-1) is 23:59 of the previous day. The record must still land in
            // today.cdr, and yesterday.cdr must stay byte for byte as written.
            kernel.applicationServer.cdrWriter.Write(record, "6112");
            Assert.True(KernelFixture.WaitUntil(() => File.ReadAllText(Path.Combine(cdrFolder, "today.cdr")).Contains("callerId=\"peer\"")), "no record in today.cdr");
            Assert.Equal(yesterday, File.ReadAllText(Path.Combine(cdrFolder, "yesterday.cdr")));
        }

        [Fact]
        public void TransferFollowsARedirectAndItsMaxtimeLimitsOnlyTheRingingOfEachTarget()
        {
            using (var b = new SipPeer())
            {
                // The maxtime handler transfers to sip:late, so a ringing target that runs out of
                // time leads to an INVITE for late.
                kernel.Client("6107", "<callxml><accept/><on event='maxtime'><transfer value='sip:late" + At(b) + "'/></on>" +
                    "<transfer value='sip:b" + At(b) + "' maxtime='1s'/></callxml>");
                // The two targets are split at ';' and tried in turn, and each gets its own 3 s of
                // ringing.
                kernel.Client("6116", "<callxml><accept/><transfer value='sip:one" + At(b) + ";sip:two" + At(b) + "' maxtime='3s'/><exit/></callxml>");
                using (var a = new SipPeer())
                {
                    Assert.StartsWith("SIP/2.0 200", a.Call("6107"));
                    b.Respond(b.ReceiveRequest("INVITE"), 302, "Moved Temporarily", extraHeaders: "Contact: <sip:moved" + At(b) + ">\n");
                    string moved = b.ReceiveRequest("INVITE");
                    Assert.StartsWith("INVITE sip:moved" + At(b), moved);
                    b.Answer(moved);
                    // the redirected call is answered: maxtime no longer applies to it
                    Assert.Null(b.Receive("^(BYE|INVITE)", 1500));
                    a.Request("BYE");
                    b.ReceiveAndAnswer("BYE");
                }
                using (var a = new SipPeer())
                {
                    Assert.StartsWith("SIP/2.0 200", a.Call("6107"));
                    b.Respond(b.ReceiveRequest("INVITE"), 180, "Ringing");
                    // Ringing with no answer passes maxtime, so B is cancelled and the maxtime
                    // handler's INVITE for late follows.
                    Assert.NotNull(b.Receive("^CANCEL", 3000));
                    string late = b.ReceiveRequest("INVITE");
                    Assert.StartsWith("INVITE sip:late" + At(b), late);
                    b.Respond(late, 486, "Busy Here");
                    a.Request("BYE");
                }
                using (var a = new SipPeer())
                {
                    // the first target fails after 1.5 s; the second rings its own 3 s
                    Assert.StartsWith("SIP/2.0 200", a.Call("6116"));
                    string one = b.ReceiveRequest("INVITE");
                    b.Respond(one, 180, "Ringing");
                    Thread.Sleep(1500);
                    b.Respond(one, 486, "Busy Here");
                    string two = b.ReceiveRequest("INVITE");
                    Assert.StartsWith("INVITE sip:two" + At(b), two);
                    b.Respond(two, 180, "Ringing");
                    // If the first target's 1.5 s had counted against the 3 s, two would be
                    // cancelled after about 1.5 s. No CANCEL within 2.2 s shows a fresh timer, and
                    // a CANCEL within the next 3 s shows the timer is still applied.
                    Assert.Null(b.Receive("^CANCEL sip:two", 2200));
                    Assert.NotNull(b.Receive("^CANCEL sip:two", 3000));
                    b.Respond(two, 487, "Request Terminated");
                    // After the last target is cancelled, the script's exit hangs up A.
                    a.ReceiveAndAnswer("BYE");
                }
            }
        }

        [Fact]
        public void BlindTransferRefersUntilATargetTakesTheCallAndRaisesCallfailureWithTheNotifiedCode()
        {
            // Blind mode sends A a REFER for each target in turn. A non-2xx in the NOTIFY moves on
            // to the next target, and when the last one fails, callfailure carries its code, so
            // 603 gives sip:failed603.
            kernel.Client("6108", "<callxml><accept/>" +
                "<on event='callfailure'><transfer mode='blind' value='sip:failed$session.eventSubType;@127.0.0.1'/><exit/></on>" +
                "<transfer mode='blind' value='sip:b@127.0.0.1;sip:c@127.0.0.1'/><exit/></callxml>");
            // a failure would mail the client before the script's own mail
            kernel.Client("6117", "<callxml><accept/><on event='callfailure'><wait value='500ms'/>" +
                "<sendemail value='mailto:bob@example.com?subject=handled'/><exit/></on>" +
                "<transfer mode='blind' value='sip:b@127.0.0.1;sip:c@127.0.0.1'/><sendemail value='mailto:bob@example.com?subject=done'/><exit/></callxml>",
                "email='owner@example.com'");
            // Each entry holds the number dialled, the targets in order with the status each
            // NOTIFY reports, and the mail subject expected after the call. A null subject means
            // no mail is checked.
            var calls = new[] {
                Tuple.Create("6108", new[] { Tuple.Create("b", 486), Tuple.Create("c", 603), Tuple.Create("failed603", 200) }, (string)null),
                Tuple.Create("6117", new[] { Tuple.Create("b", 200) }, "done"),
                Tuple.Create("6117", new[] { Tuple.Create("b", 486), Tuple.Create("c", 486) }, "handled") };
            // One mail sink serves all three calls, while each call gets a fresh caller A that is
            // disposed when its loop pass ends.
            using (var mailbox = new SmtpSink())
            foreach (var call in calls)
            using (var a = new SipPeer())
            {
                Assert.StartsWith("SIP/2.0 200", a.Call(call.Item1));
                foreach (var step in call.Item2)
                {
                    string refer = a.Receive("^REFER");
                    Assert.NotNull(refer);
                    Assert.Equal("<sip:" + step.Item1 + "@127.0.0.1>", SipPeer.Header(refer, "Refer-To"));
                    a.Respond(refer, 202, "Accepted");
                    // The NOTIFY reports the referred call's outcome in a sipfrag body, such as
                    // "SIP/2.0 486 Result" for a busy target.
                    a.Request("NOTIFY", "Event: refer\nSubscription-State: terminated\n", "message/sipfrag", "SIP/2.0 " + step.Item2 + " Result\n");
                }
                a.ReceiveAndAnswer("BYE");
                // No REFER after the BYE shows the program stopped trying targets once it hung up.
                Assert.Null(a.Receive("^REFER", 1000));
                if (call.Item3 != null)
                    Assert.Contains("Subject: " + call.Item3, mailbox.Next());
            }
        }

        [Fact]
        public void BInABridgedTransferAddsAThirdPartyWithStarNumberHashAndEndsTheCallWhenItHangsUpWhileTheThirdRings()
        {
            using (var b = new SipPeer())
            using (var c = new SipPeer())
            {
                // Numbers that B dials go out through the defaultOutboundProxy, which peer c plays
                // here.
                kernel.Client("6109", "<callxml><accept/><transfer value='sip:b" + At(b) + "'/><exit/></callxml>", "defaultOutboundProxy='sip:127.0.0.1:" + c.Port + "'");
                foreach (bool thirdAnswers in new[] { true, false })
                using (var a = new SipPeer())
                {
                    string answer = a.Call("6109");
                    Assert.StartsWith("SIP/2.0 200", answer);
                    b.Answer(b.ReceiveRequest("INVITE"));
                    // B presses star, 6 and hash by INFO, and each press must get a 200. The
                    // prompt must be heard right after star, and the hash ends the number, so 6 is
                    // dialled.
                    foreach (string digit in new[] { "*", "6", "#" })
                    {
                        b.SendDigitByInfo(digit);
                        Assert.NotNull(b.Receive("^SIP/2.0 200"));
                        if (digit == "*")
                            Assert.True(HearsSound(b, 20), "B hears no prompt after *");
                    }
                    string invite = c.ReceiveRequest("INVITE");
                    Assert.StartsWith("INVITE sip:6" + At(c), invite);
                    if (thirdAnswers)
                    {
                        c.Answer(invite);
                        a.SendTone(answer, 5000);
                        // Sound from A reaching the third party shows A is joined to the third
                        // leg.
                        Assert.True(HearsSound(c, 20), "A is not heard by the third party");
                        c.Request("BYE");
                        a.Request("BYE");
                        b.ReceiveAndAnswer("BYE");
                    }
                    else
                    {
                        c.Respond(invite, 180, "Ringing");
                        // B hanging up while the third party still rings must cancel that INVITE
                        // and end the call, so A gets the BYE.
                        b.HangUp();
                        Assert.NotNull(c.Receive("^CANCEL"));
                        c.Respond(invite, 487, "Request Terminated");
                        a.ReceiveAndAnswer("BYE");
                    }
                }
            }
        }

        [Fact]
        public void OutgoingCallsTakeCredentialsFromRegistrationsAndTheLeastBusyRegistration()
        {
            // The current client registrations are read on the kernel's processor and kept so that
            // finally can put them back for other tests.
            var registrations = kernel.OnProcessor(() => kernel.ssk.sipModule.RegisterClients.Clients.Select(c => c.RegistrationInfo).ToList());
            using (var server = new SipPeer())
            {
                // A registration for user 400 with password secret400 at the server peer, with an
                // expiry of 600, replaces the registrations read above.
                var registration = new RegisterClients.RegistrationInfo(AbstractCallUri.ParseUri("sip:127.0.0.1:" + server.Port), "400", "secret400", 600, null);
                try
                {
                    kernel.OnProcessor(() => { kernel.ssk.sipModule.RegisterClients.ApplyRegistrations(new[] { registration }); return 0; });
                    // The transfer target is on the registered server's host, so the INVITE goes
                    // out with the registration's user in From.
                    kernel.Client("6110", "<callxml><accept/><transfer value='sip:555" + At(server) + "'/></callxml>");
                    kernel.Client("6111", "<callxml><accept/><transfer value='$random_least_busy_uac_registration;'/></callxml>");
                    using (var a = new SipPeer())
                    {
                        Assert.StartsWith("SIP/2.0 200", a.Call("6110"));
                        string invite = server.ReceiveRequest("INVITE");
                        Assert.Contains("sip:400@", SipPeer.Header(invite, "From"));
                        string challenge = "Digest realm=\"test\", nonce=\"n0nce\", algorithm=MD5";
                        server.Respond(invite, 401, "Unauthorized", extraHeaders: "WWW-Authenticate: " + challenge + "\n");
                        invite = server.ReceiveRequest("INVITE");
                        // The expected digest is computed over INVITE and the request URI with the
                        // registration's credentials, and only its response value must match the
                        // one the program sent.
                        string expected = SipPeer.Digest(challenge, "INVITE", "sip:555" + At(server), "400", "secret400");
                        string authorization = SipPeer.Header(invite, "Authorization");
                        Assert.Contains("username=\"400\"", authorization);
                        Assert.Equal(Regex.Match(expected, "response=\"([^\"]+)\"").Groups[1].Value, Regex.Match(authorization, "response=\"([^\"]+)\"").Groups[1].Value);
                        server.Respond(invite, 486, "Busy Here");
                    }
                    using (var a = new SipPeer())
                    {
                        // $random_least_busy_uac_registration; resolves to the only registration
                        // present, so the INVITE goes to sip:400 at the server.
                        Assert.StartsWith("SIP/2.0 200", a.Call("6111"));
                        string invite = server.ReceiveRequest("INVITE");
                        Assert.StartsWith("INVITE sip:400" + At(server), invite);
                        server.Answer(invite);
                        a.Request("BYE");
                        server.ReceiveAndAnswer("BYE");
                    }
                }
                finally
                {
                    // Restoring the saved list in finally keeps other tests unaffected even when
                    // an assertion above fails.
                    kernel.OnProcessor(() => { kernel.ssk.sipModule.RegisterClients.ApplyRegistrations(registrations); return 0; });
                }
            }
        }
    }
}
