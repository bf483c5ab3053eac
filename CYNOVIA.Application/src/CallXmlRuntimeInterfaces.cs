/*
 * Begin/End asynchronous contracts the CallXML runtime uses to fetch client data for an inbound
 * route from caller and called identifiers, and to resolve an outbound number to a call URI or
 * null.
 */
using System;

namespace CYNOVIA.Application
{
	public interface IDatabaseForCallXmlRuntime
	{
		IAsyncResult BeginGetInboundRoute(
			string callerId, 
			AbstractCallUri calledId, 
			FileCache callXmlFileCache, 
			AsyncCallback userCallback);
		AbstractClientDataForCallXmlRuntime EndGetInboundRoute(IAsyncResult ar);
	}
	public interface IOutboundRouter
	{
		IAsyncResult BeginGetRoute(string number, AsyncCallback userCallback);
		AbstractCallUri? EndGetRoute(IAsyncResult ar);
	}
}
