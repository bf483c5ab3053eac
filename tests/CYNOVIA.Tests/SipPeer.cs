using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace CYNOVIA.Tests
{
    /// <summary>
    /// The far end of the tests: sends SIP requests over UDP to the program on 127.0.0.1 and
    /// reads what comes back.
    /// </summary>
    public class SipPeer : IDisposable
    {
        public readonly UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        readonly IPEndPoint program = new IPEndPoint(IPAddress.Loopback, KernelFixture.SipPort);
        public int Port { get { return ((IPEndPoint)udp.Client.LocalEndPoint).Port; } }

        public void Send(string message)
        {
            byte[] data = Encoding.ASCII.GetBytes(message.Replace("\r\n", "\n").Replace("\n", "\r\n"));
            udp.Send(data, data.Length, program);
        }

        /// <summary>The next message whose first line matches, within the timeout; null if none.</summary>
        public string Receive(string firstLinePattern, int timeoutMs = 5000)
        {
            DateTime deadline = DateTime.Now.AddMilliseconds(timeoutMs);
            while (DateTime.Now < deadline)
            {
                udp.Client.ReceiveTimeout = Math.Max(1, (int)(deadline - DateTime.Now).TotalMilliseconds);
                IPEndPoint from = null;
                string message;
                try
                {
                    message = Encoding.ASCII.GetString(udp.Receive(ref from));
                }
                catch (SocketException)
                {
                    return null;
                }
                if (Regex.IsMatch(message.Split('\r')[0], firstLinePattern))
                    return message;
            }
            return null;
        }

        public static string Header(string message, string name)
        {
            Match m = Regex.Match(message, "^" + name + @":\s*(.*?)\r?$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value : null;
        }

        public string Register(string user, int cseq, string authorization)
        {
            return string.Format(@"REGISTER sip:127.0.0.1:{0} SIP/2.0
Via: SIP/2.0/UDP 127.0.0.1:{1};branch=z9hG4bK{2}
From: <sip:{3}@127.0.0.1>;tag=t{3}
To: <sip:{3}@127.0.0.1>
Call-ID: reg-{3}-{1}
CSeq: {4} REGISTER
Contact: <sip:{3}@127.0.0.1:{1}>
Expires: 300
Max-Forwards: 70
{5}Content-Length: 0

", KernelFixture.SipPort, Port, Guid.NewGuid().ToString("N"), user, cseq, authorization == null ? "" : "Authorization: " + authorization + "\n");
        }

        /// <summary>The Authorization value answering a 401's digest challenge (RFC 2617, MD5).</summary>
        public static string Digest(string challenge, string method, string uri, string user, string password)
        {
            string realm = Regex.Match(challenge, "realm=\"([^\"]*)\"").Groups[1].Value;
            string nonce = Regex.Match(challenge, "nonce=\"([^\"]*)\"").Groups[1].Value;
            bool qop = challenge.Contains("qop");
            string ha1 = Md5(user + ":" + realm + ":" + password);
            string ha2 = Md5(method + ":" + uri);
            string response = qop ? Md5(ha1 + ":" + nonce + ":00000001:abcdef:auth:" + ha2) : Md5(ha1 + ":" + nonce + ":" + ha2);
            return string.Format("Digest username=\"{0}\", realm=\"{1}\", nonce=\"{2}\", uri=\"{3}\", response=\"{4}\", algorithm=MD5{5}",
                user, realm, nonce, uri, response, qop ? ", qop=auth, nc=00000001, cnonce=\"abcdef\"" : "");
        }

        static string Md5(string text)
        {
            using (MD5 md5 = MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
        }

        public void Dispose()
        {
            udp.Close();
        }
    }
}
