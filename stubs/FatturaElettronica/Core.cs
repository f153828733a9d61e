// Stand-in for the FatturaElettronica library (not served by any registry here), written from the callers
// (GenerateFile.cs, ImportXMLOnPrimaNota.cs): root namespace, serialization base, XML helpers, defaults.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace FatturaElettronica.Core
{
    /// <summary>
    /// Reads and writes a whole FatturaPA 1.2 document. Derived classes build and read the root element.
    /// </summary>
    public abstract class DocumentoFatturaPA
    {
        internal abstract XElement ScriviRadice();
        internal abstract void LeggiRadice(XElement radice);

        /// <summary>Writes the document, with its XML declaration, into the writer.</summary>
        public void WriteXml(XmlWriter w)
        {
            if (w == null) throw new ArgumentNullException(nameof(w));
            w.WriteStartDocument();
            ScriviRadice().WriteTo(w);
            w.WriteEndDocument();
        }

        /// <summary>
        /// Reads the document from the reader's current or next element, whatever the root prefix.
        /// </summary>
        public void ReadXml(XmlReader r)
        {
            if (r == null) throw new ArgumentNullException(nameof(r));
            LeggiRadice(XElement.Load(r, LoadOptions.None));
        }
    }

    /// <summary>An object that is one FatturaPA element with child elements.</summary>
    internal interface IElementoXml
    {
        /// <summary>The element, or null when nothing in it has a value.</summary>
        XElement Scrivi(string nome);
        void Leggi(XElement e);
    }

    /// <summary>Writing and reading of single values in the format's notation (culture invariant).</summary>
    internal static class XmlFE
    {
        internal const string NamespaceFattura = "http://ivaservizi.agenziaentrate.gov.it/docs/xsd/fatture/v1.2";

        // ---- scrittura ----

        internal static XElement Gruppo(string nome, params object[] contenuto)
        {
            var e = new XElement(nome, contenuto);
            return e.HasElements ? e : null;
        }

        internal static XElement Gruppo(string nome, IElementoXml x) => x?.Scrivi(nome);

        internal static IEnumerable<XElement> Lista(string nome, IEnumerable<IElementoXml> lista) =>
            (lista ?? Enumerable.Empty<IElementoXml>()).Select(x => x?.Scrivi(nome)).Where(x => x != null).ToList();

        internal static IEnumerable<XElement> Lista(string nome, IEnumerable<string> lista) =>
            (lista ?? Enumerable.Empty<string>()).Where(s => !string.IsNullOrEmpty(s)).Select(s => new XElement(nome, s)).ToList();

        internal static IEnumerable<XElement> Lista(string nome, IEnumerable<int> lista) =>
            (lista ?? Enumerable.Empty<int>()).Select(i => Intero(nome, i)).ToList();

        internal static XElement Testo(string nome, string valore) =>
            string.IsNullOrEmpty(valore) ? null : new XElement(nome, valore);

        internal static XElement Intero(string nome, int? valore) =>
            valore == null ? null : new XElement(nome, valore.Value.ToString(CultureInfo.InvariantCulture));

        /// <summary>Amounts and rates with exactly two decimals, e.g. 1220.00.</summary>
        internal static XElement Importo2(string nome, decimal? valore) =>
            valore == null ? null : new XElement(nome, Formatta(valore.Value, 2, "0.00"));

        /// <summary>Quantities and prices: at least two decimals, at most eight, e.g. 3.33333333.</summary>
        internal static XElement Importo8(string nome, decimal? valore) =>
            valore == null ? null : new XElement(nome, Formatta(valore.Value, 8, "0.00######"));

        internal static XElement Data(string nome, DateTime? valore) =>
            valore == null ? null : new XElement(nome, valore.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));

        private static string Formatta(decimal v, int decimali, string formato)
        {
            v = Math.Round(v, decimali, MidpointRounding.AwayFromZero);
            if (v == 0) v = 0m; // niente "-0.00"
            return v.ToString(formato, CultureInfo.InvariantCulture);
        }

        // ---- lettura ----

        internal static XElement Figlio(XElement e, string nome) =>
            e?.Elements().FirstOrDefault(x => x.Name.LocalName == nome);

        internal static IEnumerable<XElement> Figli(XElement e, string nome) =>
            e == null ? Enumerable.Empty<XElement>() : e.Elements().Where(x => x.Name.LocalName == nome);

        internal static string LeggiTesto(XElement e, string nome) => Figlio(e, nome)?.Value.Trim();

        internal static decimal? LeggiDecimale(XElement e, string nome)
        {
            string s = LeggiTesto(e, nome);
            if (string.IsNullOrEmpty(s)) return null;
            if (!decimal.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal d))
                throw new XmlException($"Valore numerico non valido in {nome}: '{s}'");
            return d;
        }

        internal static int? LeggiIntero(XElement e, string nome) => LeggiIntero(Figlio(e, nome));

        internal static int? LeggiIntero(XElement x)
        {
            string s = x?.Value.Trim();
            if (string.IsNullOrEmpty(s)) return null;
            if (!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i))
                throw new XmlException($"Valore intero non valido in {x.Name.LocalName}: '{s}'");
            return i;
        }

        /// <summary>xs:date; a time-zone suffix or a time part is ignored.</summary>
        internal static DateTime? LeggiData(XElement e, string nome)
        {
            string s = LeggiTesto(e, nome);
            if (string.IsNullOrEmpty(s)) return null;
            if (s.Length < 10 || !DateTime.TryParseExact(s.Substring(0, 10), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d))
                throw new XmlException($"Data non valida in {nome}: '{s}'");
            return d;
        }

        /// <summary>Fills an existing object from the child element, when there is one.</summary>
        internal static void LeggiGruppo(XElement e, string nome, IElementoXml destinazione)
        {
            var x = Figlio(e, nome);
            if (x != null && destinazione != null) destinazione.Leggi(x);
        }

        internal static void LeggiLista<T>(XElement e, string nome, List<T> lista) where T : IElementoXml, new()
        {
            foreach (var x in Figli(e, nome))
            {
                var t = new T();
                t.Leggi(x);
                lista.Add(t);
            }
        }

        /// <summary>True when the object would be written, i.e. some value in it is set.</summary>
        internal static bool HaContenuto(IElementoXml x) => x?.Scrivi("x") != null;
    }
}

namespace FatturaElettronica.Defaults
{
    /// <summary>
    /// Transmission defaults: FPA12 for the public administration, FPR12 for private parties.
    /// </summary>
    public sealed class Instance
    {
        public static Instance PubblicaAmministrazione { get; } = new Instance("FPA12", "999999");
        public static Instance Privati { get; } = new Instance("FPR12", "0000000");

        internal string FormatoTrasmissione { get; }
        internal string CodiceDestinatario { get; }

        private Instance(string formato, string codiceDestinatario)
        {
            FormatoTrasmissione = formato;
            CodiceDestinatario = codiceDestinatario;
        }
    }
}
