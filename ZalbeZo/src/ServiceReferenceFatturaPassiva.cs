/*
 * Client for a SOAP service with two operations: one lists invoice records and the other returns
 * one invoice file. GetInvoicesLastDays takes a user, a password and a day count and returns
 * DatiFattura records, each holding an SdI id, a date, a sender and a file name. GetInvoice takes
 * a long idSdi, the same type as DatiFattura.IdSdi, and returns a Fattura holding the file's
 * bytes. XmlSerializer reads both data classes in the tempuri.org namespace, element by element in
 * the order their Order values give. FatturaPassivaServiceClient only forwards each call to the
 * ClientBase channel, so the binding and address given to its constructor decide transport and
 * endpoint.
 */
namespace ZalbeZo.ServiceReferenceFatturaPassiva {
    
    
    /// <remarks/>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.3752.0")]
    [global::System.SerializableAttribute()]
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.ComponentModel.DesignerCategoryAttribute("code")]
    [global::System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public partial class DatiFattura : object, global::System.ComponentModel.INotifyPropertyChanged {
        
        /// <summary>
        /// Backing fields for the properties below. Each setter writes its field first and raises
        /// PropertyChanged after, so a listener reading the property already sees the new value.
        /// </summary>
        private long idSdiField;
        
        /// <summary>
        /// A DateTime cannot be null, so if a reply omits DataSdi the field keeps
        /// default(DateTime), which is DateTime.MinValue.
        /// </summary>
        private global::System.DateTime dataSdiField;
        
        /// <summary>
        /// The string fields stay null when the reply carries no such element.
        /// </summary>
        private string mittenteFatturaField;
        
        private string nomeFileField;
        
        /// <remarks/>
        [global::System.Xml.Serialization.XmlElementAttribute(Order=0)]
        public long IdSdi {
            get {
                return this.idSdiField;
            }
            set {
                this.idSdiField = value;
                // The setter does not compare old and new values, so assigning the same value
                // still raises the event.
                this.RaisePropertyChanged("IdSdi");
            }
        }
        
        /// <remarks/>
        [global::System.Xml.Serialization.XmlElementAttribute(Order=1)]
        public global::System.DateTime DataSdi {
            get {
                return this.dataSdiField;
            }
            set {
                this.dataSdiField = value;
                this.RaisePropertyChanged("DataSdi");
            }
        }
        
        /// <remarks/>
        [global::System.Xml.Serialization.XmlElementAttribute(Order=2)]
        public string MittenteFattura {
            get {
                return this.mittenteFatturaField;
            }
            set {
                this.mittenteFatturaField = value;
                this.RaisePropertyChanged("MittenteFattura");
            }
        }
        
        /// <remarks/>
        [global::System.Xml.Serialization.XmlElementAttribute(Order=3)]
        public string NomeFile {
            get {
                return this.nomeFileField;
            }
            set {
                this.nomeFileField = value;
                this.RaisePropertyChanged("NomeFile");
            }
        }
        
        public event global::System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        /// <summary>
        /// Shared by every setter of this class. With no subscribers it does nothing.
        /// </summary>
        protected void RaisePropertyChanged(string propertyName) {
            // The handler goes into a local first, so a subscriber that unsubscribes between the
            // null test and the call cannot leave a null delegate to be invoked.
            global::System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new global::System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
    
    /// <remarks/>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.3752.0")]
    [global::System.SerializableAttribute()]
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.ComponentModel.DesignerCategoryAttribute("code")]
    [global::System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public partial class Fattura : object, global::System.ComponentModel.INotifyPropertyChanged {
        
        /// <summary>
        /// Holds the whole invoice file in memory. DataType base64Binary makes XmlSerializer decode
        /// it from the base64 text of the reply, and the field stays null if the element is absent.
        /// </summary>
        private byte[] fileFatturaField;
        
        /// <remarks/>
        [global::System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary", Order=0)]
        public byte[] FileFattura {
            get {
                return this.fileFatturaField;
            }
            set {
                this.fileFatturaField = value;
                this.RaisePropertyChanged("FileFattura");
            }
        }
        
        public event global::System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        protected void RaisePropertyChanged(string propertyName) {
            global::System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new global::System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
    
    /// <summary>
    /// ConfigurationName is the contract name a client endpoint in configuration refers to. Each
    /// Action and ReplyAction must match the service's own values, or the request is not dispatched
    /// to the operation.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [global::System.ServiceModel.ServiceContractAttribute(Namespace="http://tempuri.org/", ConfigurationName="ServiceReferenceFatturaPassiva.IFatturaPassivaService")]
    public interface IFatturaPassivaService {
        
        /// <summary>
        /// SupportFaults lets a SOAP fault reach the caller as a FaultException rather than being
        /// read as a normal reply. IsNullable=false keeps array items from being marked nil.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IFatturaPassivaService/GetInvoicesLastDays", ReplyAction="http://tempuri.org/IFatturaPassivaService/GetInvoicesLastDaysResponse")]
        [global::System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: global::System.Xml.Serialization.XmlArrayItemAttribute(IsNullable=false)]
        DatiFattura[] GetInvoicesLastDays(string user, string password, int days);
        
        /// <summary>
        /// Returns a single Fattura object, not an array, so one call brings one file.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IFatturaPassivaService/GetInvoice", ReplyAction="http://tempuri.org/IFatturaPassivaService/GetInvoiceResponse")]
        [global::System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        Fattura GetInvoice(string user, string password, long idSdi);
    }
    
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public partial class FatturaPassivaServiceClient : global::System.ServiceModel.ClientBase<IFatturaPassivaService>, IFatturaPassivaService {
        
        /// <summary>
        /// This part declares only this constructor, so the caller must build the Binding and
        /// EndpointAddress in code.
        /// </summary>
        public FatturaPassivaServiceClient(global::System.ServiceModel.Channels.Binding binding, global::System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public DatiFattura[] GetInvoicesLastDays(string user, string password, int days) {
            // ClientBase creates and opens the channel on first use, and communication errors or
            // faults reach the caller as exceptions.
            return base.Channel.GetInvoicesLastDays(user, password, days);
        }
        
        public Fattura GetInvoice(string user, string password, long idSdi) {
            return base.Channel.GetInvoice(user, password, idSdi);
        }
    }
}
