/*
 * Tests for TraduttoreErroriFE, which turns FluentValidation failures on an electronic invoice
 * into one readable result line by looking them up in an ErroriFE.json catalogue. Each test writes
 * a small catalogue into a fresh temp folder and builds failures with a property path, error code
 * and attempted value. It then checks the text that ComponiEsito returns, optionally passing the
 * sample invoice passiva.xml so that entries can read its fields. Together the tests pin down
 * entry matching order, placeholder filling, the summary for several errors, the fallback when the
 * catalogue cannot be used, and the loading of the shipped catalogue.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using FatturaElettronica.Ordinaria;
using FluentValidation.Results;
using Xunit;

namespace LanraTec.Tests
{
    /// <summary>The validation errors turned into readable text by the ErroriFE.json catalogue.</summary>
    public class TraduttoreErroriTests
    {
        private const string Quantita = "FatturaElettronicaBody[0].DatiBeniServizi.DettaglioLinee[0].Quantita";
        private const string Formato = "FatturaElettronicaHeader.DatiTrasmissione.FormatoTrasmissione";

        /// <summary>A catalogue file with these entries (JSON objects) and schema version.</summary>
        private static string Catalogo(string voci, int versione = TraduttoreErroriFE.VersioneSchemaSupportata, string luoghi = "")
        {
            string path = Path.Combine(StandIn.TempDir(), "ErroriFE.json");
            // The JSON is built by hand and the entry text is pasted unchanged inside the voci
            // array, so callers must pass already-escaped JSON objects separated by commas.
            File.WriteAllText(path, "{\"versioneSchema\":" + versione + ",\"luoghi\":[" + luoghi + "],\"voci\":[" + voci + "]}");
            return path;
        }

        private static ValidationFailure Errore(string proprieta, string codice, object valore, string messaggio = "non valido") =>
            new ValidationFailure(proprieta, messaggio, valore) { ErrorCode = codice };

        private static FatturaOrdinaria Fattura()
        {
            var f = new FatturaOrdinaria();
            using (var r = XmlReader.Create(StandIn.Data("passiva.xml"), new XmlReaderSettings { IgnoreWhitespace = true }))
                f.ReadXml(r);
            return f;
        }

        [Fact]
        public void La_prima_voce_che_corrisponde_per_codice_proprieta_valore_e_condizione_vince()
        {
            string catalogo = Catalogo(
                "{\"id\":\"PA\",\"codici\":[\"aliquota\"],\"quando\":[{\"campo\":\"" + Formato + "\",\"regex\":\"^FPA12$\"}],\"problema\":\"p\"}," +
                "{\"id\":\"ZERO\",\"codici\":[\"ALIQUOTA\"],\"valore\":\"^0\",\"problema\":\"p\"}," +
                "{\"id\":\"ALIQ\",\"codici\":[\"Aliquota\"],\"problema\":\"p\"}," +
                "{\"id\":\"NAT-PRIV\",\"proprieta\":\"\\\\.Natura$\",\"quando\":[{\"campo\":\"" + Formato + "\",\"regex\":\"^FPR12$\"}],\"problema\":\"p\"}," +
                "{\"id\":\"NAT\",\"proprieta\":\"\\\\.Natura$\",\"problema\":\"p\"}");
            var fattura = Fattura();
            Func<ValidationFailure, object, string> voce = (e, f) => TraduttoreErroriFE.ComponiEsito(new[] { e }, f, catalogo);

            // PA needs FormatoTrasmissione FPA12, which the sample invoice does not have, so the
            // lowercase code falls through to ZERO. Its uppercase code still matches, and its
            // value pattern ^0 matches "0.00".
            Assert.EndsWith("; voce ZERO]", voce(Errore("X.AliquotaIVA", "aliquota", "0.00"), fattura));
            // With "22.00" the ^0 pattern fails, so ALIQ is the first entry left.
            Assert.EndsWith("; voce ALIQ]", voce(Errore("X.AliquotaIVA", "Aliquota", "22.00"), fattura));
            // Natura entries match on the property path instead of a code. The sample invoice's
            // format is FPR12, so NAT-PRIV wins; with no invoice its condition cannot hold, so NAT
            // is used.
            Assert.EndsWith("; voce NAT-PRIV]", voce(Errore("X.Natura", "Altro", "N9"), fattura));
            Assert.EndsWith("; voce NAT]", voce(Errore("X.Natura", "Altro", "N9"), null));
            // No entry matches X.Prezzo, so the base text is kept: property, quoted value, message
            // and code in brackets.
            Assert.Equal("Errore produzione fattura X.Prezzo = \"1\": non valido [Altro]", voce(Errore("X.Prezzo", "Altro", 1), fattura));
        }

        [Fact]
        public void I_segnaposto_riportano_valore_riga_campo_dati_della_fattura_e_spazi_visibili()
        {
            string catalogo = Catalogo("{\"id\":\"Q\",\"codici\":[\"QuantitaValidator\"],\"dove\":\"Riga {riga}, campo {campo}\"," +
                "\"problema\":\"{valore} per {elemento:Descrizione} della fattura {fattura:FatturaElettronicaBody[0].DatiGenerali.DatiGeneraliDocumento.Numero}: {messaggio}.\"," +
                "\"ammesso\":\"numeri.\",\"correzione\":\"Vedi {altro}.\"}");

            // The attempted value has a leading space, which shows as · in the output together
            // with the trailing legend.
            string esito = TraduttoreErroriFE.ComponiEsito(new[] { Errore(Quantita, "QuantitaValidator", " 10", "deve essere positivo") }, Fattura(), catalogo);

            // Traced: index [0] gives Riga 1, and campo is the last path segment.
            // {elemento:Descrizione} reads the sibling field of that line, {fattura:...} reads the
            // invoice number, and the unknown {altro} is left as written. The code
            // QuantitaValidator shows in the tag as Quantita.
            Assert.Equal("Errore produzione fattura Riga 1, campo Quantita: \"·10\" per \"Viti·autofilettanti·4x40·(conf.·500)\" della fattura \"118/A\": deve essere positivo." +
                " Ammesso: numeri. Vedi {altro}. (· = spazio) [Quantita; voce Q]", esito);
        }

        [Fact]
        public void Il_riassunto_viene_dalla_prima_voce_che_lo_ha_e_conta_gli_altri_errori()
        {
            string catalogo = Catalogo("{\"id\":\"R\",\"codici\":[\"R\"],\"problema\":\"problema {valore}\",\"riassunto\":\"riassunto {valore}\"}",
                luoghi: "{\"id\":\"L\",\"proprieta\":\"DettaglioLinee\",\"testo\":\"Riga {riga}\"}");
            var semplice = Errore("A", "C", null);
            // The same failure object appears twice, but the expected detail lists it once, so
            // only three errors are numbered.
            var errori = new[] { semplice, Errore("B", "R", "x"), semplice, Errore(Quantita, "C", "y") };

            // The summary comes from R, the only entry that has one, and counts the other two
            // errors. The DettaglioLinee place entry replaces the Quantita path with Riga 1, and a
            // null value prints as (vuoto).
            Assert.Equal("Errore produzione fattura: riassunto \"x\" + 2 altri errori. Dettaglio: 1) A = (vuoto): non valido [C]" +
                " | 2) problema \"x\" [R; voce R] | 3) Riga 1 = \"y\": non valido [C]", TraduttoreErroriFE.ComponiEsito(errori, null, catalogo));
            // With only one other error, the count uses the singular form.
            Assert.StartsWith("Errore produzione fattura: riassunto \"x\" + 1 altro errore. Dettaglio: 1) ",
                TraduttoreErroriFE.ComponiEsito(new[] { semplice, errori[1] }, null, catalogo));
        }

        /// <summary>
        /// A missing file adds no note. Text that is not JSON adds a note naming the error type,
        /// and a schema version other than the supported one adds a note quoting that version.
        /// </summary>
        [Theory]
        [InlineData(null, "")]
        [InlineData("non è json", @" \| \(suggerimenti non disponibili: ErroriFE\.json non leggibile \(\w+\)\)")]
        [InlineData("{\"versioneSchema\":2,\"voci\":[{\"id\":\"V\",\"codici\":[\"C\"],\"problema\":\"p\"}]}", @" \| \(suggerimenti non disponibili: ErroriFE\.json con versioneSchema 2 non supportata\)")]
        public void Senza_catalogo_leggibile_resta_il_messaggio_base_con_il_motivo(string contenuto, string nota)
        {
            string path = Path.Combine(StandIn.TempDir(), "ErroriFE.json");
            if (contenuto != null) File.WriteAllText(path, contenuto);

            string esito = TraduttoreErroriFE.ComponiEsito(new[] { Errore("P", "C", "v") }, null, path);

            // The base message is escaped while the expected note stays a regex, so the whole
            // result must match exactly.
            Assert.Matches("^" + Regex.Escape("Errore produzione fattura P = \"v\": non valido [C]") + nota + "$", esito);
        }

        [Fact]
        public void Una_voce_senza_problema_viene_scartata_e_il_catalogo_fornito_si_legge_tutto()
        {
            string catalogo = Catalogo("{\"id\":\"VUOTA\",\"codici\":[\"C\"]},{\"id\":\"BUONA\",\"codici\":[\"C\"],\"problema\":\"p\"}");

            Assert.EndsWith("; voce BUONA]", TraduttoreErroriFE.ComponiEsito(new[] { Errore("P", "C", "v") }, null, catalogo));
            // An entry without problema is skipped during matching and recorded in Scartate under
            // its id.
            Assert.Equal("voce VUOTA: problema mancante", Assert.Single(TraduttoreErroriFE.CaricaCatalogo(catalogo).Scartate));

            // The shipped file, copied beside LanraTec.dll into the test output folder.
            var fornito = TraduttoreErroriFE.CaricaCatalogo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, TraduttoreErroriFE.NomeCatalogo));
            // The shipped catalogue must load with no problem, no discarded entries and at least
            // one entry.
            Assert.Null(fornito.Problema);
            Assert.Empty(fornito.Scartate);
            Assert.NotEmpty(fornito.Voci);
        }
    }
}
