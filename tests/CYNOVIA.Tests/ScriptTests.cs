/*
 * Runs CallXML scripts end to end. Each test writes a client's script through the shared
 * KernelFixture, then a new SipPeer calls that client over UDP. The test checks the final SIP
 * response, the requests the program sends, or the timing. Most scripts end with reject, so the
 * values they computed come back in the reason phrase, which FirstLine cuts out of the raw
 * response. Every test uses a distinct client name, and xUnit runs the tests of the "kernel"
 * collection one after another.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace CYNOVIA.Tests
{
    /// <summary>
    /// CallXML scripts run for incoming calls. Scripts that need no answered call report what
    /// they found in the reason phrase of the final response they choose with &lt;reject&gt;.
    /// </summary>
    [Collection("kernel")]
    public class ScriptTests : IClassFixture<KernelFixture>
    {
        /// <summary>
        /// Shared by all tests of the class; its Client writes a named client's script and returns
        /// that client's folder.
        /// </summary>
        readonly KernelFixture kernel;

        public ScriptTests(KernelFixture kernel)
        {
            this.kernel = kernel;
        }

        static string FirstLine(string message)
        {
            // SIP lines end with CRLF, so splitting on '\r' keeps only the status line, e.g.
            // "SIP/2.0 486 ab". A null message, meaning no final response came in time, is passed
            // on so that the assertion reports it.
            return message == null ? null : message.Split('\r')[0];
        }

        /// <summary>Writes the client, calls it and returns the first line of the final response.</summary>
        string Final(string client, string callXml)
        {
            // A new peer for each call gives a fresh Call-ID and tags; disposing it closes both
            // its sockets once the final response is in.
            kernel.Client(client, callXml);
            using (var phone = new SipPeer())
                return FirstLine(phone.Call(client));
        }

        /// <summary>The global variables the scripts of this class set, read by a script of its own.</summary>
        string Globals()
        {
            // The reason phrase joins the two globals with '|', so after both scripts have run it
            // reads "went on|hangup".
            return Final("sreport", "<callxml><reject value='486' text='$global.sdisconnect;|$global.shangup;'/></callxml>");
        }

        [Fact]
        public void AcceptAnswersWaitWaitsAndExitHangsUp()
        {
            // The script answers, waits one second and exits; the test then expects exit to end
            // the call with a BYE from the program.
            kernel.Client("saccept", "<callxml><accept/><wait value='1s'/><exit/></callxml>");
            using (var phone = new SipPeer())
            {
                // The watch starts before the INVITE, so the elapsed time covers the one-second
                // wait plus signalling; the 5000 ms upper bound allows for a slow machine.
                var watch = Stopwatch.StartNew();
                Assert.StartsWith("SIP/2.0 200", phone.Call("saccept"));
                phone.ReceiveAndAnswer("BYE");
                Assert.InRange(watch.ElapsedMilliseconds, 1000, 5000);
            }
        }

        [Fact]
        public void AcceptWithACodeAnswersEarlyAndRejectEndsWithTheCodeAndText()
        {
            kernel.Client("searly", "<callxml><accept value='183'/><reject value='486' text='Busy After Early Media'/></callxml>");
            using (var phone = new SipPeer())
            {
                // Request is used instead of Call because Call skips provisional responses and
                // this test must see the 183; requestUri has to be set first since it is the
                // INVITE's target.
                phone.requestUri = "sip:searly@127.0.0.1:" + KernelFixture.SipPort;
                phone.Request("INVITE", "", "application/sdp", phone.Sdp());
                string early = phone.Receive("^SIP/2.0 183");
                Assert.NotNull(early);
                Assert.Contains("application/sdp", early);
                // The pattern [2-6] skips any further provisional response and takes the next
                // final one.
                Assert.Equal("SIP/2.0 486 Busy After Early Media", FirstLine(phone.Receive("^SIP/2.0 [2-6]")));
            }
        }

        [Fact]
        public void DisconnectHangsUpAndTheScriptGoesOnAndHangupRunsItsHandler()
        {
            // The assign after disconnect still runs, which is how the test shows that the script
            // went on after the hangup.
            kernel.Client("sdisconnect", "<callxml><accept/><disconnect/><assign globalvar='sdisconnect' value='went on'/></callxml>");
            // The hangup handler stores $session.eventType;, which is expected to read "hangup";
            // the ten-second wait keeps the call up until the peer's BYE.
            kernel.Client("shangup", @"<callxml><accept/>
  <on event='hangup'><assign globalvar='shangup' value='$session.eventType;'/></on>
  <wait value='10s'/></callxml>");
            using (var phone = new SipPeer())
            {
                Assert.StartsWith("SIP/2.0 200", phone.Call("sdisconnect"));
                phone.ReceiveAndAnswer("BYE");
            }
            using (var phone = new SipPeer())
            {
                Assert.StartsWith("SIP/2.0 200", phone.Call("shangup"));
                // HangUp sends the peer's BYE and asserts the program's 200, which raises the
                // hangup event.
                phone.HangUp();
            }
            Assert.Equal("SIP/2.0 486 went on|hangup", Globals());
        }

        [Fact]
        public void AssignSubstitutionTestsRegexsearchAndParams()
        {
            // Trace: $a;3 with a=12 gives "123"; the named groups take area=555 and num=123;
            // inside the block, its own param gives p="inner", while the outer $param.greeting;
            // stays "hello". $rand(5,7) must match ^[567]$; the eq and ne blocks each set their
            // variable once. The reason phrase then carries $user.email; (the attribute given as
            // Client's third argument), an empty $session.none; and $time().
            kernel.Client("ssubst", @"<callxml>
  <params><param name='greeting' value='hello'/></params>
  <assign var='a' value='12'/>
  <assign globalvar='sg' value='$a;3'/>
  <regexsearch value='sip:555123@host' regex='sip:(?&lt;area&gt;\d{3})(?&lt;num&gt;\d+)@' var='area;num'/>
  <block>
    <params><param name='greeting' value='inner'/></params>
    <assign var='p' value='$param.greeting;'/>
  </block>
  <assign var='r' value='$rand(5,7);'/>
  <block test=""'$r;' matches '^[567]$'""><assign var='m' value='rand'/></block>
  <block test=""'$a;'='12'""><assign var='eq' value='eq'/></block>
  <block test=""'$a;'='13'""><assign var='eq' value='bad'/></block>
  <block test=""'$a;'!='13'""><assign var='ne' value='ne'/></block>
  <block test=""'$a;'!='12'""><assign var='ne' value='bad'/></block>
  <reject value='486' text='$global.sg;|$area;-$num;|$param.greeting;/$p;|$m;|$eq;|$ne;|$user.email;|$session.none;|$time();'/>
</callxml>", "email='client@example.com'");
            string line;
            using (var phone = new SipPeer())
                line = FirstLine(phone.Call("ssubst"));
            // The two '|' at the end show that $session.none; substituted as empty; the rest of
            // the line after this prefix is $time().
            string prefix = "SIP/2.0 486 123|555-123|hello/inner|rand|eq|ne|client@example.com||";
            Assert.StartsWith(prefix, line);
            // The $time() text must parse as a local time within the last minute.
            Assert.InRange(DateTime.Parse(line.Substring(prefix.Length)), DateTime.Now.AddMinutes(-1), DateTime.Now);
        }

        /// <summary>
        /// Trace: repeat='3' with var i appends 0, 1 and 2 to give "-012". The test '1'='2' fails,
        /// probability 0 skips its block and probability 1 appends "P1". The labelled block appends
        /// "x" and jumps back to itself until n is "-012P1xxx", three passes in all. Then the
        /// reject after the goto runs.
        /// </summary>
        [Fact]
        public void BlockRepeatsTestsAndRollsAndGotoJumpsToItsLabelWhileTheTestHolds()
        {
            // goto to a block whose test fails goes on after the goto
            Assert.Equal("SIP/2.0 486 after goto -012P1xxx", Final("sblock", @"<callxml>
  <assign var='n' value='-'/>
  <block repeat='3' var='i'><assign var='n' value='$n;$i;'/></block>
  <block test=""'1'='2'""><assign var='n' value='$n;T'/></block>
  <block probability='0'><assign var='n' value='$n;P0'/></block>
  <block probability='1'><assign var='n' value='$n;P1'/></block>
  <block label='more' test=""'$n;'!='-012P1xxx'"">
    <assign var='n' value='$n;x'/>
    <goto value='#more'/>
    <reject value='486' text='after goto $n;'/>
  </block>
</callxml>"));
        }

        /// <summary>
        /// run stores the child's session id in child. The expected "pong x=42" shows that the
        /// child reads x, which the parent assigned after run, and that the parent's pong handler
        /// reads reply, which the child set. Fifty pings 100 ms apart give the child about five
        /// seconds to start.
        /// </summary>
        [Fact]
        public void RunStartsAChildThatSendeventReachesAndThatAnswersTheSender()
        {
            // the parent pings until the child, once it is set up, answers through the sender's id
            Assert.Equal("SIP/2.0 486 pong x=42", Final("srun", @"<callxml>
  <on event='externalevent:pong'><reject value='486' text='$reply;'/></on>
  <run var='child'>
    <on event='externalevent:ping'>
      <assign var='reply' value='pong x=$x;'/>
      <sendevent session='$session.eventsenderId;' value='pong'/>
    </on>
    <wait value='5s'/>
  </run>
  <assign var='x' value='42'/>
  <block repeat='50'><sendevent session='$child;' value='ping'/><wait value='100ms'/></block>
</callxml>"));
        }

        /// <summary>
        /// The first checktime stays silent: the all-day span is false and the true span is for a
        /// single past date. In the second, both spans match every day, and the raised event shows
        /// the priority 2 span winning over priority 1.
        /// </summary>
        [Fact]
        public void ChecktimeRaisesItsEventOnlyWhenTheSpansSayTrue()
        {
            Assert.Equal("SIP/2.0 486 always", Final("schecktime", @"<callxml>
  <on event='never'><reject value='480' text='never'/></on>
  <on event='always'><reject value='486' text='always'/></on>
  <checktime event='never'>
    <span daystart='0:00' daystop='23:59' value='false'/>
    <span date='2001-01-01' value='true' priority='9'/>
  </checktime>
  <checktime event='always'>
    <span weekdays='mon;tue;wed;thu;fri;sat;sun' value='true' priority='2'/>
    <span value='false' priority='1'/>
  </checktime>
  <reject value='480' text='not raised'/>
</callxml>"));
        }

        [Fact]
        public void ReadcsvAndSeqSipUriFromCsvReadOnAndTheEndOfTheFileQuietlyEndsTheSession()
        {
            // numbers.csv is written into the client's folder after the script but before either
            // call.
            string folder = kernel.Client("scsv", @"<callxml>
  <on event='error'><reject value='500' text='error'/></on>
  <readcsv value='numbers.csv' var0='f0' var1='f1'/>
  <assign var='u' value='$seq_sip_uri_from_csv(numbers.csv);'/>
  <reject value='486' text='$f0;$f1;|$u;'/>
</callxml>");
            // readcsv takes the first line as f0="a" and f1="b", and $seq_sip_uri_from_csv gives
            // the next line, "sip:x@h:5099".
            File.WriteAllText(Path.Combine(folder, "numbers.csv"), "a,b\nsip:x@h:5099\n");
            using (var phone = new SipPeer())
                Assert.Equal("SIP/2.0 486 ab|sip:x@h:5099", FirstLine(phone.Call("scsv")));
            // The second call finds the file at its end: the session ends without raising the
            // error handler's 500, and the caller gets 603 Decline.
            using (var phone = new SipPeer())
                Assert.Equal("SIP/2.0 603 Decline", FirstLine(phone.Call("scsv")));
        }

        [Fact]
        public void IncludeRunsTheIncludedScriptInline()
        {
            // include runs sub.xml on the same variables, so a becomes "main+included" before the
            // reject reads it.
            string folder = kernel.Client("sinclude", "<callxml><assign var='a' value='main'/><include value='sub.xml'/><reject value='486' text='$a;'/></callxml>");
            // included scripts are UTF-16 with a byte order mark
            File.WriteAllText(Path.Combine(folder, "sub.xml"), "<callxml><assign var='a' value='$a;+included'/></callxml>", Encoding.Unicode);
            using (var phone = new SipPeer())
                Assert.Equal("SIP/2.0 486 main+included", FirstLine(phone.Call("sinclude")));
        }

        [Fact]
        public void RequestdbWithoutServerRaisesError()
        {
            // The connection points at port 1 on loopback with a two-second connect timeout, so it
            // fails quickly. The error handler reports $session.eventType;, which reads "error".
            Assert.Equal("SIP/2.0 486 error: error", Final("srequestdb", @"<callxml>
  <on event='error'><reject value='486' text='error: $session.eventType;'/></on>
  <requestdb connection='Server=127.0.0.1,1;Database=x;User Id=a;Password=b;Connect Timeout=2' command='select 1' var0='v'/>
  <reject value='480' text='no error'/>
</callxml>"));
        }
    }
}
