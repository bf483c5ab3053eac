/*
 * Local media term exposing an autocorrelation buffer as a raw pointer, its size, and a reset.
 */
using System;
using System.Runtime.InteropServices;

namespace CYNOVIA
{
	[ComVisible(true)]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	[Guid("ADFB8A3B-C2C0-474d-A54D-837493DAEC8E")]
	public interface IEchoChannelTester : ILocalMediaTerm
	{
		IntPtr Autocorrelation { get; }

		int AutocorrelationBufferSize { get; }

		void Reset ();
	}
}
