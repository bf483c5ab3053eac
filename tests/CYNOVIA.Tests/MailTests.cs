/*
 * Tests e-mail sent by the program during whole calls through the fixture's kernel. Each test
 * writes a client's script and settings into its folder, a SipPeer calls that client, and an
 * SmtpSink collects what the program mails. Kernel.Setting changes mail templates and the SMTP
 * password at run time on the processor thread; the password is reset in finally so later tests
 * can still send. TransferredCall is the common scenario for call reports: the script transfers
 * the call to a second peer, which either answers and hangs up or refuses as busy.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace CYNOVIA.Tests
{
    /// <summary>
    /// E-mail from scripts: sendemail, the failure mail to the client and the call reports, sent
    /// to an SmtpSink on port 25 of the fixture's MailSenderServer.
    /// </summary>
    [Collection("kernel")]
    public class MailTests : IClassFixture<KernelFixture>
    {
        readonly KernelFixture kernel;

        public MailTests(KernelFixture kernel)
        {
            this.kernel = kernel;
        }

        [Fact]
        public void SendemailMailsTheMessageOfItsMailtoUri()
        {
            // The script sets who to Bob. In the mailto URI, $who; is replaced by it and %20 and
            // %0D%0A are decoded, which gives the subject Hello Bob and a body of two lines.
            kernel.Client("mail_send", "<callxml><accept/><assign var='who' value='Bob'/>" +
                "<sendemail value='mailto:bob@example.com?subject=Hello%20$who;&amp;body=Line%20one%0D%0ALine%20two'/><exit/></callxml>");
            using (var mailbox = new SmtpSink())
            using (var phone = new SipPeer())
            {
                // After the 200 the script exits, so the program sends a BYE that the phone must
                // answer.
                Assert.StartsWith("SIP/2.0 200", phone.Call("mail_send"));
                phone.ReceiveAndAnswer("BYE");
                string mail = mailbox.Next();
                Assert.Contains("To: bob@example.com", mail);
                Assert.Contains("Subject: Hello Bob", mail);
                // CRs are stripped so the check does not depend on the mail's line endings.
                Assert.Contains("Line one\nLine two", mail.Replace("\r", ""));
            }
        }

        [Fact]
        public void AFailingScriptMailsTheClientWhatFailedTheScriptAndTheCallEvenInAChildWithoutCall()
        {
            // the child of <run> fails first (it has no call), then the script itself
            kernel.Client("mail_fail", "<callxml><accept/><run><regexsearch value='child'/></run><wait value='300ms'/>" +
                "<regexsearch value='main'/><exit/></callxml>", "email='owner@example.com'");
            using (var mailbox = new SmtpSink())
            using (var phone = new SipPeer())
            {
                Assert.StartsWith("SIP/2.0 200", phone.Call("mail_fail"));
                // The two mails are read in the order they were sent, before the BYE is answered.
                string child = mailbox.Next(), main = mailbox.Next();
                phone.ReceiveAndAnswer("BYE");
                foreach (string mail in new[] { child, main })
                {
                    Assert.Contains("To: owner@example.com", mail);
                    Assert.Contains("Subject: Error in VoIP application 'mail_fail'", mail);
                    // regexsearch without a regex attribute fails in both scripts; each mail names
                    // the action, the exception and the current node.
                    Assert.Contains("executing action regexsearch: CYNOVIA.CallXmlException: attribute 'regex' not found", mail);
                    Assert.Contains("current node: regexsearch", mail);
                }
                // The child's mail quotes only its own sub-script and, having no call, shows none
                // on a line of its own where the call would be described.
                Assert.Contains("<regexsearch value=\"child\" />", child);
                Assert.DoesNotContain("<callxml>", child);
                Assert.Contains("\nnone\n", child.Replace("\r", ""));
                // The main script's mail quotes the whole script and describes the incoming call.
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
                // b's port goes into the transfer target so the program's outgoing INVITE reaches
                // b; flag is the user attribute that asks for one kind of report.
                kernel.Client(client, "<callxml><accept/><transfer value='sip:bob@127.0.0.1:" + b.Port + "'/><exit/></callxml>",
                    "email='owner@example.com' " + flag + "='true'");
                Assert.StartsWith("SIP/2.0 200", a.Call(client));
                string invite = b.ReceiveRequest("INVITE");
                if (answered)
                {
                    // An answered leg lasts about a second before b hangs up, so the report gives
                    // a duration of 1 or 2 seconds.
                    b.Answer(invite);
                    Thread.Sleep(1000);
                    b.HangUp();
                }
                else
                    b.Respond(invite, 486, "Busy Here");
                a.ReceiveAndAnswer("BYE");
            }
        }

        [Fact]
        public void FailedAndSucceededCallReportsFillTheirTemplatesWhenTheClientsFlagAsks()
        {
            // The templates take placeholders in braces, filled from the call: caller and called
            // ids, reason, start time of leg B and its duration.
            kernel.Setting(SettingsNames.FailedCallSubject, "failed {callerId} to {calledId}");
            kernel.Setting(SettingsNames.FailedCallBody, "reason {reason} at {startCallB}");
            kernel.Setting(SettingsNames.SucceededCallSubject, "call {callerId} to {calledId}");
            kernel.Setting(SettingsNames.SucceededCallBody, "at {startCallB} for {durationB}");
            using (var mailbox = new SmtpSink())
            {
                // each client asks for one report only: the call it does not ask for comes first and mails nothing
                TransferredCall("mail_failed1", "sendFailedCallReportsByEmail", true);
                TransferredCall("mail_failed2", "sendFailedCallReportsByEmail", false);
                string failed = mailbox.Next();
                TransferredCall("mail_succeeded1", "sendSuceededCallReportsByEmail", false);
                TransferredCall("mail_succeeded2", "sendSuceededCallReportsByEmail", true);
                string succeeded = mailbox.Next();

                Assert.Contains("To: owner@example.com", failed);
                // callerId and calledId come out as peer and bob, the user parts of the caller and
                // of the transfer target.
                Assert.Contains("Subject: failed peer to bob", failed);
                // The reason is the program's own text for busy; the start time is written as
                // dd.MM.yyyy H:mm:ss, then a comma and a word.
                Assert.Matches(@"reason абонент занят at \d\d\.\d\d\.\d{4} \d+:\d\d:\d\d, \w+", failed);
                Assert.Contains("Subject: call peer to bob", succeeded);
                // The talk of about a second gives 0 minutes and 1 or 2 seconds, depending on
                // timing.
                Assert.Matches(@"at \d\d\.\d\d\.\d{4} \d+:\d\d:\d\d, \w+ for 0 минут (1 секунда|2 секунды)", succeeded);
            }
        }

        [Fact]
        public void ARefusedSmtpConnectionIsLoggedAndTheScriptGoesOn()
        {
            // No SmtpSink is open here, so every connection to the mail server is refused.
            kernel.Client("mail_refused", "<callxml><accept/><sendemail value='mailto:bob@example.com?subject=Hello'/>" +
                "<wait value='1s'/><exit/></callxml>", "email='owner@example.com'");
            var lines = new List<string>();
            var logged = new ManualResetEvent(false);
            // Lines can be written from other threads, hence the lock; the event is set once the
            // line about the failed mail to the client appears.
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
                    var watch = Stopwatch.StartNew();
                    Assert.StartsWith("SIP/2.0 200", phone.Call("mail_refused"));
                    phone.ReceiveAndAnswer("BYE");
                    // The script still ran its 1 s wait after the failed sendemail, so the call
                    // lasts at least that long.
                    Assert.True(watch.ElapsedMilliseconds >= 1000, "the script ended at the failed mail");
                }
                Assert.True(logged.WaitOne(5000));
            }
            finally
            {
                // Detached in finally so the handler does not outlive the test.
                Logs.Log.LineWritten -= written;
            }
            string log;
            lock (lines) log = string.Join("\n", lines);
            // The failed sendemail and the refused connection both appear in the collected log.
            Assert.Contains("exception while sending email to mailto:bob@example.com?subject=Hello", log);
            Assert.Contains("Connection refused", log);
        }

        [Fact]
        public void MailSenderClosesTheAttachmentAndSendsAPasswordOnlyOverSsl()
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
            File.WriteAllText(file, "attached");
            Exception sent = new Exception("no callback");
            using (var mailbox = new SmtpSink())
            {
                MailSender.Send(file, false, new MailSender.Parameters("client@example.com", "File", "Body", e => sent = e));
                Assert.Contains("Subject: File", mailbox.Next());
            }
            Assert.Null(sent);
            // Writing and deleting the file check that it is no longer held open by the send.
            File.WriteAllText(file, "written again");
            File.Delete(file);

            // the sink offers no TLS, so a mail with a password is not sent
            kernel.Setting(SettingsNames.MailSenderPassword, "secret");
            try
            {
                using (var mailbox = new SmtpSink())
                    MailSender.Send(null, false, new MailSender.Parameters("client@example.com", "Hello", "Body", e => sent = e));
                // The callback received the failure, because the password is only sent when TLS is
                // available.
                Assert.NotNull(sent);
            }
            finally
            {
                // Cleared again so that later tests send without a password.
                kernel.Setting(SettingsNames.MailSenderPassword, "");
            }
        }
    }
}
