using System;
using System.Runtime.InteropServices;

namespace CYNOVIA
{
    /// <summary>
    /// <para>
    /// Represents a local (inside VWOIP process) RTP endpoint.
    /// A local RTP term has only one RTP stream. All SIP signalling is performed by the <see cref="ISignallingPoint"/> object.
    /// Therefore a <see cref="ILocalRTPTerm"/> object is the analog of a SIP endpoint - the process or hardware device, that communicates with a SIP signalling point (SSP) that runs SIP stack.
    /// This interface represents is not restricted to any kind of implementation (like a process, device driver etc).
    /// Interface is abstract and declares only the functions that are needed from communications point of view.
    /// </para>
	/// <para>
	/// All voice descriptors that are passed as arguments of methods and are returned from methods of this interface must be in one of the formats specified in RFC 4867 ('RTP Payload Format and File Storage Format for the Adaptive Multi-Rate (AMR) and Adaptive Multi-Rate Wideband (AMR-WB) Audio Codecs').
	/// </para>
    /// </summary>
    [ComVisible(true)]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	[Guid("821F1808-396A-45a8-97A1-20B911619A21")]
    public interface ILocalRTPTerm : ILocalMediaTerm
    {
		/// <summary>
		/// Gets the session description of the media stream.
		/// </summary>
		ISessionDescription GetMediaSessionDescription ();

		/// <summary>
		/// Get the original session description, with the new media type specified as parameter. This method is called in those cases when a new voice format is taken from the descriptor of the remote endpoint. 
		/// </summary>
		ISessionDescription ModifyMediaSessionDescription (int newPayloadType);
		
		/// <summary>
		/// Gets the audio codec as an integer for RTP transmission
		/// </summary>
		int PayloadType { get; }
		
		/// <summary>
		/// <para>
		/// Specifies the descriptor of the RTP stream at the remote endpoint. After this method is called the endpoint switches to
		/// bidirectional voice transmission mode. This method can be called while unidirectional media streams are established.
		/// </para>
		/// <para>
		/// The <paramref name="localMediaDirectionConstraint"/> parameter shows an additional direction intersection.
		/// If the transmit direction is specified, the Tx-direction streams will be created.
		/// Even if the direction from <paramref name="remoteSDP"/> allows the Tx directions.
		/// To know the final directions use the <see cref="Direction"/> property.
		/// </para>
		/// </summary>
		void SetRemoteSDP (ISessionDescription remoteSDP, MediaDirection localMediaDirectionConstraint, 
			int echoCancellerTail, int echoCancellerLatency
		);
		
		/// <summary>
		/// Gets the time in milliseconds that is elapsed after the most recent packet is received. If there were voice transmission
		/// the counter is reset to 0. This value is calculated as the difference between the VWOIP management module system clock and
		/// the value stored into memory by the media distributor.
		/// </summary>
		int IdleTime { get; }

		/// <summary>
		/// Method specific for the audio device that the term represents. It instructs the audio device to send a RFC2833 DTMF digit by using the local RTP stream.
		/// If the backgroundMixer object is present it is applied to the outgoing signal or otherwise to the incoming signal if the object is not present.
		/// Properties of the audio device may greatly affect the result. If transmission stop and continue is needed, the audio device has to be stopped and then started again.
		/// </summary>
		/// <param name="digit">1-character string, allowed values: "0"..."9", "*", "#", "A".."D".</param>
		void SendRFC2833Digit (string digit);
		
		/// <summary>
		/// Returns true if the object supports sending RFC2833 tones. This value depends on many properties of the object, e.g.
		/// on availability of certain methods.
		/// </summary>
		bool CanSendDTMFWithRFC2833 { get; }
		
		/// <summary>
		/// <para>
		/// Media stream direction: receive, transmit, or both. Setting this property updates the media stream. The capability of the object
		/// to allow changing direction on a dynamic basis depends on the implementation. Direction change is performed along with
		/// a space delay. If a voice processor is attached, it is checked if needed processing is available for the new
		/// media stream direction, and if not, the processor is deleted first.
		/// </para>
		/// <para>
		/// If the value of this property is equal to <see cref="MediaDirection.SendReceive"/>,
		/// the described above delays and processing difficulties don't apply.
		/// </para>
		/// </summary>
		MediaDirection Direction { get; set; }
		
		/// <summary>
		/// Creates a voice processor and inserts items into the media stream, one in the transmit and one in the receive directions.
		/// If the object is not capable of creating processor or there is a processor already created and it was not destroyed yet,
		/// exceptions are thrown.
		/// The both item are enabled by default, so the audio device starts generating data and it flows into the call processor.
		/// </summary>
		/// <param name="rxOrTxStream">Stream direction: true for RX and false for TX.</param>
		/// <param name="expandRatio">
		///		Far-end signal expand ratio is a factor affecting the result of short silence detection when echo canceller head start timing is set to "Auto".
		///		Range: [0.25, 2]. If the remote device is known to implement media distributor directly (e.g. an Openphone softphone) then 0.375 value is recommended.
		/// </param>
		/// <param name="callDescriptor">Use this identifier to link the endpoint with a call process (AMM uses the same identifer to map tasks).</param>
		void CreateVoiceProcessor (bool rxOrTxStream, double expandRatio, string callDescriptor);
		
		/// <summary>
		/// Destroy the processor created by the CreateVoiceProcessor method, if it exists. This method does not throw an exception if the system processing item doesn't exist.
		/// </summary>
		void DestroyVoiceProcessor ();

		/// <summary>
		/// XML string representing media statistics of the object. DTD will be available later.
		/// </summary>
		string MediaStatisticsXml { get; }
	} // ILocalRTPTerm
}
