/*
 * Imports supplier electronic invoices (FatturaPA XML, plain or signed) into the prima nota
 * tables: supplier, journal header, VAT amounts, account postings, payment due dates, line details
 * and source file name. The constructor caches lookup tables once. LoadListaFiles passes each path
 * to LoadFiles, which parses it and calls SaveDB, turning a save exception into a failed
 * DTOFileXml. SaveDB queues supplier, header, amounts, postings, due dates and counter increments
 * on one data context and submits them together. SalvaDettagli and
 * AggiornaNomeFileTestataPrimaNota then write over their own ADO.NET connections, since they need
 * the committed header ID.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Xml;
using LanraTec;
using LanraTec.ExtensionMethods;
using LanraTec.ORM;
using FatturaElettronica.Common;
using DataClassesDueDataContext = LanraTec.ORM.DataClassesDueDataContext;
using FatturaElettronica.Core;
using FatturaElettronica.Extensions;
using FatturaElettronica.Ordinaria;
using FatturaElettronica.Ordinaria.FatturaElettronicaBody;
using FatturaElettronica.Ordinaria.FatturaElettronicaBody.DatiBeniServizi;
using FatturaElettronica.Ordinaria.FatturaElettronicaBody.DatiPagamento;
using FatturaElettronica.Ordinaria.FatturaElettronicaHeader.CedentePrestatore;
using Model;

namespace DueImportXMLPrimaNota
{
    
    /// <summary>
    /// The cached lookup lists live as long as the instance, so it sees VAT rates, causale
    /// accounts, chart of accounts and payment types as they were at construction; a new instance
    /// is needed to pick up later table changes.
    /// </summary>
    public class ImportXMLOnPrimaNota
    {
        /// <summary>
        /// Every method opens its own context or connection from this string; no connection stays
        /// open between calls.
        /// </summary>
        private readonly string _connectionString;
        /// <summary>
        /// VAT rate rows, matched in SaveDB by rate, or by Natura when the rate is zero.
        /// </summary>
        private List<tabAliquoteIva> _tabAliquoteIva;
        /// <summary>
        /// Account template rows per causale; SaveDB writes one posting for each row of the chosen
        /// causale.
        /// </summary>
        private List<tabCausaliContabili_Conti> _tabCausaliContabili_conti;
        /// <summary>
        /// Chart of accounts, read for the Mastro, Conto and SottoConto keys and the account name
        /// of each posting.
        /// </summary>
        private List<tabConti> _tabConti;
        /// <summary>
        /// Payment types, matched on their SDI payment mode code when due dates are built.
        /// </summary>
        private List<tabTipologiaPagamenti> _tabTipologiaPagamenti;
        /// <summary>
        /// Prefix that keys every counter read by Progressivi; the bollettarioName passed to
        /// LoadListaFiles only goes to the header's Bollettario field.
        /// </summary>
        private string _bollettarioPredefinito;

        /// <summary>
        /// The cache is loaded right away, so constructing an instance queries the database and
        /// throws if that fails.
        /// </summary>
        public ImportXMLOnPrimaNota(string connectionString)
        {
            _connectionString = connectionString;
            LoadCache();
        }

        private void LoadCache()
        {
            // The lists are materialised with ToList, so they stay usable after this context is
            // disposed.
            using (var c = new DataClassesDueDataContext(_connectionString))
            {
                _tabAliquoteIva = c.tabAliquoteIvas.ToList();
                // The account rows of every causale are cached, including those that
                // GetCausaleContabile finds besides 1 and 2.
                _tabCausaliContabili_conti = c.tabCausaliContabili_Contis.ToList();
                _tabConti = c.tabContis.ToList();
                _tabTipologiaPagamenti = c.tabTipologiaPagamentis.ToList();
                try
                {
                    // GetParameter returns null when the setting row is absent and throws only
                    // when the read or the conversion fails; that exception is rethrown here with
                    // the same message and the original as inner exception.
                    _bollettarioPredefinito = GetParameter<string>("BollettarioPredefinito");
                }
                catch (Exception ex)
                {
                    throw new Exception(ex.Message, ex);
                }
            }
        }

        /// <summary>
        /// Public entry point: returns one DTOFileXml per file, in input order, each telling
        /// whether the save worked and, if not, its error message.
        /// </summary>
        public List<DTOFileXml> LoadListaFiles(List<string> listaFiles, string bollettarioName)
        {
            return LoadFiles(listaFiles.ToArray(), bollettarioName);
        }

        private List<DTOFileXml> LoadFiles(string[] listaFiles, string bollettarioName)
        {
            var result = new List<DTOFileXml>();
            foreach (var file in listaFiles)
            {
                // Whitespace, comments and processing instructions are skipped, so the invoice
                // reader sees only elements and text.
                var readerSettings = new XmlReaderSettings
                {
                    IgnoreWhitespace = true,
                    IgnoreComments = true,
                    IgnoreProcessingInstructions = true
                };
                // The reader is opened on every file before its extension is checked; it serves
                // .xml files and the fallback read of signed ones, and the finally block disposes
                // it either way.
                var reader = XmlReader.Create(file, readerSettings);

                try
                {
                    var fattura = new FatturaOrdinaria();
                    var extension = Path.GetExtension(file);
                    Console.WriteLine(file);

                    // The extension is compared case-insensitively; any other extension, such as a
                    // signed .p7m, goes to the signed reader.
                    if (extension.ToLower() == ".xml")
                    {
                        fattura.ReadXml(reader);
                    }
                    else
                    {
                        try
                        {
                            // Signed files are read straight from the path, not through the reader
                            // opened above.
                            fattura.ReadXmlSigned(file, false);
                        }
                        catch (FormatException)
                        {
                            //Potrebbe trattarsi di un tag signature che ha l'attributo URI nullo.
                            //In quel caso riprovo senza ValidaFirma.
                            fattura.ReadXml(reader);
                        }
                        catch (Exception ex)
                        {
                            throw ex;
                        }
                    }

                    // Only SaveDB errors are caught per file; a parse error above is not, so it
                    // leaves LoadFiles and the files after it are not processed.
                    var dto = new DTOFileXml {CompletePathAndFileName = file};
                    try
                    {
                        // The file name without extension is what AggiornaNomeFileTestataPrimaNota
                        // stores on the header.
                        SaveDB(fattura, Path.GetFileNameWithoutExtension(file), bollettarioName);
                        // IsOk is also set when SaveDB returns early for an invoice that was
                        // already imported, because that path throws nothing.
                        dto.IsOk = true;
                        dto.ErrorString = "";
                    }
                    catch (Exception ex)
                    {
                        dto.IsOk = false;
                        // Only the message is kept; stack trace and inner exceptions are dropped.
                        dto.ErrorString = ex.Message;
                    }
                    result.Add(dto);
                }
                finally
                {
                    reader?.Dispose();
                }
            }
            return result;
        }

        /// <summary>
        /// Saves one invoice. Only the first body is read, so a file with several invoice bodies
        /// imports just the first. Everything up to SubmitChanges is only queued on one context, so
        /// an exception before that point leaves the database untouched.
        /// </summary>
        private void SaveDB(FatturaOrdinaria fattura, string fileName, string bollettarioName)
        {
            using (var c = new DataClassesDueDataContext(_connectionString))
            {
                //ANAGRAFICA
                var fornitoreFAE = fattura.FatturaElettronicaHeader.CedentePrestatore;
                var fae = fattura.FatturaElettronicaBody[0];
                // The supplier is matched on VAT number plus the Fornitore flag; a record with the
                // same VAT number that is not flagged as supplier is not reused, and a new
                // supplier is created.
                var fornitore = c.tabClientis.FirstOrDefault(ci => ci.PartitaIva == fornitoreFAE.DatiAnagrafici.IdFiscaleIVA.IdCodice && ci.Fornitore == true);

                // Companies carry Denominazione and individuals CognomeNome; the latter is used
                // when the former is null or empty.
                string fornitoreDenominazione = string.IsNullOrEmpty(fornitoreFAE.DatiAnagrafici.Anagrafica.Denominazione) ? fornitoreFAE.DatiAnagrafici.Anagrafica.CognomeNome : fornitoreFAE.DatiAnagrafici.Anagrafica.Denominazione;
                
                if (fornitore == null)
                {
                    // The new supplier gets its ID now, before submit, because the header, the
                    // posting descriptions and the *FORNITORI account code below all use
                    // IdCLiente.
                    fornitore = new tabClienti
                    {
                        IdCLiente = c.GetNewIdLazy("tabClienti", "idCliente"),
                        RagioneSociale1 = fornitoreDenominazione,
                        PartitaIva = fornitoreFAE.DatiAnagrafici.IdFiscaleIVA.IdCodice,
                        CodiceFiscale = fornitoreFAE.DatiAnagrafici.CodiceFiscale,
                        Indirizzo = fornitoreFAE.Sede.Indirizzo,
                        CAP = fornitoreFAE.Sede.CAP,
                        Provincia = fornitoreFAE.Sede.Provincia,
                        Paese = fornitoreFAE.Sede.Comune,
                        Stato = fornitoreFAE.Sede.Nazione,
                        Fornitore = true,
                        Contatto = false,
                        Cliente = false,
                        StatoCliente = 1,
                        IdListino = -999,
                        DataCreaz = DateTime.Now,
                        DataAgg = DateTime.Now,
                        OraCreaz = DateTime.Now,
                        ScontoCliente = false,
                        Sconto1 = 0,
                        Sconto2 = 0,
                        Sconto3 = 0,
                        Sconto4 = 0,
                        scontoListini = 1,
                        UtenteUltimoAccesso = "LanraTec"
                    };
                    // Only queued: the supplier is written together with the rest at
                    // SubmitChanges, so it is not saved if the invoice fails later on.
                    c.tabClientis.InsertOnSubmit(fornitore);
                }
                else
                {
                    //aggiorno sempre ragione sociale
                    if ((fornitore.RagioneSociale1 ?? "").ToLower() != fornitoreDenominazione.ToLower())
                    {
                        fornitore.RagioneSociale1 = fornitoreDenominazione;
                    }
                }

                //TESTATA
                var testata = new tabPrimaNota_Intestazione();
                testata.idCliente = fornitore.IdCLiente;
                testata.Bollettario = bollettarioName;

                int idCausale = -1;
                string descrizioneCausale = "";
                string descriCausale = "";
                // A causale mapped in the database by document type wins; the switch below is used
                // only when GetCausaleContabile returns false.
                if (GetCausaleContabile(fae.DatiGenerali.DatiGeneraliDocumento.TipoDocumento, ref idCausale, ref descrizioneCausale))
                {
                    testata.idCausaleContabile = idCausale;
                    descriCausale = descrizioneCausale;
                }
                else
                {
                    // FatturaPA TipoDocumento codes: purchases, debit notes and similar map to
                    // causale 1, the credit notes TD04 and TD08 to causale 2, and the listed
                    // integration and self-invoice types throw, which becomes the file's error
                    // message. A code not listed leaves idCausaleContabile unset and the
                    // description empty, without throwing.
                    switch (fae.DatiGenerali.DatiGeneraliDocumento.TipoDocumento)
                    {
                        case "TD01":
                            testata.idCausaleContabile = 1;
                            descriCausale = "FATTURA ACQUISTO";
                            break;
                        case "TD02":
                            testata.idCausaleContabile = 1;
                            descriCausale = "ACCONTO/ANTICIPO SU FATTURA";
                            break;
                        case "TD03":
                            testata.idCausaleContabile = 1;
                            descriCausale = "ACCONTO/ANTICIPO SU PARCELLA";
                            break;
                        case "TD04":
                            testata.idCausaleContabile = 2;
                            descriCausale = "NOTA CREDITO";
                            break;
                        case "TD05":
                            descriCausale = "NOTA DEBITO";
                            testata.idCausaleContabile = 1;
                            break;
                        case "TD06":
                            testata.idCausaleContabile = 1;
                            descriCausale = "PARCELLA";
                            break;
                        case "TD07":
                            testata.idCausaleContabile = 1;
                            descriCausale = "FATTURA SEMPLIFICATA";
                            break;
                        case "TD08":
                            testata.idCausaleContabile = 2;
                            descriCausale = "NOTA DI CREDITO SEMPLIFICATA";
                            break;
                        case "TD09":
                            descriCausale = "NOTA DEBITO SEMPLIFICATA";
                            throw new Exception("Attenzione: causale " + fae.DatiGenerali.DatiGeneraliDocumento.TipoDocumento + " (" + descriCausale + ") non gestita, impossibile importare il documento.");
                        case "TD16":
                            descriCausale = "INTEGRAZIONE FATTURA DA REVERSE CHARGE INTERNO";
                            throw new Exception("Attenzione: causale " + fae.DatiGenerali.DatiGeneraliDocumento.TipoDocumento + " (" + descriCausale + ") non gestita, impossibile importare il documento.");
                        case "TD17":
                            descriCausale = "INTEGRAZIONE/AUTOFATTURA PER ACQUISTO SERVIZI DALL'ESTERO";
                            throw new Exception("Attenzione: causale " + fae.DatiGenerali.DatiGeneraliDocumento.TipoDocumento + " (" + descriCausale + ") non gestita, impossibile importare il documento.");
                        case "TD18":
                            descriCausale = "INTEGRAZIONE PER ACQUISTO DI BENI INTRACOMUNITARI";
                            throw new Exception("Attenzione: causale " + fae.DatiGenerali.DatiGeneraliDocumento.TipoDocumento + " (" + descriCausale + ") non gestita, impossibile importare il documento.");
                        case "TD19":
                            descriCausale = "INTEGRAZIONE/AUTOFATTURA PER ACQUISTO DI BENI EX ART. 17 C.2 D.P.R. 633 / 72";
                            throw new Exception("Attenzione: causale " + fae.DatiGenerali.DatiGeneraliDocumento.TipoDocumento + " (" + descriCausale + ") non gestita, impossibile importare il documento.");
                        case "TD20":
                            descriCausale = "AUTOFATTURA PER REGOLARIZZAZIONE E INTEGRAZIONE DELLE FATTURE";
                            throw new Exception("Attenzione: causale " + fae.DatiGenerali.DatiGeneraliDocumento.TipoDocumento + " (" + descriCausale + ") non gestita, impossibile importare il documento.");
                        case "TD21":
                            descriCausale = "AUTOFATTURA PER SPLAFONAMENTO";
                            throw new Exception("Attenzione: causale " + fae.DatiGenerali.DatiGeneraliDocumento.TipoDocumento + " (" + descriCausale + ") non gestita, impossibile importare il documento.");
                        case "TD22":
                            descriCausale = "ESTRAZIONE BENI DA DEPOSITO IVA";
                            throw new Exception("Attenzione: causale " + fae.DatiGenerali.DatiGeneraliDocumento.TipoDocumento + " (" + descriCausale + ") non gestita, impossibile importare il documento.");
                        case "TD23":
                            descriCausale = "ESTRAZIONE BENI DA DEPOSITO IVA CON VERSAMENTO DELL'IVA";
                            throw new Exception("Attenzione: causale " + fae.DatiGenerali.DatiGeneraliDocumento.TipoDocumento + " (" + descriCausale + ") non gestita, impossibile importare il documento.");
                        case "TD24":
                            testata.idCausaleContabile = 1;
                            descriCausale = "FATTURA ACQUISTO DIFFERITA";
                            break;
                        case "TD25":
                            testata.idCausaleContabile = 1;
                            descriCausale = "FATTURA ACQUISTO DIFFERITA";
                            break;
                        case "TD26":
                            testata.idCausaleContabile = 1;
                            descriCausale = "FATTURA CESSIONE BENI AMORTIZZABILI";
                            break;
                        case "TD27":
                            descriCausale = "FATTURA PER AUTOCONSUMO O PER CESSIONI GRATUITE SENZA RIVALSA";
                            throw new Exception("Attenzione: causale " + fae.DatiGenerali.DatiGeneraliDocumento.TipoDocumento + " (" + descriCausale + ") non gestita, impossibile importare il documento.");
                        case "TD28":
                            testata.idCausaleContabile = 1;
                            descriCausale = "FATTURA ACQUISTI DA SAN MARINO CON IVA";
                            break;
                        case "TD29":
                            testata.idCausaleContabile = 1;
                            descriCausale = "AUTOFATTURA REGOLARIZZAZIONE FATTURA OMESSA/IRREGOLARE";
                            break;
                    }
                }


                // The ID is assigned now so the amounts, postings and due dates below can carry it
                // as idPrimaNota before anything is submitted.
                testata.ID = c.GetNewIdLazy("tabPrimaNota_Intestazione");
                // The movement date is the import day, while DataDocumento keeps the invoice date.
                testata.DataMovimento = DateTime.Today;
                // Dare, Avere and the total are all set to the document total, so the squadratura
                // is always zero. Without the optional total, taxable amounts plus VAT are used.
                testata.TotaleImporto = (double?) (fae.DatiGenerali.DatiGeneraliDocumento.ImportoTotaleDocumento ?? fae.DatiBeniServizi.DatiRiepilogo.Sum(ci => ci.ImponibileImporto + ci.Imposta));
                testata.TotaleAvere = testata.TotaleImporto;
                testata.TotaleDare = testata.TotaleImporto;
                testata.Squadratura = 0;
                testata.NonEseguita = false;
                testata.DataAgg = DateTime.Now;
                testata.DataCreaz = DateTime.Now;
                testata.UtenteUltimoAccesso = "selvario";
                testata.NumeroDocumento = fae.DatiGenerali.DatiGeneraliDocumento.Numero;
                testata.DataDocumento = fae.DatiGenerali.DatiGeneraliDocumento.Data;
                testata.Descrizione = descriCausale;
                testata.IdBanca = -1;
                testata.isExported = false;
                // Numerazione uses the counter of the current year and Protocollo the counter of
                // the document's year; both increments stay pending until SubmitChanges. Example:
                // an invoice dated last year and imported now takes its protocol from last year's
                // REGC_2 counter and its numbering from this year's PN_Numeraz counter.
                testata.Numerazione = Progressivi(c, DateTime.Now.Year, "PN_Numeraz");
                testata.Protocollo = Progressivi(c, testata.DataDocumento.Value.Year, "REGC_2");

                // Duplicate check on number, date, causale and supplier. Returning here skips
                // SubmitChanges, so the two counter increments and any supplier rename are dropped
                // with the context.
                if (c.tabPrimaNota_Intestaziones.Any(ci => ci.NumeroDocumento == testata.NumeroDocumento && ci.DataDocumento == testata.DataDocumento && ci.idCausaleContabile == testata.idCausaleContabile && ci.idCliente == testata.idCliente))
                {
                    return; //Fattura già importata
                }
                c.tabPrimaNota_Intestaziones.InsertOnSubmit(testata);

                //IMPORTI
                foreach (var riepilogo in fae.DatiBeniServizi.DatiRiepilogo)
                {
                    // A positive rate is matched against the rate table. A zero rate has nothing
                    // to match, so the exemption Natura code picks the row. The first match wins.
                    // Example: AliquotaIVA 22.00 finds the row with AliquotaIva 22, and
                    // AliquotaIVA 0 finds the row with the same Natura as the summary.
                    tabAliquoteIva aliquota;
                    if (riepilogo.AliquotaIVA > 0)
                    {
                        aliquota = _tabAliquoteIva.FirstOrDefault(ci => (decimal) ci.AliquotaIva.GetValueOrDefault() == riepilogo.AliquotaIVA);
                    }
                    else
                    {
                        aliquota = _tabAliquoteIva.FirstOrDefault(ci => ci.Natura == riepilogo.Natura);
                    }
                    // A missing rate aborts the whole invoice before SubmitChanges, so nothing of
                    // it is saved.
                    if (aliquota == null)
                    {
                        throw new Exception(String.Format("Errore anagrafica aliquote iva: natura {0} non trovata per pagamento con aliquota {1} e natura {2}", riepilogo.Natura, riepilogo.AliquotaIVA, riepilogo.Natura));
                    }
                    var importo = new tabPrimaNota_Importi();
                    importo.ID = c.GetNewIdLazy("tabPrimaNota_Importi");
                    importo.CodiceIva = aliquota.Codice;
                    importo.AliquotaIva = (double) riepilogo.AliquotaIVA;
                    importo.Imponibile = (double) riepilogo.ImponibileImporto;
                    importo.Iva = (double) riepilogo.Imposta;
                    importo.idPrimaNota = testata.ID;
                    importo.DataAgg = DateTime.Now;
                    importo.DataCreaz = DateTime.Now;
                    importo.UtenteUltimoAccesso = "selvario";
                    // Gross amount per rate: taxable 100 and VAT 22 give 122.
                    importo.Importo = importo.Iva + importo.Imponibile;
                    c.tabPrimaNota_Importis.InsertOnSubmit(importo);
                }

                // Postings are numbered 1, 2, 3 and so on, in the order the causale's account rows
                // sit in the cache.
                var riga = 1;
                // A causale with no account rows yields no postings, and the header is still
                // saved.
                var contiCasuale = _tabCausaliContabili_conti.Where(ci => ci.IdCausaleContabile == testata.idCausaleContabile);
                foreach (var contoCasuale in contiCasuale)
                {
                    var prm = new tabPrimaNota_Conti();
                    // InsertOnSubmit only queues the entity, so fields set after this call still
                    // reach the database at SubmitChanges.
                    prm.ID = c.GetNewIdLazy("tabPrimaNota_Conti");
                    c.tabPrimaNota_Contis.InsertOnSubmit(prm);
                    prm.idPrimaNota = testata.ID;
                    // Single needs exactly one account with that ID; a missing or repeated account
                    // throws and the invoice is not saved.
                    var codifaConto = _tabConti.Single(ci => ci.ID == contoCasuale.idConto);
                    prm.idConto = contoCasuale.idConto;
                    prm.idImputazione = contoCasuale.IdImputazione;
                    prm.Mastro = codifaConto.Chiave1;
                    prm.Conto = codifaConto.Chiave2;
                    prm.SottoConto = codifaConto.Chiave3;
                    prm.Riga = riga++;
                    // Example: "FATTURA ACQUISTO NR. 15 DEL <date>, FOR:1234-<supplier name>",
                    // with the date in the short format of the current culture.
                    prm.Descrizione = String.Format("{0} NR. {1} DEL {2:d}, FOR:{3}-{4}", descriCausale, testata.NumeroDocumento, testata.DataDocumento, fornitore.IdCLiente, fornitore.RagioneSociale1);
                    // TipoMovimento 1 marks an Avere posting; every other value becomes Dare.
                    prm.DareAvere = contoCasuale.TipoMovimento == 1 ? "A" : "D";

                    prm.DataCreaz = DateTime.Now;
                    prm.DataAgg = DateTime.Now;
                    prm.UtenteUltimoAccesso = "selvario";

                    //mastro conto sottoconto = FORNITORI
                    prm.DenominazioneConto = codifaConto.Conto;
                    // The *FORNITORI account stands for the supplier's own sub-account. The name
                    // becomes the supplier's, and the supplier ID, left-padded to 8 digits, is
                    // split into Conto and SottoConto, while Mastro stays as in the template.
                    // Example: IdCLiente 1234 gives "00001234", so Conto "0000" and SottoConto
                    // "1234".
                    if (codifaConto.Conto == "*FORNITORI")
                    {
                        prm.DenominazioneConto = fornitore.RagioneSociale1;
                        var codiceContoFornitore = fornitore.IdCLiente.ToString().PadLeft(8, '0');
                        prm.Conto = codiceContoFornitore.Substring(0, 4);
                        prm.SottoConto = codiceContoFornitore.Substring(4, 4);
                    }

                    //controllo se DenominazioneConto è troppo lungo
                    if (!String.IsNullOrEmpty(prm.DenominazioneConto) && prm.DenominazioneConto.Length > 50)
                    {
                        prm.DenominazioneConto = prm.DenominazioneConto.Substring(0, 50);
                    }

                    // IdImputazione picks the amount of the posting: 1 the document total, 2 the
                    // summed taxable, 3 the summed VAT, 0 nothing; any other value throws and the
                    // invoice is not saved. Example: summaries 100+22 and 50+5 give 177 (with no
                    // document total present), 150 and 27.
                    switch (contoCasuale.IdImputazione)
                    {
                        case 1:
                            prm.Importo = testata.TotaleImporto;
                            break;
                        case 2:
                            prm.Importo = (double) fae.DatiBeniServizi.DatiRiepilogo.Sum(ci => ci.ImponibileImporto);
                            break;
                        case 3:
                            prm.Importo = (double) fae.DatiBeniServizi.DatiRiepilogo.Sum(ci => ci.Imposta);
                            break;
                        case 0:
                            prm.Importo = 0;
                            break;
                        default:
                            throw new NotSupportedException();
                    }
                }


                //SCADENZE
                var idPagamento = 1;
                // One due date per DettaglioPagamento across all DatiPagamento blocks, with
                // IdPagamento counting from 1 across the blocks.
                if (fae.DatiPagamento != null && fae.DatiPagamento.Count > 0)
                {
                    foreach (DatiPagamento pagamento in fae.DatiPagamento)
                    {
                        foreach (var dettaglio in pagamento.DettaglioPagamento)
                        {
                            var scadenza = new tabScadenzePagamenti();
                            scadenza.ID = c.GetNewIdLazy("tabScadenzePagamenti");
                            scadenza.IdTestata = -999;
                            scadenza.IdPagamento = idPagamento;
                            // Falls back to the document date, then to a fixed 1 January 2000 when
                            // both are missing.
                            scadenza.DataPagamento = dettaglio.DataScadenzaPagamento ?? testata.DataDocumento ?? new DateTime(2000,1,1);
                            // A negative amount is stored by its magnitude: -50 is saved as 50.
                            scadenza.ImportoPagamento = Math.Abs(dettaglio.ImportoPagamento);
                            scadenza.SaldatoPagamento = false;
                            scadenza.RifRiba = 0;
                            scadenza.ImportoPagato = 0;
                            scadenza.dataAgg = DateTime.Now;
                            scadenza.UtenteUltimoAccesso = "selvario";
                            scadenza.IdPrimaNota = testata.ID;
                            scadenza.isCliente = false;
                            scadenza.isFornitore = true;

                            // Matched on the SDI payment mode code; a mode with no mapped payment
                            // type stores -1.
                            scadenza.idTipologiaPagamento = _tabTipologiaPagamenti.FirstOrDefault(ci => ci.modalitaPagamentoSDI == dettaglio.ModalitaPagamento)?.ID ?? -1;
                            c.tabScadenzePagamentis.InsertOnSubmit(scadenza);
                            idPagamento++;
                        }
                    }
                }
                else
                {
                    // With no payment data, one due date covers the whole total at the document
                    // date, with payment type 6.
                    var scadenza = new tabScadenzePagamenti();
                    scadenza.ID = c.GetNewIdLazy("tabScadenzePagamenti");
                    scadenza.IdTestata = -999;
                    scadenza.IdPagamento = idPagamento;
                    scadenza.DataPagamento = testata.DataDocumento ?? new DateTime(2000, 1, 1);
                    // A null total becomes 0.
                    scadenza.ImportoPagamento = (decimal)testata.TotaleImporto.GetValueOrDefault();
                    scadenza.SaldatoPagamento = false;
                    scadenza.RifRiba = 0;
                    scadenza.ImportoPagato = 0;
                    scadenza.dataAgg = DateTime.Now;
                    scadenza.UtenteUltimoAccesso = "selvario";
                    scadenza.IdPrimaNota = testata.ID;
                    scadenza.isCliente = false;
                    scadenza.isFornitore = true;
                    scadenza.idTipologiaPagamento = 6;
                    c.tabScadenzePagamentis.InsertOnSubmit(scadenza);
                }

                
                // One SubmitChanges writes supplier, counters, header, amounts, postings and due
                // dates. The writes below need the header to exist and use their own connections,
                // so they are not part of this save.
                c.SubmitChanges();

                try
                {
                    // Any error while saving line details is ignored: the invoice counts as
                    // imported even if some or all detail rows are missing.
                    SalvaDettagli(fae.DatiBeniServizi.DettaglioLinee, testata.ID);
                }
                catch (Exception)
                {
                }

                // This runs after the commit, so if it throws, the file is reported as failed
                // although its journal entry is already saved.
                AggiornaNomeFileTestataPrimaNota(testata.ID, fileName);
            }
          
        }

        /// <summary>
        /// Copies invoice lines to tabPrimaNota_Dettagli with raw SQL. Each line becomes a
        /// TipoLinea 0 row, and its discounts or markups (TipoLinea 1) and other management data
        /// (TipoLinea 2) become rows pointing back to it through idRiferimento. No transaction
        /// wraps the inserts, so a stop halfway keeps the rows written so far.
        /// </summary>
        private void SalvaDettagli(List<DettaglioLinee> linee, int idPrimaNota)
        {
            using (var cn = new SqlConnection(_connectionString))
            {
                if (cn.State == ConnectionState.Closed)
                    cn.Open();

                //Controllo se la tabella Dettagli Prima Nota esiste.
                var checkTable = new SqlCommand("IF EXISTS (SELECT * FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = N'tabPrimaNota_Dettagli') BEGIN    SELECT 1 AS Esiste END ")
                    {Connection = cn};
                // The query returns a row only when the table exists, so without the table the
                // method returns and writes nothing.
                var exist = checkTable.ExecuteReader();
                checkTable.Dispose();
                // The reader is checked after its command is disposed. Its connection is disposed at
                // the end of the block, after HasRows is read.
                if (!exist.HasRows)
                    return;
            }


            // A second connection carries all inserts; the context db below is used only to get
            // new IDs.
            using (var cn = new SqlConnection(_connectionString))
            {
                if (cn.State == ConnectionState.Closed)
                    cn.Open();
                var righeInserite = 0;


                using (var db = new DataClassesDueDataContext(_connectionString))
                {
                    foreach (var linea in linee)
                    {
                        using (var cmd = cn.CreateCommand())
                        {
                            // Taken per line because the child rows need this line's ID as their
                            // idRiferimento.
                            var idLinea = db.GetNewIdLazy("tabPrimaNota_Dettagli", "ID");
                            cmd.CommandText = "INSERT INTO tabPrimaNota_Dettagli" +
                                              " ( " +
                                              "  [ID] " +
                                              "  , [TipoLinea] " +
                                              "  , [idPrimaNota] " +
                                              "  , [idRiferimento] " +
                                              "  , [NumeroLinea] " +
                                              "  , [TipoCessionePrestazione] " +
                                              "  , [Barcode] " +
                                              "  , [CodiceArticolo] " +
                                              "  , [Descrizione] " +
                                              "  , [Quantita] " +
                                              "  , [UnitaMisura] " +
                                              "  , [DataInizioPeriodo] " +
                                              "  , [DataFinePeriodo] " +
                                              "  , [PrezzoUnitario] " +
                                              "  , [PrezzoUnitarioNettoSconti] " +
                                              "  , [PrezzoTotaleNettoSconti] " +
                                              "  , [AliquotaIVA] " +
                                              "  , [Ritenuta] " +
                                              "  , [Natura] " +
                                              "  , [RiferimentoAmministrazione] " +
                                              " , DataCreaz " +
                                              " , DataAgg" +
                                              " ) VALUES " +
                                              "(@ID, 0, @idTestata, NULL, @NumeroLinea, @TipoCessionePrestazione, @Barcode, @CodiceArticolo, @Descrizione, @Quantita, @UnitaMisura, @DataInizioPeriodo, @DataFinePeriodo, @PrezzoUnitario, @PrezzoUnitarioNettoSconti, @PrezzoTotaleNettoSconti, @AliquotaIVA, @Ritenuta, @Natura, @RiferimentoAmministrazione,GETDATE(),GETDATE()) ";


                            cmd.Parameters.Add("@ID", SqlDbType.Int);
                            cmd.Parameters["@ID"].Value = idLinea;
                            cmd.Parameters.Add("@idTestata", SqlDbType.Int);
                            cmd.Parameters["@idTestata"].Value = idPrimaNota;
                            cmd.Parameters.Add("@NumeroLinea", SqlDbType.Int);
                            cmd.Parameters["@NumeroLinea"].Value = linea.NumeroLinea;
                            cmd.Parameters.Add("@TipoCessionePrestazione", SqlDbType.NVarChar);
                            cmd.Parameters["@TipoCessionePrestazione"].Value = linea.TipoCessionePrestazione;

                            // Both start empty rather than null. An EAN-typed code goes to
                            // Barcode, the last one winning, while the first code of any other
                            // type goes to CodiceArticolo.
                            var prmCodiceArticolo = cmd.Parameters.Add("@CodiceArticolo", SqlDbType.NVarChar);
                            var prmCodiceEAN = cmd.Parameters.Add("@Barcode", SqlDbType.NVarChar);
                            prmCodiceArticolo.Value = "";
                            prmCodiceEAN.Value = "";
                            foreach (var codice in linea.CodiceArticolo)
                            {
                                if (codice.CodiceTipo == "EAN")
                                    prmCodiceEAN.Value = codice.CodiceValore;
                                else if (string.IsNullOrEmpty(prmCodiceArticolo.Value.ToString()))
                                    prmCodiceArticolo.Value = codice.CodiceValore;
                            }

                            cmd.Parameters.Add("@Descrizione", SqlDbType.NVarChar);
                            cmd.Parameters["@Descrizione"].Value = linea.Descrizione;
                            cmd.Parameters.Add("@Quantita", SqlDbType.Decimal);
                            cmd.Parameters["@Quantita"].Value = linea.Quantita;
                            cmd.Parameters.Add("@UnitaMisura", SqlDbType.NVarChar);
                            cmd.Parameters["@UnitaMisura"].Value = linea.UnitaMisura;
                            cmd.Parameters.Add("@DataInizioPeriodo", SqlDbType.DateTime);
                            cmd.Parameters["@DataInizioPeriodo"].Value = linea.DataInizioPeriodo;

                            cmd.Parameters.Add("@DataFinePeriodo", SqlDbType.DateTime);
                            cmd.Parameters["@DataFinePeriodo"].Value = linea.DataFinePeriodo;
                            cmd.Parameters.Add("@PrezzoUnitario", SqlDbType.Decimal);
                            cmd.Parameters["@PrezzoUnitario"].Value = linea.PrezzoUnitario;

                            decimal valPrezzoUniSconto = 0;
                            // PrezzoTotale divided by quantity, rounded to 5 decimals away from
                            // zero; a missing or zero quantity leaves 0. Example: total 10.00 over
                            // quantity 3 gives 3.33333.
                            if (linea.Quantita.GetValueOrDefault() != 0)
                            {
                                valPrezzoUniSconto = Math.Round(linea.PrezzoTotale / (linea.Quantita ?? 1), 5, MidpointRounding.AwayFromZero);
                            }

                            cmd.Parameters.Add("@PrezzoUnitarioNettoSconti", SqlDbType.Decimal);
                            cmd.Parameters["@PrezzoUnitarioNettoSconti"].Value = valPrezzoUniSconto;
                            cmd.Parameters.Add("@PrezzoTotaleNettoSconti", SqlDbType.Decimal);
                            cmd.Parameters["@PrezzoTotaleNettoSconti"].Value = linea.PrezzoTotale;
                            cmd.Parameters.Add("@AliquotaIVA", SqlDbType.Decimal);
                            cmd.Parameters["@AliquotaIVA"].Value = linea.AliquotaIVA;
                            cmd.Parameters.Add("@Ritenuta", SqlDbType.NVarChar);
                            cmd.Parameters["@Ritenuta"].Value = linea.Ritenuta;
                            cmd.Parameters.Add("@Natura", SqlDbType.NVarChar);
                            cmd.Parameters["@Natura"].Value = linea.Natura;
                            cmd.Parameters.Add("@RiferimentoAmministrazione", SqlDbType.NVarChar);
                            cmd.Parameters["@RiferimentoAmministrazione"].Value = linea.RiferimentoAmministrazione;

                            //per i campi vuoti metto dbNull.Value
                            foreach (IDataParameter param in cmd.Parameters) // This iterates the SqlParameters
                            {
                                // ADO.NET treats a parameter whose Value is null as not supplied,
                                // so the insert would fail; DBNull.Value sends SQL NULL instead.
                                if (param.Value == null) param.Value = DBNull.Value;
                            }

                            // A failed or empty line insert ends the method quietly, so this
                            // line's children and all later lines are skipped.
                            try
                            {
                                righeInserite = cmd.ExecuteNonQuery();
                            }
                            catch (Exception)
                            {
                                return;
                            }

                            if (righeInserite <= 0)
                                return;

                            //=============================================tabPrimaNota_Dettagli sconto maggiorazioni
                            foreach (var item in linea.ScontoMaggiorazione)
                            {
                                // These inserts have no try, so an error here propagates to
                                // SaveDB, which ignores it; a zero row count ends the method like
                                // above.
                                using (var cmdSconto = cn.CreateCommand())
                                {
                                    var newid = db.GetNewIdLazy("tabPrimaNota_Dettagli", "ID");
                                    var txtSql = "INSERT INTO tabPrimaNota_Dettagli" +
                                                 " ( " +
                                                 "  [ID] " +
                                                 "  , [TipoLinea] " +
                                                 "  , [idPrimaNota] " +
                                                 "  , [idRiferimento] " +
                                                 "  , [NumeroLinea] " +
                                                 "  , [Riga_ScontoMaggiorazione_Tipo] " +
                                                 "  , [Riga_ScontoMaggiorazione_Percentuale] " +
                                                 "  , [Riga_ScontoMaggiorazione_Importo] " +
                                                 "  , [DataCreaz] " +
                                                 "  , [DataAgg]" +
                                                 " ) VALUES " +
                                                 "(@ID, 1, @idTestata, @idRiferimento, @NumeroLinea, @Riga_ScontoMaggiorazione_Tipo, @Riga_ScontoMaggiorazione_Percentuale, @Riga_ScontoMaggiorazione_Importo,GETDATE(),GETDATE()) ";

                                    cmdSconto.CommandText = txtSql;
                                    cmdSconto.Parameters.Add("@ID", SqlDbType.Int);
                                    cmdSconto.Parameters["@ID"].Value = newid;
                                    cmdSconto.Parameters.Add("@idTestata", SqlDbType.Int);
                                    cmdSconto.Parameters["@idTestata"].Value = idPrimaNota;
                                    cmdSconto.Parameters.Add("@idRiferimento", SqlDbType.Int);
                                    cmdSconto.Parameters["@idRiferimento"].Value = idLinea;
                                    cmdSconto.Parameters.Add("@NumeroLinea", SqlDbType.Int);
                                    cmdSconto.Parameters["@NumeroLinea"].Value = linea.NumeroLinea;
                                    cmdSconto.Parameters.Add("@Riga_ScontoMaggiorazione_Tipo", SqlDbType.NVarChar);
                                    cmdSconto.Parameters["@Riga_ScontoMaggiorazione_Tipo"].Value = item.Tipo;
                                    cmdSconto.Parameters.Add("@Riga_ScontoMaggiorazione_Percentuale", SqlDbType.Decimal);
                                    cmdSconto.Parameters["@Riga_ScontoMaggiorazione_Percentuale"].Value = item.Percentuale;
                                    cmdSconto.Parameters.Add("@Riga_ScontoMaggiorazione_Importo", SqlDbType.Decimal);
                                    cmdSconto.Parameters["@Riga_ScontoMaggiorazione_Importo"].Value = item.Importo;

                                    //per i campi vuoti metto dbNull.Value
                                    foreach (IDataParameter param in cmdSconto.Parameters) // This iterates the SqlParameters
                                    {
                                        if (param.Value == null) param.Value = DBNull.Value;
                                    }

                                    righeInserite = cmdSconto.ExecuteNonQuery();

                                    if (righeInserite <= 0)
                                        return;
                                }
                            }

                            //=============================================tabPrimaNota_Dettagli Riga_AltriDatiGestionali
                            foreach (var item in linea.AltriDatiGestionali)
                            {
                                // Same pattern as the discount rows, with TipoLinea 2;
                                // RiferimentoNumero is sent as text.
                                using (var cmdDati = cn.CreateCommand())
                                {
                                    var newid = db.GetNewIdLazy("tabPrimaNota_Dettagli", "ID");
                                    var txtSql = "INSERT INTO tabPrimaNota_Dettagli" +
                                                 " ( " +
                                                 "  [ID] " +
                                                 "  , [TipoLinea] " +
                                                 "  , [idPrimaNota] " +
                                                 "  , [idRiferimento] " +
                                                 "  , [NumeroLinea] " +
                                                 "  , [Riga_AltriDatiGestionali_TipoDato] " +
                                                 "  , [Riga_AltriDatiGestionali_RiferimentoTesto] " +
                                                 "  , [Riga_AltriDatiGestionali_RiferimentoNumero] " +
                                                 "  , [DataCreaz] " +
                                                 "  , [DataAgg]" +
                                                 " ) VALUES " +
                                                 "(@ID, 2, @idTestata, @idRiferimento, @NumeroLinea, @Riga_AltriDatiGestionali_TipoDato, @Riga_AltriDatiGestionali_RiferimentoTesto, @Riga_AltriDatiGestionali_RiferimentoNumero,GETDATE(),GETDATE()) ";

                                    cmdDati.CommandText = txtSql;
                                    cmdDati.Parameters.Add("@ID", SqlDbType.Int);
                                    cmdDati.Parameters["@ID"].Value = newid;
                                    cmdDati.Parameters.Add("@idTestata", SqlDbType.Int);
                                    cmdDati.Parameters["@idTestata"].Value = idPrimaNota;
                                    cmdDati.Parameters.Add("@idRiferimento", SqlDbType.Int);
                                    cmdDati.Parameters["@idRiferimento"].Value = idLinea;
                                    cmdDati.Parameters.Add("@NumeroLinea", SqlDbType.Int);
                                    cmdDati.Parameters["@NumeroLinea"].Value = linea.NumeroLinea;
                                    cmdDati.Parameters.Add("@Riga_AltriDatiGestionali_TipoDato", SqlDbType.NVarChar);
                                    cmdDati.Parameters["@Riga_AltriDatiGestionali_TipoDato"].Value = item.TipoDato;
                                    cmdDati.Parameters.Add("@Riga_AltriDatiGestionali_RiferimentoTesto", SqlDbType.NVarChar);
                                    cmdDati.Parameters["@Riga_AltriDatiGestionali_RiferimentoTesto"].Value = item.RiferimentoTesto;
                                    cmdDati.Parameters.Add("@Riga_AltriDatiGestionali_RiferimentoNumero", SqlDbType.NVarChar);
                                    cmdDati.Parameters["@Riga_AltriDatiGestionali_RiferimentoNumero"].Value = item.RiferimentoNumero;

                                    //per i campi vuoti metto dbNull.Value
                                    foreach (IDataParameter param in cmdDati.Parameters) // This iterates the SqlParameters
                                    {
                                        if (param.Value == null) param.Value = DBNull.Value;
                                    }

                                    righeInserite = cmdDati.ExecuteNonQuery();

                                    if (righeInserite <= 0)
                                        return;
                                }
                            }
                        }
                    }
                }

              
            }
        }

        /// <summary>
        /// Reads one value from tabImpostazioni by its descrizione. A missing row yields default(T)
        /// without throwing; any exception from the query or the conversion is replaced by one
        /// naming the setting, without the original as inner exception.
        /// </summary>
        private T GetParameter<T>(string nomeImpostazione)
        {
            try
            {
                using (var db = new DataClassesDueDataContext(_connectionString))
                {
                    var impostazione = db.tabImpostazionis.FirstOrDefault(ci => ci.descrizione == nomeImpostazione)?.Valore;
                    return GetValue<T>(impostazione);
                }
            }
            catch
            {
                throw new Exception("tabImpostazioni settare parametro " + nomeImpostazione);
            }
        }

        /// <summary>
        /// Converts a stored string to T, unwrapping Nullable&lt;T&gt; first so Convert.ChangeType
        /// targets the underlying type. Example: GetValue&lt;int?&gt;("5") converts to int and
        /// returns 5, and a null value returns default(T), here null.
        /// </summary>
        public T GetValue<T>(string value)
        {
            Type t = typeof(T);
            t = Nullable.GetUnderlyingType(t) ?? t;

            return (value == null || DBNull.Value.Equals(value)) ? default(T) : (T) Convert.ChangeType(value, t);
        }

        /// <summary>
        /// Returns the next number of the counter for year, causale and _bollettarioPredefinito,
        /// creating it at 0 when missing, so the first call of a new year returns 1. Example:
        /// Numero 41 becomes 42 and 42 is returned. The increment is saved only when the caller
        /// submits c.
        /// </summary>
        private int Progressivi(DataClassesDueDataContext c, int anno, string causale)
        {
            var progressivo = c.tabProgressivis.SingleOrDefault(ci => ci.AnnoProgressivo == anno && ci.Causale == causale && ci.Prefisso == _bollettarioPredefinito);
            if (progressivo == null)
            {
                progressivo = new tabProgressivi{AnnoProgressivo = anno, Causale = causale, Prefisso = _bollettarioPredefinito, Numero = 0};
                c.tabProgressivis.InsertOnSubmit(progressivo);
            }

            var result = progressivo.Numero = progressivo.Numero + 1;

            return result.Value;
        }

        /// <summary>
        /// Stores the source file name on the header after the main save; it creates the column
        /// when needed and throws when no header row has the given ID.
        /// </summary>
        private void AggiornaNomeFileTestataPrimaNota(int idTestataPrimaNota, string nomeFileXml)
        {
            //Se il nome file non ci sta esco.
            if (string.IsNullOrEmpty(nomeFileXml))
                return;

            using (var cn = new SqlConnection(_connectionString))
            {
                if (cn.State == ConnectionState.Closed)
                    cn.Open();

                //Creo il campo "NomeFileXmlFatturaElettronica" se non esiste.
                var creaCampo = new SqlCommand("EXEC [due_utils].ConditionallyCreateColumn 'dbo', 'tabPrimaNota_Intestazione', 'NomeFileXmlFatturaElettronica', 'NVARCHAR(255)', 'NULL', 'NULL', NULL, 1, 1, NULL, NULL")
                    { Connection = cn };
                // Runs on every call; the UPDATE below needs the column to exist.
                creaCampo.ExecuteNonQuery();


                using (var cmd = cn.CreateCommand())
                {
                    cmd.CommandText = "UPDATE tabPrimaNota_Intestazione SET NomeFileXmlFatturaElettronica = @nomeFileXml WHERE ID = @ID";

                    cmd.Parameters.Add("@nomeFileXml", SqlDbType.NVarChar);
                    cmd.Parameters["@nomeFileXml"].Value = nomeFileXml;

                    cmd.Parameters.Add("@ID", SqlDbType.Int);
                    cmd.Parameters["@ID"].Value = idTestataPrimaNota;

                    if (cmd.ExecuteNonQuery() <= 0)
                        throw new Exception("Aggiornamento testata prima nota con nome file XML non avvenuto.");

                }

            }
        }

        /// <summary>
        /// Looks up a causale mapped to the FatturaPA document type. It first checks through the
        /// W_SCHEMA_CAMPI_2 view that tabCausaliContabili has the CodiceTipoDocumentoFE column.
        /// Without the column, or without a matching row, it returns false and leaves idCausale and
        /// descrizioneCausale unchanged. Example: TD04 mapped to causale 7 returns true with
        /// idCausale 7.
        /// </summary>
        private bool GetCausaleContabile(string tipoDocumento, ref int idCausale, ref string descrizioneCausale)
        {
            using (SqlConnection c = new SqlConnection{ConnectionString = _connectionString})
            {
                if (c.State == ConnectionState.Closed)
                    c.Open();

                var txtSql = "";
                int? result = 0;
                using (var cmd = c.CreateCommand())
                {
                    txtSql = "SELECT count(1) FROM W_SCHEMA_CAMPI_2  WHERE tablename = 'tabCausaliContabili' and columnname IN ('CodiceTipoDocumentoFE')";
                    cmd.CommandType = CommandType.Text;
                    cmd.CommandText = txtSql;
                    // COUNT comes back as int, so result holds the number of matching column rows,
                    // and 0 means the column is absent.
                    result = cmd.ExecuteScalar() as int?;
                }

                if (result == 0)
                    return false;

                using (var cmd = c.CreateCommand())
                {
                    // TOP 1 picks one causale when several share a code; without ORDER BY, which
                    // one is not fixed.
                    txtSql = "SELECT TOP 1 ID, Descrizione FROM tabCausaliContabili WHERE CodiceTipoDocumentoFE = @tipoDocumento";
                    cmd.CommandType = CommandType.Text;
                    cmd.CommandText = txtSql;
                    cmd.Parameters.Add("@tipoDocumento", SqlDbType.NVarChar);
                    // A null document type is sent as SQL NULL, which matches no row with "=", so
                    // the method returns false.
                    cmd.Parameters["@tipoDocumento"].Value = (object)tipoDocumento ?? DBNull.Value;
                    var rd = cmd.ExecuteReader();
                    while (rd.Read())
                    {
                        idCausale = int.Parse(rd["ID"].ToString());
                        // A NULL or empty description becomes an empty string.
                        descrizioneCausale = string.IsNullOrEmpty(rd["Descrizione"] as string) ? "" : rd["Descrizione"] as string;
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
