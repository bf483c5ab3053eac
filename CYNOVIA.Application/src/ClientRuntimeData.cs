/*
 * Wraps per-client call data to route log messages and report exceptions by email. WriteToLog
 * passes the message to the client's optional handler, then to the shared log in every case.
 * PostExceptionToClient builds an error report from the session's current action, node, XML and
 * call, and sends it asynchronously, logging any send failure through WriteToLog.
 */
using System;


namespace CYNOVIA.Application
{
    public class ClientRuntimeData
    {
        public readonly AbstractClientDataForCallXmlRuntime data;

        public ClientRuntimeData(AbstractClientDataForCallXmlRuntime data)
        {
            this.data = data;
        }

        /// <summary>
        /// The client's string id is what identifies it in the log and in the error email's
        /// subject.
        /// </summary>
        public override string ToString()
        {
            return data.stringId;
        }
        public void WriteToLog(Session session, string message)
        {
            if (data.writeToLogEventHandler != null)
                data.writeToLogEventHandler(session, message);
            Logs.WriteToLog(LogModule.WebClientSignalling, session, LogLevel.Information, message);
        }
        public void PostExceptionToClient(Session session, Exception exc, string action)
        {
            // Without a configured email address, exceptions are not reported at all.
            if (String.IsNullOrEmpty(data.emailAddress))
                return;
            MailSender.SendDelegate sd = MailSender.GetSendDelegate();
            // Placeholders 7 and 8 fill the header line with the application id and the message
            // from Logs.GetInnerException, while {1} embeds the full exception text.
            string body = String.Format(@"Error in VoIP application '{7}'. {8}

{0}: {1} 


current action: {2} 

current node: {3}

XML:
{4}

{5}
date: {6}", action, exc, session.currentAction, session.currentNode != null ? session.currentNode.Name : "none", session.currentRootNode.ToString(),
  session.call != null ? session.call.Description : "none", DateTime.Now, session.crd.data.stringId, Logs.GetInnerException(exc).Message);
            string subject = String.Format("Error in VoIP application '{0}'", session.crd.data.stringId);
            // The send runs asynchronously, so this method returns before the mail goes out; the
            // handler acts only when given a non-null exception.
            sd.BeginInvoke(null, false, new MailSender.Parameters(data.emailAddress, subject, body,
                new OperationCompletedEventHandler(exc2 =>
                {
                    if (exc2 != null)
                    {
                        Logs.OnException(exc2, this, $"sending email to {data.emailAddress}", true);
                        // The failure also goes to the client's own log handler, if one is set.
                        WriteToLog(session, $"cannot send email to {data.emailAddress}: {exc2.Message}");
                    }
                })), (ar) => { }, null);
        }
    }
}
