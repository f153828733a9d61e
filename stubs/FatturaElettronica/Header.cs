// Stand-in for the FatturaElettronica library (not served by any registry here), written from the callers
// (GenerateFile.cs, ImportXMLOnPrimaNota.cs): FatturaElettronicaHeader and its parts.
using System.Collections.Generic;
using System.Xml.Linq;
using FatturaElettronica.Common;
using FatturaElettronica.Core;

namespace FatturaElettronica.Ordinaria.FatturaElettronicaHeader
{
    /// <summary>
    /// The library's header also has a RappresentanteFiscale group. This stub lacks it, so that
    /// group is neither written nor read.
    /// </summary>
    public class FatturaElettronicaHeader : IElementoXml
    {
        public DatiTrasmissione.DatiTrasmissione DatiTrasmissione { get; set; } = new DatiTrasmissione.DatiTrasmissione();
        public CedentePrestatore.CedentePrestatore CedentePrestatore { get; set; } = new CedentePrestatore.CedentePrestatore();
        public CessionarioCommittente.CessionarioCommittente CessionarioCommittente { get; set; } = new CessionarioCommittente.CessionarioCommittente();
        public TerzoIntermediarioOSoggettoEmittente TerzoIntermediarioOSoggettoEmittente { get; set; } = new TerzoIntermediarioOSoggettoEmittente();
        /// <summary>CC (cessionario) or TZ (terzo) when the invoice is issued by someone other than the cedente.</summary>
        public string SoggettoEmittente { get; set; }

        XElement IElementoXml.Scrivi(string nome) =>
            XmlFE.Gruppo(nome,
                XmlFE.Gruppo("DatiTrasmissione", DatiTrasmissione),
                XmlFE.Gruppo("CedentePrestatore", CedentePrestatore),
                XmlFE.Gruppo("CessionarioCommittente", CessionarioCommittente),
                XmlFE.Gruppo("TerzoIntermediarioOSoggettoEmittente", TerzoIntermediarioOSoggettoEmittente),
                XmlFE.Testo("SoggettoEmittente", SoggettoEmittente));

        void IElementoXml.Leggi(XElement e)
        {
            XmlFE.LeggiGruppo(e, "DatiTrasmissione", DatiTrasmissione);
            XmlFE.LeggiGruppo(e, "CedentePrestatore", CedentePrestatore);
            XmlFE.LeggiGruppo(e, "CessionarioCommittente", CessionarioCommittente);
            XmlFE.LeggiGruppo(e, "TerzoIntermediarioOSoggettoEmittente", TerzoIntermediarioOSoggettoEmittente);
            SoggettoEmittente = XmlFE.LeggiTesto(e, "SoggettoEmittente");
        }
    }

    public class TerzoIntermediarioOSoggettoEmittente : IElementoXml
    {
        public DatiAnagrafici DatiAnagrafici { get; set; } = new DatiAnagrafici();

        XElement IElementoXml.Scrivi(string nome) => XmlFE.Gruppo(nome, XmlFE.Gruppo("DatiAnagrafici", DatiAnagrafici));
        void IElementoXml.Leggi(XElement e) => XmlFE.LeggiGruppo(e, "DatiAnagrafici", DatiAnagrafici);
    }
}

namespace FatturaElettronica.Ordinaria.FatturaElettronicaHeader.DatiTrasmissione
{
    /// <summary>
    /// The library's DatiTrasmissione also carries ContattiTrasmittente. This stub omits it, so
    /// those contacts are dropped on both write and read.
    /// </summary>
    public class DatiTrasmissione : IElementoXml
    {
        public IdFiscaleIVA IdTrasmittente { get; set; } = new IdFiscaleIVA();
        public string ProgressivoInvio { get; set; }
        /// <summary>FPA12 or FPR12; also written as the root's <c>versione</c> attribute.</summary>
        public string FormatoTrasmissione { get; set; }
        public string CodiceDestinatario { get; set; }
        public string PECDestinatario { get; set; }

        XElement IElementoXml.Scrivi(string nome) =>
            XmlFE.Gruppo(nome,
                XmlFE.Gruppo("IdTrasmittente", IdTrasmittente),
                XmlFE.Testo("ProgressivoInvio", ProgressivoInvio),
                XmlFE.Testo("FormatoTrasmissione", FormatoTrasmissione),
                XmlFE.Testo("CodiceDestinatario", CodiceDestinatario),
                XmlFE.Testo("PECDestinatario", PECDestinatario));

        void IElementoXml.Leggi(XElement e)
        {
            XmlFE.LeggiGruppo(e, "IdTrasmittente", IdTrasmittente);
            ProgressivoInvio = XmlFE.LeggiTesto(e, "ProgressivoInvio");
            FormatoTrasmissione = XmlFE.LeggiTesto(e, "FormatoTrasmissione");
            CodiceDestinatario = XmlFE.LeggiTesto(e, "CodiceDestinatario");
            PECDestinatario = XmlFE.LeggiTesto(e, "PECDestinatario");
        }
    }
}

namespace FatturaElettronica.Ordinaria.FatturaElettronicaHeader.CedentePrestatore
{
    /// <summary>
    /// The library's CedentePrestatore also has StabileOrganizzazione. This stub leaves it out.
    /// </summary>
    public class CedentePrestatore : IElementoXml
    {
        public DatiAnagraficiCedentePrestatore DatiAnagrafici { get; set; } = new DatiAnagraficiCedentePrestatore();
        public Sede Sede { get; set; } = new Sede();
        public IscrizioneREA IscrizioneREA { get; set; } = new IscrizioneREA();
        public Contatti Contatti { get; set; } = new Contatti();
        public string RiferimentoAmministrazione { get; set; }

        XElement IElementoXml.Scrivi(string nome) =>
            XmlFE.Gruppo(nome,
                XmlFE.Gruppo("DatiAnagrafici", DatiAnagrafici),
                XmlFE.Gruppo("Sede", Sede),
                XmlFE.Gruppo("IscrizioneREA", IscrizioneREA),
                XmlFE.Gruppo("Contatti", Contatti),
                XmlFE.Testo("RiferimentoAmministrazione", RiferimentoAmministrazione));

        void IElementoXml.Leggi(XElement e)
        {
            XmlFE.LeggiGruppo(e, "DatiAnagrafici", DatiAnagrafici);
            XmlFE.LeggiGruppo(e, "Sede", Sede);
            XmlFE.LeggiGruppo(e, "IscrizioneREA", IscrizioneREA);
            XmlFE.LeggiGruppo(e, "Contatti", Contatti);
            RiferimentoAmministrazione = XmlFE.LeggiTesto(e, "RiferimentoAmministrazione");
        }
    }

    public class DatiAnagraficiCedentePrestatore : DatiAnagrafici
    {
        public string RegimeFiscale { get; set; }

        internal override IEnumerable<XElement> Contenuto()
        {
            foreach (var x in base.Contenuto()) yield return x;
            yield return XmlFE.Testo("RegimeFiscale", RegimeFiscale);
        }

        internal override void Leggi(XElement e)
        {
            base.Leggi(e);
            RegimeFiscale = XmlFE.LeggiTesto(e, "RegimeFiscale");
        }
    }

    public class IscrizioneREA : IElementoXml
    {
        public string Ufficio { get; set; }
        public string NumeroREA { get; set; }
        public decimal? CapitaleSociale { get; set; }
        /// <summary>SU (socio unico) or SM (più soci).</summary>
        public string SocioUnico { get; set; }
        /// <summary>LS (in liquidazione) or LN (non in liquidazione).</summary>
        public string StatoLiquidazione { get; set; }

        XElement IElementoXml.Scrivi(string nome) =>
            XmlFE.Gruppo(nome,
                XmlFE.Testo("Ufficio", Ufficio),
                XmlFE.Testo("NumeroREA", NumeroREA),
                XmlFE.Importo2("CapitaleSociale", CapitaleSociale),
                XmlFE.Testo("SocioUnico", SocioUnico),
                XmlFE.Testo("StatoLiquidazione", StatoLiquidazione));

        void IElementoXml.Leggi(XElement e)
        {
            Ufficio = XmlFE.LeggiTesto(e, "Ufficio");
            NumeroREA = XmlFE.LeggiTesto(e, "NumeroREA");
            CapitaleSociale = XmlFE.LeggiDecimale(e, "CapitaleSociale");
            SocioUnico = XmlFE.LeggiTesto(e, "SocioUnico");
            StatoLiquidazione = XmlFE.LeggiTesto(e, "StatoLiquidazione");
        }
    }

    /// <summary>
    /// The library's Contatti also holds Telefono and Fax. This stub keeps only Email, so the other
    /// two are lost when a file is read back.
    /// </summary>
    public class Contatti : IElementoXml
    {
        public string Email { get; set; }

        XElement IElementoXml.Scrivi(string nome) => XmlFE.Gruppo(nome, XmlFE.Testo("Email", Email));
        void IElementoXml.Leggi(XElement e) => Email = XmlFE.LeggiTesto(e, "Email");
    }
}

namespace FatturaElettronica.Ordinaria.FatturaElettronicaHeader.CessionarioCommittente
{
    /// <summary>
    /// The library's CessionarioCommittente also has StabileOrganizzazione and
    /// RappresentanteFiscale. This stub omits both.
    /// </summary>
    public class CessionarioCommittente : IElementoXml
    {
        public DatiAnagrafici DatiAnagrafici { get; set; } = new DatiAnagrafici();
        public Sede Sede { get; set; } = new Sede();

        XElement IElementoXml.Scrivi(string nome) =>
            XmlFE.Gruppo(nome, XmlFE.Gruppo("DatiAnagrafici", DatiAnagrafici), XmlFE.Gruppo("Sede", Sede));

        void IElementoXml.Leggi(XElement e)
        {
            XmlFE.LeggiGruppo(e, "DatiAnagrafici", DatiAnagrafici);
            XmlFE.LeggiGruppo(e, "Sede", Sede);
        }
    }
}
