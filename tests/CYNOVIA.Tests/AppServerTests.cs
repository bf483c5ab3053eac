/*
 * Runs the program's call handling end to end over SIP. A call to example client 100 is answered
 * and ended by the program after one digit, and a number with no client is refused.
 * ProgramStartTests starts Main itself on its own thread, with a settings file and a console input
 * it controls, while a single INVITE is resent from before the start.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace CYNOVIA.Tests
{
    /// <summary>
    /// Tests in the xUnit collection "kernel" run one after another, never in parallel.
    /// </summary>
    [Collection("kernel")]
    public class AppServerTests : IClassFixture<KernelFixture>
    {
        readonly KernelFixture kernel;

        public AppServerTests(KernelFixture kernel)
        {
            this.kernel = kernel;
        }

        [Fact]
        public void ACallToTheExampleClientIsAnsweredAndEndedByTheProgramOnADigit()
        {
            using (var phone = new SipPeer())
            {
                Assert.StartsWith("SIP/2.0 200", phone.Call("100"));
                // The digit goes as a SIP INFO. The next line waits for its 200, and the program
                // then ends the call with a BYE that the phone answers.
                phone.SendDigitByInfo("5");
                Assert.NotNull(phone.Receive("^SIP/2.0 200"));
                phone.ReceiveAndAnswer("BYE");
            }
        }

        [Fact]
        public void ANumberWithoutClientIsRefused()
        {
            using (var phone = new SipPeer())
                Assert.StartsWith("SIP/2.0 404", phone.Call("999"));
        }
    }

    /// <summary>The program as Main starts it, on a standard input that ends when the test says.</summary>
    [Collection("kernel")]
    public class ProgramStartTests
    {
        class InputThatEnds : TextReader
        {
            public readonly ManualResetEvent end = new ManualResetEvent(false);

            public override string ReadLine()
            {
                // Blocks until the test sets end, then returns null, which reads as the end of
                // standard input.
                end.WaitOne();
                return null;
            }
        }

        [Fact]
        public void AnInviteResentFromBeforeTheStartGetsTheScriptsAnswer()
        {
            string settings = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "start_settings.xml");
            // The settings file holds only LocalSIPPort, set to the port the SipPeer sends to.
            File.WriteAllText(settings, "<settings><setting name='LocalSIPPort' value='" + KernelFixture.SipPort + "'/></settings>");
            var input = new InputThatEnds();
            TextReader standardInput = Console.In;
            Console.SetIn(input);
            using (var phone = new SipPeer())
            {
                phone.requestUri = "sip:100@127.0.0.1:" + KernelFixture.SipPort;
                string invite = phone.Request("INVITE", "", "application/sdp", phone.Sdp());
                // The same INVITE is sent every millisecond from the start, so copies arrive both
                // before the program's SIP port is open and after; only an answer from after the
                // start can come back.
                var resending = new Timer(state => phone.Send(invite), null, 0, 1);
                CYNOVIA.Application.Actions.actionsByTag.Clear();
                var main = new Thread(() => CYNOVIA.Application.Program.Main(new[] { settings }));
                main.Start();
                // Any status from 2xx to 6xx ends the wait (up to 10 seconds), so a refusal fails
                // on the 200 check below instead of timing out.
                string answer = phone.Receive("^SIP/2.0 [2-6]", 10000);
                resending.Dispose();
                // Ending the input is expected to make Main return, which Join checks with a
                // 10-second limit.
                input.end.Set();
                bool ended = main.Join(10000);
                // Console.In is restored before the asserts, so a failure does not leave the
                // replaced reader in place.
                Console.SetIn(standardInput);
                Assert.True(ended);
                Assert.StartsWith("SIP/2.0 200", answer);
            }
        }
    }
}
