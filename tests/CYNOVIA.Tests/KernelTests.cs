/*
 * Tests the SIP registrar and kernel start-up against the program that KernelFixture runs. A
 * SipPeer sends REGISTER requests over UDP to the kernel's port, and the registrar's contacts are
 * read back through OnProcessor, so the kernel's objects are touched only on its processor thread.
 * A separate class checks that CreateSync reports a kernel that cannot be built instead of
 * hanging, running it on a thread with a timeout.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using CYNOVIA.Softswitch;
using Xunit;

namespace CYNOVIA.Tests
{
    [Collection("kernel")]
    public class RegistrarTests : IClassFixture<KernelFixture>
    {
        readonly KernelFixture kernel;

        public RegistrarTests(KernelFixture kernel)
        {
            this.kernel = kernel;
        }

        [Fact]
        public void RegisterIsChallengedRefusedWithAWrongPasswordAndAcceptedWithTheRightOne()
        {
            using (var phone = new SipPeer())
            {
                string uri = "sip:127.0.0.1:" + KernelFixture.SipPort;
                // The first REGISTER has no credentials and draws a 401; its WWW-Authenticate
                // challenge is reused for both digest attempts below.
                phone.Send(phone.Register("300", 1, null));
                string challenge = SipPeer.Header(phone.Receive("^SIP/2.0 401"), "WWW-Authenticate");
                Assert.NotNull(challenge);

                phone.Send(phone.Register("300", 2, SipPeer.Digest(challenge, "REGISTER", uri, "300", "wrong")));
                // Either a new challenge or a refusal counts as rejecting the wrong password.
                Assert.NotNull(phone.Receive("^SIP/2.0 (401|403)"));
                // The failed attempt stored no contact, so looking up user 300 throws.
                Assert.Throws<RegisterAuthServer.UserNotRegisteredException>(() => kernel.OnProcessor(() => kernel.ssk.sipModule.registerServer.GetUserContact("300")));

                phone.Send(phone.Register("300", 3, SipPeer.Digest(challenge, "REGISTER", uri, "300", "secret300")));
                string ok = phone.Receive("^SIP/2.0 200");
                Assert.NotNull(ok);
                AbstractCallUri contact = kernel.OnProcessor(() => kernel.ssk.sipModule.registerServer.GetUserContact("300"));
                // The stored contact points back at the phone's own port and user.
                Assert.Equal(phone.Port, contact.Port);
                Assert.Equal("300", contact.User);
            }
        }

        [Fact]
        public void TheProgramRegistersAtItsOwnRegistrarAndShowsTheLimitedLicence()
        {
            // Polls until the program's only register client reaches OK; Single also fails if the
            // settings produced more than one registration.
            Assert.True(KernelFixture.WaitUntil(() => kernel.OnProcessor(() => kernel.ssk.sipModule.RegisterClients.Clients.Single().StatusCode) == StatusCode.OK), "not registered");
            // The program registered as 200 at its own SIP port, so its own registrar now holds
            // that contact.
            Assert.Equal("sip:200@127.0.0.1:" + KernelFixture.SipPort, kernel.OnProcessor(() => kernel.ssk.sipModule.registerServer.GetUserContact("200")).ToString());
            // Locks notices as RecordingGui does when adding to it, because the GUI callbacks can
            // arrive on another thread.
            lock (kernel.gui.notices)
                Assert.Contains("limited licence", kernel.gui.notices);
        }
    }

    /// <summary>Kernel creation as the program's start makes it, on settings of its own.</summary>
    [Collection("kernel")]
    public class KernelCreationTests
    {
        [Fact]
        public void AKernelThatCannotBeCreatedMakesCreateSyncThrow()
        {
            string settings = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "creation_settings.xml");
            File.WriteAllText(settings, "<settings><setting name='LocalSIPPort' value='" + KernelFixture.SipPort + "'/></settings>");
            Exception error = null;
            // the stand-in of the SIP stack has no local audio device: a kernel with one can't be made
            var creating = new Thread(() =>
            {
                try { new SoftswitchKernelCreator().CreateSync(settings, "tests", null, null, true, null); }
                catch (Exception e) { error = e; }
            }) { IsBackground = true };
            // CreateSync runs on a background thread, so a hang fails the test after 10 s instead
            // of blocking the run.
            creating.Start();
            bool ended = creating.Join(10000);
            // Disposes the static objects before the assertions, so a failing assertion cannot
            // skip the cleanup that later test classes need.
            StaticObjects.Dispose();
            Assert.True(ended, "CreateSync does not return");
            // The failure arrives wrapped, with the NotSupportedException as its inner exception.
            Assert.IsType<NotSupportedException>(error.InnerException);
        }
    }
}
