using System.Collections.Generic;
using CYNOVIA.Softswitch;


namespace CYNOVIA.Application
{
	/// <summary>
	/// Groups the sessions of one call.
	/// </summary>
	class SessionsCluster
	{
		/// <summary>
		/// Все сессии, относящиеся к одному вызову (ровно или более 1).
		/// </summary>
		public readonly List<Session> sessions = new List<Session>();
	}
}
