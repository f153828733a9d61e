/*
 * Holds three long counters as an XML-serializable type in the tempuri.org namespace, extending
 * ActiveElectronicInvoiceStateCountersData. Each setter stores its value, then calls the inherited
 * RaisePropertyChanged with the property's name. XmlInclude lets the serializer handle
 * ElectronicInvoiceStateCountersAllData instances where this type is expected.
 */
namespace ZalbeZo.ServiceReferenceFatturaAttiva {
    /// <remarks/>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.3752.0")]
    [global::System.SerializableAttribute()]
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.ComponentModel.DesignerCategoryAttribute("code")]
    [global::System.Xml.Serialization.XmlIncludeAttribute(typeof(ElectronicInvoiceStateCountersAllData))]
    [global::System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public partial class DraftElectronicInvoiceStateCountersData : ActiveElectronicInvoiceStateCountersData {
        
        /// <summary>
        /// Counters start at 0 until set or deserialized.
        /// </summary>
        private long bozze_InseriteField;
        
        private long bozze_DaInviareField;
        
        private long bozze_AutorizzateField;
        
        /// <remarks/>
        [global::System.Xml.Serialization.XmlElementAttribute(Order=0)]
        public long Bozze_Inserite {
            get {
                return this.bozze_InseriteField;
            }
            set {
                // Storing before notifying lets handlers read the new value; the event fires even
                // if the value is unchanged.
                this.bozze_InseriteField = value;
                // This string must match the property name exactly for listeners to match it.
                this.RaisePropertyChanged("Bozze_Inserite");
            }
        }
        
        /// <remarks/>
        [global::System.Xml.Serialization.XmlElementAttribute(Order=1)]
        public long Bozze_DaInviare {
            // Order=1 makes this the second element, after Bozze_Inserite.
            get {
                return this.bozze_DaInviareField;
            }
            set {
                this.bozze_DaInviareField = value;
                this.RaisePropertyChanged("Bozze_DaInviare");
            }
        }
        
        /// <remarks/>
        [global::System.Xml.Serialization.XmlElementAttribute(Order=2)]
        public long Bozze_Autorizzate {
            get {
                return this.bozze_AutorizzateField;
            }
            set {
                // Order=2 makes this the last element written.
                this.bozze_AutorizzateField = value;
                this.RaisePropertyChanged("Bozze_Autorizzate");
            }
        }
    }
}
