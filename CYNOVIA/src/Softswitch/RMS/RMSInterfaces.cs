/*
 * Names of MSCML commands and attributes, kept in the camel case shown. ToString returns each name
 * exactly as spelled, so renaming a member changes that text.
 */
namespace CYNOVIA.Softswitch.RMS
{
    public enum MscmlCommandNames
    {
        startRecord,
        stopRecord,
        startSR,
        stopSR,
        recognizedText,
        createVoiceProcessor,
        startAnnouncement,
        stopAnnouncement,
        announcementStopped,
        receivedDtmfRfc2833,
        sendDtmfRfc2833,
        faxOperationCompleted,
        emailOperationCompleted,
        idleMediaDetected,
    }

    /// <summary>
    /// Declaration order sets the underlying values from 0 to 13, so inserting a member shifts
    /// every later value.
    /// </summary>
    public enum MscmlAttributeNames
    {
        uri,
        descriptor,
        repeatCount,
        streamIndex,
        text,
        callDescriptor,
        expandRatio,
        streamDirection,
        commandListName,
        digit,
        statusCode,
        statusText,
        errorMessage,
        idleMediaTimeMs,
    }
}
