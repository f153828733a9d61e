/*
 * Runs the received-invoice import on one file at a time and then checks, with SQL, what it left
 * in the journal tables, the supplier records, the progressive counters and the payment
 * instalments. Every test derives its input from the same passiva.xml text, changing only the
 * document type, the number or whole elements, so each assertion can be traced back to one change.
 * The passiva.xml invoice totals 150 taxable plus 33 VAT, which is the 183 seen throughout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using DueImportXMLPrimaNota;
using Xunit;

namespace LanraTec.Tests
{
    /// <summary>The rules of the received-invoice import into the journal (ImportXMLOnPrimaNota).</summary>
    public class ImportTests
    {
        /// <summary>
        /// The text is read once for the whole class, and each test builds its variant from this
        /// shared copy.
        /// </summary>
        private static readonly string Passiva = File.ReadAllText(StandIn.Data("passiva.xml"));

        /// <summary>passiva.xml with another document type and number.</summary>
        private static string Variante(string tipo, string numero = "118/A") =>
            Passiva.Replace("<TipoDocumento>TD01<", "<TipoDocumento>" + tipo + "<").Replace("<Numero>118/A<", "<Numero>" + numero + "<");

        /// <summary>Imports one file (the XML text is first written to a temporary f.xml) and returns its outcome.</summary>
        private static DTOFileXml Importa(Db db, string xml = null, string bollettario = "", string file = null)
        {
            // Without an explicit file the XML is written to f.xml first. Assert.Single requires
            // exactly one outcome for the one file.
            if (file == null) File.WriteAllText(file = Path.Combine(StandIn.TempDir(), "f.xml"), xml);
            return Assert.Single(new ImportXMLOnPrimaNota(db.ConnectionString).LoadListaFiles(new List<string> { file }, bollettario));
        }

        [Fact]
        public void Fornitore_cercato_per_partita_iva_solo_tra_i_fornitori_e_rinominato()
        {
            using (var db = new Db())
            {
                // A record with the same VAT number exists only as a customer (Cliente 1,
                // Fornitore 0), so the import must not reuse it.
                db.Exec("INSERT INTO dbo.tabClienti (idCliente, RagioneSociale1, PartitaIva, Cliente, Fornitore) VALUES (20, N'Verdi cliente', '01234567890', 1, 0)");

                Assert.True(Importa(db, Passiva).IsOk);
                // The import creates a separate supplier record, and the journal header points at
                // that one.
                var nuovo = Convert.ToInt32(db.Scalar("SELECT idCliente FROM tabClienti WHERE PartitaIva = '01234567890' AND Fornitore = 1"));
                Assert.Equal(nuovo, db.Scalar("SELECT idCliente FROM tabPrimaNota_Intestazione"));

                db.Exec("UPDATE tabClienti SET RagioneSociale1 = N'Vecchio nome' WHERE idCliente = @p0", nuovo);
                // A second document from the same supplier, with a new number so that it isn't
                // treated as already imported.
                Assert.True(Importa(db, Variante("TD01", "119/A")).IsOk);

                // The second import reuses the supplier found by VAT number: there are still two
                // records, the supplier's name is reset from the XML, and the customer record is
                // untouched.
                Assert.Equal(2, db.Scalar("SELECT COUNT(*) FROM tabClienti WHERE PartitaIva = '01234567890'"));
                Assert.Equal("Ferramenta Verdi Srl", db.Scalar("SELECT RagioneSociale1 FROM tabClienti WHERE idCliente = @p0", nuovo));
                Assert.Equal("Verdi cliente", db.Scalar("SELECT RagioneSociale1 FROM tabClienti WHERE idCliente = 20"));
                Assert.Equal(new[] { nuovo + "|118/A", nuovo + "|119/A" },
                    db.Righe("SELECT idCliente, NumeroDocumento FROM tabPrimaNota_Intestazione ORDER BY NumeroDocumento"));
            }
        }

        [Fact]
        public void Nota_di_credito_registra_la_causale_2_con_i_conti_della_causale()
        {
            using (var db = new Db())
            {
                Assert.True(Importa(db, Variante("TD04")).IsOk);

                int id = Convert.ToInt32(db.Scalar("SELECT idCliente FROM tabClienti WHERE Fornitore = 1"));
                // The supplier's sub-account is its id padded to four digits, so id 1 gives
                // "0001".
                string sotto = id.ToString().PadLeft(4, '0');
                Assert.Equal("2|NOTA CREDITO", Assert.Single(db.Righe("SELECT idCausaleContabile, Descrizione FROM tabPrimaNota_Intestazione")));
                // On a credit note the supplier is in D for 183 while purchases (150) and VAT (33)
                // are in A, the reverse of the invoice postings in the automatic-import job test.
                Assert.Equal(new[]
                {
                    "1|1|1|D|183|0400|0000|" + sotto + "|Ferramenta Verdi Srl",
                    "2|2|2|A|150|0600|0001|0001|Merci c/acquisti",
                    "3|3|3|A|33|0300|0001|0001|Iva su acquisti"
                }, db.Righe("SELECT Riga, idConto, idImputazione, DareAvere, Importo, Mastro, Conto, SottoConto, DenominazioneConto FROM tabPrimaNota_Conti ORDER BY Riga"));
                string descrizione = (string)db.Scalar("SELECT Descrizione FROM tabPrimaNota_Conti WHERE Riga = 1");
                Assert.StartsWith("NOTA CREDITO NR. 118/A DEL ", descrizione);
                Assert.EndsWith(", FOR:" + id + "-Ferramenta Verdi Srl", descrizione);
                // One VAT row: code and rate 22, taxable 150, tax 33, total 183.
                Assert.Equal("22|22|150|33|183", Assert.Single(db.Righe("SELECT CodiceIva, AliquotaIva, Imponibile, Iva, Importo FROM tabPrimaNota_Importi")));
            }
        }

        [Fact]
        public void Tipo_documento_non_gestito_si_scarta_se_tabCausaliContabili_non_lo_associa()
        {
            using (var db = new Db())
            {
                // Without a tabCausaliContabili row for TD20, the document is refused before
                // anything is written: no journal header and no supplier.
                var esito = Importa(db, Variante("TD20"));
                Assert.False(esito.IsOk);
                Assert.Equal("Attenzione: causale TD20 (AUTOFATTURA PER REGOLARIZZAZIONE E INTEGRAZIONE DELLE FATTURE) non gestita, impossibile importare il documento.", esito.ErrorString);
                Assert.Equal(0, db.Scalar("SELECT COUNT(*) FROM tabPrimaNota_Intestazione"));
                Assert.Equal(0, db.Scalar("SELECT COUNT(*) FROM tabClienti WHERE Fornitore = 1"));

                db.Exec("INSERT INTO dbo.tabCausaliContabili (ID, Descrizione, CodiceTipoDocumentoFE) VALUES (1, N'Autofattura fornitore', 'TD20')");
                // Once TD20 maps to causale 1, the same file imports and posts the usual three
                // account rows of a purchase invoice.
                Assert.True(Importa(db, Variante("TD20")).IsOk);

                Assert.Equal("1|Autofattura fornitore", Assert.Single(db.Righe("SELECT idCausaleContabile, Descrizione FROM tabPrimaNota_Intestazione")));
                Assert.Equal(3, db.Scalar("SELECT COUNT(*) FROM tabPrimaNota_Conti"));

                // A causale other than 1 and 2 posts to its own accounts.
                db.Exec("INSERT INTO dbo.tabCausaliContabili (ID, Descrizione, CodiceTipoDocumentoFE) VALUES (3, N'Splafonamento', 'TD21')");
                // The two rows of causale 3 post the full 183 to their own accounts. Here
                // TipoMovimento 1 comes out as A and 0 as D.
                db.Exec("INSERT INTO dbo.tabCausaliContabili_Conti (ID, IdCausaleContabile, idConto, IdImputazione, TipoMovimento) VALUES (7, 3, 1, 1, 1), (8, 3, 2, 1, 0)");
                // The number changes to 119/A because 118/A is already in the journal.
                Assert.True(Importa(db, Variante("TD21", "119/A")).IsOk);
                Assert.Equal(new[] { "1|A|183", "2|D|183" }, db.Righe("SELECT idConto, DareAvere, Importo FROM tabPrimaNota_Conti c JOIN tabPrimaNota_Intestazione i ON i.ID = c.idPrimaNota WHERE i.idCausaleContabile = 3 ORDER BY Riga"));
            }
        }

        [Fact]
        public void Fattura_gia_importata_resta_una_e_non_consuma_numeri()
        {
            using (var db = new Db())
            {
                // The existing counter for REGC_2 stands at 41, so the first import should take 42
                // as protocol.
                db.Exec("INSERT INTO dbo.tabProgressivi (AnnoProgressivo, Causale, Numero, Prefisso) VALUES (2026, 'REGC_2', 41, 'FE')");

                Assert.True(Importa(db, Passiva, "ALTRO").IsOk);
                // The second import of the same document succeeds but adds nothing.
                Assert.True(Importa(db, Passiva, "ALTRO").IsOk);

                // Only one header exists, with protocol 42 and journal number 1 from a PN_Numeraz
                // counter created for the current year.
                Assert.Equal("ALTRO|1|42", Assert.Single(db.Righe("SELECT Bollettario, Numerazione, Protocollo FROM tabPrimaNota_Intestazione")));
                // Causale DESC lists REGC_2 before PN_Numeraz. Neither counter moved on the second
                // import.
                Assert.Equal(new[] { "2026|REGC_2|42|FE", DateTime.Now.Year + "|PN_Numeraz|1|FE" },
                    db.Righe("SELECT AnnoProgressivo, Causale, Numero, Prefisso FROM tabProgressivi ORDER BY Causale DESC"));
                Assert.Equal(1, db.Scalar("SELECT COUNT(*) FROM tabScadenzePagamenti"));
            }
        }

        [Fact]
        public void File_firmato_p7m_viene_importato()
        {
            using (var db = new Db())
            {
                string file = Path.Combine(StandIn.TempDir(), "IT01234567890_00001.xml.p7m");
                // The copy keeps the signed file's .xml.p7m name, so the import sees a signed file
                // rather than plain XML.
                File.Copy(StandIn.Data("passiva.xml.p7m"), file);

                var esito = Importa(db, file: file);

                Assert.True(esito.IsOk, esito.ErrorString);
                // The stored file name drops the .p7m extension, and the document number and line
                // description come from the signed content.
                Assert.Equal("118/A|IT01234567890_00001.xml", Assert.Single(db.Righe("SELECT NumeroDocumento, NomeFileXmlFatturaElettronica FROM tabPrimaNota_Intestazione")));
                Assert.Equal("Viti autofilettanti 4x40 (conf. 500)", db.Scalar("SELECT Descrizione FROM tabPrimaNota_Dettagli"));
            }
        }

        [Fact]
        public void Senza_dati_di_pagamento_una_scadenza_del_totale_alla_data_del_documento()
        {
            using (var db = new Db())
            {
                // Singleline lets .* span line breaks, so the whole DatiPagamento block is
                // removed.
                Assert.True(Importa(db, Regex.Replace(Passiva, "<DatiPagamento>.*</DatiPagamento>", "", RegexOptions.Singleline)).IsOk);

                // Without payment data the import writes one supplier instalment of type 6 for the
                // full total, due on the document date.
                Assert.Equal("1|6|True|" + new DateTime(2026, 2, 10), Assert.Single(db.Righe("SELECT IdPagamento, idTipologiaPagamento, isFornitore, DataPagamento FROM tabScadenzePagamenti")));
                Assert.Equal(183m, db.Scalar("SELECT ImportoPagamento FROM tabScadenzePagamenti"));

                // Without the optional ImportoTotaleDocumento the total is taxable amounts plus VAT.
                Assert.True(Importa(db, Regex.Replace(Variante("TD01", "119/A"), "<DatiPagamento>.*</DatiPagamento>|<ImportoTotaleDocumento>.*</ImportoTotaleDocumento>", "", RegexOptions.Singleline)).IsOk);
                // Without ImportoTotaleDocumento the total is rebuilt as 150 + 33 = 183. The
                // expected literals follow the column types, since boxed values of different
                // numeric types don't compare equal.
                Assert.Equal(183.0, db.Scalar("SELECT TotaleImporto FROM tabPrimaNota_Intestazione WHERE NumeroDocumento = '119/A'"));
                Assert.Equal(183m, db.Scalar("SELECT ImportoPagamento FROM tabScadenzePagamenti s JOIN tabPrimaNota_Intestazione i ON s.IdPrimaNota = i.ID WHERE NumeroDocumento = '119/A'"));
            }
        }
    }
}
