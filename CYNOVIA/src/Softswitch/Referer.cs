/*
 * Receives progress notifications for a call transfer and reports the outcome through an optional
 * callback. A 2xx notification ends the original call with Gone and signals success with a null
 * argument. A final status of 300 or more signals failure naming the refer target, and lower
 * statuses are ignored.
 */
using System;

namespace CYNOVIA.Softswitch
{
	class Referer : IReferer
	{
		private readonly AbstractCallUri referTo;
		private readonly SipCall call;
		private readonly OperationCompletedEventHandler cb;

		public Referer(SipCall call, AbstractCallUri referTo, OperationCompletedEventHandler cb)
		{
			this.call = call;
			this.referTo = referTo;
			this.cb = cb;
		}

		void IReferer.OnNotify(EventSubscriptionState state, StatusCode status, string statusText)
		{
			try
			{
				// Integer division selects the status class: 202 / 100 gives 2.
				if ((int)status / 100 == 2)
				{
					Logs.WriteToLog(LogModule.ssk, call, LogLevel.Debug, "aborting call on successful transfer notification");
					call.DisposeOnInternalCause(StatusCode.Gone, null);
					if (cb != null)
						cb(null);
				}
				else if ((int)status >= 300)
				{
					// Final non-2xx statuses are reported as a failure naming the refer
					// target; provisional ones are not.
					if (cb != null)
						cb(new SessionInitiationFailedException(
							status, statusText, referTo.ToString(), new MessageHeaders()));
				}
			}
			catch (Exception exception)
			{
				Logs.OnException(exception, call);
			}
		}

		void IReferer.OnReferTransactionStateChanged(StatusCode status, string text)
		{
		}
	}
}
