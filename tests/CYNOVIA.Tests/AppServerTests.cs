using System;
using Xunit;

namespace CYNOVIA.Tests
{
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
}
