/*
 * Sends an email to the URI in the "value" attribute on a background delegate and completes
 * without waiting for the send. Send failures are reported through session.OnException rather than
 * to the operation.
 */
using System;
using System.Xml.Linq;

namespace CYNOVIA.Application
{
    [ActionAttribute(new string[] { "sendemail" })]
    public class SendEmailAction : Action
    {
        #region Methods

        #region Overriden

        public override IAsyncResult BeginExecute(Session session, XElement e, AsyncCallback userCallback)
        {
            Operation op = new Operation(userCallback);

            Uri uri = new Uri(session.GetAttribute(e, "value"));

            MailSender.SendDelegate sd = MailSender.GetSendDelegate();
            
            // BeginInvoke runs the send asynchronously. The exception delegate inside Parameters
            // reports failures with the URI in the message.
            sd.BeginInvoke(
                null, false,
                new MailSender.Parameters(uri, 
                    delegate(Exception exc)
                    {
                        if (exc != null)
                            session.OnException(exc, "sending email to " + uri.ToString(), false);
                    }),
                delegate(IAsyncResult ar)
                {
                    // EndInvoke pairs with BeginInvoke so the asynchronous call's result is
                    // collected.
                    sd.EndInvoke(ar);
                },
                null);

            op.DoCallback();
            return op;
        }

        public override void EndExecute(IAsyncResult ar)
        {
            Operation.End(ar);
        }

        #endregion // Overriden

        #endregion // Methods
    }
}
