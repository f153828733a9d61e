// Stand-in for the FatturaElettronica library (not served by any registry here), written from the callers
// (GenerateFile.cs, ImportXMLOnPrimaNota.cs): FatturaElettronicaBody and its parts.
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using FatturaElettronica.Common;
using FatturaElettronica.Core;

namespace FatturaElettronica.Ordinaria.FatturaElettronicaBody
{
    /// <summary>
    /// Holds only DatiGenerali, DatiBeniServizi and DatiPagamento. The library's body also has
    /// DatiVeicoli and Allegati, which this stub neither reads nor writes, so the attachments of a
    /// read invoice are lost.
    /// </summary>
    public class FatturaElettronicaBody : IElementoXml
    {
        public DatiGenerali.DatiGenerali DatiGenerali { get; set; } = new DatiGenerali.DatiGenerali();
        public DatiBeniServizi.DatiBeniServizi DatiBeniServizi { get; set; } = new DatiBeniServizi.DatiBeniServizi();
        public List<DatiPagamento.DatiPagamento> DatiPagamento { get; set; } = new List<DatiPagamento.DatiPagamento>();

        XElement IElementoXml.Scrivi(string nome) =>
            XmlFE.Gruppo(nome,
                XmlFE.Gruppo("DatiGenerali", DatiGenerali),
                XmlFE.Gruppo("DatiBeniServizi", DatiBeniServizi),
                XmlFE.Lista("DatiPagamento", DatiPagamento));

        void IElementoXml.Leggi(XElement e)
        {
            XmlFE.LeggiGruppo(e, "DatiGenerali", DatiGenerali);
            XmlFE.LeggiGruppo(e, "DatiBeniServizi", DatiBeniServizi);
            XmlFE.LeggiLista(e, "DatiPagamento", DatiPagamento);
        }
    }
}

namespace FatturaElettronica.Ordinaria.FatturaElettronicaBody.DatiGenerali
{
    /// <summary>
    /// The library's DatiGenerali also has DatiContratto, DatiConvenzione, DatiRicezione, DatiSAL,
    /// DatiTrasporto and FatturaPrincipale. This stub has none of them, so Leggi skips those
    /// blocks.
    /// </summary>
    public class DatiGenerali : IElementoXml
    {
        public DatiGeneraliDocumento DatiGeneraliDocumento { get; set; } = new DatiGeneraliDocumento();
        public List<DatiOrdineAcquisto> DatiOrdineAcquisto { get; set; } = new List<DatiOrdineAcquisto>();
        public List<DatiFattureCollegate> DatiFattureCollegate { get; set; } = new List<DatiFattureCollegate>();
        public List<DatiDDT> DatiDDT { get; set; } = new List<DatiDDT>();

        XElement IElementoXml.Scrivi(string nome) =>
            XmlFE.Gruppo(nome,
                XmlFE.Gruppo("DatiGeneraliDocumento", DatiGeneraliDocumento),
                XmlFE.Lista("DatiOrdineAcquisto", DatiOrdineAcquisto),
                XmlFE.Lista("DatiFattureCollegate", DatiFattureCollegate),
                XmlFE.Lista("DatiDDT", DatiDDT));

        void IElementoXml.Leggi(XElement e)
        {
            XmlFE.LeggiGruppo(e, "DatiGeneraliDocumento", DatiGeneraliDocumento);
            XmlFE.LeggiLista(e, "DatiOrdineAcquisto", DatiOrdineAcquisto);
            XmlFE.LeggiLista(e, "DatiFattureCollegate", DatiFattureCollegate);
            XmlFE.LeggiLista(e, "DatiDDT", DatiDDT);
        }
    }

    /// <summary>
    /// Unlike the library, this class has no DatiCassaPrevidenziale, ScontoMaggiorazione or Art73,
    /// so those elements of a read document are dropped and are never written.
    /// </summary>
    public class DatiGeneraliDocumento : IElementoXml
    {
        public string TipoDocumento { get; set; }
        public string Divisa { get; set; }
        public DateTime Data { get; set; }
        public string Numero { get; set; }
        public List<DatiRitenuta> DatiRitenuta { get; set; } = new List<DatiRitenuta>();
        public DatiBollo DatiBollo { get; set; } = new DatiBollo();
        public decimal? ImportoTotaleDocumento { get; set; }
        public decimal? Arrotondamento { get; set; }
        public List<string> Causale { get; set; } = new List<string>();

        XElement IElementoXml.Scrivi(string nome) =>
            XmlFE.Gruppo(nome,
                XmlFE.Testo("TipoDocumento", TipoDocumento),
                XmlFE.Testo("Divisa", Divisa),
                XmlFE.Data("Data", Data),
                XmlFE.Testo("Numero", Numero),
                XmlFE.Lista("DatiRitenuta", DatiRitenuta),
                XmlFE.Gruppo("DatiBollo", DatiBollo),
                XmlFE.Importo2("ImportoTotaleDocumento", ImportoTotaleDocumento),
                XmlFE.Importo2("Arrotondamento", Arrotondamento),
                XmlFE.Lista("Causale", Causale));

        void IElementoXml.Leggi(XElement e)
        {
            TipoDocumento = XmlFE.LeggiTesto(e, "TipoDocumento");
            Divisa = XmlFE.LeggiTesto(e, "Divisa");
            Data = XmlFE.LeggiData(e, "Data") ?? default(DateTime);
            Numero = XmlFE.LeggiTesto(e, "Numero");
            XmlFE.LeggiLista(e, "DatiRitenuta", DatiRitenuta);
            XmlFE.LeggiGruppo(e, "DatiBollo", DatiBollo);
            ImportoTotaleDocumento = XmlFE.LeggiDecimale(e, "ImportoTotaleDocumento");
            Arrotondamento = XmlFE.LeggiDecimale(e, "Arrotondamento");
            foreach (var c in XmlFE.Figli(e, "Causale")) Causale.Add(c.Value);
        }
    }

    public class DatiRitenuta : IElementoXml
    {
        public string TipoRitenuta { get; set; }
        public decimal ImportoRitenuta { get; set; }
        public decimal AliquotaRitenuta { get; set; }
        public string CausalePagamento { get; set; }

        XElement IElementoXml.Scrivi(string nome) =>
            XmlFE.Gruppo(nome,
                XmlFE.Testo("TipoRitenuta", TipoRitenuta),
                XmlFE.Importo2("ImportoRitenuta", ImportoRitenuta),
                XmlFE.Importo2("AliquotaRitenuta", AliquotaRitenuta),
                XmlFE.Testo("CausalePagamento", CausalePagamento));

        void IElementoXml.Leggi(XElement e)
        {
            TipoRitenuta = XmlFE.LeggiTesto(e, "TipoRitenuta");
            ImportoRitenuta = XmlFE.LeggiDecimale(e, "ImportoRitenuta") ?? 0;
            AliquotaRitenuta = XmlFE.LeggiDecimale(e, "AliquotaRitenuta") ?? 0;
            CausalePagamento = XmlFE.LeggiTesto(e, "CausalePagamento");
        }
    }

    public class DatiBollo : IElementoXml
    {
        /// <summary>"SI" when the stamp duty is paid virtually.</summary>
        public string BolloVirtuale { get; set; }
        public decimal? ImportoBollo { get; set; }

        XElement IElementoXml.Scrivi(string nome) =>
            XmlFE.Gruppo(nome, XmlFE.Testo("BolloVirtuale", BolloVirtuale), XmlFE.Importo2("ImportoBollo", ImportoBollo));

        void IElementoXml.Leggi(XElement e)
        {
            BolloVirtuale = XmlFE.LeggiTesto(e, "BolloVirtuale");
            ImportoBollo = XmlFE.LeggiDecimale(e, "ImportoBollo");
        }
    }

    public class DatiOrdineAcquisto : DatiDocumento { }

    public class DatiFattureCollegate : DatiDocumento { }

    public class DatiDDT : IElementoXml
    {
        public string NumeroDDT { get; set; }
        public DateTime DataDDT { get; set; }
        public List<int> RiferimentoNumeroLinea { get; set; } = new List<int>();

        XElement IElementoXml.Scrivi(string nome) =>
            XmlFE.Gruppo(nome,
                XmlFE.Testo("NumeroDDT", NumeroDDT),
                XmlFE.Data("DataDDT", DataDDT),
                XmlFE.Lista("RiferimentoNumeroLinea", RiferimentoNumeroLinea));

        void IElementoXml.Leggi(XElement e)
        {
            NumeroDDT = XmlFE.LeggiTesto(e, "NumeroDDT");
            DataDDT = XmlFE.LeggiData(e, "DataDDT") ?? default(DateTime);
            foreach (var x in XmlFE.Figli(e, "RiferimentoNumeroLinea"))
            {
                int? n = XmlFE.LeggiIntero(x);
                if (n != null) RiferimentoNumeroLinea.Add(n.Value);
            }
        }
    }
}

namespace FatturaElettronica.Ordinaria.FatturaElettronicaBody.DatiBeniServizi
{
    public class DatiBeniServizi : IElementoXml
    {
        public List<DettaglioLinee> DettaglioLinee { get; set; } = new List<DettaglioLinee>();
        public List<DatiRiepilogo> DatiRiepilogo { get; set; } = new List<DatiRiepilogo>();

        XElement IElementoXml.Scrivi(string nome) =>
            XmlFE.Gruppo(nome, XmlFE.Lista("DettaglioLinee", DettaglioLinee), XmlFE.Lista("DatiRiepilogo", DatiRiepilogo));

        void IElementoXml.Leggi(XElement e)
        {
            XmlFE.LeggiLista(e, "DettaglioLinee", DettaglioLinee);
            XmlFE.LeggiLista(e, "DatiRiepilogo", DatiRiepilogo);
        }
    }

    public class DettaglioLinee : IElementoXml
    {
        public int NumeroLinea { get; set; }
        public string TipoCessionePrestazione { get; set; }
        public List<CodiceArticolo> CodiceArticolo { get; set; } = new List<CodiceArticolo>();
        public string Descrizione { get; set; }
        public decimal? Quantita { get; set; }
        public string UnitaMisura { get; set; }
        public DateTime? DataInizioPeriodo { get; set; }
        public DateTime? DataFinePeriodo { get; set; }
        public decimal PrezzoUnitario { get; set; }
        public List<ScontoMaggiorazione> ScontoMaggiorazione { get; set; } = new List<ScontoMaggiorazione>();
        public decimal PrezzoTotale { get; set; }
        public decimal AliquotaIVA { get; set; }
        public string Ritenuta { get; set; }
        public string Natura { get; set; }
        public string RiferimentoAmministrazione { get; set; }
        public List<AltriDatiGestionali> AltriDatiGestionali { get; set; } = new List<AltriDatiGestionali>();

        XElement IElementoXml.Scrivi(string nome) =>
            XmlFE.Gruppo(nome,
                XmlFE.Intero("NumeroLinea", NumeroLinea),
                XmlFE.Testo("TipoCessionePrestazione", TipoCessionePrestazione),
                XmlFE.Lista("CodiceArticolo", CodiceArticolo),
                XmlFE.Testo("Descrizione", Descrizione),
                XmlFE.Importo8("Quantita", Quantita),
                XmlFE.Testo("UnitaMisura", UnitaMisura),
                XmlFE.Data("DataInizioPeriodo", DataInizioPeriodo),
                XmlFE.Data("DataFinePeriodo", DataFinePeriodo),
                XmlFE.Importo8("PrezzoUnitario", PrezzoUnitario),
                XmlFE.Lista("ScontoMaggiorazione", ScontoMaggiorazione),
                XmlFE.Importo8("PrezzoTotale", PrezzoTotale),
                XmlFE.Importo2("AliquotaIVA", AliquotaIVA),
                XmlFE.Testo("Ritenuta", Ritenuta),
                XmlFE.Testo("Natura", Natura),
                XmlFE.Testo("RiferimentoAmministrazione", RiferimentoAmministrazione),
                XmlFE.Lista("AltriDatiGestionali", AltriDatiGestionali));

        void IElementoXml.Leggi(XElement e)
        {
            NumeroLinea = XmlFE.LeggiIntero(e, "NumeroLinea") ?? 0;
            TipoCessionePrestazione = XmlFE.LeggiTesto(e, "TipoCessionePrestazione");
            XmlFE.LeggiLista(e, "CodiceArticolo", CodiceArticolo);
            Descrizione = XmlFE.LeggiTesto(e, "Descrizione");
            Quantita = XmlFE.LeggiDecimale(e, "Quantita");
            UnitaMisura = XmlFE.LeggiTesto(e, "UnitaMisura");
            DataInizioPeriodo = XmlFE.LeggiData(e, "DataInizioPeriodo");
            DataFinePeriodo = XmlFE.LeggiData(e, "DataFinePeriodo");
            PrezzoUnitario = XmlFE.LeggiDecimale(e, "PrezzoUnitario") ?? 0;
            XmlFE.LeggiLista(e, "ScontoMaggiorazione", ScontoMaggiorazione);
            PrezzoTotale = XmlFE.LeggiDecimale(e, "PrezzoTotale") ?? 0;
            AliquotaIVA = XmlFE.LeggiDecimale(e, "AliquotaIVA") ?? 0;
            Ritenuta = XmlFE.LeggiTesto(e, "Ritenuta");
            Natura = XmlFE.LeggiTesto(e, "Natura");
            RiferimentoAmministrazione = XmlFE.LeggiTesto(e, "RiferimentoAmministrazione");
            XmlFE.LeggiLista(e, "AltriDatiGestionali", AltriDatiGestionali);
        }
    }

    public class CodiceArticolo : IElementoXml
    {
        public string CodiceTipo { get; set; }
        public string CodiceValore { get; set; }

        XElement IElementoXml.Scrivi(string nome) =>
            XmlFE.Gruppo(nome, XmlFE.Testo("CodiceTipo", CodiceTipo), XmlFE.Testo("CodiceValore", CodiceValore));

        void IElementoXml.Leggi(XElement e)
        {
            CodiceTipo = XmlFE.LeggiTesto(e, "CodiceTipo");
            CodiceValore = XmlFE.LeggiTesto(e, "CodiceValore");
        }
    }

    public class AltriDatiGestionali : IElementoXml
    {
        public string TipoDato { get; set; }
        public string RiferimentoTesto { get; set; }
        public decimal? RiferimentoNumero { get; set; }
        public DateTime? RiferimentoData { get; set; }

        XElement IElementoXml.Scrivi(string nome) =>
            XmlFE.Gruppo(nome,
                XmlFE.Testo("TipoDato", TipoDato),
                XmlFE.Testo("RiferimentoTesto", RiferimentoTesto),
                XmlFE.Importo8("RiferimentoNumero", RiferimentoNumero),
                XmlFE.Data("RiferimentoData", RiferimentoData));

        void IElementoXml.Leggi(XElement e)
        {
            TipoDato = XmlFE.LeggiTesto(e, "TipoDato");
            RiferimentoTesto = XmlFE.LeggiTesto(e, "RiferimentoTesto");
            RiferimentoNumero = XmlFE.LeggiDecimale(e, "RiferimentoNumero");
            RiferimentoData = XmlFE.LeggiData(e, "RiferimentoData");
        }
    }

    /// <summary>
    /// The library's DatiRiepilogo also carries SpeseAccessorie and Arrotondamento. This stub keeps
    /// neither.
    /// </summary>
    public class DatiRiepilogo : IElementoXml
    {
        public decimal AliquotaIVA { get; set; }
        public string Natura { get; set; }
        public decimal ImponibileImporto { get; set; }
        public decimal Imposta { get; set; }
        /// <summary>I (immediata), D (differita) or S (scissione dei pagamenti).</summary>
        public string EsigibilitaIVA { get; set; }
        public string RiferimentoNormativo { get; set; }

        XElement IElementoXml.Scrivi(string nome) =>
            XmlFE.Gruppo(nome,
                XmlFE.Importo2("AliquotaIVA", AliquotaIVA),
                XmlFE.Testo("Natura", Natura),
                XmlFE.Importo2("ImponibileImporto", ImponibileImporto),
                XmlFE.Importo2("Imposta", Imposta),
                XmlFE.Testo("EsigibilitaIVA", EsigibilitaIVA),
                XmlFE.Testo("RiferimentoNormativo", RiferimentoNormativo));

        void IElementoXml.Leggi(XElement e)
        {
            AliquotaIVA = XmlFE.LeggiDecimale(e, "AliquotaIVA") ?? 0;
            Natura = XmlFE.LeggiTesto(e, "Natura");
            ImponibileImporto = XmlFE.LeggiDecimale(e, "ImponibileImporto") ?? 0;
            Imposta = XmlFE.LeggiDecimale(e, "Imposta") ?? 0;
            EsigibilitaIVA = XmlFE.LeggiTesto(e, "EsigibilitaIVA");
            RiferimentoNormativo = XmlFE.LeggiTesto(e, "RiferimentoNormativo");
        }
    }
}

namespace FatturaElettronica.Ordinaria.FatturaElettronicaBody.DatiPagamento
{
    public class DatiPagamento : IElementoXml
    {
        public string CondizioniPagamento { get; set; }
        public List<DettaglioPagamento> DettaglioPagamento { get; set; } = new List<DettaglioPagamento>();

        XElement IElementoXml.Scrivi(string nome) =>
            XmlFE.Gruppo(nome, XmlFE.Testo("CondizioniPagamento", CondizioniPagamento), XmlFE.Lista("DettaglioPagamento", DettaglioPagamento));

        void IElementoXml.Leggi(XElement e)
        {
            CondizioniPagamento = XmlFE.LeggiTesto(e, "CondizioniPagamento");
            XmlFE.LeggiLista(e, "DettaglioPagamento", DettaglioPagamento);
        }
    }

    /// <summary>
    /// Keeps only four of the payment elements. The library's DettaglioPagamento also has
    /// Beneficiario, ABI, CAB, BIC and the other bank, term and penalty fields, which are dropped
    /// here.
    /// </summary>
    public class DettaglioPagamento : IElementoXml
    {
        public string ModalitaPagamento { get; set; }
        public DateTime? DataScadenzaPagamento { get; set; }
        public decimal ImportoPagamento { get; set; }
        public string IBAN { get; set; }

        XElement IElementoXml.Scrivi(string nome) =>
            XmlFE.Gruppo(nome,
                XmlFE.Testo("ModalitaPagamento", ModalitaPagamento),
                XmlFE.Data("DataScadenzaPagamento", DataScadenzaPagamento),
                XmlFE.Importo2("ImportoPagamento", ImportoPagamento),
                XmlFE.Testo("IBAN", IBAN));

        void IElementoXml.Leggi(XElement e)
        {
            ModalitaPagamento = XmlFE.LeggiTesto(e, "ModalitaPagamento");
            DataScadenzaPagamento = XmlFE.LeggiData(e, "DataScadenzaPagamento");
            ImportoPagamento = XmlFE.LeggiDecimale(e, "ImportoPagamento") ?? 0;
            IBAN = XmlFE.LeggiTesto(e, "IBAN");
        }
    }
}
