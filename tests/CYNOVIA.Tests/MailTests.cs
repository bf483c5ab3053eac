using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace CYNOVIA.Tests
{
    /// <summary>
    /// E-mail from scripts: sendemail, the failure mail to the client and the call reports, sent
    /// to an SMTP sink on 127.0.0.1:25 (the fixture's MailSenderServer).
    /// </summary>
    [Collection("kernel")]
    public class MailTests : IClassFixture<KernelFixture>
    {
        readonly KernelFixture kernel;

        public MailTests(KernelFixture kernel)
        {
            this.kernel = kernel;
        }

        /// <summary>Receives mails on 127.0.0.1:25 one after the other, in the order they connect.</summary>
        sealed class Mailbox : IDisposable
        {
            readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 25);

            public Mailbox()
            {
                listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                listener.Start();
            }

            /// <summary>The next mail as its headers and its decoded body, within the timeout; null if none.</summary>
            public string Next(int timeoutMs = 5000)
            {
                string received = null;
                var server = new Thread(() => { try { received = SmtpSink.ReceiveOne(listener); } catch (Exception) { } });
                server.Start();
                if (!server.Join(timeoutMs))
                {
                    listener.Stop();
                    server.Join();
                    return null;
                }
                int split = received.IndexOf("\n\n", StringComparison.Ordinal);
                string headers = received.Substring(0, split), body = received.Substring(split + 2);
                if (headers.Contains("Content-Transfer-Encoding: base64"))
                    body = Encoding.UTF8.GetString(Convert.FromBase64String(body.Replace("\n", "").Replace("\r", "")));
                return headers + "\n\n" + body;
            }

            public void Dispose()
            {
                listener.Stop();
            }
        }

        /// <summary>Waits for the program's BYE and answers it.</summary>
        static void AnswerBye(SipPeer phone)
        {
            string bye = phone.Receive("^BYE", 5000);
            Assert.NotNull(bye);
            phone.Respond(bye);
        }

        [Fact]
        public void SendemailMailsTheMessageOfItsMailtoUri()
        {
            kernel.Client("mail_send", "<callxml><accept/><assign var='who' value='Bob'/>" +
                "<sendemail value='mailto:bob@example.com?subject=Hello%20$who;&amp;body=Line%20one%0D%0ALine%20two'/><exit/></callxml>");
            using (var mailbox = new Mailbox())
            using (var phone = new SipPeer())
            {
                Assert.StartsWith("SIP/2.0 200", phone.Call("mail_send"));
                AnswerBye(phone);
                string mail = mailbox.Next();
                Assert.NotNull(mail);
                Assert.Contains("To: bob@example.com", mail);
                Assert.Contains("Subject: Hello Bob", mail);
                Assert.Contains("Line one\nLine two", mail.Replace("\r", ""));
            }
        }

        [Fact]
        public void AFailingScriptMailsTheClientWhatFailedTheScriptAndTheCallEvenInAChildWithoutCall()
        {
            // the child of <run> fails first (it has no call), then the script itself
            kernel.Client("mail_fail", "<callxml><accept/><run><regexsearch value='child'/></run><wait value='300ms'/>" +
                "<regexsearch value='main'/><exit/></callxml>", "email='owner@example.com'");
            using (var mailbox = new Mailbox())
            using (var phone = new SipPeer())
            {
                Assert.StartsWith("SIP/2.0 200", phone.Call("mail_fail"));
                string child = mailbox.Next(), main = mailbox.Next();
                AnswerBye(phone);
                foreach (string mail in new[] { child, main })
                {
                    Assert.NotNull(mail);
                    Assert.Contains("To: owner@example.com", mail);
                    Assert.Contains("Subject: Error in VoIP application 'mail_fail'", mail);
                    Assert.Contains("executing action regexsearch: CYNOVIA.CallXmlException: attribute 'regex' not found", mail);
                    Assert.Contains("current node: regexsearch", mail);
                }
                Assert.Contains("<regexsearch value=\"child\" />", child);
                Assert.DoesNotContain("<callxml>", child);
                Assert.Contains("\nnone\n", child.Replace("\r", ""));
                Assert.Contains("<callxml>", main);
                Assert.Contains("incoming call from", main);
            }
        }

        /// <summary>
        /// Calls the client, whose script transfers the call to phone b; b answers and hangs up
        /// after a second, or answers busy.
        /// </summary>
        void TransferredCall(string client, string flag, bool answered)
        {
            using (var a = new SipPeer())
            using (var b = new SipPeer())
            {
                kernel.Client(client, "<callxml><accept/><transfer value='sip:bob@127.0.0.1:" + b.Port + "'/><exit/></callxml>",
                    "email='owner@example.com' " + flag + "='true'");
                Assert.StartsWith("SIP/2.0 200", a.Call(client));
                string invite = b.Receive("^INVITE ");
                Assert.NotNull(invite);
                invite = Regex.Replace(invite, @"^(To:[^\r]*)", "$1;tag=" + b.localTag, RegexOptions.Multiline);
                if (answered)
                {
                    b.Respond(invite, 200, "OK", "application/sdp", b.Sdp());
                    Assert.NotNull(b.Receive("^ACK"));
                    Thread.Sleep(1000);
                    b.callId = SipPeer.Header(invite, "Call-ID");
                    b.remoteTag = Regex.Match(SipPeer.Header(invite, "From"), "tag=([^;>]+)").Groups[1].Value;
                    b.requestUri = Regex.Match(SipPeer.Header(invite, "Contact"), "<([^>]+)>").Groups[1].Value;
                    b.Request("BYE");
                    Assert.NotNull(b.Receive("^SIP/2.0 200"));
                }
                else
                    b.Respond(invite, 486, "Busy Here");
                AnswerBye(a);
            }
        }

        void Setting(SettingsNames name, string value)
        {
            kernel.OnProcessor(() => { StaticObjects.SetSettingsValueAndSaveAndAply(name, value); return 0; });
        }

        [Fact]
        public void FailedAndSucceededCallReportsFillTheirTemplatesWhenTheClientsFlagAsks()
        {
            Setting(SettingsNames.FailedCallSubject, "failed {callerId} to {calledId}");
            Setting(SettingsNames.FailedCallBody, "reason {reason} at {startCallB}");
            Setting(SettingsNames.SucceededCallSubject, "call {callerId} to {calledId}");
            Setting(SettingsNames.SucceededCallBody, "at {startCallB} for {durationB}");
            using (var mailbox = new Mailbox())
            {
                // each client asks for one report only: the call it does not ask for comes first and mails nothing
                TransferredCall("mail_failed1", "sendFailedCallReportsByEmail", true);
                TransferredCall("mail_failed2", "sendFailedCallReportsByEmail", false);
                string failed = mailbox.Next();
                TransferredCall("mail_succeeded1", "sendSuceededCallReportsByEmail", false);
                TransferredCall("mail_succeeded2", "sendSuceededCallReportsByEmail", true);
                string succeeded = mailbox.Next();

                Assert.NotNull(failed);
                Assert.Contains("To: owner@example.com", failed);
                Assert.Contains("Subject: failed peer to bob", failed);
                Assert.Matches(@"reason абонент занят at \d\d\.\d\d\.\d{4} \d+:\d\d:\d\d, \w+", failed);
                Assert.NotNull(succeeded);
                Assert.Contains("Subject: call peer to bob", succeeded);
                Assert.Matches(@"at \d\d\.\d\d\.\d{4} \d+:\d\d:\d\d, \w+ for 0 минут 1 секунда", succeeded);
            }
        }

        [Fact]
        public void ARefusedSmtpConnectionIsLoggedAndTheScriptGoesOn()
        {
            kernel.Client("mail_refused", "<callxml><accept/><sendemail value='mailto:bob@example.com?subject=Hello'/>" +
                "<wait value='1s'/><exit/></callxml>", "email='owner@example.com'");
            var lines = new List<string>();
            var logged = new ManualResetEvent(false);
            Action<string> written = line =>
            {
                lock (lines) lines.Add(line);
                if (line.Contains("cannot send email to owner@example.com"))
                    logged.Set();
            };
            Logs.Log.LineWritten += written;
            try
            {
                using (var phone = new SipPeer())
                {
                    Assert.StartsWith("SIP/2.0 200", phone.Call("mail_refused"));
                    var watch = Stopwatch.StartNew();
                    AnswerBye(phone);
                    Assert.InRange(watch.ElapsedMilliseconds, 800, 3000);
                }
                Assert.True(logged.WaitOne(5000));
            }
            finally
            {
                Logs.Log.LineWritten -= written;
            }
            string log;
            lock (lines) log = string.Join("\n", lines);
            Assert.Contains("exception while sending email to mailto:bob@example.com?subject=Hello", log);
            Assert.Contains("Connection refused", log);
        }
    }
}
