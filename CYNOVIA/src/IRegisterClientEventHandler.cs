using System;
using System.Runtime.InteropServices;

namespace CYNOVIA
{
    /// <summary>
    /// Клиент должен реализовать данный интерфейс, чтобы получать сообщения о смене состояния регистрации.
    /// </summary>
	[Guid("AA0B4973-A56C-4b79-97EF-3417C176E7A3")]
	[ComVisible(true)]
	public interface IRegisterClientEventHandler
	{
		/// <summary>
		/// Called whenever the registration status changes; causeText explains the status.
		/// </summary>
		void OnStatusChanged(StatusCode status, string causeText);
	}
}
