using System;
using System.Runtime.InteropServices;

namespace CYNOVIA.KernelAbstractionLayer
{
	/// <summary>
	/// A Softswitch.Context handed to the media control client as IContext.
	/// </summary>
	[ComVisible(false)]
	public class ContextWrapper : IContext
	{
		private readonly Softswitch.Context context;

		public ContextWrapper(Softswitch.Context context)
		{
			if (context == null)
				throw new ArgumentNullException("context");

			this.context = context;
		}

		public override string ToString()
		{
			return context.ToString();
		}
	}
}
