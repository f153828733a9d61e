namespace ZalbeZo.ServiceReferenceFatturaAttiva
{
    using System;
    using System.CodeDom.Compiler;
    using System.Xml.Serialization;


    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.3752.0")]
    [Serializable()]
    [XmlTypeAttribute(Namespace="http://tempuri.org/")]
    [Flags()]
    public enum DocType
    {

        /// <remarks/>
        Invoice = 1,

        /// <remarks/>
        Outcome = 2,

        /// <remarks/>
        Attachment = 4,
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.3752.0")]
    [Serializable()]
    [XmlTypeAttribute(Namespace="http://tempuri.org/")]
    [Flags()]
    public enum ModeFile
    {

        /// <remarks/>
        View = 1,

        /// <remarks/>
        Download = 2,

        /// <remarks/>
        DownloadPdfStandard = 4,

        /// <remarks/>
        DownloadPdfSimplified = 8,
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.3752.0")]
    [Serializable()]
    [XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public enum RefreshLegalStorageStatus
    {

        /// <remarks/>
        All,

        /// <remarks/>
        AllRdV,

        /// <remarks/>
        AllPdA,

        /// <remarks/>
        InvoicesRdV,

        /// <remarks/>
        InvoicesPdA,

        /// <remarks/>
        OutcomesRdV,

        /// <remarks/>
        OutcomesPdA,

        /// <remarks/>
        AttachmentsRdV,

        /// <remarks/>
        AttachmentsPdA,
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.3752.0")]
    [Serializable()]
    [XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public enum ResultCode
    {

        /// <remarks/>
        Success = 0,

        /// <remarks/>
        Failure = 1,
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.3752.0")]
    [Serializable()]
    [XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public enum SdiTipoNotificaAR
    {

        /// <remarks/>
        AT,

        /// <remarks/>
        DT,

        /// <remarks/>
        EC,

        /// <remarks/>
        ED,

        /// <remarks/>
        EF,

        /// <remarks/>
        EL,

        /// <remarks/>
        MC,

        /// <remarks/>
        MT,

        /// <remarks/>
        NE,

        /// <remarks/>
        NS,

        /// <remarks/>
        RC,

        /// <remarks/>
        SE,

        /// <remarks/>
        NA,

        /// <remarks/>
        NE_ACCETTAZIONE,

        /// <remarks/>
        NE_RIFIUTO,

        /// <remarks/>
        EC_ACCETTAZIONE,

        /// <remarks/>
        EC_RIFIUTO,

        /// <remarks/>
        NONE,
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.3752.0")]
    [Serializable()]
    [XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public enum ServiceMode
    {

        /// <remarks/>
        Package,

        /// <remarks/>
        Consumption,
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.3752.0")]
    [Serializable()]
    [XmlTypeAttribute(Namespace="http://tempuri.org/")]
    [Flags()]
    public enum ServiceType
    {

        /// <remarks/>
        ElectronicInvoiceActive = 1,

        /// <remarks/>
        ElectronicInvoicePassive = 2,
    }
}
