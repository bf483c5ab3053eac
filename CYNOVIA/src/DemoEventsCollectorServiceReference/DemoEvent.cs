namespace CYNOVIA.DemoEventsCollectorServiceReference {
    using System;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.30319.17929")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(HelpEvent))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(DemoEvent))]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public abstract partial class EntityObject : CYNOVIA.DemoEventsCollectorServiceReference.StructuralObject {
        
        private CYNOVIA.DemoEventsCollectorServiceReference.EntityKey entityKeyField;
        
        [System.Xml.Serialization.XmlElementAttribute(Order=0)]
        public CYNOVIA.DemoEventsCollectorServiceReference.EntityKey EntityKey {
            get {
                return this.entityKeyField;
            }
            set {
                this.entityKeyField = value;
                this.RaisePropertyChanged("EntityKey");
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.30319.17929")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class HelpEvent : EntityObject {
        
        private System.Guid IdField;
        
        private string RelativeUrlField;
        
        private string ClientIpAddressField;
        
        private string ElementIdField;
        
        private string EventTypeField;
        
        private string MachineIdField;
        
        private System.DateTime EventTimeUtcField;
        
        [System.Xml.Serialization.XmlElementAttribute(Order=0)]
        public System.Guid Id {
            get {
                return this.IdField;
            }
            set {
                this.IdField = value;
                this.RaisePropertyChanged("Id");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=1)]
        public string RelativeUrl {
            get {
                return this.RelativeUrlField;
            }
            set {
                this.RelativeUrlField = value;
                this.RaisePropertyChanged("RelativeUrl");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=2)]
        public string ClientIpAddress {
            get {
                return this.ClientIpAddressField;
            }
            set {
                this.ClientIpAddressField = value;
                this.RaisePropertyChanged("ClientIpAddress");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=3)]
        public string ElementId {
            get {
                return this.ElementIdField;
            }
            set {
                this.ElementIdField = value;
                this.RaisePropertyChanged("ElementId");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=4)]
        public string EventType {
            get {
                return this.EventTypeField;
            }
            set {
                this.EventTypeField = value;
                this.RaisePropertyChanged("EventType");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 5)]
        public string MachineId
        {
            get
            {
                return this.MachineIdField;
            }
            set
            {
                this.MachineIdField = value;
                this.RaisePropertyChanged("MachineId");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=6)]
        public System.DateTime EventTimeUtc {
            get {
                return this.EventTimeUtcField;
            }
            set {
                this.EventTimeUtcField = value;
                this.RaisePropertyChanged("EventTimeUtc");
            }
        }
    }
}
