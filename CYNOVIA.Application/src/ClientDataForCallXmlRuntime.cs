/*
 * Adapts one client's folder data to the runtime's abstract client data. The e-mail and report
 * flags come from the UserSettings object, while the proxy, gateway and CDR flags are read from
 * attributes of its XML root on each property access, so nothing is cached here. The router,
 * script root and script folder are kept as the constructor received them.
 */
using System;
using System.Xml.Linq;

namespace CYNOVIA.Application
{
    /// <summary>
    /// Client data read from the client's folder: the UserSettings XML gives the e-mail and the
    /// report flags, and the attributes saveCDR, recordCDRTalks, defaultOutboundProxy and
    /// skypeGateway of its root element give the rest.
    /// </summary>
    public class ClientDataForCallXmlRuntime : AbstractClientDataForCallXmlRuntime
    {
        const string attribute_saveCDR = "saveCDR";
        const string attribute_recordCDRTalks = "recordCDRTalks";
        const string attribute_defaultOutboundProxy = "defaultOutboundProxy";
        const string attribute_skypeGateway = "skypeGateway";

        readonly UserSettings settings;
        readonly IOutboundRouter router;
        readonly XElement callXml;
        readonly Uri callXmlLocation;

        /// <summary>
        /// The base constructor reads settings.Email before this body runs, so settings must not be
        /// null.
        /// </summary>
        public ClientDataForCallXmlRuntime(string stringId, UserSettings settings, IOutboundRouter router, XElement callXml, Uri callXmlLocation)
            : base(stringId, settings.Email)
        {
            this.settings = settings;
            this.router = router;
            this.callXml = callXml;
            this.callXmlLocation = callXmlLocation;
        }

        /// <summary>
        /// Value of an attribute of the settings root, or "" when it is absent.
        /// </summary>
        string GetSetting(string name)
        {
            // A missing attribute and an empty one both give "", so the properties below cannot
            // tell them apart.
            XAttribute attribute = settings.xDocument.Root.Attribute(name);
            return attribute != null ? attribute.Value : "";
        }

        public override IOutboundRouter Router
        {
            get { return router; }
        }

        public override AbstractCallUri? DefaultOutboundProxy
        {
            get
            {
                string proxy = GetSetting(attribute_defaultOutboundProxy);
                // An empty value means no proxy: null is returned instead of parsing it.
                if (proxy == "")
                    return null;
                return AbstractCallUri.ParseUri(proxy);
            }
        }

        public override AbstractCallUri SkypeGateway
        {
            get
            {
                string gateway = GetSetting(attribute_skypeGateway);
                // Unlike the proxy, a missing gateway is an error, thrown only when a script asks
                // for the gateway.
                if (gateway == "")
                    throw new CallXmlException($"client '{stringId}' has no skype gateway");
                return AbstractCallUri.ParseUri(gateway);
            }
        }

        public override bool SaveCDR
        {
            // String equality is ordinal, so only the exact lowercase "true" turns the flag on;
            // "True" or "1" read as false.
            get { return GetSetting(attribute_saveCDR) == "true"; }
        }

        public override bool RecordCDRTalks
        {
            get { return GetSetting(attribute_recordCDRTalks) == "true"; }
        }

        public override bool SendFailedCallReportsByEmail
        {
            get { return settings.SendFailedCallReportsByEmail; }
        }

        public override bool SendSuceededCallReportsByEmail
        {
            get { return settings.SendSuceededCallReportsByEmail; }
        }

        public override XElement CallXml
        {
            get { return callXml; }
        }

        public override Uri CallXmlLocation
        {
            get { return callXmlLocation; }
        }
    }
}
