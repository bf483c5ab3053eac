/*
 * Tests the kernel's admin pages over plain HTTP on the loopback admin port while a SIP call from
 * a SipPeer is up. Each test places the call through Answered, which also finds the kernel's
 * SipCall for it, then fetches a page with Get and checks its HTML for the call's name, id, state
 * or addresses. Pages that change state (destroycall, destroycontext, savesettings) are checked
 * twice: once for their effect and once for the error status they return when repeated or given
 * bad input. The last test posts to a web service path and then checks that the status page still
 * answers.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using CYNOVIA.Softswitch;
using Xunit;

namespace CYNOVIA.Tests
{
    /// <summary>
    /// The admin pages of the kernel (ISoftswitchForAdmin) over HTTP on the fixture's AdminPort,
    /// with a call up from a SipPeer to client 700, which answers and waits.
    /// </summary>
    [Collection("kernel")]
    public class AdminTests : IClassFixture<AdminKernelFixture>
    {
        /// <summary>
        /// Held as KernelFixture, the base type of the AdminKernelFixture passed in, so the tests
        /// use only its shared members.
        /// </summary>
        readonly KernelFixture kernel;

        public AdminTests(AdminKernelFixture kernel)
        {
            this.kernel = kernel;
            // xUnit builds a new instance for each test, so client 700 is registered again before
            // every test. It accepts and holds the call for 20 seconds, which keeps it listed
            // while the pages are read.
            kernel.Client("700", "<callxml><accept/><wait value='20s'/><exit/></callxml>");
        }

        static string Url(string path)
        {
            return "http://127.0.0.1:" + KernelFixture.AdminPort + path;
        }

        /// <summary>The page at path; an error status gives the page too, with the status checked.</summary>
        static string Get(string path, HttpStatusCode status = HttpStatusCode.OK)
        {
            // Proxy is set to null so that the request goes straight to the loopback address, not
            // through a system proxy.
            using (var client = new WebClient { Proxy = null })
            {
                try
                {
                    string page = client.DownloadString(Url(path));
                    // Reached only on a success status, so a test that expects an error status
                    // fails here instead of passing silently.
                    Assert.Equal(HttpStatusCode.OK, status);
                    return page;
                }
                catch (WebException e) when (e.Response != null)
                {
                    Assert.Equal(status, ((HttpWebResponse)e.Response).StatusCode);
                    // The body of the error response holds the kernel's message, for example "is
                    // not found".
                    return new StreamReader(e.Response.GetResponseStream()).ReadToEnd();
                }
            }
        }

        SipCall Answered(SipPeer phone, string client = "700")
        {
            Assert.StartsWith("SIP/2.0 200", phone.Call(client));
            // The call is looked up by its SIP Call-ID through kernel.OnProcessor, the same way
            // the other tests read the kernel's call list.
            return kernel.OnProcessor(() => kernel.ssk.Calls.Find(c => c.SipCallId == phone.callId));
        }

        [Fact]
        public void TheStatusPageShowsTheCallWithItsCallIdStateAndRtpAddresses()
        {
            using (var phone = new SipPeer())
            {
                SipCall call = Answered(phone);
                // Any path not otherwise handled, such as /any/path, gives the status page with
                // status OK.
                string page = Get("/any/path");
                Assert.Contains("version " + StaticObjects.AssemblyVersion, page);
                Assert.Contains("queue count = ", page);
                Assert.Matches("incoming calls: total = [1-9]", page);
                Assert.Contains("limits: 4 parallel calls, 100 received and created calls", page);
                Assert.Contains("<td>200</td>", page);
                Assert.Contains("<td>" + call.name + "</td>", page);
                Assert.Contains(phone.callId, page);
                Assert.Contains("Confirmed", page);
                // "&lt;-&gt;" is the HTML-escaped form of "<->", which the page prints before the
                // phone's RTP address.
                Assert.Contains("&lt;-&gt;127.0.0.1:" + phone.RtpPort, page);
                phone.HangUp();
            }
        }

        [Fact]
        public void DestroyCallEndsTheCallGivenByIdAndRefusesAnUnknownId()
        {
            using (var phone = new SipPeer())
            {
                SipCall call = Answered(phone);
                Assert.Contains("is released", Get("/destroycall?id=" + call.id));
                // Releasing the call makes the kernel send BYE to the phone, which must be
                // answered before the call is gone.
                phone.ReceiveAndAnswer("BYE");
                // The same id a second time answers 500 "is not found", and a request without an
                // id answers 500 with the usage "?id=N".
                Assert.Contains("is not found", Get("/destroycall?id=" + call.id, HttpStatusCode.InternalServerError));
                Assert.Contains("?id=N", Get("/destroycall", HttpStatusCode.InternalServerError));
            }
        }

        [Fact]
        public void TheContextsPageShowsTheContextOfAConferenceWithItsMemberAndDestroyContextDisposesIt()
        {
            kernel.Client("701", "<callxml><accept/><conference value='admin_room'/></callxml>");
            using (var phone = new SipPeer())
            {
                SipCall call = Answered(phone, "701");
                string page = null;
                // The conference context appears some time after the answer, so the page is polled
                // until it lists the call's proxy. The last page fetched is kept for the checks
                // that follow.
                Assert.True(KernelFixture.WaitUntil(() => (page = Get("/contexts")).Contains(call.name + ".proxy")), "no context");
                // Single also asserts that the call belongs to exactly one context.
                Context context = kernel.OnProcessor(() => call.Contexts.Single());
                Assert.Contains("<h2>" + context + " (id " + context.id + ")</h2>", page);
                Assert.Contains("<td>" + call.name + "</td>", page);
                Assert.Contains("connections of the central point: " + call.name + ".proxy", page);

                Assert.Contains("is disposed", Get("/destroycontext?id=" + context.id));
                Assert.True(kernel.OnProcessor(() => context.IsDisposed));
                Assert.DoesNotContain("<h2>" + context + " ", Get("/contexts"));
                Assert.Contains("is not found", Get("/destroycontext?id=" + context.id, HttpStatusCode.InternalServerError));
                phone.HangUp();
            }
        }

        [Fact]
        public void TheMediaProcessorPageShowsWhereTheMediaOfACallIsProcessed()
        {
            using (var phone = new SipPeer())
            {
                SipCall call = Answered(phone);
                string page = Get("/mediaprocessorinfo");
                Assert.Contains("media server: none", page);
                Assert.Contains("<tr><td>far end</td><td>" + call.name + "</td><td>SipUa@127.0.0.1</td>", page);
                Assert.Contains("<tr><td>" + call.name + ".proxy</td><td>" + call.name + "</td><td>inprocess</td>", page);
                Assert.Contains("127.0.0.1:" + phone.RtpPort, page);
                phone.HangUp();
            }
        }

        [Fact]
        public void SaveSettingsWritesTheFileAndTheSettingsAndEditPagesShowTheValue()
        {
            // "+" in the query decodes to a space. LocalSIPPort is sent with the port the fixture
            // already uses.
            Assert.Contains("FailedCallSubject = admin test is saved", Get("/savesettings?FailedCallSubject=admin+test&LocalSIPPort=" + KernelFixture.SipPort));
            Assert.Contains("value=\"admin test\"", File.ReadAllText(kernel.settingsFile));
            Assert.Contains("<td>FailedCallSubject</td><td>admin test</td>", Get("/settings"));
            string form = Get("/editsettings");
            Assert.Contains("<form action=\"/savesettings\" method=\"get\">", form);
            Assert.Contains("name=\"FailedCallSubject\" value=\"admin test\"", form);
            // Saving the same value again changes nothing and reports that.
            Assert.Contains("nothing has changed", Get("/savesettings?FailedCallSubject=admin+test"));

            // The apostrophes around the unknown name come back HTML-encoded.
            Assert.Contains("unknown setting &#39;NoSuchSetting&#39;", Get("/savesettings?FailedCallSubject=other&NoSuchSetting=1", HttpStatusCode.InternalServerError));
            // The request that named the unknown setting left FailedCallSubject unchanged, so
            // "other" was not applied.
            Assert.Equal("admin test", StaticObjects.GetSettingsStringValue(SettingsNames.FailedCallSubject));
        }

        [Fact]
        public void RecentSipMessagesAreTheLastOnesAndABadRequestLeavesTheProgramUp()
        {
            using (var phone = new SipPeer())
            {
                Answered(phone);
                using (var client = new WebClient { Proxy = null })
                {
                    client.Headers[HttpRequestHeader.ContentType] = "application/xml";
                    // The body is the integer 2 in DataContract XML, the count of messages asked
                    // for. The answer must hold two strings, each a logged message that carries
                    // the phone's Call-ID.
                    string messages = client.UploadString(Url("/GetRecentSipMessages"), "<int xmlns=\"http://schemas.microsoft.com/2003/10/Serialization/\">2</int>");
                    Assert.Equal(2, Regex.Matches(messages, "<string>").Count);
                    Assert.Equal(2, Regex.Matches(messages, @"\d\.\d{3} (RX from|TX to) 127\.0\.0\.1:\d+ \w+ " + Regex.Escape(phone.callId)).Count);

                    // Mono's WCF ends the process on a fault it can't write, unless the error is handled
                    client.Headers[HttpRequestHeader.ContentType] = "text/xml";
                    try
                    {
                        // A body that is not valid XML makes the request fail. The WebException is
                        // swallowed, since only the program's survival is checked below.
                        client.UploadString(Url("/GetRecentSipMessages"), "junk");
                    }
                    catch (WebException)
                    {
                    }
                }
                // The status page still answers, so the process survived the bad request.
                Assert.Contains("<h1>status</h1>", Get("/"));
                phone.HangUp();
            }
        }
    }
}
