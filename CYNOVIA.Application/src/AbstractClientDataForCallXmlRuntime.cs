using System;
using System.Xml.Linq;

namespace CYNOVIA.Application
{
    /// <summary>
    /// Data of one client for the CallXML runtime: its id, e-mail, report and CDR flags, routing,
    /// and the script that runs for its calls.
    /// </summary>
    public abstract class AbstractClientDataForCallXmlRuntime
    {
        /// <summary>
        /// Client id, also the name of the client's folder.
        /// </summary>
        public readonly string stringId;
        public readonly string emailAddress;
        /// <summary>
        /// Optional client log hook; null when the client has none.
        /// </summary>
        public Action<Session, string> writeToLogEventHandler;

        protected AbstractClientDataForCallXmlRuntime(string stringId, string emailAddress)
        {
            this.stringId = stringId;
            this.emailAddress = emailAddress;
        }

        /// <summary>
        /// Routes numbers without a scheme; null means no router.
        /// </summary>
        public abstract IOutboundRouter Router { get; }
        /// <summary>
        /// Where a number goes when the router finds no route; null means nowhere.
        /// </summary>
        public abstract AbstractCallUri? DefaultOutboundProxy { get; }
        public abstract AbstractCallUri SkypeGateway { get; }
        public abstract bool SaveCDR { get; }
        public abstract bool RecordCDRTalks { get; }
        public abstract bool SendFailedCallReportsByEmail { get; }
        public abstract bool SendSuceededCallReportsByEmail { get; }

        /// <summary>
        /// Root element of the client's CallXML script.
        /// </summary>
        public abstract XElement CallXml { get; }
        /// <summary>
        /// Folder of the client's CallXML script; prompts and includes are found relative to it.
        /// </summary>
        public abstract Uri CallXmlLocation { get; }
    }
}
