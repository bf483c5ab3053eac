using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using CYNOVIA.Softswitch;
using Xunit;

namespace CYNOVIA.Tests
{
    /// <summary>
    /// The program as Main builds it (kernel and application server), once for each test class,
    /// on a settings file of the tests' own: its registrar knows user 200, and the program
    /// registers itself as 200 at its own registrar. A class of its own keeps each class within
    /// the stand-in's call limits.
    /// </summary>
    public class KernelFixture : IDisposable
    {
        public static readonly int SipPort = FreeUdpPort();
        public readonly string settingsFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "test_settings.xml");
        public readonly RecordingGui gui = new RecordingGui();
        public readonly SoftswitchKernelCreator creator = new SoftswitchKernelCreator();
        public readonly SoftswitchKernel ssk;
        public CYNOVIA.Application.ApplicationServer applicationServer;

        public KernelFixture() : this(false)
        {
        }

        /// <summary>With <paramref name="adminPages"/> the kernel serves its admin pages on AdminPort.</summary>
        protected KernelFixture(bool adminPages)
        {
            File.WriteAllText(settingsFile, string.Format(@"<settings>
  <setting name='LocalSIPPort' value='{0}'/>
  {1}
  <setting name='MailSenderServer' value='{2}'/>
  <setting name='MailSenderFrom' value='softswitch@example.com'/>
  <setting name='MailSenderUserName' value='softswitch'/>
  <userPasswords>
    <user name='200' value='secret200'/>
    <user name='300' value='secret300'/>
  </userPasswords>
  <registrations>
    <registration server='sip:127.0.0.1:{0}' user='200' password='secret200' expires='600s'/>
  </registrations>
</settings>", SipPort, adminPages ? "<setting name='AdminHttpPort' value='" + AdminPort + "'/>" : "", SmtpSink.Address));
            ssk = creator.CreateSync(settingsFile, "tests", null, null, false, gui);
            // the program makes one application server a process, and it fills the action registry
            CYNOVIA.Application.Actions.actionsByTag.Clear();
            CYNOVIA.Application.Program.RunOnProcessor(() => applicationServer = new CYNOVIA.Application.ApplicationServer(ssk));
        }

        static int FreeUdpPort()
        {
            using (var udp = SipPeer.OpenUdp())
                return ((System.Net.IPEndPoint)udp.Client.LocalEndPoint).Port;
        }

        /// <summary>Writes the folder of client <paramref name="id"/>: its settings (attributes of the root) and its script.</summary>
        public string Client(string id, string callXml, string settingsAttributes = "")
        {
            string folder = Path.Combine(Directories.GetUsersRootDirectory(), id);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "settings.xml"), "<user " + settingsAttributes + "/>");
            File.WriteAllText(Path.Combine(folder, "callxml.xml"), callXml);
            return folder;
        }

        /// <summary>Runs a function on the kernel's processor thread and returns its result.</summary>
        public T OnProcessor<T>(Func<T> function)
        {
            T result = default(T);
            Exception error = null;
            var done = new ManualResetEvent(false);
            StaticObjects.Processor.Enqueue(() => { try { result = function(); } catch (Exception e) { error = e; } done.Set(); });
            Assert.True(done.WaitOne(5000));
            if (error != null)
                throw error;
            return result;
        }

        public void Dispose()
        {
            CYNOVIA.Application.Program.RunOnProcessor(() => applicationServer.Dispose());
            creator.Dispose();
        }

        /// <summary>The port of the admin pages (on 127.0.0.1).</summary>
        public static readonly int AdminPort = FreeTcpPort();

        static int FreeTcpPort()
        {
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Sets a setting of the running program, as the admin pages save one.</summary>
        public void Setting(SettingsNames name, string value)
        {
            OnProcessor(() => { StaticObjects.SetSettingsValueAndSaveAndAply(name, value); return 0; });
        }

        /// <summary>Whether the condition comes true within the timeout (checked every 50 ms).</summary>
        public static bool WaitUntil(Func<bool> condition, int timeoutMs = 5000)
        {
            for (DateTime deadline = DateTime.Now.AddMilliseconds(timeoutMs); !condition(); Thread.Sleep(50))
                if (DateTime.Now > deadline)
                    return false;
            return true;
        }
    }

    public class RecordingGui : IGui
    {
        public readonly List<string> notices = new List<string>();

        public void OnCantOpenPort(int udpPort, Action<int> selectedNewPortCallback)
        {
            lock (notices) notices.Add("port " + udpPort);
        }

        public void OnInstallationIsCorrupt()
        {
            lock (notices) notices.Add("corrupt");
        }

        public void OnLimitedLicense()
        {
            lock (notices) notices.Add("limited licence");
        }
    }

    /// <summary>The program with its admin pages.</summary>
    public class AdminKernelFixture : KernelFixture
    {
        public AdminKernelFixture() : base(true)
        {
        }
    }

    /// <summary>The test classes that start the program run one after the other.</summary>
    [CollectionDefinition("kernel")]
    public class KernelCollection
    {
    }
}
