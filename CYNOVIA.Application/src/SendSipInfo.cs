using System;
using System.Collections.Generic;
using System.Linq;
using CYNOVIA.Softswitch;
using System.Xml.Linq;

namespace CYNOVIA.Application
{
    [Action("sendsipinfo")]
    public class SendSipInfo : Action
    {
        
        public override IAsyncResult BeginExecute(Session session, XElement e, AsyncCallback userCallback)
        {

            Operation op = new Operation(userCallback);

            string value = session.GetAttribute(e, "value");
            Logs.WriteToLog(LogModule.callsessions, session, LogLevel.trace_normal, ">> SendSipInfo.BeginExecute({0})", value);

            AbstractCall thisCall = session.Call;
            if (thisCall.Contexts.Count()!=0)
            {
                // send SIP info to all conference participants

                List<SipCall> peersToSendSipInfo = new List<SipCall>();

                // for each context...
                foreach(Context context in thisCall.Contexts)
                {
                    Logs.WriteToLog(LogModule.callsessions, session, LogLevel.trace_normal, "sending SIP info to all members of context {0}", context);

                    // ...for each member of that context...
                    foreach(ITermWithPoint member in context.Members)
                    {
                        // ...that is SIP call...
                        if ((member is SipCall) && !peersToSendSipInfo.Contains((SipCall)member) && (member!=thisCall))
                        {
                            // ...add it to the list of call into which
                            // we will send INFO.
                            peersToSendSipInfo.Add((SipCall)member);
                        }
                    }
                }

                // for each call in the list of calls to be influenced
                foreach(SipCall peerToInfluence in peersToSendSipInfo)
                {
                    // send INFO message
                    peerToInfluence.SendSipInfo(value);
                    Logs.WriteToLog(LogModule.callsessions, this, LogLevel.trace_normal, "sending info '{0}' to peer call {1}'", value, peerToInfluence);
                }
            }
            else
            {
                // send SIP info just to this call
                thisCall.SipCallInstance.SendSipInfo(value);
                Logs.WriteToLog(LogModule.callsessions, this, LogLevel.trace_normal,"sending info '{0}' to call {1}'", value, thisCall);
            }


            op.completedSynchronously = true;
            op.DoCallback();
            return op;

        }

        public override void EndExecute(IAsyncResult ar)
        {
            Operation.End(ar);
        }

    }
}
