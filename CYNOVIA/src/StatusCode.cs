/*
 * Lists the SIP response codes the program uses as an enum whose value is the numeric code, so a
 * code casts to and from int directly.
 */
namespace CYNOVIA
{
    /// <summary>
    /// SIP status codes (RFC 3261); the value is the code. Null (no status) and Failure are not SIP codes.
    /// </summary>
    public enum StatusCode
    {
        Failure = -1,
        /// <summary>
        /// Null is 0, so an unset or default StatusCode reads as Null.
        /// </summary>
        Null = 0,

        SessionProgress = 183,

        OK = 200,

        MovedPermanently = 301,
        MovedTemporarily = 302,

        BadRequest = 400,
        Unauthorized = 401,
        PaymentReq = 402,
        Forbidden = 403,
        NotFound = 404,
        MethodNotAllowed = 405,
        NotAcceptable = 406,
        ProxyAuthenticationReq = 407,
        RequestTimeout = 408,
        Conflict = 409,
        Gone = 410,
        LengthRequired = 411,
        /// <summary>
        /// 412 has no member, but a cast still holds it, and ToString then gives "412".
        /// </summary>
        RequestEntityTooLarge = 413,
        RequestURITooLarge = 414,
        UnsupportedMediaType = 415,
        TemporarilyUnavailable = 480,
        CallLegTransNotExist = 481,
        LoopDetected = 482,
        TooManyHops = 483,
        AddressIncomplete = 484,
        Ambiguous = 485,
        BusyHere = 486,
        /// <summary>
        /// Busy is another name for 486, equal to BusyHere, and ToString may give either name.
        /// </summary>
        Busy = BusyHere,
        RequestTerminated = 487,
        NotAcceptableHere = 488,

        ServerInternalError = 500,
        NotImplemented = 501,
        BadGateway = 502,
        ServiceUnavailable = 503,
        ServerTimeOut = 504,
        SIPVersionNotSupported = 505,

        BusyEverywhere = 600,
        Decline = 603,
        Declined = Decline,
        DoesNotExistAnywhere = 604,
        NotAcceptableInternal = 606
    }
}
