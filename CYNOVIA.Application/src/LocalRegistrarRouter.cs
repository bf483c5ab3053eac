using System;

namespace CYNOVIA.Application
{
    /// <summary>
    /// Routes a number to the user of that name registered at this program's registrar; a number
    /// with no registered user has no route.
    /// </summary>
    public class LocalRegistrarRouter : IOutboundRouter
    {
        readonly RegisterAuthServer registerServer;

        public LocalRegistrarRouter(RegisterAuthServer registerServer)
        {
            this.registerServer = registerServer;
        }

        public IAsyncResult BeginGetRoute(string number, AsyncCallback userCallback)
        {
            Operation op = new Operation(userCallback);
            AbstractCallUri? route = null;
            try
            {
                // The contact is looked up again when the call is made (SipCall, route "localregistrar").
                AbstractCallUri contact = new AbstractCallUri(registerServer.GetUserContact(number), number);
                contact.Route = "localregistrar";
                route = contact;
            }
            catch (RegisterAuthServer.UserNotRegisteredException)
            {
            }
            op.completedSynchronously = true;
            op.DoCallback(route);
            return op;
        }

        public AbstractCallUri? EndGetRoute(IAsyncResult ar)
        {
            return (AbstractCallUri?)Operation.End(ar);
        }
    }
}
