using System;
using System.Runtime.InteropServices;

namespace CYNOVIA
{
	[ComVisible(true)]
	[Guid("FB0A6B08-D8BE-4bab-A725-178499069864")]
	public interface IPlayerEventHandler
	{
		/// <summary>
		/// Raised when playback reaches the end of the file.
		/// </summary>
		void OnEndOfFile ();

		/// <summary>
		/// Отсутствует указанный файл, неправильный формат, нет устройства и т.п.
		/// </summary>
		void OnFailedToOpenFile (string errorMessage);

		/// <summary>
		/// Delivers a text-to-speech notification as an XML string.
		/// </summary>
		void OnTtsNotificationEvent (string ttsNotificationEventXml);
	} // IPlayerEventHandler
}
