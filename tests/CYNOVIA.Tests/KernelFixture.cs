using System;
using System.IO;
using Xunit;

namespace CYNOVIA.Tests
{
    /// <summary>
    /// The program as Main builds it, once for all the tests of the "kernel" collection, on a
    /// settings file of the tests' own.
    /// </summary>
    public class KernelFixture : IDisposable
    {
        public const int SipPort = 25060;
        public readonly string settingsFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "test_settings.xml");

        public KernelFixture()
        {
            File.WriteAllText(settingsFile, string.Format(@"<settings>
  <setting name='LocalSIPPort' value='{0}'/>
  <setting name='MailSenderServer' value='127.0.0.1'/>
  <setting name='MailSenderFrom' value='softswitch@example.com'/>
  <setting name='MailSenderUserName' value='softswitch'/>
</settings>", SipPort));
            StaticObjects.Initialize(settingsFile, "tests");
        }

        public void Dispose()
        {
            StaticObjects.Dispose();
        }
    }

    [CollectionDefinition("kernel")]
    public class KernelCollection : ICollectionFixture<KernelFixture>
    {
    }
}
