/*
 * Names the settings the program reads; CallSettings looks each one up by the member's text, as
 * name.ToString(), first in the call's profile and then among the global settings.
 */
namespace CYNOVIA
{
    /// <summary>
    /// Names of the settings: the name attribute of a &lt;setting name="X" value="Y"/&gt; element of the
    /// settings file (and of a profile) is the member name.
    /// </summary>
    public enum SettingsNames
    {
        /// <summary>
        /// Members are in alphabetical order. Renaming a member changes the key read from the
        /// settings file and profiles, and inserting one shifts the numeric values of the members
        /// after it.
        /// </summary>
        AdminHttpAddress,
        AdminHttpPort,
        CachedCallXmlDirectories,
        CallerIdRemovePrefixLength,
        CriticalProcessorQueueCount,
        CriticalProcessorQueueTime,
        DebugMedia,
        DebugMediaPath,
        DeclareAllCodecsInSdpAnswer,
        DesiredAudioCodec,
        DtmfSendingIntervalMs,
        EnableReinviteUAC,
        FailedCallBody,
        FailedCallSubject,
        ForcedAudioCodec,
        ForcedLocalAddress,
        IdleMediaTimeToEndSession,
        InitialResponseStatusCode,
        IsupSgpAddress,
        IsupSgpPort,
        LocalSIPPort,
        LogLevel,
        MailSenderFrom,
        MailSenderPassword,
        MailSenderServer,
        MailSenderUserName,
        MaxCallLifeTimeInHours,
        MediaServerDelayEmulationTimeMs,
        MediaServerSipUri,
        MediaStorageFolder,
        MgcpGatewayAddress,
        MgcpGatewayPort,
        MoveCallProxyPointToContextMediaServerPeriodMs,
        NumberOfDigitsForDirectionInSipHeader,
        ProcessorQueueCountToAbortCallTerms,
        ProcessorQueueTimeToAbortCallTerms,
        SessionRefreshIntervalSeconds,
        SucceededCallBody,
        SucceededCallSubject,
        T38LocalMaxPort,
        T38LocalMinPort,
        UseRFC2833ToSendDTMF
    }
}
