using System;
using System.Linq;

namespace CYNOVIA
{
    /// <summary>
    /// Two-way mapping between telephone-side release cause values and SIP final status codes; the
    /// two tables are not inverses of each other, e.g. SIP 404 becomes cause 1, but cause 2 and
    /// cause 3 also become 404.
    /// </summary>
    internal static class TermAbortCauseTranslator
    {
        /// <summary>
        /// Maps a release cause value to the SIP status sent back to the internet side. Several
        /// causes share one status, so the original cause cannot be recovered from the result.
        /// </summary>
        public static StatusCode TranslateToSIP(int cause)
        {
            // Cause 16, normal clearing, is the only value that yields OK; every other listed
            // cause yields an error status.
            switch(cause)
            {
                //1  Unallocated (unassigned) number                            404 Not Found                      [24, 27]
                case 1    : return StatusCode.NotFound;

                //2  No route to specified transit network (national use)      404 Not Found                      [24, 27]
                case 2    : return StatusCode.NotFound;

                //3  No route to destination                                    404 Not Found                      [24, 27]
                case 3    : return StatusCode.NotFound;
                
                //6  Channel unacceptable                                       406 Not Acceptable                 [24, 27]
                case 6    : return StatusCode.NotAcceptable; 
                
                //7  Call awarded and being delivered in an established 
                //   Channel                                                    500 Server Internal Error
                case 7    : return StatusCode.ServerInternalError;

                //16 Normal call clearing                                       200 OK                             [--]
                case 16   : return StatusCode.OK;

                // 17 User busy                                                486 Busy Here                      [24]
                //    Flow that will trigger 17 => WriteAddressComplete(InBackwardState.ssps731userBusy := TRUE; [42]) =>
                //    Session.HandleAddressComplete(AddressCompleteParam: [..]) => SipReq.HandleAddressComplete => DoCallback(485 Busy Here ..)
                case 17   : return StatusCode.BusyHere;

                //18 No user responding                                         408 Request Timeout                [24, 27]
                //   Note: It looks like this means that the user did not respond to paging procedure
                case 18   : return StatusCode.RequestTimeout;
                
                //19 No answer from user (user alerted)                         480 Temporarily not available      [24]
                case 19   : return StatusCode.TemporarilyUnavailable;

                //21 Call rejected                                              403 Forbidden                      [24]
                case 21   : return StatusCode.Forbidden;

                //22 Number changed (w/ diagnostic)                             410 Gone                           [24]
                case 22   : return StatusCode.Gone;

                //26  Misrouted call to a ported number                         404 Not Found                      [27]
                case 26   : return StatusCode.NotFound;

                //27 Destination out of order                                   502 Bad Gateway                    [24]
                case 27   : return StatusCode.BadGateway;

                //28 Unallocated (unassigned) number                            484 Address incomplete             [24, 27]
                case 28   : return StatusCode.AddressIncomplete;

                //29 Facility rejected                                          501 Not Implemented                [24]
                case 29   : return StatusCode.NotImplemented;

                //30 Response to STATUS ENQUIRY                                 501 Not Implemented                [--]
                case 30   : return StatusCode.NotImplemented;

                //31 Normal, unspecified                                        480 Temporarily unavailable        [--]
                case 31   : return StatusCode.TemporarilyUnavailable;

                //34 No circuit available                                       503 Service Unavailable            [42]
                case 34   : return StatusCode.ServiceUnavailable;

                //38 Network out of order                                       503 Service Unavailable            [024]
                case 38   : return StatusCode.ServiceUnavailable;

                //41 Temporary failure                                          503 Service Unavailable            [24, 27]
                case 41   : return StatusCode.ServiceUnavailable;

                //42 Switching equipment congestion                             503 Service Unavailable            [24, 27]
                case 42   : return StatusCode.ServiceUnavailable;

                //43 Access information discarded                               502 Bad Gateway                    [22, 24]
                case 43   : return StatusCode.BadGateway;

                //44 Requested circuit/channel not available                    503 Service Unavailable            [24, 27]
                case 44   : return StatusCode.ServiceUnavailable;

                //47 Resource unavailable, unspecified                          503 Service Unavailable            [24, 27]
                case 47   : return StatusCode.ServiceUnavailable;

                //49 Quality of service not available                           503 Service Unavailable            [24]
                case 49   : return StatusCode.ServiceUnavailable;

                //50 Requested facility not subscribed                          503 Service Unavailable            [24, 27]
                case 50   : return StatusCode.ServiceUnavailable;

                //55 Incoming calls barred within CUG                           403 Forbidden                      [27]
                case 55   : return StatusCode.Forbidden;

                //57 Bearer capability not authorized                           403 Forbidden                      [24]
                case 57   : return StatusCode.Forbidden;

                //58 Bearer capability not presently available                  503 Service Unavailable           [24]
                case 58   : return StatusCode.ServiceUnavailable;

                //63 Service or option not available, unspecified              503 Service Unavailable            [24, 27]
                case 63   : return StatusCode.ServiceUnavailable;

                //65 Bearer service not implemented                             506 Not Implemented                [24]
                case 65   : return StatusCode.NotImplemented;

                //66 ACM equals zero, send tone.                                480 Temporarily unavailable        [--]
                case 66   : return StatusCode.TemporarilyUnavailable;

                //69 Requested facility not implemented                         503 Service Unavailable            [24, 27]
                case 69   : return StatusCode.ServiceUnavailable;

                //70 Only restricted is digital information bearer capability
                //   is available                                               503 Service Unavailable            [24, 27]
                case 70   : return StatusCode.ServiceUnavailable;

                //79 Service or option not implemented, unspecified            501 Not Implemented                [24, 27]
                case 79   : return StatusCode.NotImplemented;

                //81 Invalid call reference value                               502 Bad Gateway                    [24*]
                case 81   : return StatusCode.BadGateway;

                //82  Identified channel does not exist                         502 Bad Gateway                    [29]
                case 82   : return StatusCode.BadGateway;

                //83 A suspended call exists, but this call identity does not   503 Service Unavailable            [24]
                case 83   : return StatusCode.ServiceUnavailable;

                //84 Call identity in use                                       503 Service Unavailable            [24]
                case 84   : return StatusCode.ServiceUnavailable;

                //85 No call suspended                                          503 Service Unavailable            [24]
                case 85   : return StatusCode.ServiceUnavailable;

                //86 Call having the requested call identity has been cleared   408 Request Timeout                [24]
                case 86   : return StatusCode.RequestTimeout;

                //87 User not member of CUG                                     503 Service Unavailable            [24]
                case 87   : return StatusCode.ServiceUnavailable;

                //88 Incompatible destination                                   503 Service Unavailable            [024]
                case 88   : return StatusCode.ServiceUnavailable;

                //91 Invalid transit network selection (national use)           502 Bad Gateway                    [24]
                case 91   : return StatusCode.BadGateway;

                //95 Invalid message, unspecified                               503 Service Unavailable            [24, 27]
                case 95   : return StatusCode.ServiceUnavailable;

                //96 Mandatory information element is missing                   409 Conflict                       [24, 27]
                case 96   : return StatusCode.Conflict;

                //97 Message type non-existent or not implemented               480 Temporarily unavailable        [24]
                case 97   : return StatusCode.TemporarilyUnavailable;

                //98 Message not compatible with call state 
                //   or message type non-existent or not implemented            409 Conflict/Temporarily Unavailable
                //   Note: page 56 (9) says: 480 Temporarily Unavailable is wrong!
                case 98   : return StatusCode.Conflict;

                //99 Information element non-existent or not implemented        480 Temporarily unavailable        [24]
                case 99   : return StatusCode.TemporarilyUnavailable;

                //100 Invalid information element contents                      501 Not Implemented                [24]
                case 100  : return StatusCode.NotImplemented;

                //101 Message not compatible with call state                    503 Service Unavailable            [24, 27]
                case 101  : return StatusCode.ServiceUnavailable;

                //102 Recovery on timer expires                                 408 Request Timeout                [24]
                case 102  : return StatusCode.RequestTimeout;

                //111 Protocol error, unspecified                               500 Server Internal Error          [26]
                case 111  : return StatusCode.ServerInternalError;

                //127 Interworking, unspecified                                 500 Server Internal Error          [24, 27]
                case 127  : return StatusCode.ServerInternalError;

                // Any cause not listed, including zero, negative values and values above 127,
                // falls back to Service Unavailable, so an unknown cause still ends the call with
                // a retryable server error.
                default   : return StatusCode.ServiceUnavailable;
            }
        }

        /// <summary>
        /// Maps a SIP final status to the release cause sent on the telephone side. Statuses with
        /// no case, such as 300, 305, 380, 412, 487 and 513, fall through to 127 below.
        /// </summary>
        public static int TranslateFromSIP(StatusCode status)
        {
            // Each case returns directly, so the order of cases has no effect; adding a status
            // here overrides the 127 fallback for that status only.
            switch(status)
            {
                //200 OK                         16      No error
                case StatusCode.OK                          : return 16;
                //300 Multiple Choices           --      No cause
                //301 Moved Permanently         127      Interworking
                case StatusCode.MovedPermanently            : return 27; // translated as "destination out of order"
                //302 Moved Temporarily         127      Interworking
                case StatusCode.MovedTemporarily            : return 27; // translated as "destination out of order"
                //305 Use Proxy                 127      Interworking
                //380 Alternative Service       127      Interworking
                //400 Bad Request                31      Normal, unspecified
                case StatusCode.BadRequest                  : return 31;
                //401 Unauthorized               21      Call rejected
                case StatusCode.Unauthorized                : return 21;
                //402 Payment Required           21      Call rejected
                case StatusCode.PaymentReq                  : return 21;
                //403 Forbidden                  21      Call rejected
                case StatusCode.Forbidden                   : return 21;
                //404 Not Found                   1      Unallocated number
                case StatusCode.NotFound                    : return 1;
                //405 Method Not Allowed         63      Service not available, unspecified
                case StatusCode.MethodNotAllowed            : return 63;
                //406 Not Acceptable             79      Service not implemented , unspecified
                case StatusCode.NotAcceptable               : return 79;
                //407 Proxy Authentication Req.  21      Call rejected
                case StatusCode.ProxyAuthenticationReq      : return 21;
                //408 Request Time-out          102      Recovery on timer expiry
                case StatusCode.RequestTimeout              : return 102;
                //409 Conflict                   41      Temporary failure
                case StatusCode.Conflict                    : return 41;
                //410 Gone                       22      Number changed (without diagnostic)
                case StatusCode.Gone                        : return 22;
                //411 Length Required           127      Interworking, unspecified
                case StatusCode.LengthRequired              : return 127; // translated as "interworking, unspecified"
                //412 Conditional Request Failed            not translated
                //413 Request Entity Too Large  127      Interworking, unspecified
                case StatusCode.RequestEntityTooLarge       : return 127; // translated as "interworking, unspecified"
                //414 Request-URI Too Large     127      Interworking, unspecified
                case StatusCode.RequestURITooLarge          : return 127; // translated as "interworking, unspecified"
                //415 Unsupported Media Type     79      Service or option not implemented, unspecified
                case StatusCode.UnsupportedMediaType        : return 79;
                //416-423 Extension Code        127      Interworking, unspecified
                //480 Temporarily not available  18      No user responding
                case StatusCode.TemporarilyUnavailable      : return 18;
                //481 Call leg/Transaction does 127      Interworking, unspecified
                //not exist
                case StatusCode.CallLegTransNotExist        : return 127; // translated as "interworking, unspecified"
                //482 Loop Detected             127      Interworking, unspecified
                case StatusCode.LoopDetected                : return 127; // translated as "interworking, unspecified"
                //483 Too Many Hops             127      Interworking, unspecified
                case StatusCode.TooManyHops                 : return 127; // translated as "interworking, unspecified"
                //484 Address Incomplete         28      Invalid number format
                case StatusCode.AddressIncomplete           : return 28;
                //485 Ambiguous                   1      Unallocated number
                case StatusCode.Ambiguous                   : return 1;
                //486 Busy Here                  17      User busy
                case StatusCode.BusyHere                    : return 17;
                //487 Request Terminated                    Not translated
                //488 Not Acceptable Here        31      Normal, unspecified
                case StatusCode.NotAcceptableHere           : return 31;
                //489 Bad Event                             Not translated
                //490 Request Updated                       Not translated
                //491 Request Pending                       Not translated
                //492 Und stand                             Not translated
                //493 Und stand                             Not translated
                //494 Und stand                             Not translated
                //495 Und stand                             Not translated
                //496 Und stand                             Not translated
                //497 Und stand                             Not translated
                //498 Und stand                             Not translated
                //499 Und stand                             Not translated
                //500 Server Internal Error      41      Temporary failure [New: 79 Interworking_Unspecified]
                case StatusCode.ServerInternalError         : return 41; // translated as "temporary failure"
                //501 Not Implemented            38      Network out of order
                case StatusCode.NotImplemented              : return 38;
                //502 Bad Gateway                38      Network out of order
                case StatusCode.BadGateway                  : return 38;
                //503 Service Unavailable        41      Temporary failure
                case StatusCode.ServiceUnavailable          : return 41; // translated as "temporary failure"
                //504 Server Timeout            102      Recovery on timer expiry
                case StatusCode.ServerTimeOut               : return 102;
                //505 SIP Version Not Supported 127      Interworking, unspecified
                case StatusCode.SIPVersionNotSupported      : return 127; // translated as "interworking, unspecified"
                //513 Message Too Large                     Not translated
                //600 Busy Everywhere            17      User Busy
                case StatusCode.BusyEverywhere              : return 17; // translated as "user busy"
                //603 Decline                    21      Call rejected
                case StatusCode.Decline                     : return 21;
                //604 Does Not Exist Anywhere     1      Unallocated number
                case StatusCode.DoesNotExistAnywhere        : return 1;
                //606 Not Acceptable             38      Network out of order
                case StatusCode.NotAcceptableInternal       : return 38; // translated as "network out of order"
            }
            
            //Otherwise, the value 127 Interworking, unspecified shall be added
            // for unknown codes
            return 127; // translated as "interworking, unspecified"
        }
    }
}
