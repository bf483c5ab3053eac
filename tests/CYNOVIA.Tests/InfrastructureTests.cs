/*
 * Tests pieces of infrastructure that work without a call: the Processor's action queue and its
 * one-second timer, choosing a profile by pattern, the file cache's lookup over candidate paths
 * separated by semicolons, parsing user settings, and the mail sender against an SmtpSink. The
 * Processor test builds and disposes its own instance. The second class joins the kernel
 * collection with the KernelFixture, so the static settings that the mail sender and profiles read
 * belong to the fixture's running program. FileCache is driven through its Begin/End pair by a
 * helper that blocks until the callback arrives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml;
using Xunit;

namespace CYNOVIA.Tests
{
    public class ProcessorTests
    {
        [Fact]
        public void QueuedActionsRunInOrderOnItsThreadAndTheSecondTimerFires()
        {
            // A Processor of the test's own, disposed in finally so its thread and timer stop even
            // when an assertion fails.
            var processor = new Processor();
            try
            {
                var order = new List<int>();
                var threads = new HashSet<int>();
                var done = new ManualResetEvent(false);
                var tick = new ManualResetEvent(false);
                processor.TimerOn1s += () => tick.Set();
                for (int i = 0; i < 5; i++)
                {
                    // Copies the loop variable so each closure records its own index, 0 to 4, and
                    // not the value the loop ends with.
                    int n = i;
                    // Each action records its index and the id of the thread it runs on; the one
                    // with index 4 signals the test, because it was queued last.
                    processor.Enqueue(() => { order.Add(n); threads.Add(Thread.CurrentThread.ManagedThreadId); if (n == 4) done.Set(); });
                }
                Assert.True(done.WaitOne(2000));
                Assert.Equal(new[] { 0, 1, 2, 3, 4 }, order);
                // One thread id for all five actions, and not the test's own thread: queued
                // actions run on the processor's thread.
                Assert.Single(threads);
                Assert.DoesNotContain(Thread.CurrentThread.ManagedThreadId, threads);
                // Waits longer than a second so the one-second timer has time to fire after the
                // handler was attached.
                Assert.True(tick.WaitOne(2500));
            }
            finally
            {
                processor.Dispose();
            }
        }
    }

    /// <summary>
    /// The class takes no fixture argument; the fixture only has to start the program whose
    /// settings the profile and mail code read.
    /// </summary>
    [Collection("kernel")]
    public class SettingsAndFilesTests : IClassFixture<KernelFixture>
    {
        [Fact]
        public void ProfilePatternPicksTheFirstMatchingProfile()
        {
            var doc = new XmlDocument();
            doc.LoadXml(@"<settings>
                <profiles>
                  <trunk><setting name='SessionRefreshIntervalSeconds' value='90'/></trunk>
                  <other><setting name='SessionRefreshIntervalSeconds' value='30'/></other>
                </profiles>
                <patterns>
                  <pattern name='gw' profile='trunk' remoteHost='^gw\.example$'/>
                  <pattern name='all' profile='other'/>
                </patterns>
              </settings>");
            ProfileSettings.LoadProfiles(doc.DocumentElement);

            int value;
            Assert.Equal("trunk", ProfileSettings.GetProfile("gw.example").ToString());
            // The name is asked for in lower case while the XML writes it in mixed case, so the
            // lookup must not depend on case.
            Assert.True(ProfileSettings.GetProfile("gw.example").TryGetValue("sessionrefreshintervalseconds", out value));
            Assert.Equal(90, value);
            Assert.Equal("other", ProfileSettings.GetProfile("10.1.1.1").ToString());
        }

        [Fact]
        public void FileCacheLoadsTheFirstExistingCandidateAndFailsWhenNoneExists()
        {
            // Two fresh temp folders; only the second gets inc.xml, so the first candidate does
            // not exist.
            string dir1 = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            string dir2 = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir1);
            Directory.CreateDirectory(dir2);
            File.WriteAllText(Path.Combine(dir2, "inc.xml"), "<callxml/>");
            var cache = new FileCache();

            // The candidates are joined with ';', and the cache loads the first one that exists
            // and reports the path it actually opened.
            FileCache.CachedFile found = Get(cache, Path.Combine(dir1, "inc.xml") + ";" + Path.Combine(dir2, "inc.xml"));
            Assert.Equal(Path.Combine(dir2, "inc.xml"), found.OpenedFileName);
            Assert.Equal("<callxml/>", Encoding.UTF8.GetString(found.Data));

            // With a single missing candidate, End throws; any exception type passes.
            Assert.ThrowsAny<Exception>(() => Get(cache, Path.Combine(dir1, "missing.xml")));
        }

        /// <summary>
        /// Makes the Begin/End pair blocking: waits up to 5 s for the callback, then calls End with
        /// the IAsyncResult it received, which is where a load failure surfaces.
        /// </summary>
        static FileCache.CachedFile Get(FileCache cache, string path)
        {
            var done = new ManualResetEvent(false);
            IAsyncResult result = null;
            cache.BeginGetCachedFile(path, ar => { result = ar; done.Set(); });
            Assert.True(done.WaitOne(5000));
            return cache.EndGetCachedFile(result);
        }

        [Fact]
        public void UserSettingsRefuseAnInvalidEmailAndKeepReportFlags()
        {
            var settings = new UserSettings("<user email='a@b.com'/>");
            // The setter refuses a value that is not an address, and the earlier value stays.
            Assert.ThrowsAny<Exception>(() => settings.Email = "not an address");
            Assert.Equal("a@b.com", settings.Email);

            settings.SendFailedCallReportsByEmail = true;
            // A round trip through Xml: the flag set above survives, and the other report flag
            // stays false.
            var reloaded = new UserSettings(settings.Xml);
            Assert.True(reloaded.SendFailedCallReportsByEmail);
            Assert.False(reloaded.SendSuceededCallReportsByEmail);
        }

        [Fact]
        public void MailSenderDeliversToTheSmtpServerAndReportsARefusedConnection()
        {
            // Starts non-null so that a callback that never runs fails the Assert.Null below.
            Exception sent = new Exception("no callback");
            string received;
            using (var sink = new SmtpSink())
            {
                MailSender.Send(null, false, new MailSender.Parameters("client@example.com", "Hello", "Body text", e => sent = e));
                received = sink.Next();
            }
            Assert.Null(sent);
            Assert.Contains("Subject: Hello", received);
            Assert.Contains("Body text", received);

            Exception refused = null;
            // Sent after the sink was disposed, so the connection is refused and the callback
            // receives the error.
            MailSender.Send(null, false, new MailSender.Parameters("client@example.com", "Hello", "Body", e => refused = e));
            Assert.NotNull(refused);
        }
    }
}
