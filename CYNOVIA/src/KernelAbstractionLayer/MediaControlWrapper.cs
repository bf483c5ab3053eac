using System;
using System.Runtime.InteropServices;

namespace CYNOVIA.KernelAbstractionLayer
{
	/// <summary>
	/// The IMediaControl of a kernel, given by IMediaConnection.GetMediaControl.
	/// </summary>
	[ComVisible(false)]
	public class MediaControlWrapper : IMediaControl
	{
		private readonly Softswitch.SoftswitchKernel ssk;

		/// <summary>
		/// ssk is null while the kernel is still being created.
		/// </summary>
		public MediaControlWrapper(Softswitch.SoftswitchKernel ssk)
		{
			this.ssk = ssk;
		}
	}
}
