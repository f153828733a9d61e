/*
 * Checks the invoice rules through two entry points: Genera calls GenerateFile directly and
 * inspects the in-memory FatturaResult, while Esporta goes through the export job and reads back
 * whatever file it wrote. Each test starts from a fresh database, seeds it with Dati and with
 * settings that switch generation modes, and then asserts on validity, the error list and fields
 * of the first invoice body. Tests that expect a blocked invoice use Esporta, because there the
 * failure shows up as a missing file and an error text instead of a result object.
 */
using System.IO;
using System.Linq;
using System.Xml;
using FatturaElettronica.Ordinaria;
using Xunit;

namespace LanraTec.Tests
{
    /// <summary>The rules GenerateFile applies when the export and send jobs build an invoice.</summary>
    public class GenerateFileTests
    {
        /// <summary>The internal call the export and send jobs make.</summary>
        private static FatturaResult Genera(Db db, long id = 1)
        {
            // The ref arguments must be assigned before the call. Their outputs are ignored here.
            string email = "", bollettario = "", path = "";
            bool sottoCartella = false;
            return new GenerateFile(db.ConnectionString).FatturaElettronica(id, ref email, ref sottoCartella, ref bollettario, ref path);
        }

        /// <summary>The export job's answer; the file it wrote (if any) is read back into <paramref name="fattura"/>.</summary>
        private static string Esporta(Db db, out FatturaOrdinaria fattura)
        {
            string path = Path.Combine(StandIn.TempDir(), "fattura.xml");
            string esito = new ComInterface().EsportaXMLFatturaElettronica(1, db.ConnectionString, path);
            // A null fattura means the job wrote no file, which is how the blocking tests
            // recognise a refused export.
            fattura = null;
            if (File.Exists(path))
            {
                fattura = new FatturaOrdinaria();
                using (var r = XmlReader.Create(path)) fattura.ReadXml(r);
            }
            return esito;
        }

        /// <summary>Invoice 1 to the customer: one line of 100.00 at 22% and one payment by bank transfer.</summary>
        private static void Fattura(Db db, double totIvato = 122.00, int causale = 1, int cliente = 7)
        {
            // 100.00 at 22% gives 22.00 VAT, so the default totIvato of 122.00 matches. The single
            // instalment always carries the full totIvato, converted to decimal, with tipologia 2.
            Dati.Testata(db, 1, totIvato, causale, cliente);
            Dati.Riga(db, 1, 1, 1, 100, "22");
            Dati.Scadenza(db, 1, 1, (decimal)totIvato, 2);
        }

        /// <summary>
        /// Only the first body is inspected, since every invoice seeded here has exactly one.
        /// </summary>
        private static FatturaElettronica.Ordinaria.FatturaElettronicaBody.FatturaElettronicaBody Corpo(FatturaResult r) =>
            r.FatturaClass.FatturaElettronicaBody[0];

        // ---- Numerazione ----

        [Theory]
        [InlineData("/", "{1}/{0}", null, null, "42/FE")]                                 // modello String.Format
        [InlineData("/", "%Numero%/%Sezionale%", null, null, "0000042/FE")]               // segnaposto, numero {0:D7}
        [InlineData("/", "%Causale%/%Data%/%Numero%", "{0:D3}", "yyMM", "Fattura/2603/042")] // segnaposto con modelli propri
        public void Numero_documento_segue_separatore_e_formato(string separatore, string formato, string numeroPattern, string dataPattern, string atteso)
        {
            // A null pattern skips its setting so the default applies. The cases show that {0} is
            // the number and {1} the sezionale, that %Numero% defaults to seven digits (42 becomes
            // 0000042), and that custom patterns turn 42 into 042 and the document date into year
            // and month.
            using (var db = new Db())
            {
                Fattura(db);
                Dati.Impostazione(db, "CarattereSeparatoreNumDoc", separatore);
                if (formato != null) Dati.Impostazione(db, "FE_FormatoNumDoc", formato);
                if (numeroPattern != null) Dati.Impostazione(db, "FE_FormatoNumDoc_NumeroPattern", numeroPattern);
                if (dataPattern != null) Dati.Impostazione(db, "FE_FormatoNumDoc_DataPattern", dataPattern);

                var r = Genera(db);

                Assert.True(r.IsValid, string.Join("; ", r.Errors));
                Assert.Equal(atteso, Corpo(r).DatiGenerali.DatiGeneraliDocumento.Numero);
            }
        }

        // ---- Arrotondamenti ----

        /// <summary>
        /// Lines of 100.00499 at 10% and at 22%: the summaries round them to 232.00 with their VAT, while the
        /// body check sums the unrounded 232.00998 and adds no correction line. TotIvato 232.00 + cents then
        /// leaves exactly that many cents for the final rounding.
        /// </summary>
        [Theory]
        [InlineData(false, 0.01, null, 22.01, 232.01)] // un centesimo senza tag: sull'imposta dell'aliquota più alta
        [InlineData(true, 0.01, 0.01, 22.00, 232.00)]  // un centesimo con tag: Arrotondamento, totale ridotto
        [InlineData(true, 0.02, 0.02, 22.00, 232.00)]  // due centesimi con tag: Arrotondamento
        public void Differenza_di_centesimi_finisce_in_arrotondamento_o_nell_imposta(bool tag, double centesimi, double? arrotondamento, double imposta22, double totale)
        {
            using (var db = new Db())
            {
                // Each line's taxable of 100.00499 rounds to 100.00, so the summaries give 10.00 +
                // 22.00 VAT and 232.00. The header is set to 232.00 plus the test's extra cents.
                DueRigheConResiduo(db, 232.00 + centesimi);
                if (tag) Dati.Impostazione(db, "FE_ArrotondaTotaleConTagSpecifico", "1");

                var r = Genera(db);

                Assert.True(r.IsValid, string.Join("; ", r.Errors));
                var doc = Corpo(r).DatiGenerali.DatiGeneraliDocumento;
                // The nullable double converts to null or to its decimal value, so the case
                // without the tag expects no Arrotondamento element at all.
                Assert.Equal((decimal?)arrotondamento, doc.Arrotondamento);
                Assert.Equal((decimal)totale, doc.ImportoTotaleDocumento);
                // The first summary, the 10% line, always keeps 10.00. Only the 22% tax changes,
                // and it absorbs the cent when the tag is off.
                Assert.Equal(new[] { 10.00m, (decimal)imposta22 }, Corpo(r).DatiBeniServizi.DatiRiepilogo.Select(x => x.Imposta));
            }
        }

        [Fact]
        public void Due_centesimi_senza_tag_bloccano_la_fattura()
        {
            using (var db = new Db())
            {
                // Two cents without FE_ArrotondaTotaleConTagSpecifico: one cent goes into the tax,
                // but two cents block the invoice with a single error that names the document
                // number.
                DueRigheConResiduo(db, 232.02);

                var r = Genera(db);

                Assert.False(r.IsValid);
                string errore = Assert.Single(r.Errors).ErrorMessage;
                Assert.Contains("Differenza di calcolo tra totale e imponibile + iva", errore);
                Assert.Contains("procedura bloccata. Documento nr 42", errore);
            }
        }

        /// <summary>
        /// The two lines differ in rate and bar code but carry the same unrounded taxable, so each
        /// rounds down by the same fraction of a cent.
        /// </summary>
        private static void DueRigheConResiduo(Db db, double totIvato)
        {
            Dati.Testata(db, 1, totIvato);
            Dati.Riga(db, 1, 1, 1, 100.00499, "10");
            Dati.Riga(db, 1, 2, 1, 100.00499, "22", barCode: "8009876543210");
        }

        [Fact]
        public void Differenza_oltre_un_centesimo_aggiunge_una_riga_di_arrotondamento()
        {
            using (var db = new Db())
            {
                // 122.05 against the computed 122.00 leaves 0.05. A correction line of 0.04 at 22%
                // makes the taxable 100.04, whose tax of 22.0088 rounds to 22.01, and 100.04 +
                // 22.01 = 122.05.
                Fattura(db, 122.05);

                var r = Genera(db);

                Assert.True(r.IsValid, string.Join("; ", r.Errors));
                var riga = Corpo(r).DatiBeniServizi.DettaglioLinee.Last();
                Assert.Equal("Arrotondamento su somma importi imponibili", riga.Descrizione);
                Assert.Equal(0.04m, riga.PrezzoTotale);
                // There is still one summary, so the correction line is taxed at the invoice's
                // only rate rather than getting a summary of its own.
                var riepilogo = Assert.Single(Corpo(r).DatiBeniServizi.DatiRiepilogo);
                Assert.Equal(100.04m, riepilogo.ImponibileImporto);
                Assert.Equal(22.01m, riepilogo.Imposta);
                Assert.Equal(122.05m, Corpo(r).DatiGenerali.DatiGeneraliDocumento.ImportoTotaleDocumento);
            }
        }

        /// <summary>10.024 at 22%: standard rounds the taxable amount first (10.02 × 22% = 2.20), extended taxes the
        /// unrounded amount (2.21); each TotIvato matches its mode, so the invoice stays valid.</summary>
        [Theory]
        [InlineData(false, 12.22, 2.20)]
        [InlineData(true, 12.23, 2.21)]
        public void Imposta_del_riepilogo_in_precisione_standard_ed_estesa(bool estesa, double totIvato, double imposta)
        {
            using (var db = new Db())
            {
                // The header totals are 10.02 + 2.20 = 12.22 and 10.02 + 2.21 = 12.23, since
                // 10.024 × 22% = 2.20528 rounds to 2.21. Each mode therefore balances without a
                // correction line or Arrotondamento.
                Dati.Testata(db, 1, totIvato);
                Dati.Riga(db, 1, 1, 1, 10.024, "22");
                if (estesa) Dati.Impostazione(db, "FE_UsaCalcoloPrecisioneEstesa", "1");

                var r = Genera(db);

                Assert.True(r.IsValid, string.Join("; ", r.Errors));
                Assert.Single(Corpo(r).DatiBeniServizi.DettaglioLinee);
                var riepilogo = Assert.Single(Corpo(r).DatiBeniServizi.DatiRiepilogo);
                Assert.Equal(10.02m, riepilogo.ImponibileImporto);
                Assert.Equal((decimal)imposta, riepilogo.Imposta);
                Assert.Null(Corpo(r).DatiGenerali.DatiGeneraliDocumento.Arrotondamento);
            }
        }

        // ---- Ruoli ----

        [Fact]
        public void Autofattura_TD17_scambia_cedente_e_cessionario()
        {
            using (var db = new Db())
            {
                // Causale 3 maps to document type TD17. Invoice 1 is then written with that
                // causale instead of the default 1.
                db.Exec("INSERT INTO dbo.tabCausali (IdCausale, Causale, TipoDocumentoPA) VALUES (3, N'Integrazione', 'TD17')");
                Fattura(db, causale: 3);

                var r = Genera(db);

                Assert.True(r.IsValid, string.Join("; ", r.Errors));
                var header = r.FatturaClass.FatturaElettronicaHeader;
                Assert.Equal("TD17", Corpo(r).DatiGenerali.DatiGeneraliDocumento.TipoDocumento);
                // Customer 7's VAT number moves to the seller side and the company's own data to
                // the buyer side. The seller's name is trimmed first, so padding in the stored
                // name doesn't affect the check.
                Assert.Equal("09876543217", header.CedentePrestatore.DatiAnagrafici.IdFiscaleIVA.IdCodice);
                Assert.Equal("Bianchi Spa", header.CedentePrestatore.DatiAnagrafici.Anagrafica.Denominazione.Trim());
                Assert.Equal("12345678903", header.CessionarioCommittente.DatiAnagrafici.IdFiscaleIVA.IdCodice);
                Assert.Equal("LANRA SRL", header.CessionarioCommittente.DatiAnagrafici.Anagrafica.Denominazione);
                Assert.Equal("VIA ROMA 1", header.CessionarioCommittente.Sede.Indirizzo);
            }
        }

        // ---- Pagamenti ----

        [Fact]
        public void Una_rata_e_TP02_piu_rate_sono_TP01()
        {
            using (var db = new Db())
            {
                Fattura(db);
                // Invoice 2 has its own number, 43, and two instalments of 61.00 that together
                // make 122.00.
                Dati.Testata(db, 2, 122.00, numero: "43");
                Dati.Riga(db, 2, 1, 1, 100, "22");
                Dati.Scadenza(db, 2, 1, 61.00m, 2);
                Dati.Scadenza(db, 2, 2, 61.00m, 2);

                // One instalment gives TP02. Two instalments give TP01, with both details inside a
                // single DatiPagamento block.
                Assert.Equal("TP02", Corpo(Genera(db, 1)).DatiPagamento.Single().CondizioniPagamento);
                var due = Corpo(Genera(db, 2)).DatiPagamento.Single();
                Assert.Equal("TP01", due.CondizioniPagamento);
                Assert.Equal(2, due.DettaglioPagamento.Count);
            }
        }

        [Fact]
        public void Modalita_di_pagamento_dalla_tipologia_o_dalla_tabella_interna()
        {
            using (var db = new Db())
            {
                // A code saved on the payment type wins over the internal table, and a null code
                // falls back to it.
                db.Exec("INSERT INTO dbo.tabTipologiaPagamenti (ID, modalitaPagamentoSDI) VALUES (4, NULL), (5, 'MP08')");
                Dati.Testata(db, 1, 122.00);
                Dati.Riga(db, 1, 1, 1, 100, "22");
                Dati.Scadenza(db, 1, 1, 61.00m, 4);   // senza codice: tabella interna, 4 -> MP02
                Dati.Scadenza(db, 1, 2, 61.00m, 5);   // codice salvato MP08 invece di MP01 della tabella interna

                var r = Genera(db);

                Assert.True(r.IsValid, string.Join("; ", r.Errors));
                // The details follow the instalment order, so the expected codes are listed by
                // instalment number.
                Assert.Equal(new[] { "MP02", "MP08" }, Corpo(r).DatiPagamento.Single().DettaglioPagamento.Select(d => d.ModalitaPagamento));
            }
        }

        [Fact]
        public void IBAN_solo_con_il_bonifico_MP05()
        {
            using (var db = new Db())
            {
                Dati.Testata(db, 1, 122.00);
                // The IBAN is stored on the invoice header, not on an instalment.
                db.Exec("UPDATE dbo.tabTestateFatture SET IBAN = 'IT60X0542811101000000123456' WHERE IdTestata = 1");
                Dati.Riga(db, 1, 1, 1, 100, "22");
                Dati.Scadenza(db, 1, 1, 61.00m, 2);   // MP05
                Dati.Scadenza(db, 1, 2, 61.00m, 3);   // MP01

                var r = Genera(db);

                Assert.True(r.IsValid, string.Join("; ", r.Errors));
                var rate = Corpo(r).DatiPagamento.Single().DettaglioPagamento;
                Assert.Equal(new[] { "MP05", "MP01" }, rate.Select(d => d.ModalitaPagamento));
                // Only the MP05 detail carries the header's IBAN, and the MP01 detail gets null.
                Assert.Equal(new[] { "IT60X0542811101000000123456", null }, rate.Select(d => d.IBAN));
            }
        }

        [Theory]
        [InlineData(0)]    // tipologia 0 rifiutata
        [InlineData(99)]   // tipologia senza codice e assente dalla tabella interna
        public void Tipologia_di_pagamento_non_valida_blocca_l_esportazione(int tipologia)
        {
            using (var db = new Db())
            {
                // The whole 122.00 falls in one instalment, so the only problem with the invoice
                // is its payment type.
                Dati.Testata(db, 1, 122.00);
                Dati.Riga(db, 1, 1, 1, 100, "22");
                Dati.Scadenza(db, 1, 1, 122.00m, tipologia);

                string esito = Esporta(db, out var fattura);

                Assert.Null(fattura);
                Assert.StartsWith("Errore produzione fattura", esito);
                // The error text names the rejected tipologia, both for 0 and for a type missing
                // from both sources.
                Assert.Contains("idTipologiaPagamento " + tipologia + " non è valida", esito);
            }
        }

        // ---- Validazione ----

        [Fact]
        public void Partita_IVA_italiana_non_di_11_cifre_e_spiegata_dal_catalogo()
        {
            using (var db = new Db())
            {
                Fattura(db);
                // Ten digits instead of eleven make the customer's Italian VAT number invalid.
                db.Exec("UPDATE dbo.tabClienti SET PartitaIva = '1234567890' WHERE idCliente = 7");

                var r = Genera(db);
                Assert.False(r.IsValid);
                var errore = Assert.Single(r.Errors);
                // The error carries a catalogue code and the path of the failing field in the
                // invoice.
                Assert.Equal("PartitaIvaItaliana", errore.ErrorCode);
                Assert.Equal("FatturaElettronicaHeader.CessionarioCommittente.DatiAnagrafici.IdFiscaleIVA.IdCodice", errore.PropertyName);

                // The export job turns the same error into a text that explains the rule and the
                // correction and ends with the code and its catalogue entry.
                string esito = Esporta(db, out var fattura);
                Assert.Null(fattura);
                Assert.Contains("partita IVA \"1234567890\" non valida", esito);
                Assert.Contains("Ammesso: 11 cifre, senza spazi né prefisso IT", esito);
                Assert.Contains("Correggere la partita IVA nell'anagrafica del cliente", esito);
                Assert.Contains("[PartitaIvaItaliana; voce V-piva]", esito);
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Cliente_estero_senza_indirizzo_passa_solo_col_bypass(bool bypass)
        {
            using (var db = new Db())
            {
                // The foreign customer has a NULL address and an empty province. The VAT number is
                // stored with its country prefix.
                db.Exec("INSERT INTO dbo.tabClienti (idCliente, RagioneSociale1, PartitaIva, Indirizzo, CAP, Paese, Provincia, Stato, PersonaFisica, Cliente) VALUES (8, N'Dupont SA', 'FR12345678901', NULL, '75008', N'Paris', '', N'Francia', 0, 1)");
                Fattura(db, cliente: 8);
                if (bypass) Dati.Impostazione(db, "FE_BypassValidazioneClientiEsteri", "1");

                var r = Genera(db);

                // IdPaese is FR in both cases, so the header is built even when validation then
                // fails.
                Assert.Equal("FR", r.FatturaClass.FatturaElettronicaHeader.CessionarioCommittente.DatiAnagrafici.IdFiscaleIVA.IdPaese);
                Assert.Equal(bypass, r.IsValid);
                // Without the bypass, the missing address is the only error. With the bypass the
                // error list is empty.
                Assert.Equal(bypass ? new string[0] : new[] { "FatturaElettronicaHeader.CessionarioCommittente.Sede.Indirizzo" }, r.Errors.Select(e => e.PropertyName));
            }
        }

        [Fact]
        public void Riga_senza_quantita_va_in_fattura_con_quantita_uno_e_prezzo_zero()
        {
            using (var db = new Db())
            {
                Fattura(db);
                // The line is inserted with quantity 1 because Riga divides the taxable by the
                // quantity. The quantity is nulled afterwards, and since only invoice 1 exists,
                // the Riga = 2 filter hits just this line.
                Dati.Riga(db, 1, 2, 1, 0, "22", "Omaggio");
                db.Exec("UPDATE dbo.tabDettaglioFatture SET Quantita2 = NULL WHERE Riga = 2");

                var r = Genera(db);

                Assert.True(r.IsValid, string.Join("; ", r.Errors));
                var omaggio = Corpo(r).DatiBeniServizi.DettaglioLinee[1];
                // A line without quantity is written with quantity 1 and zero prices, so a taxable
                // of 0 leaves the 122.00 total unchanged.
                Assert.Equal(new decimal?[] { 1m, 0m, 0m }, new decimal?[] { omaggio.Quantita, omaggio.PrezzoUnitario, omaggio.PrezzoTotale });
            }
        }
    }
}
