namespace CYNOVIA.RFC2327
{
    /// <summary>
    /// The "c=" line of a media stream: "c=IN IP4 &lt;Address&gt;" (IP6 when the address has a colon).
    /// </summary>
    public class ConnectionData
    {
        public string Address { get; set; }

        public ConnectionData(string address)
        {
            Address = address;
        }

        public override string ToString()
        {
            return string.Format("c=IN {0} {1}", Address != null && Address.Contains(":") ? "IP6" : "IP4", Address);
        }
    }
}
