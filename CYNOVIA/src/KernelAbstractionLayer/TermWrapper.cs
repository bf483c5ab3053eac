using System.Runtime.InteropServices;

namespace CYNOVIA.KernelAbstractionLayer
{
	/// <summary>
	/// Gives the terms to the media control client in events.
	/// </summary>
	[ComVisible(false)]
	public static class TermWrapper
	{
		/// <summary>
		/// The wrappers of the calls are ITerm objects themselves, so the term is handed over as it is.
		/// </summary>
		public static ITerm CreateTermWrapper(ITerm term)
		{
			return term;
		}
	}
}
