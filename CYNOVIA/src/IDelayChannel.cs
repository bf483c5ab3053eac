using System.Runtime.InteropServices;

namespace CYNOVIA
{
	// ==========================================================================
	[Guid("A089B6D3-65FC-4fb4-BBE4-4A52EBFF3852")]
	[ComVisible(true)]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IDelayChannel : ILocalMediaTerm
	{

        /// <summary>
        /// Delay value in milliseconds.
        /// </summary>
        int Delay { get; set; }

        /// <summary>
        /// Gain multiplies by this value.
        /// </summary>
        double Gain { get; set; }

		
	} // IDelayChannel
}
