using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace CYNOVIA.Tests
{
    /// <summary>
    /// An SMTP server on port 25 of the program's mail server (the fixture's MailSenderServer),
    /// taking the mails one after the other in the order they connect.
    /// </summary>
    sealed class SmtpSink : IDisposable
    {
        /// <summary>
        /// A loopback address of this test run's own, so that test runs at the same time on one
        /// machine do not share port 25.
        /// </summary>
        public static readonly IPAddress Address = new IPAddress(new byte[] { 127, 0, 25, (byte)(2 + System.Diagnostics.Process.GetCurrentProcess().Id % 250) });
        readonly TcpListener listener = new TcpListener(Address, 25);
        readonly BlockingCollection<string> mails = new BlockingCollection<string>();

        public SmtpSink()
        {
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            new Thread(() => { try { while (true) mails.Add(ReceiveOne()); } catch (Exception) { } }) { IsBackground = true }.Start();
        }

        /// <summary>The next mail as its headers and its body (decoded when it is base64); the test fails if none comes within the timeout.</summary>
        public string Next(int timeoutMs = 5000)
        {
            string received;
            Assert.True(mails.TryTake(out received, timeoutMs), "no mail");
            int split = received.IndexOf("\n\n", StringComparison.Ordinal);
            string headers = received.Substring(0, split), body = received.Substring(split + 2);
            if (headers.Contains("Content-Transfer-Encoding: base64"))
                body = Encoding.UTF8.GetString(Convert.FromBase64String(body.Replace("\n", "").Replace("\r", "")));
            return headers + "\n\n" + body;
        }

        string ReceiveOne()
        {
            using (TcpClient client = listener.AcceptTcpClient())
            using (NetworkStream stream = client.GetStream())
            {
                var reader = new StreamReader(stream, Encoding.ASCII);
                var writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
                var data = new StringBuilder();
                writer.WriteLine("220 localhost");
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string command = line.ToUpperInvariant();
                    if (command.StartsWith("DATA"))
                    {
                        writer.WriteLine("354 go on");
                        while ((line = reader.ReadLine()) != null && line != ".")
                            data.AppendLine(line);
                        writer.WriteLine("250 queued");
                    }
                    else if (command.StartsWith("QUIT"))
                    {
                        writer.WriteLine("221 bye");
                        reader.ReadLine(); // the client closes first, so no TIME_WAIT keeps port 25 from the next test
                        break;
                    }
                    else
                        writer.WriteLine("250 ok");
                }
                return data.ToString();
            }
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }
}
