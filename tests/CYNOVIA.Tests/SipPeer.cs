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
        /// <summary>The peer's RTP socket, offered in its SDP.</summary>
        public readonly UdpClient rtp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        public string callId = Guid.NewGuid().ToString("N");
        public readonly string localTag = "p" + Guid.NewGuid().ToString("N").Substring(0, 8);
        public string remoteTag;
        public string requestUri;
        int cseq = 1;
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

        public string Sdp()
        {
            int port = ((IPEndPoint)rtp.Client.LocalEndPoint).Port;
            return "v=0\no=peer 1 1 IN IP4 127.0.0.1\ns=-\nc=IN IP4 127.0.0.1\nt=0 0\nm=audio " + port +
                " RTP/AVP 8 0 101\na=rtpmap:8 PCMA/8000\na=rtpmap:0 PCMU/8000\na=rtpmap:101 telephone-event/8000\na=fmtp:101 0-15\na=sendrecv\n";
        }

        /// <summary>Sends a request in the dialog of this peer's call.</summary>
        public void Request(string method, string extraHeaders = "", string contentType = null, string body = "")
        {
            body = body.Replace("\r\n", "\n").Replace("\n", "\r\n");
            int number = method == "ACK" || method == "CANCEL" ? cseq - 1 : cseq++;
            Send(string.Format(@"{0} {1} SIP/2.0
Via: SIP/2.0/UDP 127.0.0.1:{2};branch=z9hG4bK{3}
From: <sip:peer@127.0.0.1:{2}>;tag={4}
To: <{1}>{5}
Call-ID: {6}
CSeq: {7} {0}
Contact: <sip:peer@127.0.0.1:{2}>
Max-Forwards: 70
{8}{9}Content-Length: {10}

{11}", method, requestUri, Port, method == "CANCEL" ? inviteBranch : (method == "INVITE" ? inviteBranch = Guid.NewGuid().ToString("N") : Guid.NewGuid().ToString("N")),
                localTag, remoteTag == null ? "" : ";tag=" + remoteTag, callId, number, extraHeaders,
                contentType == null ? "" : "Content-Type: " + contentType + "\n", Encoding.ASCII.GetByteCount(body), body));
        }
        string inviteBranch;

        /// <summary>Calls <paramref name="user"/> at the program; returns the final response (provisional ones are skipped) and ACKs a 2xx.</summary>
        public string Call(string user, string extraHeaders = "", bool withSdp = true)
        {
            requestUri = "sip:" + user + "@127.0.0.1:" + KernelFixture.SipPort;
            Request("INVITE", extraHeaders, withSdp ? "application/sdp" : null, withSdp ? Sdp() : "");
            string response = Receive(@"^SIP/2.0 [2-6]\d\d", 10000);
            if (response != null)
            {
                remoteTag = Regex.Match(Header(response, "To"), "tag=([^;>]+)").Groups[1].Value;
                if (response.StartsWith("SIP/2.0 2"))
                    Request("ACK");
            }
            return response;
        }

        /// <summary>Answers a request of the program (BYE, INFO, re-INVITE ...) with the given status.</summary>
        public void Respond(string request, int code = 200, string reason = "OK", string contentType = null, string body = "")
        {
            string headers = "";
            foreach (string name in new[] { "Via", "From", "To", "Call-ID", "CSeq" })
                headers += name + ": " + Header(request, name) + "\n";
            Send("SIP/2.0 " + code + " " + reason + "\n" + headers + "Contact: <sip:peer@127.0.0.1:" + Port + ">\n" +
                (contentType == null ? "" : "Content-Type: " + contentType + "\n") + "Content-Length: " + Encoding.ASCII.GetByteCount(body.Replace("\n", "\r\n")) + "\n\n" + body);
        }

        public void Dispose()
        {
            udp.Close();
            rtp.Close();
        }
    }
}
