/*
 * Wraps an XML document whose root element holds user settings as attributes, and exposes each
 * attribute as a typed property. The constructor parses the text and caches one XAttribute per
 * setting, adding any that are missing. Each property then reads or writes its cached attribute,
 * so the Xml property reflects the latest values. The four boolean report flags store the text
 * "true" or "false" and raise Changed after each write, while the string properties change nothing
 * but the attribute.
 */
using System;
using System.Xml.Linq;
namespace CYNOVIA {
    public class UserSettings {
        /// <summary>
        /// These strings are the attribute names read from and written to the XML; renaming one
        /// means existing documents no longer supply that value, and an empty attribute is added
        /// instead.
        /// </summary>
        const string attribute_password = "password";
        const string attribute_XmlRepresentationId = "xmlRepresentationId";
        const string attribute_xmlRepresentationParam = "xmlRepresentationParam";
        const string attribute_email = "email";
        const string attribute_icq = "icq";
        const string attribute_localeId = "localeId";
        const string attribute_name = "name";
        const string attribute_secondName = "secondName";
        const string attribute_sendFailedCallReportsByEmail = "sendFailedCallReportsByEmail";
        const string attribute_sendSuceededCallReportsByEmail = "sendSuceededCallReportsByEmail";
        const string attribute_sendFailedCallReportsByIcq = "sendFailedCallReportsByIcq";
        const string attribute_sendSuceededCallReportsByIcq = "sendSuceededCallReportsByIcq";
        /// <summary>
        /// Raised only by the four boolean setters, after the new value is stored; it does not say
        /// which flag changed.
        /// </summary>
        public event Action Changed;
        public readonly XDocument xDocument;
        readonly XAttribute emailAttribute;
        readonly XAttribute icqAttribute;
        readonly XAttribute passwordAttribute;
        readonly XAttribute nameAttribute;
        readonly XAttribute secondNameAttribute;
        readonly XAttribute representationIdAttribute;
        readonly XAttribute representationParamAttribute;
        readonly XAttribute sendFailedCallReportsByEmailAttribute;
        readonly XAttribute sendSuceededCallReportsByEmailAttribute;
        readonly XAttribute sendFailedCallReportsByIcqAttribute;
        readonly XAttribute sendSuceededCallReportsByIcqAttribute;
        /// <summary>
        /// Parse throws on malformed text or text with no root element, so a constructed instance
        /// always has a root; the fetches must follow the parse because GetAttribute reads
        /// xDocument.
        /// </summary>
        public UserSettings(string xml) {
            xDocument = XDocument.Parse(xml);
            emailAttribute = GetAttribute(attribute_email);
            icqAttribute = GetAttribute(attribute_icq);
            passwordAttribute = GetAttribute(attribute_password);
            nameAttribute = GetAttribute(attribute_name);
            secondNameAttribute = GetAttribute(attribute_secondName);
            representationIdAttribute = GetAttribute(attribute_XmlRepresentationId);
            representationParamAttribute = GetAttribute(attribute_xmlRepresentationParam);
            sendFailedCallReportsByEmailAttribute = GetAttribute(attribute_sendFailedCallReportsByEmail);
            sendSuceededCallReportsByEmailAttribute = GetAttribute(attribute_sendSuceededCallReportsByEmail);
            sendFailedCallReportsByIcqAttribute = GetAttribute(attribute_sendFailedCallReportsByIcq);
            sendSuceededCallReportsByIcqAttribute = GetAttribute(attribute_sendSuceededCallReportsByIcq);
        }
        /// <summary>
        /// Returns the root's existing attribute, or adds one with an empty value; for example
        /// input &lt;user email="a@b"/&gt; gets the other ten fetched attributes added with empty
        /// values, so Xml then lists all eleven.
        /// </summary>
        XAttribute GetAttribute(string name) {
            var attribute = xDocument.Root.Attribute(name);
            if(attribute == null) {
                attribute = new XAttribute(name, "");
                xDocument.Root.Add(attribute);
            }
            return attribute;
        }
        /// <summary>
        /// Serialises the whole document, including attributes added by the constructor and any
        /// other content from the input.
        /// </summary>
        public string Xml {
            get { return xDocument.ToString(); }
        }
        public string Email {
            get {return emailAttribute.Value; }
            set {
                // Validation runs before the assignment, so if it throws, the stored email stays
                // as it was.
                EmailValidator.ValidateEmail(value);
                emailAttribute.Value = value; }
        }
        /// <summary>
        /// Assigning null to this or any string property throws, because XAttribute.Value rejects
        /// null; use an empty string to clear a value.
        /// </summary>
        public string Icq {
            get {return icqAttribute.Value; }
            set {icqAttribute.Value = value;}
        }
        public string Name {
            get {return nameAttribute.Value; }
            set {nameAttribute.Value = value;}
        }
        public string SecondName {
            get {return secondNameAttribute.Value; }
            set {secondNameAttribute.Value = value;}
        }
        public string Password {
            get {return passwordAttribute.Value; }
            set {passwordAttribute.Value = value;}
        }
        public string RepresentationId {
            get { return representationIdAttribute.Value; }
            set { representationIdAttribute.Value = value; }
        }
        public string RepresentationParam {
            get { return representationParamAttribute.Value; }
            set { representationParamAttribute.Value = value; }
        }
        public bool SendFailedCallReportsByEmail {
            // Only the exact lowercase text "true" reads as true; "True", "1" or the empty value
            // of an added attribute read as false.
            get { return sendFailedCallReportsByEmailAttribute.Value == "true"; }
            // Changed fires on every write, even when the new value equals the old one.
            set { sendFailedCallReportsByEmailAttribute.Value = value ? "true": "false"; if(Changed != null) Changed(); } 
        }
        public bool SendSuceededCallReportsByEmail {
            get { return sendSuceededCallReportsByEmailAttribute.Value == "true"; }
            set { sendSuceededCallReportsByEmailAttribute.Value = value ? "true": "false"; if(Changed != null) Changed(); }
        }
        public bool SendFailedCallReportsByIcq {
            get { return sendFailedCallReportsByIcqAttribute.Value == "true"; }
            set { sendFailedCallReportsByIcqAttribute.Value = value ? "true": "false"; if(Changed != null) Changed(); } 
        }
        public bool SendSuceededCallReportsByIcq {
            get { return sendSuceededCallReportsByIcqAttribute.Value == "true"; }
            set { sendSuceededCallReportsByIcqAttribute.Value = value ? "true": "false"; if(Changed != null) Changed(); } 
        }
    }
}
