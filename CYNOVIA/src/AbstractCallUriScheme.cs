/*
 * Schemes an abstract call URI can carry; sip is zero.
 */
namespace CYNOVIA
{
    public enum AbstractCallUriScheme
    {
        sip = 0,
        isup,
        il
    }
}
