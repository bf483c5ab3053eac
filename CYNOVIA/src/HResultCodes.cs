/*
 * Named result codes: OK is zero, the others are negative.
 */
namespace CYNOVIA
{
    public enum HResultCodes
    {
        OK = 0x000000,
        TooManyObjects = -16012031,
        DnsLookupFailed = -16012032,
        LocalSipPortIsBusy = -16012033,
    }
}
