// Stand-in for the FatturaElettronica library (not served by any registry here), written from the callers
// (GenerateFile.cs, ImportXMLOnPrimaNota.cs): blocks shared by several parts of the FatturaPA document.
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using FatturaElettronica.Core;

namespace FatturaElettronica.Common
{
    public class IdFiscaleIVA : IElementoXml
    {
        public string IdPaese { get; set; }
        public string IdCodice { get; set; }

        XElement IElementoXml.Scrivi(string nome) =>
            XmlFE.Gruppo(nome, XmlFE.Testo("IdPaese", IdPaese), XmlFE.Testo("IdCodice", IdCodice));

        void IElementoXml.Leggi(XElement e)
        {
            IdPaese = XmlFE.LeggiTesto(e, "IdPaese");
            IdCodice = XmlFE.LeggiTesto(e, "IdCodice");
        }
    }

    /// <summary>Denominazione for companies, Nome and Cognome for persons.</summary>
    public class Anagrafica : IElementoXml
    {
        /// <summary>
        /// The library's Anagrafica also has Titolo. This stub has no Titolo, so Leggi drops it and
        /// Scrivi never writes it.
        /// </summary>
        public string Denominazione { get; set; }
        public string Nome { get; set; }
        public string Cognome { get; set; }
        public string CodEORI { get; set; }

        /// <summary>Cognome and Nome joined by a space (not an element of the format).</summary>
        public string CognomeNome => ((Cognome ?? "") + " " + (Nome ?? "")).Trim();

        XElement IElementoXml.Scrivi(string nome) =>
            XmlFE.Gruppo(nome,
                XmlFE.Testo("Denominazione", Denominazione),
                XmlFE.Testo("Nome", Nome),
                XmlFE.Testo("Cognome", Cognome),
                XmlFE.Testo("CodEORI", CodEORI));

        void IElementoXml.Leggi(XElement e)
        {
            Denominazione = XmlFE.LeggiTesto(e, "Denominazione");
            Nome = XmlFE.LeggiTesto(e, "Nome");
            Cognome = XmlFE.LeggiTesto(e, "Cognome");
            CodEORI = XmlFE.LeggiTesto(e, "CodEORI");
        }
    }

    public class DatiAnagrafici : IElementoXml
    {
        public IdFiscaleIVA IdFiscaleIVA { get; set; } = new IdFiscaleIVA();
        public string CodiceFiscale { get; set; }
        public Anagrafica Anagrafica { get; set; } = new Anagrafica();

        internal virtual IEnumerable<XElement> Contenuto()
        {
            yield return XmlFE.Gruppo("IdFiscaleIVA", IdFiscaleIVA);
            yield return XmlFE.Testo("CodiceFiscale", CodiceFiscale);
            yield return XmlFE.Gruppo("Anagrafica", Anagrafica);
        }

        internal virtual void Leggi(XElement e)
        {
            XmlFE.LeggiGruppo(e, "IdFiscaleIVA", IdFiscaleIVA);
            CodiceFiscale = XmlFE.LeggiTesto(e, "CodiceFiscale");
            XmlFE.LeggiGruppo(e, "Anagrafica", Anagrafica);
        }

        XElement IElementoXml.Scrivi(string nome) => XmlFE.Gruppo(nome, Contenuto());
        void IElementoXml.Leggi(XElement e) => Leggi(e);
    }

    /// <summary>Address block (Sede) of the parties.</summary>
    public class Sede : IElementoXml
    {
        /// <summary>
        /// The library's Sede also has NumeroCivico. This stub has none, so a street number given
        /// in its own element is lost on reading.
        /// </summary>
        public string Indirizzo { get; set; }
        public string CAP { get; set; }
        public string Comune { get; set; }
        public string Provincia { get; set; }
        public string Nazione { get; set; }

        XElement IElementoXml.Scrivi(string nome) =>
            XmlFE.Gruppo(nome,
                XmlFE.Testo("Indirizzo", Indirizzo),
                XmlFE.Testo("CAP", CAP),
                XmlFE.Testo("Comune", Comune),
                XmlFE.Testo("Provincia", Provincia),
                XmlFE.Testo("Nazione", Nazione));

        void IElementoXml.Leggi(XElement e)
        {
            Indirizzo = XmlFE.LeggiTesto(e, "Indirizzo");
            CAP = XmlFE.LeggiTesto(e, "CAP");
            Comune = XmlFE.LeggiTesto(e, "Comune");
            Provincia = XmlFE.LeggiTesto(e, "Provincia");
            Nazione = XmlFE.LeggiTesto(e, "Nazione");
        }
    }

    /// <summary>Discount (SC) or surcharge (MG), as a percentage or an amount.</summary>
    public class ScontoMaggiorazione : IElementoXml
    {
        public string Tipo { get; set; }
        public decimal? Percentuale { get; set; }
        public decimal? Importo { get; set; }

        XElement IElementoXml.Scrivi(string nome) =>
            XmlFE.Gruppo(nome,
                XmlFE.Testo("Tipo", Tipo),
                XmlFE.Importo2("Percentuale", Percentuale),
                XmlFE.Importo8("Importo", Importo));

        void IElementoXml.Leggi(XElement e)
        {
            Tipo = XmlFE.LeggiTesto(e, "Tipo");
            Percentuale = XmlFE.LeggiDecimale(e, "Percentuale");
            Importo = XmlFE.LeggiDecimale(e, "Importo");
        }
    }

    /// <summary>Reference to a related document (order, linked invoice).</summary>
    public class DatiDocumento : IElementoXml
    {
        /// <summary>
        /// The library's DatiDocumento also has RiferimentoNumeroLinea and NumItem. This stub has
        /// neither, so those elements of orders and linked invoices are dropped.
        /// </summary>
        public string IdDocumento { get; set; }
        public DateTime? Data { get; set; }
        public string CodiceCommessaConvenzione { get; set; }
        public string CodiceCUP { get; set; }
        public string CodiceCIG { get; set; }

        XElement IElementoXml.Scrivi(string nome) =>
            XmlFE.Gruppo(nome,
                XmlFE.Testo("IdDocumento", IdDocumento),
                XmlFE.Data("Data", Data),
                XmlFE.Testo("CodiceCommessaConvenzione", CodiceCommessaConvenzione),
                XmlFE.Testo("CodiceCUP", CodiceCUP),
                XmlFE.Testo("CodiceCIG", CodiceCIG));

        void IElementoXml.Leggi(XElement e)
        {
            IdDocumento = XmlFE.LeggiTesto(e, "IdDocumento");
            Data = XmlFE.LeggiData(e, "Data");
            CodiceCommessaConvenzione = XmlFE.LeggiTesto(e, "CodiceCommessaConvenzione");
            CodiceCUP = XmlFE.LeggiTesto(e, "CodiceCUP");
            CodiceCIG = XmlFE.LeggiTesto(e, "CodiceCIG");
        }
    }
}
