/*
 * Delegate that hands recognized speech over as a single string.
 */
namespace CYNOVIA.Softswitch
{
    public delegate void SpeechRecognitionEventHandler(string text);
}
