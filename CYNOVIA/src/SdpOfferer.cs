/*
 * Adapts a delegate to ISDPOfferer: each SDP answer goes to the handler given at construction,
 * which must not be null, and any exception the handler throws is logged and swallowed so it never
 * reaches the caller of Answer.
 */
using System;
using CYNOVIA.Softswitch;

namespace CYNOVIA
{
	public class SdpOfferer : ISDPOfferer
	{

		public delegate void Answered(ISDPAgent answerer, ISessionDescription answer, StatusCode status, string statusText);

		private readonly Answered answeredHandler;

		public SdpOfferer(Answered answeredHandler)
		{
			if (answeredHandler == null)
			{
				throw new ArgumentNullException();
			}

			this.answeredHandler = answeredHandler;
		}

		void ISDPOfferer.Answer(ISDPAgent answerer, ISessionDescription answer, StatusCode status, string statusText)
		{
			try
			{
				answeredHandler(answerer, answer, status, statusText);
			}
			catch (Exception ex)
			{
				Logs.OnException(ex, source: "processing SDP answer");
			}
		}
	}
}
