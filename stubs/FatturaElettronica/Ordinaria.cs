// Stand-in for the FatturaElettronica library (not served by any registry here), written from the callers
// (GenerateFile.cs, ImportXMLOnPrimaNota.cs): the ordinary invoice document (FatturaPA 1.2).
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Linq;
using FatturaElettronica.Core;
using FatturaElettronica.Defaults;

namespace FatturaElettronica.Ordinaria
{
    /// <summary>
    /// A FatturaPA 1.2 ordinary invoice: one header and one or more bodies. A fresh instance holds
    /// every sub-object the callers fill; empty ones are left out when written.
    /// </summary>
    public class FatturaOrdinaria : DocumentoFatturaPA
    {
        public FatturaElettronicaHeader.FatturaElettronicaHeader FatturaElettronicaHeader { get; set; } = new FatturaElettronicaHeader.FatturaElettronicaHeader();
        public List<FatturaElettronicaBody.FatturaElettronicaBody> FatturaElettronicaBody { get; set; } = new List<FatturaElettronicaBody.FatturaElettronicaBody>();

        /// <summary>
        /// New invoice with FormatoTrasmissione and the default CodiceDestinatario of the given
        /// defaults (FPA12 / FPR12).
        /// </summary>
        public static FatturaOrdinaria CreateInstance(Instance formato)
        {
            if (formato == null) throw new ArgumentNullException(nameof(formato));
            var f = new FatturaOrdinaria();
            f.FatturaElettronicaHeader.DatiTrasmissione.FormatoTrasmissione = formato.FormatoTrasmissione;
            f.FatturaElettronicaHeader.DatiTrasmissione.CodiceDestinatario = formato.CodiceDestinatario;
            return f;
        }

        internal override XElement ScriviRadice()
        {
            XNamespace ns = XmlFE.NamespaceFattura;
            string versione = FatturaElettronicaHeader?.DatiTrasmissione?.FormatoTrasmissione;
            return new XElement(ns + "FatturaElettronica",
                new XAttribute(XNamespace.Xmlns + "p", ns),
                string.IsNullOrEmpty(versione) ? null : new XAttribute("versione", versione),
                XmlFE.Gruppo("FatturaElettronicaHeader", FatturaElettronicaHeader),
                XmlFE.Lista("FatturaElettronicaBody", FatturaElettronicaBody));
        }

        internal override void LeggiRadice(XElement radice)
        {
            if (radice.Name.LocalName != "FatturaElettronica")
                throw new XmlException("Il documento non è una FatturaElettronica: elemento radice " + radice.Name.LocalName);

            FatturaElettronicaHeader = new FatturaElettronicaHeader.FatturaElettronicaHeader();
            FatturaElettronicaBody = new List<FatturaElettronicaBody.FatturaElettronicaBody>();
            XmlFE.LeggiGruppo(radice, "FatturaElettronicaHeader", FatturaElettronicaHeader);
            XmlFE.LeggiLista(radice, "FatturaElettronicaBody", FatturaElettronicaBody);
        }
    }
}
