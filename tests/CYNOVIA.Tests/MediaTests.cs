using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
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
            WriteToneWav(Path.Combine(folder, "tone.wav"), 300);
            using (var phone = new SipPeer())
            using (var heard = new RtpListener(phone))
            {
                Assert.StartsWith("SIP/2.0 200", phone.Call("media_playaudio"));
                Assert.Equal("error", Info(phone, 8000));
                Hangup(phone);
                List<int> runs = heard.Runs(DateTime.MaxValue);
                // loud 2 x 300 ms, 500 ms of silence, loud 1 s
                Assert.True(runs.Count >= 3, string.Join(",", runs));
                Assert.InRange(runs[0], 26, 34);
                Assert.InRange(runs[1], -32, -22);
                Assert.InRange(runs[2], 42, 58);
            }
        }

        [Fact]
        public void PlayNumberPlaysTheShippedNumberWordsOfARoundNumber()
        {
            kernel.Client("media_playnumber", "<callxml><accept/><playnumber value='340'/><sendsipinfo value='done'/><exit/></callxml>");
            string prompts = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "prompts");
            int words = WavFrames(Path.Combine(prompts, "триста.wav")) + WavFrames(Path.Combine(prompts, "сорок.wav"));
            using (var phone = new SipPeer())
            using (var heard = new RtpListener(phone))
            {
                Assert.StartsWith("SIP/2.0 200", phone.Call("media_playnumber"));
                Assert.Equal("done", Info(phone, 5000));
                Hangup(phone);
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
                Assert.Equal("spoken", Info(phone, 8000));
                DateTime spoken = DateTime.Now;
                Assert.True(heard.Loud(DateTime.MinValue, spoken) > 20);
                Assert.Equal("going on", Info(phone, 1000));
                DateTime goingOn = DateTime.Now;
                Thread.Sleep(1500);
                Assert.True(heard.Loud(goingOn, DateTime.MaxValue) > 20);
                Hangup(phone);
            }
        }

        [Fact]
        public void RecordAudioMailsWhatTheCallerSaidUntilADigit()
        {
            kernel.Client("media_recordaudio", "<callxml><accept/><recordaudio value='mailto:client@example.com?subject=Voice%20message'/><sendsipinfo value='stopped'/><exit/></callxml>");
            using (var smtp = new Smtp())
            using (var phone = new SipPeer())
            {
                string ok = phone.Call("media_recordaudio");
                Assert.StartsWith("SIP/2.0 200", ok);
                SendTone(phone, ok, 1000);
                phone.Request("INFO", "", "application/dtmf-relay", "Signal=5\nDuration=160\n");
                Assert.Equal("stopped", Info(phone, 5000));
                Hangup(phone);
                string mail = smtp.Mail(10000);
                Assert.Contains("Subject: Voice message", mail);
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
            using (var smtp = new Smtp())
            using (var phone = new SipPeer())
            {
                string ok = phone.Call("media_recordcall");
                Assert.StartsWith("SIP/2.0 200", ok);
                SendTone(phone, ok, 1000);
                Hangup(phone);
                Assert.InRange(LoudFrames(Attachment(smtp.Mail(10000))), 40, 55);
                Assert.InRange(LoudFrames(File.ReadAllBytes(Path.Combine(folder, "recordings", "call.wav"))), 40, 55);
            }
        }

        [Fact]
        public void SpeechRecognitionListensUntilMaxTimeAndRaisesNothing()
        {
            kernel.Client("media_sr", @"<callxml><accept/>
  <on event='sr'><sendsipinfo value='recognized'/><exit/></on>
  <speechrecognition srcommandlist='yes;no' maxtime='1500ms'/>
  <sendsipinfo value='timeout'/><exit/>
</callxml>");
            using (var phone = new SipPeer())
            {
                string ok = phone.Call("media_sr");
                DateTime answered = DateTime.Now;
                SendTone(phone, ok, 1000);
                Assert.Equal("timeout", Info(phone, 5000));
                Assert.True(DateTime.Now - answered > TimeSpan.FromMilliseconds(1300));
                Hangup(phone);
            }
        }

        [Fact]
        public void ConferenceAndGlobalConferenceCallersHearOneAnotherAndStayWhenOneLeaves()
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
                Thread.Sleep(300);
                DateTime t1 = DateTime.Now;
                SendTone(p1, ok1, 600);
                Thread.Sleep(200);
                Assert.True(h2.Loud(t1, DateTime.MaxValue) > 20 && h3.Loud(t1, DateTime.MaxValue) > 20);
                Assert.Equal(0, h1.Loud(t1, DateTime.MaxValue));

                p3.Request("BYE");
                Assert.NotNull(p3.Receive("^SIP/2.0 200"));
                Thread.Sleep(200);
                DateTime t2 = DateTime.Now;
                SendTone(p2, ok2, 600);
                Thread.Sleep(200);
                Assert.True(h1.Loud(t2, DateTime.MaxValue) > 20);
                foreach (var p in new[] { p1, p2 })
                {
                    p.Request("BYE");
                    Assert.NotNull(p.Receive("^SIP/2.0 200"));
                }
            }
        }

        [Fact]
        public void TheTalkOfACdrIsRecordedWhenRecordCdrTalksIsOn()
        {
            using (var a = new SipPeer())
            using (var b = new SipPeer())
            {
                string folder = kernel.Client("media_cdr", "<callxml><accept/><transfer value='sip:bob@127.0.0.1:" + b.Port + "'/><exit/></callxml>",
                    "saveCDR='true' recordCDRTalks='true'");
                if (Directory.Exists(Path.Combine(folder, "cdr")))
                    Directory.Delete(Path.Combine(folder, "cdr"), true);
                string ok = a.Call("media_cdr");
                Assert.StartsWith("SIP/2.0 200", ok);
                string invite = b.Receive("^INVITE", 5000);
                Assert.NotNull(invite);
                b.Send("SIP/2.0 200 OK\n" + string.Join("", new[] { "Via", "From", "Call-ID", "CSeq" }.Select(h => h + ": " + SipPeer.Header(invite, h) + "\n")) +
                    "To: " + SipPeer.Header(invite, "To") + ";tag=bob\nContact: <sip:bob@127.0.0.1:" + b.Port + ">\nContent-Type: application/sdp\n" +
                    "Content-Length: " + b.Sdp().Replace("\n", "\r\n").Length + "\n\n" + b.Sdp());
                Assert.NotNull(b.Receive("^ACK"));
                Thread.Sleep(300);
                SendTone(a, ok, 1000);
                Hangup(a, true);
                string bye = b.Receive("^BYE");
                Assert.NotNull(bye);
                b.Respond(bye);

                string today = Path.Combine(folder, "cdr", "today.cdr");
                for (int i = 0; i < 50 && !File.Exists(today); i++)
                    Thread.Sleep(100);
                string audio = Regex.Match(File.ReadAllText(today), "recordedAudio=\"[^\"]*?([^\\\\/\"]+\\.wav)\"").Groups[1].Value;
                string[] files = Directory.GetFiles(folder, audio, SearchOption.AllDirectories);
                Assert.Single(files);
                Assert.InRange(LoudFrames(File.ReadAllBytes(files[0])), 40, 55);
            }
        }

        #region helpers

        /// <summary>The body of the next INFO the program sends, answered with 200.</summary>
        static string Info(SipPeer phone, int timeoutMs)
        {
            string info = phone.Receive("^INFO", timeoutMs);
            Assert.NotNull(info);
            phone.Respond(info);
            return info.Substring(info.IndexOf("\r\n\r\n") + 4).Trim();
        }

        /// <summary>Waits for the program's BYE and answers it, or (byPhone) sends one.</summary>
        static void Hangup(SipPeer phone, bool byPhone = false)
        {
            if (byPhone)
            {
                phone.Request("BYE");
                Assert.NotNull(phone.Receive("^SIP/2.0 200"));
                return;
            }
            string bye = phone.Receive("^BYE", 5000);
            Assert.NotNull(bye);
            phone.Respond(bye);
        }

        static int Alaw(byte code)
        {
            int a = code ^ 0x55;
            int t = (a & 0x0f) << 4;
            int segment = (a & 0x70) >> 4;
            t = segment == 0 ? t + 8 : (t + 0x108) << (segment - 1);
            return (a & 0x80) != 0 ? t : -t;
        }

        static bool IsLoud(byte[] data, int offset, int count)
        {
            long sum = 0;
            for (int i = offset; i < offset + count; i++)
                sum += Math.Abs(Alaw(data[i]));
            return sum / count > 300;
        }

        /// <summary>20 ms frames of sound in an A-law WAV file.</summary>
        static int LoudFrames(byte[] wav)
        {
            int data = IndexOf(wav, "data") + 8;
            int frames = 0;
            for (int i = data; i + 160 <= wav.Length; i += 160)
                if (IsLoud(wav, i, 160))
                    frames++;
            return frames;
        }

        static int WavFrames(string file)
        {
            byte[] wav = File.ReadAllBytes(file);
            return (wav.Length - IndexOf(wav, "data") - 8) / 160;
        }

        static int IndexOf(byte[] data, string ascii)
        {
            for (int i = 0; i + ascii.Length <= data.Length; i++)
                if (Enumerable.Range(0, ascii.Length).All(k => data[i + k] == ascii[k]))
                    return i;
            return -1;
        }

        /// <summary>A 500 Hz square wave, 16-bit 8 kHz mono.</summary>
        static void WriteToneWav(string file, int ms)
        {
            int samples = ms * 8;
            using (var w = new BinaryWriter(File.Create(file)))
            {
                w.Write("RIFF".ToCharArray()); w.Write(36 + samples * 2); w.Write("WAVEfmt ".ToCharArray());
                w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
                w.Write("data".ToCharArray()); w.Write(samples * 2);
                for (int i = 0; i < samples; i++)
                    w.Write((short)(i / 8 % 2 == 0 ? 8000 : -8000));
            }
        }

        /// <summary>Sends a 500 Hz square wave as PCMA for ms milliseconds to the RTP address of the program's SDP answer.</summary>
        static void SendTone(SipPeer phone, string answer, int ms)
        {
            var to = new IPEndPoint(IPAddress.Loopback, int.Parse(Regex.Match(answer, @"m=audio (\d+)").Groups[1].Value));
            byte high = (byte)Enumerable.Range(0, 256).OrderBy(c => Math.Abs(Alaw((byte)c) - 8000)).First();
            byte low = (byte)Enumerable.Range(0, 256).OrderBy(c => Math.Abs(Alaw((byte)c) + 8000)).First();
            var packet = new byte[172];
            packet[0] = 0x80;
            packet[1] = 8;
            packet[8] = 0x12;
            for (int i = 12; i < packet.Length; i++)
                packet[i] = (i - 12) / 8 % 2 == 0 ? high : low;
            for (int n = 0; n < ms / 20; n++)
            {
                packet[2] = (byte)(n >> 8); packet[3] = (byte)n;
                int ts = n * 160;
                packet[4] = (byte)(ts >> 24); packet[5] = (byte)(ts >> 16); packet[6] = (byte)(ts >> 8); packet[7] = (byte)ts;
                phone.rtp.Send(packet, packet.Length, to);
                Thread.Sleep(20);
            }
        }

        /// <summary>The A-law mail attachment of an SMTP message.</summary>
        static byte[] Attachment(string mail)
        {
            Match m = Regex.Matches(mail, @"Content-Transfer-Encoding: base64\r?\n(?:[^\r\n]+\r?\n)*\r?\n([A-Za-z0-9+/=\r\n]+)", RegexOptions.IgnoreCase).Cast<Match>().Last();
            return Convert.FromBase64String(Regex.Replace(m.Groups[1].Value, @"\s", ""));
        }

        /// <summary>What arrives on a peer's RTP socket: the arrival time of each PCMA packet and whether it carries sound.</summary>
        sealed class RtpListener : IDisposable
        {
            readonly List<KeyValuePair<DateTime, bool>> frames = new List<KeyValuePair<DateTime, bool>>();
            readonly Thread thread;
            volatile bool stop;

            public RtpListener(SipPeer phone)
            {
                phone.rtp.Client.ReceiveTimeout = 100;
                thread = new Thread(() =>
                {
                    while (!stop)
                    {
                        try
                        {
                            IPEndPoint from = null;
                            byte[] p = phone.rtp.Receive(ref from);
                            if (p.Length > 12 && (p[1] & 0x7f) == 8)
                                lock (frames)
                                    frames.Add(new KeyValuePair<DateTime, bool>(DateTime.Now, IsLoud(p, 12, p.Length - 12)));
                        }
                        catch (SocketException)
                        {
                        }
                        catch (ObjectDisposedException)
                        {
                            return;
                        }
                    }
                }) { IsBackground = true };
                thread.Start();
            }

            public int Loud(DateTime from, DateTime to)
            {
                lock (frames)
                    return frames.Count(f => f.Value && f.Key >= from && f.Key <= to);
            }

            /// <summary>Lengths in frames of the runs of sound (positive) and silence (negative) after the first sound.</summary>
            public List<int> Runs(DateTime to)
            {
                var runs = new List<int>();
                lock (frames)
                    foreach (var f in frames.Where(f => f.Key <= to).SkipWhile(f => !f.Value))
                        if (runs.Count > 0 && runs[runs.Count - 1] > 0 == f.Value)
                            runs[runs.Count - 1] += f.Value ? 1 : -1;
                        else
                            runs.Add(f.Value ? 1 : -1);
                return runs;
            }

            public void Dispose()
            {
                stop = true;
                thread.Join(1000);
            }
        }

        /// <summary>SmtpSink on 127.0.0.1:25 for one message.</summary>
        sealed class Smtp : IDisposable
        {
            readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 25);
            readonly Thread thread;
            string mail;

            public Smtp()
            {
                listener.Start();
                thread = new Thread(() => { try { mail = SmtpSink.ReceiveOne(listener); } catch (SocketException) { } }) { IsBackground = true };
                thread.Start();
            }

            public string Mail(int timeoutMs)
            {
                Assert.True(thread.Join(timeoutMs), "no mail");
                return mail;
            }

            public void Dispose()
            {
                listener.Stop();
            }
        }

        #endregion
    }
}
