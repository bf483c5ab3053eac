namespace CYNOVIA
{
    /// <summary>
    /// Role of the side of a SIP dialog: UAC sent the initial INVITE, UAS received it.
    /// </summary>
    public enum TransactionRole
    {
        UAC = 0,
        Initiator = UAC,
        UAS = 1
    }
}
