/*
 * Wraps a native Winsock socket handle, held as a uint, with SCTP-oriented operations: listen and
 * accept, connect to one or several addresses, shut down, close, and turn native sockaddr memory
 * into IPEndPoint values. The handle value uint.MaxValue marks a closed socket. Close and
 * Disconnect set it, and Dispose checks it so the handle is not closed twice. A static counter
 * shared by every instance is raised in the constructor and lowered once per object through
 * Dispose or the finalizer; the instance that brings it to zero calls WSACleanup. Accept works
 * only after a successful Listen on the same object.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Collections;
using System.Runtime.InteropServices;

namespace CYNOVIA
{
	public partial class SctpSocket2 : IDisposable
	{
		/// <summary>
		/// Takes ownership of an already created native handle, which this object's Dispose or
		/// finalizer will close.
		/// </summary>
		public SctpSocket2(uint sock)
		{
			m_socket = sock;
			// Each construction must be matched by exactly one Cleanup, which the m_disposed guard
			// in Dispose provides.
			System.Threading.Interlocked.Increment(ref m_instances);	// Count the instances
		}


		/// <summary>
		/// Runs only when Dispose() was not called, and passes false. The handle is still closed
		/// and the instance count still lowered.
		/// </summary>
		~SctpSocket2()
		{
			Dispose(false);
		}

		void Initialize()
		{
		}


		// Clean-up method
		void Cleanup()
		{
			// Uncount. WSACleanup runs only when the last counted instance goes away, so live
			// instances keep the library loaded.
			if (System.Threading.Interlocked.Decrement(ref m_instances) == 0)
			{
				WSACleanup();
			}
		}

		public SctpSocket2 Accept()
		{
			// m_listening is set only by a successful Listen, so an unlistened or failed-listen
			// socket is refused before any native call.
			if (!m_listening)
				throw new InvalidOperationException();

			// The accepted socket becomes a new wrapper with its own handle and its own count in
			// m_instances, so it must be disposed separately from the listener.
			uint socket_handle = accept(m_socket, IntPtr.Zero, IntPtr.Zero);	// don't return address or length of address
			// accept reports failure with an all-ones handle. SetLastError on the import lets the
			// parameterless SocketException pick up the Winsock error code.
			if (socket_handle == uint.MaxValue)
				throw new SocketException();

			return new SctpSocket2(socket_handle);
		}

		// Closes the socket and invalidates the object
		public void Close()
		{
			closesocket(m_socket);
			// Marks the handle invalid so a later Dispose skips a second closesocket.
			m_socket = uint.MaxValue;
		}

		public void Connect(string host, int port)
		{
			// IPAddress.Parse accepts only a literal address and does no name lookup. Text that is
			// not an address throws FormatException.
			IPEndPoint ep = new IPEndPoint(IPAddress.Parse(host), port);
			Connect((EndPoint)ep);
		}

		public void Connect(IPAddress[] addresses, int port)
		{
			if (addresses == null)
				throw new ArgumentNullException();

			// The uint cast folds both range checks into one comparison. For example, -1 becomes
			// 4294967295 and is rejected, like 65536.
			if ((uint)port > 0xFFFF)
				throw new ArgumentOutOfRangeException();

			bool connected = false;
			// A SocketException from one address is swallowed so the next address is tried, up to
			// the first that connects. Other exception types propagate at once.
			foreach (IPAddress address in addresses)
			{
				try
				{
					Connect(address, port);
					connected = true;
					break;
				}
				catch (SocketException)
				{
				}
			}

			// Reached with connected false when every address failed, and also when the array is
			// empty.
			if (!connected)
			{
				throw new SocketException();
			}
		}

		public void Connect(IPAddress address, int port)
		{
			// The IPEndPoint constructor throws ArgumentNullException for a null address and
			// ArgumentOutOfRangeException for a port outside 0 to 65535.
			IPEndPoint ep = new IPEndPoint(address, port);
			Connect((EndPoint)ep);
		}

		// Disconnects socket.
		public void Disconnect([MarshalAs(UnmanagedType.U1)] bool reuseSocket)
		{
			// After this call the object holds no usable socket. Later calls pass uint.MaxValue to
			// the native functions.
			closesocket(m_socket);

			// The closed handle is marked invalid, as Close does, with or without reuseSocket.
			m_socket = uint.MaxValue;
		}

		// Listens for connections
		public void Listen(int backlog)
		{
			// listen returns -1 on failure. The flag is set only after success, so a failed Listen
			// leaves Accept refusing.
			if (listen(m_socket, backlog) == -1)
			{
				throw new SocketException();
			}

			m_listening = true;
		}


		public void Shutdown(SocketShutdown how)
		{
			int native_how;

			// Maps the managed enum onto the Winsock SD_ values. Any value outside the three
			// defined members falls back to SD_RECEIVE.
			if (how == SocketShutdown.Receive)
			{
				native_how = SD_RECEIVE;
			}
			else if (how == SocketShutdown.Send)
			{
				native_how = SD_SEND;
			}
			else if (how == SocketShutdown.Both)
			{
				native_how = SD_BOTH;
			}
			else
			{
				native_how = SD_RECEIVE;
			}

			if (shutdown(m_socket, native_how) == -1)
			{
				throw new SocketException();
			}
		}


		/// <summary>
		/// Exposes the raw handle, which reads uint.MaxValue after Close or Disconnect.
		/// </summary>
		public uint Handle
		{
			get { return m_socket; }
		}

		public IList GetPeerAddresses(int associd)
		{
			// The boolean selects peer addresses (true) or local addresses (false) for the given
			// association id.
			return GetAddresses(associd, true);
		}

		public IList GetLocalAddresses(int associd)
		{
			return GetAddresses(associd, false);
		}

		unsafe sockaddr* GetSockAddr(IPAddress address, int port, int* size)
		{
			// Builds an endpoint and defers to the EndPoint overload, which writes the structure
			// size through the size pointer.
			return GetSockAddr((EndPoint)new IPEndPoint(address, port), size);
		}

		/// <summary>
		/// Reads the address family from the first two bytes of the structure, and the port, in
		/// network order, from bytes 2 and 3. The IPv4 address sits at offset 4 and the IPv6
		/// address at offset 8. A null pointer or any other family yields null.
		/// </summary>
		unsafe IPEndPoint GetIPEndPoint(sockaddr* sa)
		{
			IPAddress address = null;
			IPEndPoint ep = null;

			if (sa == null)
				return null;

			switch (*(ushort*)sa)
			{
				case AF_INET:
					{
						// The four address bytes are read as a uint in their stored order, which
						// is the order the IPAddress long constructor expects.
						address = new IPAddress(*(uint*)((byte*)sa + 4));
						// ntohs swaps the port to host order. For example, stored bytes 0x1F 0x90
						// read as 0x901F on a little-endian host and become 8080.
						ep = new IPEndPoint(address, ntohs(*(ushort*)((byte*)sa + 2)));
						break;
					}

				case AF_INET6:
					{
						byte[] addressBytes = new byte[16];
						Marshal.Copy((IntPtr)((byte*)sa + 8), addressBytes, 0, 16);
						address = new IPAddress(addressBytes);
						ep = new IPEndPoint(address, ntohs(*(ushort*)((byte*)sa + 2)));
						break;
					}
			}

			return ep;
		}

		/// <summary>
		/// sa must be non-null memory from Marshal.AllocHGlobal. Structures of any other family are
		/// left unfreed.
		/// </summary>
		unsafe void FreeSockAddr(sockaddr* sa)
		{
			ushort family = *(ushort*)sa;
			switch (family)
			{
				case AF_INET:
					{
						Marshal.FreeHGlobal((IntPtr)sa);
						break;
					}

				case AF_INET6:
					{
						Marshal.FreeHGlobal((IntPtr)sa);
						break;
					}
			}
		}

		/// <summary>
		/// Translates a Winsock error number into the managed SocketError enum. Numbers not listed
		/// leave the result at Success.
		/// </summary>
		SocketError GetSocketError(uint errCode)
		{
			SocketError err = SocketError.Success;
			switch (errCode)
			{
				// These codes have no specific enum member here and collapse to the generic
				// SocketError value.
				case 10059:
				case 10062:
				case 10063:
				case 10066:
				case 10068:
				case 10069:
				case 10070:
				case 10071:
				case 10102:
				case 10104:
				case 10105:
				case 10107:
				case 10108:
				case 10110:
				case 10111:
				case 10112:
					{
						err = SocketError.SocketError;
						break;
					}

				case 10050:
					{
						err = SocketError.NetworkDown;
						break;
					}

				case 10051:
					{
						err = SocketError.NetworkUnreachable;
						break;
					}

				case 10052:
					{
						err = SocketError.NetworkReset;
						break;
					}

				case 10053:
					{
						err = SocketError.ConnectionAborted;
						break;
					}

				case 10054:
					{
						err = SocketError.ConnectionReset;
						break;
					}

				case 10055:
					{
						err = SocketError.NoBufferSpaceAvailable;
						break;
					}

				case 10056:
					{
						err = SocketError.IsConnected;
						break;
					}

				case 10057:
					{
						err = SocketError.NotConnected;
						break;
					}

				case 10058:
					{
						err = SocketError.Shutdown;
						break;
					}

				case 10060:
					{
						err = SocketError.TimedOut;
						break;
					}

				case 10061:
					{
						err = SocketError.ConnectionRefused;
						break;
					}

				case 10064:
					{
						err = SocketError.HostDown;
						break;
					}

				case 10065:
					{
						err = SocketError.HostUnreachable;
						break;
					}

				case 10067:
					{
						err = SocketError.ProcessLimit;
						break;
					}

				case 10091:
					{
						err = SocketError.SystemNotReady;
						break;
					}

				case 10092:
					{
						err = SocketError.VersionNotSupported;
						break;
					}

				case 10093:
					{
						err = SocketError.NotInitialized;
						break;
					}

				case 10101:
					{
						err = SocketError.Disconnecting;
						break;
					}

				case 10103:
					{
						err = SocketError.OperationAborted;
						break;
					}

				case 10109:
					{
						err = SocketError.TypeNotFound;
						break;
					}

				case 11001:
					{
						err = SocketError.HostNotFound;
						break;
					}

				case 11002:
					{
						err = SocketError.TryAgain;
						break;
					}

				case 11003:
					{
						err = SocketError.NoRecovery;
						break;
					}

				case 11004:
					{
						err = SocketError.NoData;
						break;
					}

				case 10004:
					{
						err = SocketError.Interrupted;
						break;
					}

				case 10013:
					{
						err = SocketError.AccessDenied;
						break;
					}

				case 10014:
					{
						err = SocketError.Fault;
						break;
					}

				case 10022:
					{
						err = SocketError.InvalidArgument;
						break;
					}

				case 10024:
					{
						err = SocketError.TooManyOpenSockets;
						break;
					}

				case 10035:
					{
						err = SocketError.WouldBlock;
						break;
					}

				case 10036:
					{
						err = SocketError.InProgress;
						break;
					}

				case 10037:
					{
						err = SocketError.AlreadyInProgress;
						break;
					}

				case 10038:
					{
						err = SocketError.NotSocket;
						break;
					}

				case 10039:
					{
						err = SocketError.DestinationAddressRequired;
						break;
					}

				case 10040:
					{
						err = SocketError.MessageSize;
						break;
					}

				case 10041:
					{
						err = SocketError.ProtocolType;
						break;
					}

				case 10042:
					{
						err = SocketError.ProtocolOption;
						break;
					}

				case 10043:
					{
						err = SocketError.ProtocolNotSupported;
						break;
					}

				case 10044:
					{
						err = SocketError.SocketNotSupported;
						break;
					}

				case 10045:
					{
						err = SocketError.OperationNotSupported;
						break;
					}

				case 10046:
					{
						err = SocketError.ProtocolFamilyNotSupported;
						break;
					}

				case 10047:
					{
						err = SocketError.AddressFamilyNotSupported;
						break;
					}

				case 10048:
					{
						err = SocketError.AddressAlreadyInUse;
						break;
					}

				case 10049:
					{
						err = SocketError.AddressNotAvailable;
						break;
					}
			}

			return err;
		}

		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			// Both paths close the socket unless Close already did, and lower the instance count
			// once. Dispose() suppresses finalization.
			if (m_disposed)
				return;
			// Set before closing, so a second call or a re-entrant call returns early and Cleanup
			// lowers the count only once.
			m_disposed = true;
			if (m_socket != uint.MaxValue)
				Close();
			Cleanup();
		}

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		// Native socket library
		[DllImport("ws2_32.dll")]
		static extern int WSACleanup();

		/// <summary>
		/// SetLastError is enabled only on the calls whose failure raises a SocketException.
		/// </summary>
		[DllImport("ws2_32.dll", SetLastError = true)]
		static extern uint accept(uint s, IntPtr addr, IntPtr addrlen);

		[DllImport("ws2_32.dll")]
		static extern int closesocket(uint s);

		[DllImport("ws2_32.dll", SetLastError = true)]
		static extern int listen(uint s, int backlog);

		[DllImport("ws2_32.dll", SetLastError = true)]
		static extern int shutdown(uint s, int how);

		/// <summary>
		/// Converts a 16-bit value from network byte order to host byte order.
		/// </summary>
		[DllImport("ws2_32.dll")]
		static extern ushort ntohs(ushort netshort);

		/// <summary>
		/// Winsock values for the how argument of shutdown.
		/// </summary>
		const int SD_RECEIVE = 0;
		const int SD_SEND = 1;
		const int SD_BOTH = 2;

		const ushort AF_INET = 2;
		/// <summary>
		/// 23 is the Windows value for IPv6. It differs from the value used on other platforms.
		/// </summary>
		const ushort AF_INET6 = 23;

		// Static variables
		private static bool m_winsock_initialized = false;
		/// <summary>
		/// Shared by all threads and changed only through Interlocked, so concurrent constructions
		/// and disposals keep an exact count.
		/// </summary>
		static int m_instances = 0;	// No. of SCTP socket instances

		// Instance variables
		private uint m_socket = 0;
		/// <summary>
		/// Set only by Listen and checked only by Accept. No shown code clears it.
		/// </summary>
		private bool m_listening = false;
		private bool m_disposed = false;
		private uint m_recvd = 0;


		/// SCTP socket options.
		public class SctpOptions
		{
			/// <summary>
			/// Private option numbers passed as SCTP socket option names. Some names share a number
			/// as alternate spellings, such as 8 and 25.
			/// </summary>
			const int SCTP_RTOINFO		= 1;
			const int SCTP_ASSOCINFO	= 2;
			const int SCTP_INITMSG	= 3;
			const int SCTP_NODELAY	= 4;
			const int SCTP_AUTOCLOSE	= 5;
			const int SCTP_SET_PEER_PRIMARY_ADDR	= 6;
			const int SCTP_PRIMARY_ADDR	= 7;
			const int SCTP_ADAPTATION_LAYER	= 8;
			const int SCTP_ADAPTION_LAYER	= 8;
			const int SCTP_DISABLE_FRAGMENTS	= 9;
			const int SCTP_PEER_ADDR_PARAMS 	= 10;
			const int SCTP_DEFAULT_SEND_PARAM = 11;
			const int SCTP_EVENTS	= 12;
			const int SCTP_I_WANT_MAPPED_V4_ADDR	= 13;
			const int SCTP_MAXSEG		= 14;
			const int SCTP_DELAYED_SACK	= 15;
			const int SCTP_FRAGMENT_INTERLEAVE 	= 16;
			const int SCTP_PARTIAL_DELIVERY_POINT 	= 17;
			const int SCTP_AUTH_CHUNK		= 18;
			const int SCTP_AUTH_KEY			= 19;
			const int SCTP_HMAC_IDENT 		= 20;
			const int SCTP_AUTH_ACTIVE_KEY 		= 21;
			const int SCTP_AUTH_DELETE_KEY 		= 22;
			const int SCTP_USE_EXT_RCVINFO 		= 23;
			const int SCTP_AUTO_ASCONF 		= 24;
			const int SCTP_MAXBURST			= 25;
			const int SCTP_MAX_BURST		= 25;
			const int SCTP_CONTEXT 			= 26;
			const int SCTP_EXPLICIT_EOR 		= 27;
			const int SCTP_REUSE_PORT 		= 28;
			const int SCTP_AUTH_DEACTIVATE_KEY	= 29;
			const int SCTP_STATUS 			= 256;
			const int SCTP_GET_PEER_ADDR_INFO 	= 257;
			const int SCTP_PEER_AUTH_CHUNKS 	= 258;
			const int SCTP_LOCAL_AUTH_CHUNKS 	= 259;
			const int SCTP_GET_ASSOC_NUMBER 	= 260;
			const int SCTP_GET_ASSOC_ID_LIST 	= 261;
			const int SCTP_RESET_STREAMS		= 4100;
			const int SCTP_SET_DEBUG_LEVEL 		= 4101;
			const int SCTP_CLR_STAT_LOG 		= 4103;
			const int SCTP_CMT_ON_OFF 		= 4608;
			const int SCTP_CMT_USE_DAC 		= 4609;
			const int SCTP_NR_SACK_ON_OFF 		= 4864;
			const int SCTP_PLUGGABLE_CC 		= 4610;
			const int SCTP_GET_SNDBUF_USE 		= 4353;
			const int SCTP_GET_STAT_LOG 		= 4355;
			const int SCTP_PCB_STATUS		= 4356;
			const int SCTP_GET_NONCE_VALUES		= 4357;
			const int SCTP_SET_DYNAMIC_PRIMARY 	= 8193;
			const int SCTP_VRF_ID 			= 12289;
			const int SCTP_ADD_VRF_ID 		= 12290;
			const int SCTP_GET_VRF_IDS 		= 12291;
			const int SCTP_GET_ASOC_VRF 		= 12292;
			const int SCTP_DEL_VRF_ID 		= 12293;
			const int SCTP_GET_PACKET_LOG     	= 16385;
			const int SCTP_BINDX_ADD_ADDR 		= 32769;
			const int SCTP_BINDX_REM_ADDR 		= 32770;
		}

		private const int SCTP_ALIGN_RESV_PAD = 96;
		private const int SCTP_ALIGN_RESV_PAD_SHORT = 80;
	}
}
