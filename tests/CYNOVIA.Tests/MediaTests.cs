/*
 * Tests a script's media by calling clients through a SipPeer and measuring what the caller hears
 * with an RtpListener, in 20 ms frames that are loud or silent. Recordings are checked the same
 * way: the A-law WAV comes from an SmtpSink's base64 attachment or from a file the script wrote,
 * and the loud 160-byte frames after its data chunk are counted. A 1000 ms tone sent by the test
 * is 50 frames, so recordings are accepted between 40 and 55. Scripts signal their progress with
 * INFO messages, which the test waits for to know how far a script has got.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace CYNOVIA.Tests
{
    /// <summary>
    /// Media in scripts: prompts, numbers, speech, recording, recognition, conferences. The peer's
    /// RTP is what a caller hears (RtpListener) and says (SendTone).
    /// </summary>
    [Collection("kernel")]
    public class MediaTests : IClassFixture<KernelFixture>
    {
        readonly KernelFixture kernel;

        public MediaTests(KernelFixture kernel)
        {
            this.kernel = kernel;
        }

        [Fact]
        public void PlayAudioRepeatsAWavBesideTheScriptWaitsMaxSilenceStopsAtMaxTimeAndRaisesErrorForAMissingFile()
        {
            string folder = kernel.Client("media_playaudio", @"<callxml><accept/>
  <playaudio value='tone.wav' repeat='2' maxsilence='500ms'/>
  <playaudio value='tone.wav' repeat='infinite' maxtime='1s'/>
  <on event='error'><sendsipinfo value='error'/><exit/></on>
  <playaudio value='missing.wav'/>
</callxml>");
            // A 300 ms tone WAV next to the script, which finds it by its relative name.
            Audio.WriteToneWav(Path.Combine(folder, "tone.wav"), 300);
            using (var phone = new SipPeer())
            using (var heard = new RtpListener(phone))
            {
                Assert.StartsWith("SIP/2.0 200", phone.Call("media_playaudio"));
                // The error handler's INFO comes only after both playaudio actions, hence the 8 s
                // wait.
                Assert.Equal("error", SipPeer.Body(phone.ReceiveAndAnswer("INFO", 8000)));
                phone.ReceiveAndAnswer("BYE");
                // Runs gives the lengths of consecutive stretches in 20 ms frames, with silence as
                // negative values, as the ranges below show.
                List<int> runs = heard.Runs();
                // loud 2 x 300 ms, 500 ms of silence, loud 1 s
                Assert.True(runs.Count >= 3, string.Join(",", runs));
                // Two plays of 300 ms make 600 ms, which is 30 frames, give or take 4.
                Assert.InRange(runs[0], 26, 34);
                // The 500 ms maxsilence makes 25 silent frames.
                Assert.InRange(runs[1], -32, -22);
                // maxtime 1 s cuts off the endless repeat after about 50 frames.
                Assert.InRange(runs[2], 42, 58);
            }
        }

        [Fact]
        public void PlayNumberPlaysTheShippedNumberWordsOfARoundNumber()
        {
            kernel.Client("media_playnumber", "<callxml><accept/><playnumber value='340'/><sendsipinfo value='done'/><exit/></callxml>");
            string prompts = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "prompts");
            // The expected length is that of the two shipped word prompts the test names for 340,
            // counted in 160-byte frames.
            int words = WavFrames(Path.Combine(prompts, "триста.wav")) + WavFrames(Path.Combine(prompts, "сорок.wav"));
            using (var phone = new SipPeer())
            using (var heard = new RtpListener(phone))
            {
                Assert.StartsWith("SIP/2.0 200", phone.Call("media_playnumber"));
                Assert.Equal("done", SipPeer.Body(phone.ReceiveAndAnswer("INFO")));
                phone.ReceiveAndAnswer("BYE");
                // At least half of those frames must be heard as loud, and at most five more than
                // their total.
                Assert.InRange(heard.Loud(DateTime.MinValue, DateTime.MaxValue), words / 2, words + 5);
            }
        }

        [Fact]
        public void SaySpeaksWithAVoiceAndGoesOnWhileSpeakingWithNowait()
        {
            kernel.Client("media_say", @"<callxml><accept/>
  <say value='one two three' voice='en-us'/>
  <sendsipinfo value='spoken'/>
  <say value='four five six' nowait='true'/>
  <sendsipinfo value='going on'/>
  <wait value='2s'/><exit/>
</callxml>");
            using (var phone = new SipPeer())
            using (var heard = new RtpListener(phone))
            {
                Assert.StartsWith("SIP/2.0 200", phone.Call("media_say"));
                Assert.Equal("spoken", SipPeer.Body(phone.ReceiveAndAnswer("INFO", 8000)));
                // More than 20 loud frames (400 ms) were heard before the INFO, so the first say
                // blocks until it has been spoken.
                Assert.True(heard.Loud(DateTime.MinValue, DateTime.Now) > 20);
                // With nowait the next INFO arrives within 1 s while the speech goes on.
                Assert.Equal("going on", SipPeer.Body(phone.ReceiveAndAnswer("INFO", 1000)));
                // Speech is still heard after that INFO.
                Assert.True(heard.WaitForLoud(DateTime.Now, 20));
                phone.ReceiveAndAnswer("BYE");
            }
        }

        [Fact]
        public void RecordAudioMailsWhatTheCallerSaidUntilADigit()
        {
            kernel.Client("media_recordaudio", "<callxml><accept/><recordaudio value='mailto:client@example.com?subject=Voice%20message'/><sendsipinfo value='stopped'/><exit/></callxml>");
            using (var smtp = new SmtpSink())
            using (var phone = new SipPeer())
            {
                string ok = phone.Call("media_recordaudio");
                Assert.StartsWith("SIP/2.0 200", ok);
                // A one-second tone, 50 frames, which the recording should contain.
                phone.SendTone(ok, 1000).Join();
                // The digit, sent by INFO, stops recordaudio.
                phone.SendDigitByInfo("5");
                Assert.Equal("stopped", SipPeer.Body(phone.ReceiveAndAnswer("INFO")));
                phone.ReceiveAndAnswer("BYE");
                string mail = smtp.Next(10000);
                Assert.Contains("Subject: Voice message", mail);
                // About the 50 frames of the tone, within 40 to 55.
                Assert.InRange(LoudFrames(Attachment(mail)), 40, 55);
            }
        }

        [Fact]
        public void RecordCallRecordsToAFileAndToAMailUntilTheCallEnds()
        {
            string folder = kernel.Client("media_recordcall", @"<callxml><accept/>
  <recordcall value='100' uri='call.wav'/>
  <recordcall value='100' uri='mailto:client@example.com?subject=Call'/>
  <wait value='2s'/><exit/>
</callxml>");
            using (var smtp = new SmtpSink())
            using (var phone = new SipPeer())
            {
                string ok = phone.Call("media_recordcall");
                Assert.StartsWith("SIP/2.0 200", ok);
                // Both recordings run until the call ends, so both should hold the one-second
                // tone.
                phone.SendTone(ok, 1000).Join();
                phone.ReceiveAndAnswer("BYE");
                Assert.InRange(LoudFrames(Attachment(smtp.Next(10000))), 40, 55);
                // A plain file uri is written under the client's recordings folder.
                Assert.InRange(LoudFrames(File.ReadAllBytes(Path.Combine(folder, "recordings", "call.wav"))), 40, 55);
            }
        }

        [Fact]
        public void SpeechRecognitionListensUntilItsMaxTimeOrWithoutOneUntilAnEvent()
        {
            // The first client ends recognition after 1500 ms; the second has no maxtime and ends
            // only through its dtmf handler.
            kernel.Client("media_sr", "<callxml><accept/><speechrecognition srcommandlist='yes;no' maxtime='1500ms'/><sendsipinfo value='timeout'/><exit/></callxml>");
            kernel.Client("media_sr_nomax", "<callxml><accept/><on event='dtmf'><sendsipinfo value='digit'/><exit/></on>" +
                "<speechrecognition srcommandlist='yes;no'/><sendsipinfo value='ended'/><exit/></callxml>");
            using (var phone = new SipPeer())
            {
                var watch = Stopwatch.StartNew();
                Assert.StartsWith("SIP/2.0 200", phone.Call("media_sr"));
                Assert.Equal("timeout", SipPeer.Body(phone.ReceiveAndAnswer("INFO")));
                // Slightly under 1500 ms is accepted, to allow for timing.
                Assert.True(watch.ElapsedMilliseconds >= 1450, "ended before its maxtime");
                phone.ReceiveAndAnswer("BYE");
            }
            using (var phone = new SipPeer())
            {
                Assert.StartsWith("SIP/2.0 200", phone.Call("media_sr_nomax"));
                // No INFO within 1 s: without maxtime, recognition keeps listening.
                Assert.Null(phone.Receive("^INFO", 1000));
                // The digit raises the dtmf event, whose handler reports and exits.
                phone.SendDigitByInfo("5");
                Assert.Equal("digit", SipPeer.Body(phone.ReceiveAndAnswer("INFO")));
                phone.ReceiveAndAnswer("BYE");
            }
        }

        [Fact]
        public void ConferenceAndGlobalConferenceCallersHearOneAnotherAndStayWhenOneLeavesAndTheLastEndsIt()
        {
            kernel.Client("media_conference", "<callxml><accept/><conference value='media_room'/></callxml>");
            kernel.Client("media_globalconference", "<callxml><accept/><globalconference value='media_room'/></callxml>");
            using (var p1 = new SipPeer())
            using (var p2 = new SipPeer())
            using (var p3 = new SipPeer())
            using (var h1 = new RtpListener(p1))
            using (var h2 = new RtpListener(p2))
            using (var h3 = new RtpListener(p3))
            {
                string ok1 = p1.Call("media_conference");
                string ok2 = p2.Call("media_conference");
                Assert.StartsWith("SIP/2.0 200", p3.Call("media_globalconference"));
                DateTime t1 = DateTime.Now;
                // p1 talks; p2, in the room through conference, and p3, through globalconference,
                // must both hear it.
                Thread tone = p1.SendTone(ok1, 5000);
                Assert.True(h2.WaitForLoud(t1, 20) && h3.WaitForLoud(t1, 20));
                tone.Interrupt();
                tone.Join();
                // A member does not hear its own voice.
                Assert.Equal(0, h1.Loud(t1, DateTime.MaxValue));

                // With p3 gone, the room still carries p2's voice to p1.
                p3.HangUp();
                DateTime t2 = DateTime.Now;
                p2.SendTone(ok2, 5000);
                Assert.True(h1.WaitForLoud(t2, 20));
                p1.HangUp();
                p2.HangUp();
            }
            // p1 made the conference, p2 was its last member
            Assert.True(KernelFixture.WaitUntil(() => !kernel.OnProcessor(() => CYNOVIA.Application.Session.conferences.ContainsKey("media_room"))), "the conference outlives its calls");
        }

        [Fact]
        public void TheTalkOfACdrIsRecordedWhenRecordCdrTalksIsOnAlsoForACallerIdWithASlash()
        {
            // One callee serves both callers; the caller id with a slash checks that the CDR audio
            // still becomes a single file in one folder.
            using (var b = new SipPeer())
            foreach (string callerId in new[] { "peer", "office/7" })
            using (var a = new SipPeer { user = callerId })
            {
                string folder = kernel.Client("media_cdr", "<callxml><accept/><transfer value='sip:bob@127.0.0.1:" + b.Port + "'/><exit/></callxml>",
                    "saveCDR='true' recordCDRTalks='true'");
                // The old CDR folder is removed so that today.cdr describes this call only.
                if (Directory.Exists(Path.Combine(folder, "cdr")))
                    Directory.Delete(Path.Combine(folder, "cdr"), true);
                string ok = a.Call("media_cdr");
                Assert.StartsWith("SIP/2.0 200", ok);
                b.Answer(b.ReceiveRequest("INVITE"));
                a.SendTone(ok, 1000).Join();
                a.HangUp();
                b.ReceiveAndAnswer("BYE");

                string today = Path.Combine(folder, "cdr", "today.cdr"), cdr = null;
                // Polls until the CDR names its recordedAudio; cdr keeps the text read by the last
                // check.
                Assert.True(KernelFixture.WaitUntil(() => File.Exists(today) && (cdr = File.ReadAllText(today)).Contains("recordedAudio")), "no CDR");
                // Takes the file name after the last slash or backslash of the recordedAudio
                // attribute.
                string audio = Regex.Match(cdr, "recordedAudio=\"[^\"]*?([^\\\\/\"]+\\.wav)\"").Groups[1].Value;
                // Exactly one file with that name exists, directly in cdr/audio, so the slash in
                // office/7 created no subfolder.
                string[] files = Directory.GetFiles(folder, audio, SearchOption.AllDirectories);
                Assert.Single(files);
                Assert.Equal(Path.Combine(folder, "cdr", "audio"), Path.GetDirectoryName(files[0]));
                Assert.InRange(LoudFrames(File.ReadAllBytes(files[0])), 40, 55);
            }
        }

        #region helpers

        /// <summary>20 ms frames of sound in an A-law WAV file.</summary>
        static int LoudFrames(byte[] wav)
        {
            // Sound starts 8 bytes after the data tag: 4 for the tag and 4 for the chunk size.
            int data = IndexOf(wav, "data") + 8;
            int frames = 0;
            // Only whole 160-byte frames are counted; a partial frame at the end is dropped.
            for (int i = data; i + 160 <= wav.Length; i += 160)
                if (Audio.IsLoud(wav, i, 160))
                    frames++;
            return frames;
        }

        static int WavFrames(string file)
        {
            byte[] wav = File.ReadAllBytes(file);
            // The same count of whole frames after the data chunk header, loud or not.
            return (wav.Length - IndexOf(wav, "data") - 8) / 160;
        }

        static int IndexOf(byte[] data, string ascii)
        {
            // A linear scan for the tag's ASCII bytes; returns -1 when they are absent.
            for (int i = 0; i + ascii.Length <= data.Length; i++)
                if (Enumerable.Range(0, ascii.Length).All(k => data[i + k] == ascii[k]))
                    return i;
            return -1;
        }

        /// <summary>The A-law mail attachment of an SMTP message.</summary>
        static byte[] Attachment(string mail)
        {
            // The last base64 part of the mail is taken as the recording; its header lines end at
            // the first blank line.
            Match m = Regex.Matches(mail, @"Content-Transfer-Encoding: base64\r?\n(?:[^\r\n]+\r?\n)*\r?\n([A-Za-z0-9+/=\r\n]+)", RegexOptions.IgnoreCase).Cast<Match>().Last();
            // Line breaks are removed from the base64 text before decoding.
            return Convert.FromBase64String(Regex.Replace(m.Groups[1].Value, @"\s", ""));
        }

        #endregion
    }
}
