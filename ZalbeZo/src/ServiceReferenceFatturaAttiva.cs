/*
 * Defines the SOAP client for an invoicing web service: the message types XmlSerializer reads and
 * writes, a service contract with four operations, and a client class that forwards each call to a
 * WCF channel. A caller builds FatturaAttivaServiceClient with a binding and an address, then
 * calls an operation. The channel serializes the arguments, sends them under that operation's SOAP
 * action and deserializes the reply into one of the response types. The message types raise
 * PropertyChanged on every assignment, even of an unchanged value. User and password are arguments
 * of each call and are not kept here.
 */
namespace ZalbeZo.ServiceReferenceFatturaAttiva {
    
    
    /// <remarks/>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.3752.0")]
    [global::System.SerializableAttribute()]
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.ComponentModel.DesignerCategoryAttribute("code")]
    [global::System.Xml.Serialization.XmlIncludeAttribute(typeof(DraftElectronicInvoiceStateCountersData))]
    [global::System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public partial class ActiveElectronicInvoiceStateCountersData : object, global::System.ComponentModel.INotifyPropertyChanged {
        
        /// <summary>
        /// Elements are written and read in the Order set on each property (0 to 6), not in field
        /// order. Changing an Order value changes the XML the service expects.
        /// </summary>
        private string codiceClienteField;
        
        private string partitaIvaField;
        
        private string codiceFiscaleField;
        
        private string ragioneSocialeField;
        
        /// <summary>
        /// Anno is a non-nullable int, so a reply missing this element leaves it at 0 rather than
        /// null.
        /// </summary>
        private int annoField;
        
        /// <summary>
        /// The month is text, kept exactly as received; no conversion to a number happens here.
        /// </summary>
        private string meseField;
        
        /// <summary>
        /// A long count; as with Anno, an absent element leaves 0.
        /// </summary>
        private long attive_TotaleFattureField;
        
        /// <remarks/>
        [global::System.Xml.Serialization.XmlElementAttribute(Order=0)]
        public string CodiceCliente {
            get {
                return this.codiceClienteField;
            }
            set {
                this.codiceClienteField = value;
                // No equality check precedes this call, so assigning the same value twice notifies
                // twice, unlike the LINQ to SQL entity classes.
                this.RaisePropertyChanged("CodiceCliente");
            }
        }
        
        /// <remarks/>
        [global::System.Xml.Serialization.XmlElementAttribute(Order=1)]
        public string PartitaIva {
            get {
                return this.partitaIvaField;
            }
            set {
                this.partitaIvaField = value;
                this.RaisePropertyChanged("PartitaIva");
            }
        }
        
        /// <remarks/>
        [global::System.Xml.Serialization.XmlElementAttribute(Order=2)]
        public string CodiceFiscale {
            get {
                return this.codiceFiscaleField;
            }
            set {
                this.codiceFiscaleField = value;
                this.RaisePropertyChanged("CodiceFiscale");
            }
        }
        
        /// <remarks/>
        [global::System.Xml.Serialization.XmlElementAttribute(Order=3)]
        public string RagioneSociale {
            get {
                return this.ragioneSocialeField;
            }
            set {
                this.ragioneSocialeField = value;
                this.RaisePropertyChanged("RagioneSociale");
            }
        }
        
        /// <remarks/>
        [global::System.Xml.Serialization.XmlElementAttribute(Order=4)]
        public int Anno {
            get {
                return this.annoField;
            }
            set {
                this.annoField = value;
                this.RaisePropertyChanged("Anno");
            }
        }
        
        /// <remarks/>
        [global::System.Xml.Serialization.XmlElementAttribute(Order=5)]
        public string Mese {
            get {
                return this.meseField;
            }
            set {
                this.meseField = value;
                this.RaisePropertyChanged("Mese");
            }
        }
        
        /// <remarks/>
        [global::System.Xml.Serialization.XmlElementAttribute(Order=6)]
        public long Attive_TotaleFatture {
            get {
                return this.attive_TotaleFattureField;
            }
            set {
                this.attive_TotaleFattureField = value;
                this.RaisePropertyChanged("Attive_TotaleFatture");
            }
        }
        
        public event global::System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        /// <summary>
        /// Protected so derived types can raise this event from their own setters.
        /// </summary>
        protected void RaisePropertyChanged(string propertyName) {
            // Copying the delegate first means a handler removed concurrently cannot cause a null
            // invocation between the check and the call.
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
    public partial class ElectronicInvoiceStateCountersAllData : DraftElectronicInvoiceStateCountersData {
        
        /// <summary>
        /// XmlSerializer writes base-class members before those of a derived class, so this Order=0
        /// element comes after every inherited element in the message.
        /// </summary>
        private long passive_TotaleFattureField;
        
        /// <remarks/>
        [global::System.Xml.Serialization.XmlElementAttribute(Order=0)]
        public long Passive_TotaleFatture {
            get {
                return this.passive_TotaleFattureField;
            }
            set {
                this.passive_TotaleFattureField = value;
                this.RaisePropertyChanged("Passive_TotaleFatture");
            }
        }
    }
    
    /// <remarks/>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.3752.0")]
    [global::System.SerializableAttribute()]
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.ComponentModel.DesignerCategoryAttribute("code")]
    [global::System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public partial class ElectronicInvoiceStateCountersResponse : object, global::System.ComponentModel.INotifyPropertyChanged {
        
        /// <summary>
        /// Stays null when the reply has no Results element, so callers must check for null before
        /// iterating; an empty wrapper element yields an empty array instead.
        /// </summary>
        private ElectronicInvoiceStateCountersAllData[] resultsField;
        
        /// <remarks/>
        [global::System.Xml.Serialization.XmlArrayAttribute(Order=0)]
        [global::System.Xml.Serialization.XmlArrayItemAttribute(IsNullable=false)]
        public ElectronicInvoiceStateCountersAllData[] Results {
            get {
                return this.resultsField;
            }
            set {
                this.resultsField = value;
                this.RaisePropertyChanged("Results");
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
    
    /// <remarks/>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.3752.0")]
    [global::System.SerializableAttribute()]
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.ComponentModel.DesignerCategoryAttribute("code")]
    [global::System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public partial class SendInvoiceResponse : object, global::System.ComponentModel.INotifyPropertyChanged {
        
        /// <summary>
        /// One text message per array item; left null if the reply omits the element.
        /// </summary>
        private string[] resultMessageField;
        
        /// <summary>
        /// Marked IsNullable, so a null is written as an element with xsi:nil and a nil element
        /// reads back as null; check HasValue before using it.
        /// </summary>
        private global::System.Nullable<long> idSdiField;
        
        /// <remarks/>
        [global::System.Xml.Serialization.XmlArrayAttribute(Order=0)]
        public string[] ResultMessage {
            get {
                return this.resultMessageField;
            }
            set {
                this.resultMessageField = value;
                this.RaisePropertyChanged("ResultMessage");
            }
        }
        
        /// <remarks/>
        [global::System.Xml.Serialization.XmlElementAttribute(IsNullable=true, Order=1)]
        public global::System.Nullable<long> IdSdi {
            get {
                return this.idSdiField;
            }
            set {
                this.idSdiField = value;
                this.RaisePropertyChanged("IdSdi");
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
    
    /// <remarks/>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.3752.0")]
    [global::System.SerializableAttribute()]
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.ComponentModel.DesignerCategoryAttribute("code")]
    [global::System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public partial class ElectronicInvoiceResponse : object, global::System.ComponentModel.INotifyPropertyChanged {
        
        /// <summary>
        /// Same reading rule as Results: an absent element leaves the array null.
        /// </summary>
        private ElectronicInvoice[] electronicInvoicesField;
        
        /// <remarks/>
        [global::System.Xml.Serialization.XmlArrayAttribute(Order=0)]
        [global::System.Xml.Serialization.XmlArrayItemAttribute(IsNullable=false)]
        public ElectronicInvoice[] ElectronicInvoices {
            get {
                return this.electronicInvoicesField;
            }
            set {
                this.electronicInvoicesField = value;
                this.RaisePropertyChanged("ElectronicInvoices");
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
    
    /// <remarks/>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.3752.0")]
    [global::System.SerializableAttribute()]
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.ComponentModel.DesignerCategoryAttribute("code")]
    [global::System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public partial class ElectronicInvoice : object, global::System.ComponentModel.INotifyPropertyChanged {
        
        /// <summary>
        /// The id and both dates are nullable and nil-able, so each may arrive as null
        /// independently of the others; read them through HasValue.
        /// </summary>
        private global::System.Nullable<long> idSdiField;
        
        private global::System.Nullable<global::System.DateTime> dataRicezioneSdiField;
        
        private global::System.Nullable<global::System.DateTime> dataEsitoField;
        
        /// <summary>
        /// Not marked IsNullable, so a null message is simply omitted when written, and an absent
        /// element reads back as null.
        /// </summary>
        private string messaggioEsitoField;
        
        /// <remarks/>
        [global::System.Xml.Serialization.XmlElementAttribute(IsNullable=true, Order=0)]
        public global::System.Nullable<long> IdSdi {
            get {
                return this.idSdiField;
            }
            set {
                this.idSdiField = value;
                this.RaisePropertyChanged("IdSdi");
            }
        }
        
        /// <remarks/>
        [global::System.Xml.Serialization.XmlElementAttribute(IsNullable=true, Order=1)]
        public global::System.Nullable<global::System.DateTime> DataRicezioneSdi {
            get {
                return this.dataRicezioneSdiField;
            }
            set {
                this.dataRicezioneSdiField = value;
                this.RaisePropertyChanged("DataRicezioneSdi");
            }
        }
        
        /// <remarks/>
        [global::System.Xml.Serialization.XmlElementAttribute(IsNullable=true, Order=2)]
        public global::System.Nullable<global::System.DateTime> DataEsito {
            get {
                return this.dataEsitoField;
            }
            set {
                this.dataEsitoField = value;
                this.RaisePropertyChanged("DataEsito");
            }
        }
        
        /// <remarks/>
        [global::System.Xml.Serialization.XmlElementAttribute(Order=3)]
        public string MessaggioEsito {
            get {
                return this.messaggioEsitoField;
            }
            set {
                this.messaggioEsitoField = value;
                this.RaisePropertyChanged("MessaggioEsito");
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
    /// ConfigurationName is the contract name an endpoint entry in the configuration file must use.
    /// Each Action must match what the service expects, or the server cannot dispatch the call.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [global::System.ServiceModel.ServiceContractAttribute(Namespace="http://tempuri.org/", ConfigurationName="ServiceReferenceFatturaAttiva.IFatturaAttivaService")]
    public interface IFatturaAttivaService {
        
        /// <summary>
        /// XmlSerializerFormat makes WCF use XmlSerializer, which honours the Xml attributes on the
        /// message types; SupportFaults lets declared faults use the same serializer. The file
        /// bytes travel base64-encoded in the message body.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IFatturaAttivaService/SendElectronicInvoice", ReplyAction="http://tempuri.org/IFatturaAttivaService/SendElectronicInvoiceResponse")]
        [global::System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        SendInvoiceResponse SendElectronicInvoice(string user, string password, string officeCode, byte[] file, string email, bool sendEmail);
        
        /// <summary>
        /// days is sent as given; no range check happens on this side.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IFatturaAttivaService/GetElectronicInvoicesStateLastDays", ReplyAction="http://tempuri.org/IFatturaAttivaService/GetElectronicInvoicesStateLastDaysResponse")]
        [global::System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        ElectronicInvoiceResponse GetElectronicInvoicesStateLastDays(string user, string password, string officeCode, int days);
        
        /// <summary>
        /// XmlSerializer writes each DateTime according to its Kind: UTC values with a Z, local
        /// values with their offset, unspecified ones with neither. Pass both bounds with the same
        /// Kind so the service reads them consistently.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IFatturaAttivaService/GetElectronicInvoiceStateCounters", ReplyAction="http://tempuri.org/IFatturaAttivaService/GetElectronicInvoiceStateCountersResponse")]
        [global::System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        ElectronicInvoiceStateCountersResponse GetElectronicInvoiceStateCounters(string user, string password, global::System.DateTime dateFrom, global::System.DateTime dateTo);
        
        /// <summary>
        /// Returns void but is not marked one-way, so the call still waits for the reply and a
        /// service fault is thrown to the caller.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IFatturaAttivaService/SendUsedCredits", ReplyAction="http://tempuri.org/IFatturaAttivaService/SendUsedCreditsResponse")]
        [global::System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        void SendUsedCredits(string user, string password, string vatNumber, string version);
    }
    
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public partial class FatturaAttivaServiceClient : global::System.ServiceModel.ClientBase<IFatturaAttivaService>, IFatturaAttivaService {
        
        /// <summary>
        /// The only constructor takes the binding and address from code, so endpoint settings in a
        /// configuration file are not consulted.
        /// </summary>
        public FatturaAttivaServiceClient(global::System.ServiceModel.Channels.Binding binding, global::System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        /// <summary>
        /// Each method forwards to base.Channel, which opens the channel on first use. After a
        /// communication failure the client can be left Faulted, where further calls throw, so
        /// check State and replace the client when that happens.
        /// </summary>
        public SendInvoiceResponse SendElectronicInvoice(string user, string password, string officeCode, byte[] file, string email, bool sendEmail) {
            return base.Channel.SendElectronicInvoice(user, password, officeCode, file, email, sendEmail);
        }
        
        public ElectronicInvoiceResponse GetElectronicInvoicesStateLastDays(string user, string password, string officeCode, int days) {
            // Returns whatever the channel deserialized; ElectronicInvoices inside may be null.
            return base.Channel.GetElectronicInvoicesStateLastDays(user, password, officeCode, days);
        }
        
        public ElectronicInvoiceStateCountersResponse GetElectronicInvoiceStateCounters(string user, string password, global::System.DateTime dateFrom, global::System.DateTime dateTo) {
            // The reply's Results array may be null, as noted on the response type.
            return base.Channel.GetElectronicInvoiceStateCounters(user, password, dateFrom, dateTo);
        }
        
        public void SendUsedCredits(string user, string password, string vatNumber, string version) {
            // Any failure surfaces as an exception from this call, since no reply value exists to
            // carry an error.
            base.Channel.SendUsedCredits(user, password, vatNumber, version);
        }
    }
}
