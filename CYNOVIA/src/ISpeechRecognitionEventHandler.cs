/*
 * COM callback for speech recognition; each recognized command arrives as one text string.
 */
using System;
using System.Runtime.InteropServices;

namespace CYNOVIA
{
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("CA8C886E-D73C-42E5-8137-BDECE84AB582")]
    public interface ISpeechRecognitionEventHandler
    {
        void OnSpeechCommandRecognized(string text);
    }
}
