/*
 * Wraps the media gateway's terms and statistics for managed callers and creates gateway
 * instances. LocalMediaTermDisposable and its RTP subclass own one term: Dispose destroys it,
 * releases its COM reference and makes later access throw. RTPTermMediaStatistics parses the XML
 * report an RTP term returns into typed fields and display strings, and RTPTermJitterStatistics
 * holds the jitter histogram. MediaGatewayDLL obtains the gateway object by reflection and rejects
 * it when its compilation time is more than five hours from this assembly's. It then initialises
 * the gateway and stores values the gateway reports in static properties.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using CYNOVIA.Softswitch;
using System.Xml.Linq;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace CYNOVIA
{
	/// <summary>
	/// Owns one term; the term field doubles as the disposed flag, so a null term passed to the
	/// constructor makes the wrapper count as disposed from the start.
	/// </summary>
	public class LocalMediaTermDisposable : IDisposable
	{
		private ILocalMediaTerm term;

		public ILocalMediaTerm Term
		{
			get
			{
				if (IsDisposed)
				{
					throw new ObjectDisposedException("local media term is disposed");
				}

				return term;
			}
		}

		public LocalMediaTermDisposable(ILocalMediaTerm term)
		{
			this.term = term;
		}

		public bool IsDisposed
		{
			get { return term == null; }
		}

		/// <summary>
		/// Destroys the term before releasing its COM reference, then clears the field so later
		/// reads of Term or RTPTerm throw; a second Dispose throws instead of doing nothing.
		/// </summary>
		public void Dispose()
		{
			if (IsDisposed)
			{
				throw new ObjectDisposedException("local media term is disposed");
			}

			term.Destroy();
			if (term != null && Marshal.IsComObject(term)) Marshal.ReleaseComObject(term);
			term = null;
		}
	}

	/// <summary>
	/// Keeps a second, RTP-typed reference to the same object handed to the base class, so RTP
	/// members can be reached without casting.
	/// </summary>
	public class LocalRTPTermDisposable : LocalMediaTermDisposable
	{
		private ILocalRTPTerm rtpTerm;

		public ILocalRTPTerm RTPTerm
		{
			get
			{
				if (IsDisposed)
				{
					throw new ObjectDisposedException("local media term is disposed");
				}

				return rtpTerm;
			}
		}

		public LocalRTPTermDisposable(ILocalRTPTerm rtpTerm)
			: base(rtpTerm)
		{
			this.rtpTerm = rtpTerm;
		}

		/// <summary>
		/// Each read asks the term for its statistics XML, trims surrounding whitespace and parses
		/// a fresh snapshot, so malformed XML throws here.
		/// </summary>
		public RTPTermMediaStatistics MediaStatistics
		{
			get
			{
				return new RTPTermMediaStatistics(rtpTerm.MediaStatisticsXml.Trim());
			}
		}
	}

	public class RTPTermMediaStatistics
	{
		public string LocalAddress { get; private set; }
		public int LocalPort { get; private set; }
		public string RemoteAddress { get; private set; }
		public int RemotePort { get; private set; }
		public MediaDirection LocalMediaDirection { get; private set; }

		public string AdressesAndPorts
		{
			get
			{
				string str;
				switch (LocalMediaDirection)
				{
					case MediaDirection.Both:
						str = "<->";
						break;

					case MediaDirection.None:
						str = "  ";
						break;

					case MediaDirection.ReceiveOnly:
						str = "<- ";
						break;

					case MediaDirection.SendOnly:
						str = " ->";
						break;

					default:
						str = "";
						break;
				}

				// Argument 4, the arrow, sits between the local and remote pairs: local A port
				// 4000, remote B port 5000, receive-only gives "A:4000<- B:5000".
				return string.Format("{0}:{1}{4}{2}:{3}",
					LocalAddress, LocalPort, RemoteAddress, RemotePort, str);
			}
		}

		public PayloadType PayloadType { get; private set; }
		public int RxEventPayloadType { get; private set; }
		public int TxEventPayloadType { get; private set; }

		public int RtpDurationMs { get; private set; }
		public int TotalMissingFramesDurationMsAfterJB { get; private set; }
		public int ReceivedFramesDurationMs { get; private set; }
		public int ReceivedFramesDurationNonSilenceMs { get; private set; }

		public string ReceivedFramesDurationNonSilenceString
		{
			get
			{
				string res = string.Format("{0}ms/{1}ms", ReceivedFramesDurationNonSilenceMs, ReceivedFramesDurationMs);
				// The percentage is added only for a non-zero total, which avoids dividing by
				// zero: 300 of 1200 ms gives "300ms/1200ms (25.00%)", while a total of 0 gives
				// just "0ms/0ms".
				if (ReceivedFramesDurationMs != 0)
				{
					res += string.Format(" ({0:N2}%)",
						(double)ReceivedFramesDurationNonSilenceMs / (double)ReceivedFramesDurationMs * 100.0);
				}

				return res;
			}
		}

		public int TransmittedFramesDurationMs { get; private set; }
		public int TransmittedFramesDurationNonSilenceMs { get; private set; }

		public string TransmittedFramesDurationNonSilenceString
		{
			get
			{
				string res = string.Format("{0}ms/{1}ms", TransmittedFramesDurationNonSilenceMs, TransmittedFramesDurationMs);
				// Same format and zero guard as the received-frames string, applied to transmitted
				// frames.
				if (TransmittedFramesDurationMs != 0)
				{
					res += string.Format(" ({0:N2}%)",
						(double)TransmittedFramesDurationNonSilenceMs / (double)TransmittedFramesDurationMs * 100.0);
				}

				return res;
			}
		}

		public int ClockCounter { get; private set; }
		/// <summary>
		/// These nullable values stay null, and the counters below stay 0, when the report has no
		/// rtpStatistics element.
		/// </summary>
		public bool? ReceivedFirstPacket { get; private set; }
		public bool? ReceivedPacketsFromExpectedAddressAndPort { get; private set; }
		public int? ExpectedSSRC { get; private set; }
		public int? ReceivedPayloadLength { get; private set; }
		public int? ReceivedDurationMs { get; private set; }
		public int OutOfOrderPacketsCount { get; set; }
		public int LostPacketsCount { get; set; }
		public int DuplicatePacketsCount { get; set; }
		public int ReceivedPacketsCount { get; set; }
		public RTPTermJitterStatistics JitterStatistics { get; private set; }
		public RTPTermJitterStatistics JitterStatisticsST { get; private set; }

		public string DurationString
		{
			get
			{
				return string.Format("{0}ms", RtpDurationMs);
			}
		}

		public double? LostPacketsPercentage
		{
			get
			{
				// Returns null instead of dividing by zero; the denominator is the received count,
				// so 5 lost with 200 received gives 2.5.
				if (ReceivedPacketsCount == 0)
				{
					return null;
				}

				return (double)LostPacketsCount / (double)ReceivedPacketsCount * 100.0;
			}
		}

		public string LostPacketsPercentageString
		{
			get
			{
				// Empty until rtpStatistics has been parsed, and empty when no RTP time has
				// elapsed or no packet was received.
				if (JitterStatistics == null)
				{
					return "";
				}

				if (RtpDurationMs == 0 || ReceivedPacketsCount == 0)
				{
					return "";
				}

				// 5 lost with 200 received gives "5/200 (2.50%)".
				return string.Format("{0}/{1} ({2:0.00}%)",
					LostPacketsCount, ReceivedPacketsCount,
					(double)LostPacketsCount / (double)ReceivedPacketsCount * 100.0);
			}
		}

		public string MaxDeltaString
		{
			get
			{
				// Empty until rtpStatistics has been parsed; otherwise the largest delta with two
				// decimals, so 12.5 gives "12.50ms".
				if (JitterStatistics == null)
				{
					return "";
				}

				return string.Format("{0:0.00}ms", JitterStatistics.MaxDelta);
			}
		}


		/// <summary>
		/// Expects a root with mediaSessionInfo and statistics children; a missing element, or a
		/// missing int attribute in them, makes construction throw, because the explicit int cast
		/// of XAttribute rejects null.
		/// </summary>
		public RTPTermMediaStatistics(string xml)
		{
			XDocument doc = XDocument.Parse(xml);
			XElement xms, xrs;

			xms = doc.Root.Element("mediaSessionInfo");
			LocalAddress = (string)xms.Attribute("localAddress");
			LocalPort = (int)xms.Attribute("localPort");
			RemoteAddress = (string)xms.Attribute("remoteAddress");
			RemotePort = (int)xms.Attribute("remotePort");
			PayloadType = (PayloadType)(int)xms.Attribute("payloadType");

			// A missing or unrecognised direction matches no case and leaves the property at its
			// enum default.
			switch ((string)xms.Attribute("localMediaDirection"))
			{
				case "sendrecv":
					LocalMediaDirection = MediaDirection.Both;
					break;

				case "recvonly":
					LocalMediaDirection = MediaDirection.ReceiveOnly;
					break;

				case "sendonly":
					LocalMediaDirection = MediaDirection.SendOnly;
					break;

				case "none":
					LocalMediaDirection = MediaDirection.None;
					break;
			}

			RxEventPayloadType = (int)xms.Attribute("rxEventPt");
			TxEventPayloadType = (int)xms.Attribute("txEventPt");

			xrs = doc.Root.Element("statistics");
			RtpDurationMs = (int)xrs.Attribute("rtpDurationMs");
			TotalMissingFramesDurationMsAfterJB = (int)xrs.Attribute("totalMissingFramesDurationMs");
			ReceivedFramesDurationMs = (int)xrs.Attribute("receivedFramesDurationMs");
			ReceivedFramesDurationNonSilenceMs = (int)xrs.Attribute("receivedFramesDurationNonSilenceMs");
			TransmittedFramesDurationMs = (int)xrs.Attribute("transmittedFramesDurationMs");
			TransmittedFramesDurationNonSilenceMs = (int)xrs.Attribute("transmittedFramesDurationNonSilenceMs");
			ClockCounter = (int)xrs.Attribute("clockCounter");

			// rtpStatistics is optional, but when present all its attributes and both jitter
			// elements must exist, or construction throws.
			var xr = doc.Root.Element("rtpStatistics");
			if (xr != null)
			{
				ReceivedFirstPacket = (bool)xr.Attribute("receivedFirstPacket");
				ReceivedPacketsFromExpectedAddressAndPort = (bool)xr.Attribute("receivedPacketsFromExpectedAddressAndPort");
				ExpectedSSRC = (int)xr.Attribute("expectedSSRC");
				ReceivedPayloadLength = (int)xr.Attribute("receivedPayloadLength");
				ReceivedDurationMs = (int)xr.Attribute("receivedDurationMs");
				OutOfOrderPacketsCount = (int)xr.Attribute("outOfOrderPacketsCount");
				LostPacketsCount = (int)xr.Attribute("lostPacketsCount");
				DuplicatePacketsCount = (int)xr.Attribute("duplicatePacketsCount");
				ReceivedPacketsCount = (int)xr.Attribute("receivedPacketsCount");

				JitterStatistics = new RTPTermJitterStatistics(xr.Element("jitterStatistics"));
				JitterStatisticsST = new RTPTermJitterStatistics(xr.Element("jitterStatisticsST"));
			}
		}
	}

	public class RTPTermJitterStatisticsBin
	{
		public double StopTimeMs { get; set; }
		public int PacketsCount { get; set; }
	}

	public class RTPTermJitterStatistics
	{
		public List<RTPTermJitterStatisticsBin> Bins { get; private set; }
		public double MaxDelta { get; private set; }

		/// <summary>
		/// Bins keep document order; an element with no bin children gives an empty list, while a
		/// missing maxDelta attribute throws.
		/// </summary>
		public RTPTermJitterStatistics(XElement e)
		{
			MaxDelta = (double)e.Attribute("maxDelta");

			Bins = new List<RTPTermJitterStatisticsBin>();
			foreach (XElement xb in e.Elements("bin"))
			{
				Bins.Add(new RTPTermJitterStatisticsBin
				{
					PacketsCount = (int)xb.Attribute("packetsCount"),
					StopTimeMs = (double)xb.Attribute("stopTimeMs"),
				});
			}
		}
	}

	public static class MediaGatewayDLL
	{
		#region Static Public Properties

		/// <summary>
		/// Expects "year-month-day hour:minute" with one space between date and time; seconds and
		/// anything after the minutes are dropped, and a malformed string throws from the array
		/// indexing or int.Parse.
		/// </summary>
		private static DateTime ParseCompilationTime(string dtStr)
		{
			string[] datestrings = dtStr.Split(' ')[0].Split('-');
			string[] timestrings = dtStr.Split(' ')[1].Split(':');
			return new DateTime(int.Parse(datestrings[0]), int.Parse(datestrings[1]), int.Parse(datestrings[2]),
				int.Parse(timestrings[0]), int.Parse(timestrings[1]), 0);
		}

		/// <summary>
		/// Recomputed on every read from the current MachineId through
		/// StaticObjects.EncryptDemoEventMessage.
		/// </summary>
		public static string MachineIdEnc
		{
			get
			{
				return StaticObjects.EncryptDemoEventMessage(MachineId);
			}
		}

		/// <summary>
		/// MachineId and R are set on each successful creation, so the last created gateway's
		/// values win; both stay null until then.
		/// </summary>
		public static string MachineId { get; private set; }

		public static string R { get; private set; }

		#endregion

		#region Static public methods

		/// <summary>
		/// Calls the static CreateMediaGateway export by reflection; the out parameter comes back
		/// through the one-element args array, so args[0] holds the gateway after the call.
		/// </summary>
		static int CreateMediaGateway(out IMediaGateway mg)
		{
			// The stand-in of the native library is a managed assembly of the same name.
			object[] args = new object[1];
			int result = (int)System.Reflection.Assembly.Load("CYNOVIA.SIP.unmanaged").GetType("CYNOVIA.SIP.unmanaged.Exports").GetMethod("CreateMediaGateway").Invoke(null, args);
			mg = (IMediaGateway)args[0];
			return result;
		}

		private static IMediaGateway InstantiateMediaGateway()
		{
			IMediaGateway img;
			CreateMediaGateway(out img);

			try
			{
				// COMException doesn't give the deatiled exc info so I make my own
				DateTime unmg_comp_time = ParseCompilationTime(img.GetCompilationDateTime());
				DateTime mg_comp_time = ParseCompilationTime(CompilationInfo.GetCompilationDateTimeUtc());
				// Rejects the pair when the two compilation times differ by more than five hours
				// in either direction; a gap of exactly 5 hours passes.
				if (Math.Abs((unmg_comp_time - mg_comp_time).TotalHours) > 5)
				{
					throw new Exception(
						string.Format("Invalid versions of DLLs. managed DLL compilation time = '{0}', unmanaged DLL compilation time = '{1}'",
							mg_comp_time, unmg_comp_time));
				}
			}
			catch (Exception exc)
			{
				// Any failure in the check, including a parse error or the mismatch thrown above,
				// is rewrapped as InvalidDllVersionException with the original as inner exception.
				throw new InvalidDllVersionException("Invalid version of CYNOVIA.SIP.unmanaged.dll", exc);
			}

			return img;
		}

		/// <summary>
		/// Initialises the gateway with a local audio device handed back through audioDevice; on a
		/// COMException the gateway's COM reference is released before rethrowing, and other
		/// exception types propagate without that release.
		/// </summary>
		public static IMediaGateway CreateMediaGatewayWithAudioDevice(
			IMediaGatewayController mgc, ISettings settings, string logNamePrefix, out ILocalAudioDevice audioDevice)
		{
			IMediaGateway img = InstantiateMediaGateway();

			try
			{
				audioDevice = img.CreateWithLocalAudioDevice(mgc, settings, logNamePrefix);
				MachineId = img.GetM();
				R = img.GetR();
				return img;
			}
			catch (COMException comexc)
			{
				if (img != null && Marshal.IsComObject(img)) Marshal.ReleaseComObject(img);
				throw comexc;
			}
		}

		/// <summary>
		/// Same steps as the audio-device factory, but initialises the gateway with a register
		/// server instead of an audio device.
		/// </summary>
		public static IMediaGateway CreateMediaGateway(IMediaGatewayController mgc, IRegisterAuthServer registerServer, ISettings settings, string logNamePrefix)
		{
			IMediaGateway img = InstantiateMediaGateway();

			try
			{
				img.Create(mgc, settings, registerServer, logNamePrefix);
				MachineId = img.GetM();
				R = img.GetR();
				return img;
			}
			catch (COMException comexc)
			{
				if (img != null && Marshal.IsComObject(img)) Marshal.ReleaseComObject(img);
				throw comexc;
			}
		}

		#endregion
	}
}
