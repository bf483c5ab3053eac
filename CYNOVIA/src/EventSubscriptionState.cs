/*
 * COM-visible states of an event subscription; Null is zero, followed by Sent, Accepted, Pending,
 * Active, Terminated and Unknown.
 */
using System;
using System.Runtime.InteropServices;

namespace CYNOVIA
{
	// ==========================================================================
	[ComVisible(true)]
	[Guid("6484FBC1-2B6D-4979-8AAE-2F66E4DCC2A7")]
	public enum EventSubscriptionState {
		Null,
		Sent,
		Accepted,
		Pending,
		Active,
		Terminated,
		Unknown
	} // EventSubscriptionState

}
