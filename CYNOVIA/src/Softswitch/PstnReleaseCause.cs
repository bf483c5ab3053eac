/*
 * Release causes for clearing a PSTN call. The hex values equal the ITU-T Q.850 cause numbers, so
 * a cause number from signalling can be cast straight to this enum. A number with no member, such
 * as 0x17, still casts but has no name.
 */
namespace CYNOVIA.Softswitch
{
    public enum PstnReleaseCause
    {
        /// <summary>
        /// This is zero, so it is also the value of any PstnReleaseCause field that was never set.
        /// </summary>
        Cause0                                        = 0x00 ,
        UnallocatedNumber                             = 0x01 ,
        NoRouteToSpecifiedTransitNetwork              = 0x02 ,
        NoRouteToDestination                          = 0x03 ,
        SendSpecialInformationTone                    = 0x04 ,
        MisdialedTrunkPrefix                          = 0x05 ,
        ChannelUnacceptable                           = 0x06 ,
        CallAwardedBeingDeliveredInAnEstablishedChannel=0x07,
        Preemption                                    = 0x08 ,
        PreemptionCircuitReservedForReuse             = 0x09 ,
        /// <summary>
        /// The values are hex, not decimal: 0x10 is cause 16. The numbers jump from 0x09 to 0x10,
        /// leaving out 10 to 15.
        /// </summary>
        NormalCallClearing                            = 0x10 ,
        UserBusy                                      = 0x11 ,
        NoUserResponding                              = 0x12 ,
        NoAnswerFromUser                              = 0x13 ,
        SubscriberAbsent                              = 0x14 ,
        CallRejected                                  = 0x15 ,
        NumberChanged                                 = 0x16 ,
        NonSelectedUserClearing                       = 0x1a ,
        DestinationOutOfOrder                         = 0x1b ,
        InvalidNumberFormat                           = 0x1c ,
        FacilitiesRejected                            = 0x1d ,
        ResponseToStatusInquiry                       = 0x1e ,
        NormalUnspecified                             = 0x1f ,
        NoCircuitChannelAvailable                     = 0x22 ,
        CallQueued                                    = 0x23 ,
        NetworkOutOfOrder                             = 0x26 ,
        PermanentFrameModeConnectionOutOfService      = 0x27 ,
        PermanentFrameModeConnectionOperational       = 0x28 ,
        TemporaryFailure                              = 0x29 ,
        SwitchingEquipmentCongestion                  = 0x2a ,
        AccessInformationDiscarded                    = 0x2b ,
        /// <summary>
        /// 0x100 is 256, which is above every one-byte cause number, so it can't clash with a value
        /// cast from a signalled cause.
        /// </summary>
        Abnormal                                      = 0x100 ,
    }
}
