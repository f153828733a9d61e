/*
 * Builds an Italian FatturaPA ordinary electronic invoice from one invoice header in the database,
 * validates it and serializes it to XML. FatturaElettronica reads the header, customer, settings
 * and payment schedules, and fills the header parties through the Cedente/Cessionario helpers. It
 * hands detail rows to ElaborazioneCorpoFattura, which uses NuovaLineaArticolo,
 * NuovaLineaDescrittiva, AddLinea and CalculateTotals to build lines and per-rate summaries; the
 * summary total is then reconciled against the stored header total. FatturaElettronicaSaveXML
 * wraps the whole run to choose an output folder and write the bytes. Settings come from a table
 * cached per instance on first use, while optional extension columns are read with raw SQL after a
 * schema-table check.
 */
using LanraTec.ORM;
using FatturaElettronica.Common;
using FatturaElettronica.Defaults;
using FatturaElettronica.Extensions;
using FatturaElettronica.Ordinaria;
using FatturaElettronica.Ordinaria.FatturaElettronicaBody;
using FatturaElettronica.Ordinaria.FatturaElettronicaBody.DatiBeniServizi;
using FatturaElettronica.Ordinaria.FatturaElettronicaBody.DatiGenerali;
using FatturaElettronica.Ordinaria.FatturaElettronicaBody.DatiPagamento;
using FatturaElettronica.Ordinaria.FatturaElettronicaHeader.CedentePrestatore;
using FatturaElettronica.Ordinaria.FatturaElettronicaHeader.CessionarioCommittente;
using FatturaElettronica.Ordinaria.FatturaElettronicaHeader.DatiTrasmissione;
using FluentValidation.Results;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using Model;

namespace LanraTec
{
    /// <summary>
    /// Holds the connection string, used both by the LINQ data context and by the direct
    /// SqlConnection queries, plus the settings list cached by GetImpostazioni. The cache is filled
    /// once and never refreshed, so a setting changed in the database after the first lookup is not
    /// seen by the same instance.
    /// </summary>
    class GenerateFile
    {
        string _connectionString;

        /// <summary>
        /// Null until the first GetImpostazioni call; after that it holds the whole settings table
        /// in memory, and every later lookup filters this list instead of querying the table again.
        /// </summary>
        List<Model.tabImpostazioni> tabImpostazioni;

        /// <summary>
        /// Only stores the connection string; no connection is opened until a lookup or a
        /// generation run needs one.
        /// </summary>
        internal GenerateFile(string ConnectionString)
        {
            _connectionString = ConnectionString;
        }

        /// <summary>
        /// Returns a setting's value by exact match on its description, uppercased and passed
        /// through CleanText, or an empty string when no row matches, so callers can compare with
        /// "1" or test for empty without null checks. Because values are uppercased, anything
        /// case-sensitive read through here (emails, paths) comes back in capitals. A data context
        /// is still created on every call, even when the cache is already filled.
        /// </summary>
        private string GetImpostazioni(string NomeImpostazione)
        {
            using (DataClassesDueDataContext context = new DataClassesDueDataContext(_connectionString))
            {
                if (tabImpostazioni == null)
                {
                    // ToList materializes the rows, so the cached list stays usable after this
                    // context is disposed at the end of the using block.
                    tabImpostazioni = context.tabImpostazionis.ToList();
                }

                Model.tabImpostazioni res = tabImpostazioni.FirstOrDefault(ci => ci.descrizione == NomeImpostazione);

                return res == null ? string.Empty : CleanText(res.Valore.ToUpper());
            }
        }

        /// <summary>
        /// Maps the numeric payment-type id of a schedule row to a FatturaPA ModalitaPagamento
        /// code; it is consulted only when GetModalitaDiPagamentoPersonalizzata returns nothing for
        /// that id. Several ids share MP01. An id that is not a key here makes the indexer throw
        /// KeyNotFoundException, which the payment loop turns into a descriptive error naming the
        /// schedule.
        /// </summary>
        static readonly Dictionary<int, string> TranscodificaModalitaPagamento = new Dictionary<int, string>
        {
                    { 1, "MP12" },
                    { 2, "MP05" },
                    { 3, "MP01" },
                    { 4, "MP02" },
                    { 5, "MP01" },
                    { 6, "MP01" },
                    { 7, "MP01" },
                    { 8, "MP01" },
                    { 9, "MP09" },
                    {10, "MP13" }
        };

        /// <summary>
        /// Builds the invoice for one header id and returns a FatturaResult carrying the object
        /// model, the indented XML bytes, the validity flag and the error list. The ref parameters
        /// are outputs for the caller: the customer email picked by fallback, whether to export
        /// into a per-bollettario subfolder, the bollettario name and its configured export path.
        /// Exceptions raised inside are caught and returned as a single error with IsValid false,
        /// so the ref outputs may be only partly set when that happens.
        /// </summary>
        internal FatturaResult FatturaElettronica(Int64 idDocumento, ref string emailCliente, ref bool isExportOnBollettarioSubFolder, ref string sBollettario, ref string sPathBollettario)
        {
            // Created before the try so the catch block can attach the error to this same object.
            FatturaResult res = new FatturaResult();

            try
            {
                using (DataClassesDueDataContext context = new DataClassesDueDataContext(_connectionString))
                {
                    // Read up front because it decides, at the reconciliation step near the end,
                    // whether a one- or two-cent gap goes into the Arrotondamento tag or is
                    // handled another way.
                    Boolean ArrotondaTotaleConTagSpecifico = GetImpostazioni("FE_ArrotondaTotaleConTagSpecifico") == "1";
                    // calcolo costanti documento
                    tabTestateFatture dbTestataFattura = context.tabTestateFattures.Single(ci => ci.IdTestata == idDocumento);
                    // cliente
                    tabClienti dbCliente = context.tabClientis.Single(ci => ci.IdCLiente == dbTestataFattura.IdCliente.Value);
                    
                    // Email fallback order is Email, then MailAmministrazione, then
                    // MailCommerciale; the first value that is not blank is kept, and line breaks
                    // are then stripped so a multi-line field yields a single-line address.
                    emailCliente = dbCliente.Email;

                    if (string.IsNullOrWhiteSpace(emailCliente) || string.IsNullOrEmpty(emailCliente))
                    {
                        emailCliente = dbCliente.MailAmministrazione;
                    }

                    if (string.IsNullOrWhiteSpace(emailCliente) || string.IsNullOrEmpty(emailCliente))
                    {
                        emailCliente = dbCliente.MailCommerciale;
                    }

                    if (!string.IsNullOrWhiteSpace(emailCliente) && !string.IsNullOrEmpty(emailCliente))
                    {
                        emailCliente = emailCliente.Replace("\r\n", "").Replace("\r", "").Replace("\n", "");
                    }             

                    // The extra bollettario row is looked up by the ID of the bollettario row;
                    // when the invoice's bollettario has no match, both values stay null and the
                    // forced-supplier logic below is skipped through the null-conditional check.
                    tabBollettari dbBollettario = context.tabBollettaris.FirstOrDefault(ci => ci.Bollettario == dbTestataFattura.Bollettario);
                    bollettariFE dbBollettarioExtraDati = dbBollettario == null ? null : context.bollettariFEs.FirstOrDefault(ci => ci.ID == dbBollettario.ID);
                    // Empty when the optional PathExportFattureXML column is not declared in the
                    // schema table or has no value for this bollettario. FatturaElettronicaSaveXML
                    // gives this path priority over the subfolder option read on the next line.
                    sPathBollettario = GetPathExportFattureXMLDelBollettario(dbTestataFattura.Bollettario);
                    isExportOnBollettarioSubFolder = GetImpostazioni("FE_CreaSottoCartellePerBollettario") == "1";

                    // The public-administration or private instance is chosen from the customer
                    // flag; the library sets the transmission format from it, and that format
                    // (FPR12 for private) is checked further down when validating the recipient
                    // code length.
                    FatturaOrdinaria res_Fattura = FatturaOrdinaria.CreateInstance(dbCliente.isPubblicaAmministrazione == true ? Instance.PubblicaAmministrazione : Instance.Privati);

                    FatturaElettronicaBody fatturaElettronicaBody = new FatturaElettronicaBody();
                    // Exactly one body is added, which is why every helper addresses it as
                    // FatturaElettronicaBody[0].
                    res_Fattura.FatturaElettronicaBody.Add(fatturaElettronicaBody);

                    DatiGeneraliDocumento fatturaElettronicaBody_DatiGenerali_DatiGeneraliDocumento = fatturaElettronicaBody.DatiGenerali.DatiGeneraliDocumento;

                    /// IMPOSTAZIONE VALORI COMUNI
                    tabCausali dbCausale = context.tabCausalis.FirstOrDefault(ci => ci.IdCausale == dbTestataFattura.IdCausale);
                    // A cause without TipoDocumentoPA stops generation: the exception is caught by
                    // the outer handler and returned as an error naming the cause id. It also
                    // stops a missing cause, which matters because dbCausale is dereferenced below
                    // without further checks.
                    if (dbCausale != null && !string.IsNullOrEmpty(dbCausale.TipoDocumentoPA))
                    {
                        fatturaElettronicaBody_DatiGenerali_DatiGeneraliDocumento.TipoDocumento = CleanText(dbCausale.TipoDocumentoPA.ToUpper());
                    }
                    else
                    {
                        throw new FluentValidation.TestHelper.ValidationTestException(String.Format("Tipo documento PA non impostato per causale con id {0}. Verificare la sezione causali.", dbTestataFattura.IdCausale));
                    }

                    fatturaElettronicaBody_DatiGenerali_DatiGeneraliDocumento.Divisa = "EUR";

                    string numFattString = "";

                    string strBollettario_ = "";
                    string strCausale = "";
                    int numeroFattura = 0;
                    string strDatatFattura = "";

                    // Separator for the default number layout. When the setting is missing the
                    // value is null, and string.Join treats a null separator as empty, so
                    // bollettario and number are then joined with nothing in between.
                    string strCarattereSeparatoreNumDocString = context.tabImpostazionis.Where(x => x.descrizione == "CarattereSeparatoreNumDoc").Select(x => x.Valore).FirstOrDefault();
                    string strFormatoNumDoc = context.tabImpostazionis.Where(x => x.descrizione == "FE_FormatoNumDoc").Select(x => x.Valore).FirstOrDefault();

                    string strFormatoNumDoc_NumeroPattern = context.tabImpostazionis.Where(x => x.descrizione == "FE_FormatoNumDoc_NumeroPattern").Select(x => x.Valore).FirstOrDefault();
                    if (string.IsNullOrEmpty(strFormatoNumDoc_NumeroPattern))
                    {
                        // Used only for the %Numero% placeholder; the default {0:D7} pads to seven
                        // digits, so document number 42 becomes 0000042.
                        strFormatoNumDoc_NumeroPattern = "{0:D7}";
                    }

                    string strFormatoNumDoc_DataPattern = context.tabImpostazionis.Where(x => x.descrizione == "FE_FormatoNumDoc_DataPattern").Select(x => x.Valore).FirstOrDefault();
                    if (string.IsNullOrEmpty(strFormatoNumDoc_DataPattern))
                    {
                        // Default date pattern for the %Data% placeholder, used only when no
                        // pattern is configured.
                        strFormatoNumDoc_DataPattern = "dd/MM/yyyy";
                    }

                    // A blank bollettario stays empty; the same value is used in the number and
                    // returned to the caller as the subfolder name.
                    if (!string.IsNullOrWhiteSpace(dbTestataFattura.Bollettario) && !string.IsNullOrEmpty(dbTestataFattura.Bollettario)) {  strBollettario_ = dbTestataFattura.Bollettario.ToString(); }
                    sBollettario = strBollettario_;

                    // CausaleEsterna takes precedence over Causale for the %Causale% placeholder;
                    // when both are blank the placeholder is replaced with an empty string.
                    if (!string.IsNullOrWhiteSpace(dbCausale.CausaleEsterna) && !string.IsNullOrEmpty(dbCausale.CausaleEsterna)) { strCausale = dbCausale.CausaleEsterna.ToString(); }
                    else if (!string.IsNullOrWhiteSpace(dbCausale.Causale) && !string.IsNullOrEmpty(dbCausale.Causale)) { strCausale = dbCausale.Causale.ToString(); }

                    // A missing document number is formatted as 0 in every layout below.
                    if (dbTestataFattura.NumeroDocumento != null) { numeroFattura = dbTestataFattura.NumeroDocumento.Value; }
                    
                    // The date is formatted with the configured pattern only for %Data%; the Data
                    // element below is set from the raw date value instead, which requires
                    // DataDocumento to be present.
                    if (dbTestataFattura.DataDocumento != null) { strDatatFattura = dbTestataFattura.DataDocumento.Value.Date.ToString(strFormatoNumDoc_DataPattern); }
                                        
                    // Default number is bollettario, separator, number. Example: bollettario "A",
                    // separator "/", number 42 gives "A/42"; with no bollettario the empty first
                    // element still produces "/42".
                    numFattString = string.Join(strCarattereSeparatoreNumDocString, new List<string>() { strBollettario_, numeroFattura.ToString() });
                    if (!string.IsNullOrEmpty(strFormatoNumDoc))
                    {
                        // A format without %Numero% is treated as a composite format string with
                        // {0} as bollettario and {1} as number, so "{1}/{0}" gives "42/A". A
                        // format containing %Numero% uses token replacement instead:
                        // "%Sezionale%-%Numero%" with the default pattern gives "A-0000042".
                        if (strFormatoNumDoc == strFormatoNumDoc.Replace("%Numero%", ""))
                        {
                            numFattString = string.Format(strFormatoNumDoc, strBollettario_, numeroFattura.ToString());
                        }
                        else
                        {
                            numFattString = strFormatoNumDoc.Replace("%Numero%", string.Format(strFormatoNumDoc_NumeroPattern, numeroFattura));
                            numFattString = numFattString.Replace("%Data%", strDatatFattura);
                            numFattString = numFattString.Replace("%Sezionale%", strBollettario_);
                            numFattString = numFattString.Replace("%Causale%", strCausale);
                        }
                    }

                    fatturaElettronicaBody_DatiGenerali_DatiGeneraliDocumento.Numero = numFattString;
                    fatturaElettronicaBody_DatiGenerali_DatiGeneraliDocumento.Data = dbTestataFattura.DataDocumento.Value;

                    DatiTrasmissione FE_Trasmissione = res_Fattura.FatturaElettronicaHeader.DatiTrasmissione;

                    // An empty unique office code falls back to seven zeros, the SDI code used
                    // when the recipient is reached through PEC or its own registered channel.
                    FE_Trasmissione.CodiceDestinatario = CleanText(string.IsNullOrEmpty(dbCliente.CodiceUnivocoUfficio) ? "0000000" : dbCliente.CodiceUnivocoUfficio.ToUpper());
                    // For private-format invoices a code whose length is not seven is replaced by
                    // seven zeros, since that format expects seven characters while
                    // public-administration codes are six.
                    if (FE_Trasmissione.CodiceDestinatario.Length != 7 && FE_Trasmissione.FormatoTrasmissione == "FPR12")
                    {
                        CleanText(FE_Trasmissione.CodiceDestinatario = "0000000");
                    }

                    // The PEC address is written only while the code is seven zeros, so a customer
                    // with both a real recipient code and a PEC gets the code alone. Line breaks
                    // are removed before cleaning.
                    if (!string.IsNullOrEmpty(dbCliente.EmailPec) && FE_Trasmissione.CodiceDestinatario == "0000000")
                    {
                        FE_Trasmissione.PECDestinatario = CleanText(dbCliente.EmailPec.Replace("\r\n", "").Replace("\r", "").Replace("\n", ""));
                    }

                    // The transmitter id prefers the tax code over the VAT number, and every
                    // occurrence of "IT" is removed from whichever is used; since settings come
                    // back uppercased, a lowercase "it" prefix is removed too.
                    FE_Trasmissione.IdTrasmittente.IdCodice = string.IsNullOrWhiteSpace(GetImpostazioni("CodiceFiscale").Replace("IT", ""))
                        ?
                        GetImpostazioni("PartitaIva").Replace("IT", "")
                        :
                        GetImpostazioni("CodiceFiscale").Replace("IT", "");
                    FE_Trasmissione.IdTrasmittente.IdPaese = "IT";
                    // The progressive is a fixed "1" for every generated file.
                    FE_Trasmissione.ProgressivoInvio = "1";

                    ////// CEDENTE PREST
                    CedentePrestatore FE_Cedente = res_Fattura.FatturaElettronicaHeader.CedentePrestatore;
                    // The tax regime always comes from settings, whichever supplier branch runs
                    // below.
                    FE_Cedente.DatiAnagrafici.RegimeFiscale = GetImpostazioni("CodiceRegimeFiscale");
                    tabClienti dbCedenteForzato = null;
                    // When the bollettario's extra data points to a customer, that customer is
                    // loaded as a forced party; with idCliente null or no extra row,
                    // dbCedenteForzato stays null.
                    if (dbBollettarioExtraDati?.idCliente != null)
                    {
                        // verifica se c'è un cedente forzato e prendi le info del cedente forzato ..
                        dbCedenteForzato = context.tabClientis.FirstOrDefault(ci => ci.IdCLiente == dbBollettarioExtraDati.idCliente.Value);
                    }

                    // For document types TD16 to TD20 the roles are swapped: the invoice customer
                    // is written as supplier here, and below the company or the forced customer
                    // becomes the buyer. The REA block is written only in the other branch.
                    if(
                     fatturaElettronicaBody_DatiGenerali_DatiGeneraliDocumento.TipoDocumento == "TD16"
                     || fatturaElettronicaBody_DatiGenerali_DatiGeneraliDocumento.TipoDocumento == "TD17"
                     || fatturaElettronicaBody_DatiGenerali_DatiGeneraliDocumento.TipoDocumento == "TD18"
                     || fatturaElettronicaBody_DatiGenerali_DatiGeneraliDocumento.TipoDocumento == "TD19"
                     || fatturaElettronicaBody_DatiGenerali_DatiGeneraliDocumento.TipoDocumento == "TD20")
                    {
                        // dbCliente, the invoice's own customer, is passed in as the supplier.
                        CedentePrestatoreForzato(context, res_Fattura, FE_Trasmissione, FE_Cedente, dbCliente);
                    }
                    else
                    {
                        if (dbCedenteForzato == null)
                        {
                            CedentePrestatoreAziendale(FE_Cedente);
                        }
                        else
                        {
                            // The forced customer from the bollettario extra data replaces the
                            // company settings as supplier.
                            CedentePrestatoreForzato(context, res_Fattura, FE_Trasmissione, FE_Cedente, dbCedenteForzato);
                        }
                        // REA data is added only when a REA number is configured; CapitaleSociale
                        // then goes through Convert.ToDecimal, so the capital setting must hold a
                        // numeric value or generation ends with that conversion error.
                        if (!string.IsNullOrEmpty(GetImpostazioni("REA_NumeroREA")))
                        {
                            var FE_CedenteRea = res_Fattura.FatturaElettronicaHeader.CedentePrestatore.IscrizioneREA;
                            FE_CedenteRea.NumeroREA = GetImpostazioni("REA_NumeroREA");
                            FE_CedenteRea.CapitaleSociale = Convert.ToDecimal(GetImpostazioni("REA_CapitaleSociale"));

                            if (!string.IsNullOrEmpty(GetImpostazioni("REA_SocioUnico")))
                            {
                                FE_CedenteRea.SocioUnico = GetImpostazioni("REA_SocioUnico");
                            }

                            if (!string.IsNullOrEmpty(GetImpostazioni("REA_StatoLiquidazione")))
                            {
                                FE_CedenteRea.StatoLiquidazione = GetImpostazioni("REA_StatoLiquidazione");
                            }

                            FE_CedenteRea.Ufficio = GetImpostazioni("REA_Ufficio");

                        }                        
                    }



                    // The intermediary is configured as a customer id in settings; Single requires
                    // exactly one customer whose id text equals the setting, otherwise generation
                    // stops with the resulting exception.
                    string idClienteIntermediario = GetImpostazioni("idClienteIntermediario");
                    if (!string.IsNullOrEmpty(idClienteIntermediario))
                    {
                        tabClienti clienteIntermediario =  context.tabClientis.Single(ci => ci.IdCLiente.ToString() == idClienteIntermediario);
                        var terzoIntermediario = res_Fattura.FatturaElettronicaHeader.TerzoIntermediarioOSoggettoEmittente.DatiAnagrafici;
                        if (clienteIntermediario != null)
                        {
                            terzoIntermediario.IdFiscaleIVA.IdPaese = "IT";
                            terzoIntermediario.IdFiscaleIVA.IdCodice = CleanText(clienteIntermediario.PartitaIva);
                            terzoIntermediario.CodiceFiscale = CleanText(clienteIntermediario.CodiceFiscale);                            

                            // A natural person is split into name and surname, each capped at 60
                            // characters; a company gets the two business-name fields joined with
                            // a space and capped at 80.
                            if (clienteIntermediario.PersonaFisica == true)
                            {
                                terzoIntermediario.Anagrafica.Nome = CleanText(clienteIntermediario.RagioneSociale1, 60);
                                terzoIntermediario.Anagrafica.Cognome = CleanText(clienteIntermediario.RagioneSociale2, 60);
                            }
                            else
                            {
                                terzoIntermediario.Anagrafica.Denominazione = CleanText(clienteIntermediario.RagioneSociale1 + " " + clienteIntermediario.RagioneSociale2, 80);
                            }
                            terzoIntermediario.Anagrafica.CodEORI = GetImpostazioni("idClienteIntermediario_CodEORI").ToString();

                            // SoggettoEmittente is written only together with intermediary data,
                            // straight from its setting.
                            res_Fattura.FatturaElettronicaHeader.SoggettoEmittente = GetImpostazioni("FE_SoggettoEmittente");
                        }
                    }



                    //////  CESSIONARIO
                    CessionarioCommittente FE_CessComm = res_Fattura.FatturaElettronicaHeader.CessionarioCommittente;

                    // Mirror of the supplier switch: for TD16 to TD20 the buyer is the company
                    // from settings unless a forced customer exists; for every other type the
                    // invoice customer is the buyer.
                    if (fatturaElettronicaBody_DatiGenerali_DatiGeneraliDocumento.TipoDocumento == "TD16"
                     || fatturaElettronicaBody_DatiGenerali_DatiGeneraliDocumento.TipoDocumento == "TD17"
                     || fatturaElettronicaBody_DatiGenerali_DatiGeneraliDocumento.TipoDocumento == "TD18"
                     || fatturaElettronicaBody_DatiGenerali_DatiGeneraliDocumento.TipoDocumento == "TD19"
                     || fatturaElettronicaBody_DatiGenerali_DatiGeneraliDocumento.TipoDocumento == "TD20")
                    {
                        if (dbCedenteForzato == null)
                        {
                            CessionarioCommittenteAziendale(FE_CessComm);
                        }
                        else
                        {
                            CessionarioCommittenteClienteFattura(context, dbCedenteForzato, res_Fattura, FE_Trasmissione, FE_CessComm);
                        }

                    }
                    else
                    {
                        CessionarioCommittenteClienteFattura(context, dbCliente, res_Fattura, FE_Trasmissione, FE_CessComm);
                    }

                    // Once the buyer is filled, a country other than IT or SM sets the recipient
                    // code to seven X's, the SDI convention for foreign recipients, overriding any
                    // code or zeros set earlier. IdFiscaleIVA can be null here when the helper
                    // dropped it for a tax-code-only customer, hence the null-conditional access.
                    if (FE_CessComm.DatiAnagrafici.IdFiscaleIVA?.IdPaese != null)
                    {
                        if (FE_CessComm.DatiAnagrafici.IdFiscaleIVA?.IdPaese != "IT")
                        {
                            if (FE_CessComm.DatiAnagrafici.IdFiscaleIVA?.IdPaese != "SM")
                            {
                                FE_Trasmissione.CodiceDestinatario = "XXXXXXX";
                            }
                        }
                    }

                    // Comes from an optional column; an empty value or "-1" means no agreement
                    // code is attached.
                    String EndPointId = GetEndPointIdFattura(dbTestataFattura.IdTestata);

                    ////// DATI DOCUMENTO
                    if (!string.IsNullOrEmpty(dbTestataFattura.CIG) || !string.IsNullOrEmpty(dbTestataFattura.CUP) || !string.IsNullOrEmpty(dbTestataFattura.RifNumeroDocumento))
                    {
                        // The purchase-order block is created only when at least one of CIG, CUP
                        // or reference number is present; the EndPointId rides on this block as
                        // CodiceCommessaConvenzione, so it is not emitted when all three are
                        // empty.
                        DatiOrdineAcquisto FE_DatiDoc = new DatiOrdineAcquisto();
                        if (!string.IsNullOrEmpty(dbTestataFattura.CIG)) { FE_DatiDoc.CodiceCIG = CleanText(dbTestataFattura.CIG); }
                        if (!string.IsNullOrEmpty(dbTestataFattura.CUP)) { FE_DatiDoc.CodiceCUP = CleanText(dbTestataFattura.CUP); }
                        // The reference number keeps only its first 20 characters, so a
                        // 25-character reference loses its last five.
                        if (!string.IsNullOrEmpty(dbTestataFattura.RifNumeroDocumento)) { FE_DatiDoc.IdDocumento = CleanText(dbTestataFattura.RifNumeroDocumento.Length > 20 ? dbTestataFattura.RifNumeroDocumento.Substring(0, 20) : dbTestataFattura.RifNumeroDocumento); }

                        DateTime tmpData = DateTime.Now;
                        // TryParse always overwrites tmpData, so the order date is set only when
                        // the stored text parses; otherwise Data stays unset.
                        if (DateTime.TryParse(dbTestataFattura.RifDataDocumento, out tmpData))
                        {
                            FE_DatiDoc.Data = tmpData;
                        }

                        if (!string.IsNullOrEmpty(EndPointId) && EndPointId != "-1")
                        {
                            FE_DatiDoc.CodiceCommessaConvenzione = CleanTextEndPointId(EndPointId);
                        }

                        fatturaElettronicaBody.DatiGenerali.DatiOrdineAcquisto.Add(FE_DatiDoc);

                    }

                    // Linked-invoice values start as empty strings and are filled only when the
                    // optional FattColl_ columns exist and the header row is found.
                    String cig = "";
                    String cup = "";
                    String numeroDoc = "";
                    String dataDoc = "";
                    String endPointDoc = "";

                    GetDatiFattureCollegate(dbTestataFattura.IdTestata, ref cig, ref cup, ref numeroDoc, ref dataDoc, ref endPointDoc);

                    if (!string.IsNullOrEmpty(cig) || !string.IsNullOrEmpty(cup) || !string.IsNullOrEmpty(numeroDoc) || !string.IsNullOrEmpty(dataDoc) || !string.IsNullOrEmpty(endPointDoc))
                    {
                        // Exactly one linked-invoice entry is added here, which is why its date is
                        // written through index 0; a date string that DateTime.TryParse cannot
                        // read leaves the date out.
                        fatturaElettronicaBody.DatiGenerali.DatiFattureCollegate.Add(new DatiFattureCollegate
                        {
                            CodiceCIG = cig,
                            CodiceCUP = cup,
                            CodiceCommessaConvenzione = endPointDoc,
                            IdDocumento = numeroDoc
                        });
                        DateTime dateValue;
                        if (DateTime.TryParse(dataDoc, out dateValue))
                        {
                            fatturaElettronicaBody.DatiGenerali.DatiFattureCollegate[0].Data = dateValue;
                        }
                    }

                    // The document total adds active withholdings and split payment back onto
                    // TotIvato, then rounds half away from zero. Example: TotIvato 80.00 with
                    // Ritenuta1 20.00 gives 100.00. The reconciliation below treats TotIvato plus
                    // split payment as taxable plus tax minus withholdings, so this total equals
                    // taxable plus tax.
                    var inTotalsDocument = dbTestataFattura.TotIvato.Value;

                    if (dbTestataFattura.isAttiva_Ritenuta1 == true)
                    {
                        inTotalsDocument = inTotalsDocument + dbTestataFattura.Ritenuta1.Value;
                    }
                    if (dbTestataFattura.isAttiva_Ritenuta2 == true)
                    {
                        inTotalsDocument = inTotalsDocument + dbTestataFattura.Ritenuta2.Value;
                    }
                    if (dbTestataFattura.SplitPayment != null)
                    {
                        inTotalsDocument = inTotalsDocument + (dbTestataFattura.SplitPayment ?? 0);
                    }
                    fatturaElettronicaBody_DatiGenerali_DatiGeneraliDocumento.ImportoTotaleDocumento = (decimal)Math.Round(inTotalsDocument, 2, MidpointRounding.AwayFromZero);

                    // A per-customer Causale from the extra data table becomes the first Causale
                    // entry when present.
                    string sCausale = GetDatoUlterioreCliente(dbCliente.IdCLiente, "Causale");
                    if (!string.IsNullOrEmpty(sCausale)) { fatturaElettronicaBody_DatiGenerali_DatiGeneraliDocumento.Causale.Add(sCausale); }

                    // Before a fixed cutoff date, declaration-of-intent references go into Causale
                    // text here; after it, ElaborazioneCorpoFattura attaches them to each article
                    // line as INTENTO managed data instead.
                    if (DateTime.Now.Date <= new DateTime(2021, 12, 31))
                    {
                        tabDichiarazioneIntenti dichIntento = null;
                        // With a positive declaration id on the header, that declaration is used;
                        // with the flags set but no id, the row with the latest registration date
                        // in the whole declarations table is used.
                        if ((dbCliente.IsAttivaFattEstera == true || dbTestataFattura.isAttivaDichiarazioneIntento == true) && dbTestataFattura.IdDichiarazioneIntento.GetValueOrDefault(-1) > 0)
                        {
                            dichIntento = context.tabDichiarazioneIntentis.FirstOrDefault(x => x.Id == dbTestataFattura.IdDichiarazioneIntento);
                        }
                        else if ((dbCliente.IsAttivaFattEstera == true || dbTestataFattura.isAttivaDichiarazioneIntento == true))
                        {
                            dichIntento = context.tabDichiarazioneIntentis.OrderByDescending(x => x.DataRegistrazione).FirstOrDefault();
                        }

                        if (dichIntento != null)
                        {
                            // {1:d} prints the short date in the current culture; a missing
                            // registration number prints as 0.
                            fatturaElettronicaBody_DatiGenerali_DatiGeneraliDocumento.Causale.Add(string.Format("LETTERA D'INTENTO N. {0} DEL {1:d}", dichIntento.NumRegistrazione.GetValueOrDefault(), dichIntento.DataRegistrazione ?? new DateTime(2000, 1, 1)));
                        }
                    }

                    if (DateTime.Now.Date <= new DateTime(2021, 12, 31))
                    {
                        var sNumeroProtocolloRicevuta = GetDatoUlterioreCliente(dbCliente.IdCLiente, "Numero Protocollo Ricevuta Dichiarazione Intento");
                        var sDataProtocolloRicevuta = GetDatoUlterioreCliente(dbCliente.IdCLiente, "Data Protocollo Ricevuta Dichiarazione Intento");

                        // The configurable prefix is followed directly by the protocol number with
                        // no separator added, so a custom prefix should end with its own space.
                        if (!string.IsNullOrEmpty(sNumeroProtocolloRicevuta) && !string.IsNullOrWhiteSpace(sNumeroProtocolloRicevuta))
                        {
                            string sRigaDescRicevutaDich = GetImpostazioni("FE_RigaDescrittivaRicevDichIntento");
                            if (string.IsNullOrEmpty(sRigaDescRicevutaDich))
                            {
                                sRigaDescRicevutaDich = "Ricevuta dichiarazione di intento numero ";
                            }
                            sRigaDescRicevutaDich = sRigaDescRicevutaDich + sNumeroProtocolloRicevuta;
                            fatturaElettronicaBody_DatiGenerali_DatiGeneraliDocumento.Causale.Add(sRigaDescRicevutaDich);
                        }
                    }

                    if (!string.IsNullOrEmpty(dbTestataFattura.Note))
                    {
                        // Header notes go into Causale with the euro sign spelled out as EUR.
                        fatturaElettronicaBody_DatiGenerali_DatiGeneraliDocumento.Causale.Add(dbTestataFattura.Note.Replace("€", "EUR"));
                    }

                    // The per-customer value "0" suppresses the CONAI line even when the global
                    // setting is on; "1" adds it even when the global setting is off; any other
                    // value, including empty, follows the global setting.
                    bool CONAI_Attivo = GetImpostazioni("Conai_Attivo") == "1";
                    string CONAI_ContributoGestito = GetDatoUlterioreCliente(dbCliente.IdCLiente, "Conai");
                    if (CONAI_ContributoGestito != "0")
                    {
                        if (CONAI_Attivo || CONAI_ContributoGestito == "1")
                        {
                            string sRiga_Descrittiva_Conai = GetImpostazioni("FE_RigaDescrittivaConai");
                            if (string.IsNullOrEmpty(sRiga_Descrittiva_Conai))
                            {
                                sRiga_Descrittiva_Conai = "Corrispettivo comprensivo del contributo CONAI già assolto dal fornitore ove dovuto";
                            }
                            fatturaElettronicaBody_DatiGenerali_DatiGeneraliDocumento.Causale.Add(sRiga_Descrittiva_Conai);
                        }
                    }

                    // GestioneRitenuta1
                    if (dbTestataFattura.isAttiva_Ritenuta1 == true)
                    {
                        // The rate comes from the RitenutaAcconto1MIN setting through
                        // Convert.ToDecimal, so that setting must be numeric when the first
                        // withholding is active; the amount is the header's Ritenuta1.
                        var TipoRitenuta1 = new DatiRitenuta()
                        {
                            AliquotaRitenuta = Convert.ToDecimal(GetImpostazioni("RitenutaAcconto1MIN")),
                            ImportoRitenuta = (decimal)dbTestataFattura.Ritenuta1.Value,
                            TipoRitenuta = GetImpostazioni("TipoRitenuta1"),
                            CausalePagamento = GetImpostazioni("CausalePagamentoRitenuta1")
                        };
                        // An unconfigured type for the first withholding defaults to RT01.
                        if (string.IsNullOrEmpty(TipoRitenuta1.TipoRitenuta))
                        {
                            TipoRitenuta1.TipoRitenuta = "RT01";
                        }
                        fatturaElettronicaBody_DatiGenerali_DatiGeneraliDocumento.DatiRitenuta.Add(TipoRitenuta1);
                    }

                    // GestioneRitenuta2
                    if (dbTestataFattura.isAttiva_Ritenuta2 == true)
                    {
                        // Same construction for the second withholding, reading the
                        // RitenutaAcconto2MIN, TipoRitenuta2 and CausalePagamentoRitenuta2
                        // settings.
                        var TipoRitenuta2 = new DatiRitenuta()
                        {
                            AliquotaRitenuta = Convert.ToDecimal(GetImpostazioni("RitenutaAcconto2MIN")),
                            ImportoRitenuta = (decimal)dbTestataFattura.Ritenuta2.Value,
                            TipoRitenuta = GetImpostazioni("TipoRitenuta2"),CausalePagamento = GetImpostazioni("CausalePagamentoRitenuta2")
                        };
                        // An unconfigured type for the second withholding defaults to RT04.
                        if (string.IsNullOrEmpty(TipoRitenuta2.TipoRitenuta))
                        {
                            TipoRitenuta2.TipoRitenuta = "RT04";
                        }
                        fatturaElettronicaBody_DatiGenerali_DatiGeneraliDocumento.DatiRitenuta.Add(TipoRitenuta2);
                    }

                    // GESTIONE BOLLO
                    if (dbTestataFattura.SpeseBollo > 0)
                    {
                        // A stamp duty above zero marks virtual stamp duty with its amount rounded
                        // to two decimals; the VAT code of the stamp duty must exist exactly once,
                        // since Single throws otherwise.
                        var dbSpeseBolloAliquotaIva = context.tabAliquoteIvas.Single(ci => ci.Codice == dbTestataFattura.CodiceIvaSpeseBollo);
                        fatturaElettronicaBody_DatiGenerali_DatiGeneraliDocumento.DatiBollo.BolloVirtuale = "SI";
                        fatturaElettronicaBody_DatiGenerali_DatiGeneraliDocumento.DatiBollo.ImportoBollo = (decimal)Math.Round(dbTestataFattura.SpeseBollo.Value, 2, MidpointRounding.AwayFromZero);
                    }

                    /////////////////////////// GESTIONE GLI ELEMENTI DI RIEPILOGO ////////////////////////// 
                    Boolean bInserisciSpeseBolloInCorpoFattura = true;

                    // Summary rows are filled by AddLinea while lines are processed, one per
                    // distinct combination of rate, nature, esigibilità and normative reference.
                    List<DatiRiepilogo> riepilogo = new List<DatiRiepilogo>();

                    // Line numbers start at 1 and are advanced by AddLinea through the ref
                    // parameter chain.
                    int numeroLinea = 1;

                    // Setting value "1" sends descriptive rows (without barcode) into Causale; any
                    // other value, or none, keeps them as zero-priced body lines.
                    EnmGestioneRigaDescrittiva gestioneRigaDescrittiva = EnmGestioneRigaDescrittiva.CorpoDocumento;
                    string sGestioneRigaDescrittiva = context.tabImpostazionis.Where(x => x.descrizione == "FE_GestioneRigaDescrittiva").Select(x => x.Valore).FirstOrDefault();
                    if (sGestioneRigaDescrittiva == "1")
                    {
                        gestioneRigaDescrittiva = EnmGestioneRigaDescrittiva.Causale;
                    }

                    // Fills the detail lines and the riepilogo list in place; numeroLinea comes
                    // back advanced past the last line added.
                    ElaborazioneCorpoFattura(dbTestataFattura,
                        res_Fattura,
                        riepilogo,
                        ref numeroLinea,
                        context,
                        dbCliente.isPubblicaAmministrazione == true,
                        fatturaElettronicaBody_DatiGenerali_DatiGeneraliDocumento,
                        gestioneRigaDescrittiva,
                        bInserisciSpeseBolloInCorpoFattura,
                        dbCliente);

                    // Tax per summary is recomputed from the accumulated taxable at two decimals
                    // before that taxable is itself rounded. Example: taxable 33.335 at 22% gives
                    // tax round(7.3337) = 7.33 and taxable 33.34.
                    foreach (var riep in riepilogo)
                    {
                        riep.Imposta = Math.Round(riep.ImponibileImporto * (riep.AliquotaIVA / 100), 2, MidpointRounding.AwayFromZero);
                        riep.ImponibileImporto = Math.Round(riep.ImponibileImporto, 2, MidpointRounding.AwayFromZero);
                    }

                    // Rebuilds the document total from the summaries, then subtracts active
                    // withholdings and adds stamp duty only when it is not already a body line, so
                    // it can be compared with the header side.
                    var totalImportoDaTotaliGenerati = riepilogo.Sum(x => x.ImponibileImporto) + riepilogo.Sum(x => x.Imposta);
                    totalImportoDaTotaliGenerati = Math.Round(totalImportoDaTotaliGenerati, 2, MidpointRounding.AwayFromZero);

                    if (dbTestataFattura.isAttiva_Ritenuta1 == true)
                    {
                        totalImportoDaTotaliGenerati = totalImportoDaTotaliGenerati - (decimal)dbTestataFattura.Ritenuta1.Value;                        
                    }
                    if (dbTestataFattura.isAttiva_Ritenuta2 == true)
                    {
                        totalImportoDaTotaliGenerati = totalImportoDaTotaliGenerati - (decimal)dbTestataFattura.Ritenuta2.Value;
                    }
                    if (dbTestataFattura.SpeseBollo > 0 && !bInserisciSpeseBolloInCorpoFattura)
                    {
                        totalImportoDaTotaliGenerati = totalImportoDaTotaliGenerati + (decimal)Math.Round(dbTestataFattura.SpeseBollo.Value, 2, MidpointRounding.AwayFromZero);
                    }

                    decimal totaleIvaInclusoDaTotaleFattura = (decimal)dbTestataFattura.TotIvato.Value + (decimal)dbTestataFattura.SplitPayment.GetValueOrDefault();

                    // Header side is TotIvato plus split payment (0 when null); the difference is
                    // rounded to cents before the switch.
                    decimal differenzaTotaliCorpoTotaliTestata = Math.Round(totaleIvaInclusoDaTotaleFattura - totalImportoDaTotaliGenerati, 2, MidpointRounding.AwayFromZero);

                    // A zero difference passes; one cent is absorbed; two cents are accepted only
                    // with the Arrotondamento tag; anything larger aborts. Example: header 122.00,
                    // summaries 100.00 + 21.99 give +0.01; without the tag that cent is added to
                    // the tax of the highest-rate summary, making it 22.00.
                    switch (Math.Abs(differenzaTotaliCorpoTotaliTestata))
                    {
                        case 0M:
                            break;
                        case 0.01M:
                            if (differenzaTotaliCorpoTotaliTestata > 0)
                            {
                                // With the tag option, the document total drops by one cent and
                                // Arrotondamento records +0.01.
                                if (ArrotondaTotaleConTagSpecifico)
                                {
                                    fatturaElettronicaBody_DatiGenerali_DatiGeneraliDocumento.ImportoTotaleDocumento -= 0.01M;
                                    fatturaElettronicaBody_DatiGenerali_DatiGeneraliDocumento.Arrotondamento = 0.01M;
                                }
                                else
                                {
                                    // FirstOrDefault takes the first summary at the highest rate,
                                    // so when several summaries share that rate only the first one
                                    // is changed.
                                    riepilogo
                                        .FirstOrDefault(y => y.AliquotaIVA == riepilogo.Max(x => x.AliquotaIVA))
                                        .Imposta += differenzaTotaliCorpoTotaliTestata;
                                }                                    
                            }
                            else
                            {
                                // A negative one-cent difference is recorded only when the tag
                                // option is on, raising the total by a cent and setting
                                // Arrotondamento to -0.01.
                                if (ArrotondaTotaleConTagSpecifico)
                                {
                                    fatturaElettronicaBody_DatiGenerali_DatiGeneraliDocumento.ImportoTotaleDocumento += 0.01M;
                                    fatturaElettronicaBody_DatiGenerali_DatiGeneraliDocumento.Arrotondamento = - 0.01M;
                                }
                            }
                            break;
                        case 0.02M:
                            // A two-cent gap is moved into Arrotondamento with the same sign logic
                            // as the one-cent case, adjusting the document total by the full
                            // amount.
                            if (ArrotondaTotaleConTagSpecifico)
                            {
                                if (differenzaTotaliCorpoTotaliTestata > 0)
                                {
                                    fatturaElettronicaBody_DatiGenerali_DatiGeneraliDocumento.ImportoTotaleDocumento -= Math.Abs(differenzaTotaliCorpoTotaliTestata);
                                    fatturaElettronicaBody_DatiGenerali_DatiGeneraliDocumento.Arrotondamento = Math.Abs(differenzaTotaliCorpoTotaliTestata);
                                } else
                                {
                                    fatturaElettronicaBody_DatiGenerali_DatiGeneraliDocumento.ImportoTotaleDocumento += Math.Abs(differenzaTotaliCorpoTotaliTestata);
                                    fatturaElettronicaBody_DatiGenerali_DatiGeneraliDocumento.Arrotondamento = -Math.Abs(differenzaTotaliCorpoTotaliTestata);
                                }
                                    
                            }
                            else
                            {
                                throw new FluentValidation.TestHelper.ValidationTestException(string.Format("Differenza di calcolo tra totale e imponibile + iva pari a {0} cent: procedura bloccata. Documento nr {1}. Contattare il supporto tecnico. ", Math.Abs(differenzaTotaliCorpoTotaliTestata), numeroFattura));
                            }
                            break;
                        // Any difference above two cents aborts, whatever the tag option says; the
                        // message includes the amount and the document number.
                        default:
                            throw new FluentValidation.TestHelper.ValidationTestException(string.Format("Differenza di calcolo tra totale e imponibile + iva pari a {0} cent: procedura bloccata. Documento nr {1}. Contattare il supporto tecnico. ", Math.Abs(differenzaTotaliCorpoTotaliTestata), numeroFattura));
                    }

                    // Summaries are attached only after reconciliation so that the one-cent tax
                    // adjustment above is part of the XML.
                    fatturaElettronicaBody.DatiBeniServizi.DatiRiepilogo.AddRange(riepilogo);

                    //////////////////////////  GESTIONE PAGAMENTO /////////////
                    var dbScadenzePagamento = context.tabScadenzePagamentis.Where(ci => ci.IdTestata == idDocumento);
                    // One schedule gives condition TP02 (full payment), several give TP01
                    // (instalments); with no schedules the payment block is left out.
                    if (dbScadenzePagamento.Any())
                    {
                        var pagamento = new DatiPagamento()
                        {
                            CondizioniPagamento = dbScadenzePagamento.Count() == 1 ? "TP02" : "TP01"
                        };
                        // The payment block is added to the body first and then filled with one
                        // detail per schedule row.
                        fatturaElettronicaBody.DatiPagamento.Add(pagamento);

                        foreach (var dbScadenzaPagamento in dbScadenzePagamento)
                        {
                            var dettaglioPagamento = new DettaglioPagamento()
                            {
                                ImportoPagamento = Math.Round(dbScadenzaPagamento.ImportoPagamento, 2, MidpointRounding.AwayFromZero)
                            };

                            // A custom SDI code stored on the payment type overrides the
                            // transcoding table; idTipologiaPagamento.Value throws if the id is
                            // null, ending generation with that exception.
                            string strModalitaPagamentoPersonalizzata = GetModalitaDiPagamentoPersonalizzata(dbScadenzaPagamento.idTipologiaPagamento.Value);

                            switch (dbScadenzaPagamento.idTipologiaPagamento.Value)
                            {
                                // Payment type 0 is rejected outright with the same message used
                                // for ids missing from the transcoding table.
                                case 0:
                                    throw new Exception(string.Format("La scadenza con idPagamento: {0} e idTipologiaPagamento {1} non è valida. Controllare i metodi di pagamento (es: Pos -> bonifico bancario)", dbScadenzaPagamento.IdPagamento, dbScadenzaPagamento.idTipologiaPagamento));                                    
                                default:
                                    if (string.IsNullOrEmpty(strModalitaPagamentoPersonalizzata))
                                    {
                                        try
                                        {
                                            dettaglioPagamento.ModalitaPagamento = TranscodificaModalitaPagamento[dbScadenzaPagamento.idTipologiaPagamento.Value];
                                        }
                                        catch (Exception)
                                        {
                                            throw new Exception(string.Format("La scadenza con idPagamento: {0} e idTipologiaPagamento {1} non è valida. Controllare i metodi di pagamento (es: Pos -> bonifico bancario)", dbScadenzaPagamento.IdPagamento, dbScadenzaPagamento.idTipologiaPagamento));
                                        }
                                    }
                                    else
                                    {
                                        dettaglioPagamento.ModalitaPagamento = strModalitaPagamentoPersonalizzata;
                                    }
                                    break;
                            }

                            // The header IBAN is attached only to details whose mode is MP05 (bank
                            // transfer) and only when the header has one.
                            if (dettaglioPagamento.ModalitaPagamento == "MP05" && !string.IsNullOrEmpty(dbTestataFattura.IBAN))
                            {
                                dettaglioPagamento.IBAN = dbTestataFattura.IBAN.ToString();
                            }

                            dettaglioPagamento.DataScadenzaPagamento = dbScadenzaPagamento.DataPagamento;

                            // CleanText runs after both table and custom codes are resolved, so
                            // both pass through the same filter.
                            dettaglioPagamento.ModalitaPagamento = CleanText(dettaglioPagamento.ModalitaPagamento);

                            pagamento.DettaglioPagamento.Add(dettaglioPagamento);
                        }
                    }


                    // Validation runs for Italian buyers, and for foreign buyers unless the bypass
                    // setting is "1"; a missing IdFiscaleIVA, as left for tax-code-only customers,
                    // counts as Italian.
                    string strbypassValidazioneClientiEsteri = GetImpostazioni("FE_BypassValidazioneClientiEsteri");
                    bool FE_BypassValBool = (strbypassValidazioneClientiEsteri == "1");
                    string FE_StatoCliente = (FE_CessComm.DatiAnagrafici.IdFiscaleIVA?.IdPaese ?? "IT");
                    if (FE_StatoCliente == "IT" || FE_BypassValBool == false)
                    {
                        var valRes = res_Fattura.Validate();
                        Console.WriteLine(valRes.IsValid);
                        res.Errors = valRes.Errors;
                        res.IsValid = valRes.IsValid;
                    }
                    else
                    {
                        Console.WriteLine("Bypass validazione SDI attivo per cliente estero (nazione: " + FE_StatoCliente + ").");
                        // The bypass reports valid with an empty error list, so
                        // FatturaElettronicaSaveXML writes the file without library validation.
                        res.Errors = new List<ValidationFailure>();
                        res.IsValid = true;
                    }
                    // The XML is produced even when validation fails, so the result carries bytes
                    // and errors together and the caller decides whether to write them.
                    res.FatturaClass = res_Fattura;

                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        using (XmlWriter xmlWriter = XmlWriter.Create(memoryStream, new XmlWriterSettings { Indent = true }))
                        {
                            res_Fattura.WriteXml(xmlWriter);
                            xmlWriter.Flush();
                            // Bytes are copied after Flush, so everything the writer buffered has
                            // reached the stream.
                            res.Fattura = memoryStream.ToArray();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors may already hold validation failures when the exception comes after
                // validation, for example while writing XML; the internal error is appended to
                // them rather than replacing them.
                if (res.Errors == null)
                {
                    res.Errors = new List<ValidationFailure>();
                }
                // Only the exception message is kept, after a fixed prefix; no stack trace is
                // stored.
                res.Errors.Add(new ValidationFailure(null, "selvaRio Internal Error:" + ex.Message));
                res.IsValid = false;
            }
            return res;
        }

        /// <summary>
        /// Fills the supplier block from a customer record. The country description is mapped to an
        /// ISO code through tabStatis and a missing mapping throws. For IT, the tax code and VAT
        /// number are set only when present; for other countries an empty VAT number becomes "OO
        /// 99999999999" and an empty CAP "00000". Address fields are capped at 60 characters and
        /// the name follows the person/company rule below.
        /// </summary>
        void CedentePrestatoreForzato(DataClassesDueDataContext context, FatturaOrdinaria fattura, DatiTrasmissione datiTrasmissione, CedentePrestatore FE_Cedente, tabClienti dbCedenteForzato)
        {
            // Matches the customer's Stato text against tabStatis.Descrizione exactly; a missing
            // row or CodiceISO yields an empty string, which the next check turns into an error.
            var nazione = context.tabStatis.FirstOrDefault(ci => ci.Descrizione == dbCedenteForzato.Stato)?.CodiceISO ?? "";
            if (string.IsNullOrEmpty(nazione))
            {
                throw new Exception("Codice ISO non trovato o non valido per la nazione " + dbCedenteForzato.Stato + ". Consultare e correggere anagrafica nazioni.");
            }
            
            var idCodice = FE_Cedente.DatiAnagrafici.IdFiscaleIVA;
            // PartitaIva must not be null here; every "IT" occurrence is removed, so
            // "IT01234567890" becomes "01234567890".
            var idCodiceTmp = dbCedenteForzato.PartitaIva.Replace("IT", "");
            if (nazione == "IT")
            {
                if (!string.IsNullOrEmpty(dbCedenteForzato.CodiceFiscale)) {
                    FE_Cedente.DatiAnagrafici.CodiceFiscale = CleanText(dbCedenteForzato.CodiceFiscale);
                }
                if (!string.IsNullOrEmpty(idCodiceTmp)) {
                    idCodice.IdCodice = idCodiceTmp;
                    idCodice.IdPaese = nazione;
                }
                FE_Cedente.Sede.Nazione = CleanText(nazione);
                FE_Cedente.Sede.CAP = CleanText(string.IsNullOrEmpty(dbCedenteForzato.CAP) ? "" : dbCedenteForzato.CAP);

                // When only the tax code exists, the whole VAT id element is removed so no empty
                // VAT block is written.
                if (!string.IsNullOrEmpty(dbCedenteForzato.CodiceFiscale) && string.IsNullOrEmpty(idCodice.IdCodice)){
                    FE_Cedente.DatiAnagrafici.IdFiscaleIVA = null;
                }
            }
            else
            {
                if (string.IsNullOrEmpty(dbCedenteForzato.Stato))
                {
                    throw new Exception("Nazione non impostata nel cliente. Consultare e correggere anagrafica del cliente.");
                }
                idCodice.IdCodice = string.IsNullOrEmpty(idCodiceTmp) ? "OO 99999999999" : idCodiceTmp;
                idCodice.IdPaese = nazione;
                FE_Cedente.Sede.Nazione = CleanText(nazione);
                FE_Cedente.Sede.CAP = CleanText(string.IsNullOrEmpty(dbCedenteForzato.CAP) ? "00000" : dbCedenteForzato.CAP);
            }
            // Address and municipality are capped at 60 characters; a null province becomes empty
            // through CleanText.
            FE_Cedente.Sede.Indirizzo = CleanText(dbCedenteForzato.Indirizzo, 60);
            FE_Cedente.Sede.Comune = CleanText(dbCedenteForzato.Paese, 60);
            FE_Cedente.Sede.Provincia = CleanText(dbCedenteForzato.Provincia?.ToUpper());

            // The administration reference comes from the forced customer's extra data and is
            // written only when present.
            string RiferimentoAmministrazione = GetDatoUlterioreCliente(dbCedenteForzato.IdCLiente, "RiferimentoAmministrazione");
            if (!string.IsNullOrEmpty(RiferimentoAmministrazione))
            {
                fattura.FatturaElettronicaHeader.CedentePrestatore.RiferimentoAmministrazione = RiferimentoAmministrazione;
            }

            // The name/surname split needs both fields non-blank; otherwise they are joined, and
            // string.Join treats a null part as empty, so "ALFA" and null give "ALFA " before
            // cleaning.
            if (dbCedenteForzato.PersonaFisica == true && !string.IsNullOrWhiteSpace(dbCedenteForzato.RagioneSociale1) && !string.IsNullOrWhiteSpace(dbCedenteForzato.RagioneSociale2))
            {
                FE_Cedente.DatiAnagrafici.Anagrafica.Nome = CleanText(dbCedenteForzato.RagioneSociale1, 60);
                FE_Cedente.DatiAnagrafici.Anagrafica.Cognome = CleanText(dbCedenteForzato.RagioneSociale2, 60);
            }
            else
            {
                var denominazioneCedente = string.Join(" ", new List<string>() { dbCedenteForzato.RagioneSociale1, dbCedenteForzato.RagioneSociale2 });
                FE_Cedente.DatiAnagrafici.Anagrafica.Denominazione = CleanText(denominazioneCedente, 80);
            }

        }

        /// <summary>
        /// Fills the supplier from company settings, always as an Italian VAT subject with Italy as
        /// country. Values come from GetImpostazioni, so they are already uppercased and cleaned;
        /// the PEC email from settings goes into Contatti with line breaks removed.
        /// </summary>
        void CedentePrestatoreAziendale(CedentePrestatore FE_Cedente)
        {
            FE_Cedente.DatiAnagrafici.IdFiscaleIVA.IdPaese = "IT";
            // Every "IT" occurrence is removed from the VAT number setting, as for the transmitter
            // id.
            FE_Cedente.DatiAnagrafici.IdFiscaleIVA.IdCodice = GetImpostazioni("PartitaIva").Replace("IT", "");

            if (!string.IsNullOrEmpty(GetImpostazioni("CodiceFiscale")))
            {
                FE_Cedente.DatiAnagrafici.CodiceFiscale = GetImpostazioni("CodiceFiscale");
            }

            FE_Cedente.DatiAnagrafici.Anagrafica.Denominazione = CleanText(GetImpostazioni("RagioneSociale"), 80);
            FE_Cedente.Sede.Indirizzo = CleanText(GetImpostazioni("Indirizzo"), 60);
            FE_Cedente.Sede.CAP = GetImpostazioni("CAP");
            FE_Cedente.Sede.Comune = CleanText(GetImpostazioni("Citta"), 60);
            // GetImpostazioni never returns null, so ToUpper here cannot throw even when the
            // province setting is missing.
            FE_Cedente.Sede.Provincia = GetImpostazioni("Provincia").ToUpper();
            FE_Cedente.Sede.Nazione = "IT";

            // This email comes back uppercased, like every value read through GetImpostazioni.
            FE_Cedente.Contatti.Email = GetImpostazioni("emailPEC");
            if (!string.IsNullOrEmpty(FE_Cedente.Contatti.Email))
            {
                FE_Cedente.Contatti.Email = FE_Cedente.Contatti.Email.Replace("\r\n", "").Replace("\r", "").Replace("\n", "");
            }
        }

        /// <summary>
        /// Fills the buyer block from a customer record with the same rules as
        /// CedentePrestatoreForzato, except that San Marino is handled like Italy. Country lookup,
        /// VAT number handling and address capping work the same way, and a missing country mapping
        /// throws.
        /// </summary>
        void CessionarioCommittenteClienteFattura(DataClassesDueDataContext context, tabClienti dbCliente, FatturaOrdinaria fattura, DatiTrasmissione datiTrasmissione, CessionarioCommittente FE_CessComm)
        {
            var nazione = context.tabStatis.FirstOrDefault(ci => ci.Descrizione == dbCliente.Stato)?.CodiceISO ?? "";
            
            if (string.IsNullOrEmpty(nazione))
            {
                throw new Exception("Codice ISO non trovato o non valido per la nazione " + dbCliente.Stato + ". Consultare e correggere anagrafica nazioni.");
            }
         
            var idCodice = FE_CessComm.DatiAnagrafici.IdFiscaleIVA;
            var idCodiceTmp = dbCliente.PartitaIva.Replace("IT", "");
            // For IT and SM, the tax code and VAT number are written only when present and an
            // empty CAP stays empty; other countries get "OO 99999999999" for a missing VAT number
            // and "00000" for a missing CAP.
            if (nazione == "IT" || nazione == "SM")
            {
                if (!string.IsNullOrEmpty(dbCliente.CodiceFiscale)) {
                    FE_CessComm.DatiAnagrafici.CodiceFiscale = CleanText(dbCliente.CodiceFiscale);
                }
                if (!string.IsNullOrEmpty(idCodiceTmp)) {
                    idCodice.IdCodice = idCodiceTmp;
                    idCodice.IdPaese = nazione;
                }
                FE_CessComm.Sede.Nazione = CleanText(nazione);
                FE_CessComm.Sede.CAP = CleanText(string.IsNullOrEmpty(dbCliente.CAP) ? "" : dbCliente.CAP);

                // When only the tax code exists, IdFiscaleIVA is set to null; FatturaElettronica
                // reads it afterwards through null-conditional access and treats the missing
                // country as IT.
                if (!string.IsNullOrEmpty(dbCliente.CodiceFiscale) && string.IsNullOrEmpty(idCodice.IdCodice)) {
                    FE_CessComm.DatiAnagrafici.IdFiscaleIVA = null;
                }
            }
            else
            {
                if (string.IsNullOrEmpty(dbCliente.Stato))
                {
                    throw new Exception("Nazione non impostata nel cliente. Consultare e correggere anagrafica del cliente.");
                }

                idCodice.IdCodice = string.IsNullOrEmpty(idCodiceTmp) ? "OO 99999999999" : idCodiceTmp;
                idCodice.IdPaese = nazione;
                FE_CessComm.Sede.Nazione = CleanText(nazione);
                FE_CessComm.Sede.CAP = CleanText(string.IsNullOrEmpty(dbCliente.CAP) ? "00000" : dbCliente.CAP);
            }
            FE_CessComm.Sede.Indirizzo = CleanText(dbCliente.Indirizzo, 60);
            FE_CessComm.Sede.Comune = CleanText(dbCliente.Paese, 60);
            FE_CessComm.Sede.Provincia = CleanText(dbCliente.Provincia?.ToUpper());

            string RiferimentoAmministrazione = GetDatoUlterioreCliente(dbCliente.IdCLiente, "RiferimentoAmministrazione");
            if (!string.IsNullOrEmpty(RiferimentoAmministrazione))
            {
                fattura.FatturaElettronicaHeader.CedentePrestatore.RiferimentoAmministrazione = RiferimentoAmministrazione;
            }


            // Same person/company rule as for the supplier: both name fields non-blank gives Nome
            // and Cognome, anything else a joined Denominazione capped at 80.
            if (dbCliente.PersonaFisica == true && !string.IsNullOrWhiteSpace(dbCliente.RagioneSociale1) && !string.IsNullOrWhiteSpace(dbCliente.RagioneSociale2))
            {
                FE_CessComm.DatiAnagrafici.Anagrafica.Nome = CleanText(dbCliente.RagioneSociale1, 60);
                FE_CessComm.DatiAnagrafici.Anagrafica.Cognome = CleanText(dbCliente.RagioneSociale2, 60);
            }
            else
            {
                var denominazioneCessionario = string.Join(" ", new List<string>() { dbCliente.RagioneSociale1, dbCliente.RagioneSociale2 });
                FE_CessComm.DatiAnagrafici.Anagrafica.Denominazione = CleanText(denominazioneCessionario, 80);
            }

        }

        /// <summary>
        /// Company settings written as buyer, used for TD16 to TD20 documents without a forced
        /// customer; same fields as the supplier version, without contacts.
        /// </summary>
        void CessionarioCommittenteAziendale(CessionarioCommittente FE_Cessionario)
        {
            FE_Cessionario.DatiAnagrafici.IdFiscaleIVA.IdPaese = "IT";
            FE_Cessionario.DatiAnagrafici.IdFiscaleIVA.IdCodice = GetImpostazioni("PartitaIva").Replace("IT", "");
            if (!string.IsNullOrEmpty(GetImpostazioni("CodiceFiscale")))
            {
                FE_Cessionario.DatiAnagrafici.CodiceFiscale = GetImpostazioni("CodiceFiscale");
            }

            FE_Cessionario.DatiAnagrafici.Anagrafica.Denominazione = CleanText(GetImpostazioni("RagioneSociale"), 80);
            FE_Cessionario.Sede.Indirizzo = CleanText(GetImpostazioni("Indirizzo"), 60);
            FE_Cessionario.Sede.CAP = GetImpostazioni("CAP");
            FE_Cessionario.Sede.Comune = CleanText(GetImpostazioni("Citta"), 60);
            FE_Cessionario.Sede.Provincia = GetImpostazioni("Provincia").ToUpper();
            FE_Cessionario.Sede.Nazione = "IT";
        }

        /// <summary>
        /// Generates the invoice and writes the XML to path only when it is valid (or validation
        /// was bypassed). Returns "OK", a write error message, or the validation errors joined with
        /// "; ". A bollettario export path replaces the directory of path and keeps its file name;
        /// otherwise the subfolder option inserts a folder named after the bollettario, creating it
        /// if absent. Example: path C:\out\f.xml with bollettario A gives C:\out\A\f.xml.
        /// </summary>
        internal string FatturaElettronicaSaveXML(Int64 IDDocumento, string path)
        {
            string emailCliente = "";
            bool isExportOnBollettarioSubFolder = false;
            string strBollettario_ = "";
            string sPathBollettario = "";
            FatturaResult res = FatturaElettronica(IDDocumento, ref emailCliente, ref isExportOnBollettarioSubFolder, ref strBollettario_, ref sPathBollettario);

            if (res.IsValid)
            {
                // The configured export path wins over the subfolder option; it is joined to the
                // file name with a backslash, so it should not end with one.
                if (sPathBollettario != "")
                {
                    string pathFileFatt = System.IO.Path.GetFileName(path);
                    path = sPathBollettario + "\\" + pathFileFatt;
                }
                else if (isExportOnBollettarioSubFolder)
                {
                    string pathFatt = System.IO.Path.GetDirectoryName(path);
                    string pathFileFatt = System.IO.Path.GetFileName(path);
                    // With an empty bollettario name Path.Combine returns the directory itself, so
                    // the file stays in the original folder.
                    string pathFattSub = System.IO.Path.Combine(pathFatt, strBollettario_);
                    if (!System.IO.Directory.Exists(pathFattSub))
                    {
                        try
                        {
                            System.IO.Directory.CreateDirectory(pathFattSub);
                        }
                        catch (Exception ex)
                        {
                            // Folder creation failures return a message instead of throwing, and
                            // nothing is written.
                            return string.Format("Errore creazione sottocartella {0} . Errore fattura: {1}", path, ex);
                        }
                    }
                    path = pathFattSub + "\\" + pathFileFatt;
                }

                try
                {
                    // WriteAllBytes overwrites an existing file with the same name.
                    System.IO.File.WriteAllBytes(path, res.Fattura);
                    return "OK";
                } catch (Exception ex) {
                    // Write failures return the message plus the inner exception text, if any,
                    // rather than throwing.
                    return ex.Message + "\r\n" + ex.InnerException?.ToString();
                }
            }
            else
            {
                // ValidationFailure.ToString yields its error message, so the result lists the
                // messages separated by "; ".
                return "Errore produzione fattura " + string.Join<ValidationFailure>("; ", res.Errors);
            }
        }

        /// <summary>
        /// Builds every detail line: DDT references first, then each invoice row in Riga order,
        /// then fixed lines for shipping, collection and stamp charges, and finally up to two
        /// rounding lines so the body matches the header total. MyTotals is a 4 by 10 table of
        /// slots: row 0 holds the VAT rate (-1 for a free slot), row 1 the accumulated taxable, row
        /// 2 the accumulated tax. MyTotalsCodiceIva keeps the last VAT code per slot. These totals
        /// drive only the rounding lines; the XML summaries come from AddLinea.
        /// </summary>
        void ElaborazioneCorpoFattura(tabTestateFatture doc,
            FatturaOrdinaria fattura,
            List<DatiRiepilogo> riepilogo,
            ref int numeroLinea,
            DataClassesDueDataContext ctx,
            bool dbCliente_isPubblicaAmministrazione,
            DatiGeneraliDocumento feBodyDatiDoc,
            EnmGestioneRigaDescrittiva gestioneRigaDescrittiva,
            bool bInserisciSpeseBolloInCorpoFattura,
            tabClienti dbClienteFattura)
        {
            // iter su dettaglio fatture
            var listaRighe = ctx.tabDettaglioFattures.Where(ci => ci.IdTestata == doc.IdTestata).OrderBy(x => x.Riga);
            const int qtaServizio = 1;
            decimal[,] MyTotals = new decimal[4, 10];
            var MyTotalsCodiceIva = new string[10];
            List<string> ListaDDT = new List<string>();
            // DDT references are included by default when the setting is missing.
            string sIncludiEstremiDDT = ctx.tabImpostazionis.Where(x => x.descrizione == "FE_IncludiEstremiDDTSePresenti").Select(x => x.Valore).FirstOrDefault();
            if (string.IsNullOrEmpty(sIncludiEstremiDDT))
            {
                sIncludiEstremiDDT = "1";
            }
            if (sIncludiEstremiDDT == "1")
            {
                // Each distinct DocumentoRiferimento becomes a DDT entry; it is converted with
                // Convert.ToInt32 to look up the warehouse header. Ids with no header are removed
                // from ListaDDT afterwards, keeping it aligned with DatiDDT, because AddLinea uses
                // a row's index in ListaDDT as the index into DatiDDT.
                ListaDDT = listaRighe.Where(x => x.DocumentoRiferimento != null).Select(ci => ci.DocumentoRiferimento).Distinct().ToList();
                if (ListaDDT != null && ListaDDT.Count > 0)
                {
                    var ListaDDT_Rimozione = new List<string>();
                    foreach (string idDDTString in ListaDDT)
                    {
                        var RecordTestateMagazzino = ctx.tabTestateMagazzinos.FirstOrDefault(ci => ci.IdTestata == Convert.ToInt32(idDDTString));
                        if (RecordTestateMagazzino == null)
                        {
                            ListaDDT_Rimozione.Add(idDDTString);
                        } else
                        {
                            DatiDDT xDDT = new DatiDDT();
                            xDDT.DataDDT = RecordTestateMagazzino.DataDocumento.Value;
                            xDDT.NumeroDDT = RecordTestateMagazzino.NumeroDocumento.ToString();
                            fattura.FatturaElettronicaBody[0].DatiGenerali.DatiDDT.Add(xDDT);
                        }
                    }

                    foreach (string idDDTString in ListaDDT_Rimozione)
                    {
                        ListaDDT.Remove(idDDTString);
                    }
                } else {
                    // When no row carries a reference, warehouse documents linked to this invoice
                    // through IdFattura are listed instead; their lines get no
                    // RiferimentoNumeroLinea, because ListaDDT stays empty and IndexOf returns -1.
                    foreach (var RecordTestateMagazzino in ctx.tabTestateMagazzinos.Where(ci => ci.IdFattura == doc.IdTestata).ToList())
                    {
                        fattura.FatturaElettronicaBody[0].DatiGenerali.DatiDDT.Add(new DatiDDT { DataDDT = RecordTestateMagazzino.DataDocumento.Value, NumeroDDT = RecordTestateMagazzino.NumeroDocumento.ToString() });
                    }
                }

            }
            
            // preparazione array totali
            for (var i = 0; i < 10; i++)
            {
                // Marks all ten slots free; CalculateTotals claims the first free slot for each
                // new rate, so an eleventh distinct rate would not be recorded.
                MyTotals[0, i] = -1;
            }
            
            // DETTAGLIO PRODOTTI
            foreach (var riga in listaRighe.OrderBy(ci => ci.Riga))
            {
                // linea normale
                if (string.IsNullOrEmpty(riga.BarCode))
                {
                    // Rows without barcode are descriptive and never touch the slot totals.
                    numeroLinea = NuovaLineaDescrittiva(fattura, riepilogo, numeroLinea, ctx, feBodyDatiDoc, gestioneRigaDescrittiva, listaRighe, ListaDDT, riga);
                }
                else
                {
                    // Barcode rows with idDettaglio_RifMPF zero or greater are skipped; only
                    // negative values produce an article line.
                    if (riga.idDettaglio_RifMPF >= 0) { continue; }
                    numeroLinea = NuovaLineaArticolo(fattura, riepilogo, numeroLinea, ctx, dbCliente_isPubblicaAmministrazione, MyTotals, MyTotalsCodiceIva, ListaDDT, riga);

                    DateTime TempIntento = DateTime.Now;
                    // After the cutoff date, the declaration-of-intent receipt is attached to each
                    // article line just added, as INTENTO managed data; once a protocol number
                    // exists, its date is required and must parse, otherwise generation stops.
                    if (TempIntento.Date > new DateTime(2021, 12, 31))
                    {
                        var sNumeroProtocolloRicevuta = GetDatoUlterioreCliente(dbClienteFattura.IdCLiente, "Numero Protocollo Ricevuta Dichiarazione Intento");
                        var sDataProtocolloRicevuta = GetDatoUlterioreCliente(dbClienteFattura.IdCLiente, "Data Protocollo Ricevuta Dichiarazione Intento");

                        if (!string.IsNullOrEmpty(sNumeroProtocolloRicevuta) && !string.IsNullOrWhiteSpace(sNumeroProtocolloRicevuta))
                        {
                            if (string.IsNullOrEmpty(sDataProtocolloRicevuta) || string.IsNullOrWhiteSpace(sDataProtocolloRicevuta))
                            {
                                throw new FluentValidation.TestHelper.ValidationTestException("Data Protocollo Ricevuta Dichiarazione Intento non valida per il documento. Impostare questo valore nei dati ulteriori del cliente.");
                            }
                            else
                            {
                                DateTime dt;
                                if (DateTime.TryParse(sDataProtocolloRicevuta, out dt))
                                {
                                    // Last() is the line NuovaLineaArticolo has just appended
                                    // through AddLinea.
                                    fattura.FatturaElettronicaBody[0].DatiBeniServizi.DettaglioLinee.Last().AltriDatiGestionali.Add(new AltriDatiGestionali { TipoDato = "INTENTO", RiferimentoTesto = sNumeroProtocolloRicevuta, RiferimentoData = dt });
                                }
                                else
                                {
                                    throw new FluentValidation.TestHelper.ValidationTestException("Data Protocollo Ricevuta Dichiarazione Intento non valida per il documento: " + sDataProtocolloRicevuta + ". Impostare correttamente questo valore nei dati ulteriori del cliente.");
                                }
                            } 
                        }

                    }

                }
            }

            // SPESE TRASPORTO
            if (doc.SpeseTrasporto > 0)
            {
                // Charge lines use quantity 1 and a unit price equal to the amount rounded to two
                // decimals; the charge's VAT code must exist exactly once, since Single throws
                // otherwise.
                var dettagliLinea = new DettaglioLinee
                {
                    NumeroLinea = numeroLinea,
                    Descrizione = "Spese di spedizione",
                    Quantita = qtaServizio
                };

                var dbIva_SpeseTrasporto = ctx.tabAliquoteIvas.Single(ci => ci.Codice == doc.CodiceIvaSpeseTrasporto);
                dettagliLinea.AliquotaIVA = (decimal)dbIva_SpeseTrasporto.AliquotaIva.Value;
                decimal importoSpeseTrasporto = (decimal)Math.Round(doc.SpeseTrasporto.Value, 2, MidpointRounding.AwayFromZero);
                dettagliLinea.PrezzoUnitario = importoSpeseTrasporto;
                dettagliLinea.PrezzoTotale = importoSpeseTrasporto;

                if (!string.IsNullOrEmpty(dbIva_SpeseTrasporto.Natura))
                {
                    dettagliLinea.Natura = dbIva_SpeseTrasporto.Natura;
                }

                // IdTipoAliquota 5 gives EsigibilitaIVA "S", every other value "I"; the value also
                // separates summary rows in AddLinea.
                var esigibilita = dbIva_SpeseTrasporto.IdTipoAliquota == 5 ? "S" : "I";
                AddLinea(ref numeroLinea, dettagliLinea, fattura, riepilogo, null, esigibilita, dbIva_SpeseTrasporto.Descrizione);

                // The tax passed to the slot table is rounded to five decimals, so 10.00 at 22%
                // adds 2.20000.
                CalculateTotals(doc.CodiceIvaSpeseTrasporto, dettagliLinea.AliquotaIVA, importoSpeseTrasporto, (decimal)Math.Round(doc.SpeseTrasporto.Value * dbIva_SpeseTrasporto.AliquotaIva.Value / 100, 5, MidpointRounding.AwayFromZero), MyTotals, MyTotalsCodiceIva);
            }
            
            // SPESE INCASSO
            if (doc.SpeseIncasso > 0)
            {
                var dettagliLinea = new DettaglioLinee
                {
                    NumeroLinea = numeroLinea,
                    Descrizione = "Spese di incasso",
                    Quantita = qtaServizio
                };

                var dbIva_SpeseIncasso = ctx.tabAliquoteIvas.Single(ci => ci.Codice == doc.CodiceIvaSpeseIncasso);
                dettagliLinea.AliquotaIVA = (decimal)dbIva_SpeseIncasso.AliquotaIva.Value;
                decimal importoSpeseIncasso = (decimal)Math.Round(doc.SpeseIncasso.Value, 2, MidpointRounding.AwayFromZero);
                dettagliLinea.PrezzoUnitario = importoSpeseIncasso;
                dettagliLinea.PrezzoTotale = importoSpeseIncasso;

                if (!string.IsNullOrEmpty(dbIva_SpeseIncasso.Natura))
                {
                    dettagliLinea.Natura = dbIva_SpeseIncasso.Natura;
                }
                var esigibilita = dbIva_SpeseIncasso.IdTipoAliquota == 5 ? "S" : "I";
                AddLinea(ref numeroLinea, dettagliLinea, fattura, riepilogo, null, esigibilita, dbIva_SpeseIncasso.Descrizione);

                // Collection charges follow the same steps as shipping, with their own VAT code.
                CalculateTotals(doc.CodiceIvaSpeseIncasso, dettagliLinea.AliquotaIVA, importoSpeseIncasso, (decimal)Math.Round(doc.SpeseIncasso.Value * dbIva_SpeseIncasso.AliquotaIva.Value / 100, 5, MidpointRounding.AwayFromZero), MyTotals, MyTotalsCodiceIva);
            }

            // SPESE BOLLO
            if (doc.SpeseBollo > 0 && bInserisciSpeseBolloInCorpoFattura)
            {
                // The stamp duty becomes a body line only when the
                // bInserisciSpeseBolloInCorpoFattura flag passed in is true; otherwise it is added
                // to the control amounts further down.
                var dettagliLinea = new DettaglioLinee
                {
                    NumeroLinea = numeroLinea,
                    Descrizione = "Spese bollo",
                    Quantita = qtaServizio
                };

                var dbIva_SpeseBollo = ctx.tabAliquoteIvas.Single(ci => ci.Codice == doc.CodiceIvaSpeseBollo);
                dettagliLinea.AliquotaIVA = (decimal)dbIva_SpeseBollo.AliquotaIva.Value;
                decimal importoSpeseBollo = (decimal)Math.Round(doc.SpeseBollo.Value, 2, MidpointRounding.AwayFromZero);
                dettagliLinea.PrezzoUnitario = importoSpeseBollo;
                dettagliLinea.PrezzoTotale = importoSpeseBollo;
                if (!string.IsNullOrEmpty(dbIva_SpeseBollo.Natura))
                {
                    dettagliLinea.Natura = dbIva_SpeseBollo.Natura;
                }

                var esigibilita = dbIva_SpeseBollo.IdTipoAliquota == 5 ? "S" : "I";
                AddLinea(ref numeroLinea, dettagliLinea, fattura, riepilogo, null, esigibilita, dbIva_SpeseBollo.Descrizione);

                CalculateTotals(doc.CodiceIvaSpeseBollo, dettagliLinea.AliquotaIVA, importoSpeseBollo, (decimal)Math.Round(doc.SpeseBollo.Value * dbIva_SpeseBollo.AliquotaIva.Value / 100, 5, MidpointRounding.AwayFromZero), MyTotals, MyTotalsCodiceIva);
            }

            // ARROTONDAMENTO SE NEI TOTALI COMPARE LA TOTALIZZAZIONE SU SCONTRINI 

            decimal ImportoTotIvato, TotaleIva, ImponibileIva, arrotondamento;
            // First pass: the slot taxable amounts are summed, and tax per slot is rounded to two
            // decimals; a free slot has taxable 0, so its -1 rate adds nothing.
            ImponibileIva = 0;
            TotaleIva = 0;

            int IndiceMaxAliquotaIVa = 0;
            decimal aliquotaMaxIVa = - 1;
            for (var i = 0; i < 10; i++)
            {
                ImponibileIva += MyTotals[1, i];
                TotaleIva += Math.Round(MyTotals[1, i] * MyTotals[0, i] / 100, 2, MidpointRounding.AwayFromZero);
            }

            ImportoTotIvato = (decimal)doc.TotIvato.Value + (decimal)doc.SplitPayment.GetValueOrDefault();
            // The gap between the header total (plus split payment and, below, withholdings) and
            // taxable plus tax; each adjustment that follows recomputes it.
            arrotondamento = Math.Round(ImportoTotIvato - (ImponibileIva + TotaleIva), 2, MidpointRounding.AwayFromZero);
            ImportoTotIvato = (decimal)doc.TotIvato.Value + (decimal)doc.SplitPayment.GetValueOrDefault();

            // gestione ritenute
            if (doc.isAttiva_Ritenuta1.GetValueOrDefault())
            {
                // Active withholdings are added back to the header side, since TotIvato is lower
                // by their amount.
                ImportoTotIvato = ImportoTotIvato + (decimal)doc.Ritenuta1.Value;
                arrotondamento = Math.Round(ImportoTotIvato - (ImponibileIva + TotaleIva), 2, MidpointRounding.AwayFromZero);
            }
            if (doc.isAttiva_Ritenuta2.GetValueOrDefault())
            {
                ImportoTotIvato = ImportoTotIvato + (decimal)doc.Ritenuta2.Value;
                arrotondamento = Math.Round(ImportoTotIvato - (ImponibileIva + TotaleIva), 2, MidpointRounding.AwayFromZero);
            }

            // aggiungo spesa bollo a importo di controllo
            if (doc.SpeseBollo > 0 && !bInserisciSpeseBolloInCorpoFattura)
            {
                // Stamp duty that is not a body line is counted on the taxable side of the
                // comparison.
                ImponibileIva = ImponibileIva + (decimal)Math.Round(doc.SpeseBollo.Value, 2, MidpointRounding.AwayFromZero);
                arrotondamento = Math.Round(ImportoTotIvato - (ImponibileIva + TotaleIva), 2, MidpointRounding.AwayFromZero);
            }
                       

            // A gap of at least one cent adds a line to absorb it. The slot is the highest rate
            // whose taxable covers the gap, or failing that the last slot whose absolute taxable
            // does. The amount is the gap divided by 1 plus the rate, so line taxable plus its tax
            // fills it: gap 0.05 at 22% gives 0.05 / 1.22 = 0.04098, rounded to 0.04.
            if (Math.Abs(arrotondamento) >= 0.01M)
            {
                var dettagliLinea = new DettaglioLinee
                {
                    NumeroLinea = numeroLinea,
                    Descrizione = "Arrotondamento su somma importi imponibili",
                    Quantita = qtaServizio
                };

                // calcolo aliquota iva x arrotondamento                

                aliquotaMaxIVa = 0;
                IndiceMaxAliquotaIVa = -1;
                for (var i = 0; i < 10; i++)
                {
                    // >= lets a later slot with the same rate win; free slots have taxable 0, so
                    // they never qualify for a gap of a cent or more.
                    if (MyTotals[0, i] >= aliquotaMaxIVa && MyTotals[1, i] >= Math.Abs(arrotondamento))
                    {
                        aliquotaMaxIVa = MyTotals[0, i];
                        IndiceMaxAliquotaIVa = i;
                    }
                }

                if (IndiceMaxAliquotaIVa == -1)
                {
                    for (var i = 0; i < 10; i++)
                    {
                        if (Math.Abs(MyTotals[1, i]) >= Math.Abs(arrotondamento))
                        {
                            aliquotaMaxIVa = MyTotals[0, i];
                            IndiceMaxAliquotaIVa = i;
                        }
                    }
                }

                // The line takes the VAT code stored for the chosen slot and must find it exactly
                // once in tabAliquoteIvas.
                var dbIva_ArrotondamentoQuadratura = ctx.tabAliquoteIvas.Single(ci => ci.Codice == MyTotalsCodiceIva[IndiceMaxAliquotaIVa]);
                dettagliLinea.AliquotaIVA = (decimal)dbIva_ArrotondamentoQuadratura.AliquotaIva.Value;
                decimal importiArrotondamento = Math.Round((ImportoTotIvato - (ImponibileIva + TotaleIva)) / (1 + (dettagliLinea.AliquotaIVA / 100)), 2, MidpointRounding.AwayFromZero);
                dettagliLinea.PrezzoUnitario = importiArrotondamento;
                dettagliLinea.PrezzoTotale = importiArrotondamento;
                if (!string.IsNullOrEmpty(dbIva_ArrotondamentoQuadratura.Natura))
                {
                    dettagliLinea.Natura = dbIva_ArrotondamentoQuadratura.Natura;
                }

                var esigibilita = dbIva_ArrotondamentoQuadratura.IdTipoAliquota != null && dbIva_ArrotondamentoQuadratura.IdTipoAliquota == 5 ? "S" : "I";
                // The line and its slot update are applied only when the scorporo leaves a
                // non-zero amount.
                if (importiArrotondamento != 0)
                {
                    AddLinea(ref numeroLinea, dettagliLinea, fattura, riepilogo, null, esigibilita, dbIva_ArrotondamentoQuadratura.Descrizione);
                    CalculateTotals(MyTotalsCodiceIva[IndiceMaxAliquotaIVa], dettagliLinea.AliquotaIVA, dettagliLinea.PrezzoTotale, Math.Round(dettagliLinea.PrezzoTotale * dettagliLinea.AliquotaIVA / 100, 2, MidpointRounding.AwayFromZero), MyTotals, MyTotalsCodiceIva);
                }
            }

            // verifica totali
            ImponibileIva = 0;
            // Second pass recomputes totals including any first rounding line, with stamp duty
            // handled as before.
            TotaleIva = 0;

            for (var i = 0; i < 10; i++)
            {
                ImponibileIva += MyTotals[1, i];
                TotaleIva += Math.Round(MyTotals[1, i] * MyTotals[0, i] / 100, 2, MidpointRounding.AwayFromZero);
            }

           
            // gestione caso in cui prezzi lordi 
            if (doc.SpeseBollo > 0 && !bInserisciSpeseBolloInCorpoFattura)
            {
                ImponibileIva = ImponibileIva + (decimal)Math.Round(doc.SpeseBollo.Value, 2, MidpointRounding.AwayFromZero);
            }
            arrotondamento = Math.Round(ImportoTotIvato - (ImponibileIva + TotaleIva), 2, MidpointRounding.AwayFromZero);

            // A second line is added only when more than one cent is still missing; a single
            // leftover cent is handled by the reconciliation in FatturaElettronica. It reuses the
            // slot index from the first pass, which is still 0 from its initialization when that
            // pass added nothing.
            if (Math.Abs(arrotondamento) > 0.01M)
            {
                var dettagliLinea = new DettaglioLinee
                {
                    NumeroLinea = numeroLinea,
                    Descrizione = "Arrotondamento su scorporo IVA",
                    Quantita = qtaServizio
                };

                var dbIva_ArrotondamentoQuadratura = ctx.tabAliquoteIvas.Single(ci => ci.Codice == MyTotalsCodiceIva[IndiceMaxAliquotaIVa]);
                dettagliLinea.AliquotaIVA = (decimal)dbIva_ArrotondamentoQuadratura.AliquotaIva.Value;
                decimal importiArrotondamento = Math.Round((ImportoTotIvato - (ImponibileIva + TotaleIva)) / (1 + (dettagliLinea.AliquotaIVA / 100)), 2, MidpointRounding.AwayFromZero);
                dettagliLinea.PrezzoUnitario = importiArrotondamento;
                dettagliLinea.PrezzoTotale = importiArrotondamento;
                if (!string.IsNullOrEmpty(dbIva_ArrotondamentoQuadratura.Natura))
                {
                    dettagliLinea.Natura = dbIva_ArrotondamentoQuadratura.Natura;
                }
                var esigibilita = dbIva_ArrotondamentoQuadratura.IdTipoAliquota != null && dbIva_ArrotondamentoQuadratura.IdTipoAliquota == 5 ? "S" : "I";
                if (importiArrotondamento != 0)
                {
                    AddLinea(ref numeroLinea, dettagliLinea, fattura, riepilogo, null, esigibilita, dbIva_ArrotondamentoQuadratura.Descrizione);
                    CalculateTotals(MyTotalsCodiceIva[IndiceMaxAliquotaIVa], dettagliLinea.AliquotaIVA, dettagliLinea.PrezzoTotale, Math.Round(dettagliLinea.PrezzoTotale * dettagliLinea.AliquotaIVA / 100, 2, MidpointRounding.AwayFromZero), MyTotals, MyTotalsCodiceIva);
                }
            }
        }

        /// <summary>
        /// Builds one article line from a detail row and returns the next line number. The barcode
        /// is always written as EAN, plus the internal code for non-PA customers. With any
        /// discount, the list price and discount percentages are kept if they reproduce Imponibile
        /// to five decimals; otherwise the price is rebuilt from Imponibile and discounts become
        /// text data. Without discounts the unit price comes from removing VAT from
        /// TotaleNettoSconto. The row's DocumentoRiferimento index in ListaDDT is passed to
        /// AddLinea, -1 when absent.
        /// </summary>
        int NuovaLineaArticolo(FatturaOrdinaria fattura,
            List<DatiRiepilogo> riepilogo,
            int numeroLinea,
            DataClassesDueDataContext ctx,
            bool dbCliente_isPubblicaAmministrazione,
            decimal[,] MyTotals,
            string[] MyTotalsCodiceIva,
            List<string> ListaDDT,
            tabDettaglioFatture riga)
        {
            const int qtaServizio = 1;
            const int qtaSegno = -1; 
            var dettagliLinea = new DettaglioLinee
            {
                NumeroLinea = numeroLinea
            };

            //barcode articoli
            dettagliLinea.CodiceArticolo.Add(new CodiceArticolo {  CodiceTipo = "EAN", CodiceValore = riga.BarCode });

            // codice articolo
            if (dbCliente_isPubblicaAmministrazione == false)
            {
                string codiceArticolo = "";
                // IdArticolo -100 with a positive idPietanza takes the code from PIZ_tabPietanzes;
                // any other row takes it from tabArticolis. No code found means no second
                // CodiceArticolo entry.
                if (riga.IdArticolo == -100 && riga.idPietanza > 0)
                {
                    codiceArticolo = ctx.PIZ_tabPietanzes.Where(x => x.idPietanza == riga.idPietanza).Select(x => x.Codice).FirstOrDefault();
                } else
                {
                    codiceArticolo = ctx.tabArticolis.Where(x => x.idArticolo == riga.IdArticolo).Select(x => x.CodiceArticolo).FirstOrDefault();
                }
                
                if (!string.IsNullOrEmpty(codiceArticolo))
                {
                    dettagliLinea.CodiceArticolo.Add(new CodiceArticolo { CodiceTipo = "Codice", CodiceValore = CleanText(codiceArticolo) });
                }
            }

            #region Descrizione

            // A blank description becomes "_", and so does one that CleanText reduces to an empty
            // string.
            dettagliLinea.Descrizione = string.IsNullOrWhiteSpace(riga.Descrizione) ? "_" : CleanText(riga.Descrizione);
            if (dettagliLinea.Descrizione == "") { dettagliLinea.Descrizione = "_"; }

            // For rows billed from a document of type 9 with a positive header id, receipt data is
            // added as SCONTRINO managed data when any receipt field is filled; the text joins
            // closure, receipt number, date and serial, and number and date are also stored as
            // typed values when they parse.
            if (riga.tipoDocumentoFatturato == 9 && riga.idTestataDocumentoFatturato > 0)
            {
                var infoScontrino = ctx.tabTestateScontrinis.Where(x => x.idTestata == riga.idTestataDocumentoFatturato).FirstOrDefault();
                if (infoScontrino != null)
                {
                    if (
                            (!string.IsNullOrEmpty(infoScontrino.RT_numScontrino) && !string.IsNullOrWhiteSpace(infoScontrino.RT_numScontrino)) ||
                            (!string.IsNullOrEmpty(infoScontrino.RT_numChiusura) && !string.IsNullOrWhiteSpace(infoScontrino.RT_numChiusura)) ||
                            (!string.IsNullOrEmpty(infoScontrino.RT_matricolaFiscale) && !string.IsNullOrWhiteSpace(infoScontrino.RT_matricolaFiscale)) ||
                            (!string.IsNullOrEmpty(infoScontrino.RT_DataScontrino) && !string.IsNullOrWhiteSpace(infoScontrino.RT_DataScontrino))                            
                        )
                    {
                        DateTime dataScontrino;
                        var datiGestionali = new AltriDatiGestionali
                        {
                            TipoDato = "SCONTRINO",
                            RiferimentoTesto = "Sc. " + infoScontrino.RT_numChiusura + "-" + infoScontrino.RT_numScontrino + " del " + infoScontrino.RT_DataScontrino + ", Matr. " + infoScontrino.RT_matricolaFiscale
                        };

                        Int32 numeroScontrino;
                        if (Int32.TryParse(infoScontrino.RT_numScontrino, out numeroScontrino)) { datiGestionali.RiferimentoNumero = numeroScontrino; }

                        if (DateTime.TryParse(infoScontrino.RT_DataScontrino, out dataScontrino)) { datiGestionali.RiferimentoData = dataScontrino.Date; }

                        dettagliLinea.AltriDatiGestionali.Add(datiGestionali);
                    }
                }
            }

            if (!string.IsNullOrEmpty(riga.Annotazioni) && !string.IsNullOrWhiteSpace(riga.Annotazioni))
            {
                // Row annotations are attached as-is under "Note Riga", without CleanText.
                dettagliLinea.AltriDatiGestionali.Add(new AltriDatiGestionali {  TipoDato = "Note Riga", RiferimentoTesto = riga.Annotazioni });
            }

#endregion

            // quantità
            dettagliLinea.Quantita = (decimal)riga.Quantita2.Value;
            // Quantita2 is required, since .Value throws on null; quantity and unit come from the
            // second unit fields.
            dettagliLinea.UnitaMisura = riga.UM2;
            dettagliLinea.AliquotaIVA = (decimal)riga.AliquotaIva.Value;

            // A zero quantity becomes a one-piece line at price zero, so it appears in the body
            // without adding to any total.
            if (dettagliLinea.Quantita == 0)
            {
                dettagliLinea.Quantita = qtaServizio;
                dettagliLinea.PrezzoUnitario = 0;
                dettagliLinea.PrezzoTotale = 0;
            }
            else
            {
                var lstSconti = new List<decimal>()
                {
                    (decimal)riga.Sconto1.GetValueOrDefault(),
                    (decimal)riga.Sconto2.GetValueOrDefault(),
                    (decimal)riga.Sconto3.GetValueOrDefault(),
                    (decimal)riga.Sconto4.GetValueOrDefault()
                };

                if (lstSconti.Any(x => x != 0))
                {
                    dettagliLinea.PrezzoUnitario = (decimal)riga.PrezzoVenditaNettoIva.GetValueOrDefault();
                    foreach (var sconto in lstSconti)
                    {
                        if (sconto != 0)
                        {
                            // Negative percentages are written as surcharges (MG) and positive
                            // ones as discounts (SC), both as absolute values rounded to two
                            // decimals.
                            dettagliLinea.ScontoMaggiorazione.Add(new ScontoMaggiorazione()
                            {
                                Tipo = sconto < 0 ? "MG" : "SC", 
                                Percentuale = Math.Round(Math.Abs(sconto), 2, MidpointRounding.AwayFromZero)
                            });
                        }
                    }
                    dettagliLinea.PrezzoTotale = Math.Round((decimal)riga.Imponibile.Value, 5, MidpointRounding.AwayFromZero);

                    // Example: price 10, quantity 3, discounts 10 and 5 give 10 × 3 × 0.90 × 0.95
                    // = 25.65. If Imponibile is 25.65 the discount entries stay; otherwise the
                    // unit price becomes Imponibile / 3 at five decimals (eight if that still
                    // doesn't multiply back), PrezzoTotale becomes Imponibile at two decimals, and
                    // the discounts move to AltriDatiGestionali.
                    var decimalImponibile = dettagliLinea.PrezzoUnitario * dettagliLinea.Quantita.GetValueOrDefault() *
                       (1 - ((decimal)Math.Round(riga.Sconto1.GetValueOrDefault(), 2) / 100))
                       * (1 - ((decimal)Math.Round(riga.Sconto2.GetValueOrDefault(), 2) / 100))
                       * (1 - ((decimal)Math.Round(riga.Sconto3.GetValueOrDefault(), 2) / 100))
                       * (1 - ((decimal)Math.Round(riga.Sconto4.GetValueOrDefault(), 2) / 100));

                    if (Math.Round(decimalImponibile, 5, MidpointRounding.AwayFromZero) != Math.Round(dettagliLinea.PrezzoTotale, 5, MidpointRounding.AwayFromZero))
                    {
                        dettagliLinea.PrezzoUnitario = Math.Round((decimal)riga.Imponibile.Value / dettagliLinea.Quantita ?? 0, 5, MidpointRounding.AwayFromZero);
                        dettagliLinea.PrezzoTotale = Math.Round((decimal)riga.Imponibile.Value, 2, MidpointRounding.AwayFromZero);
                        if (Math.Round(dettagliLinea.PrezzoUnitario * dettagliLinea.Quantita.GetValueOrDefault(), 5, MidpointRounding.AwayFromZero) != Math.Round(dettagliLinea.PrezzoTotale, 5, MidpointRounding.AwayFromZero))
                        {
                            dettagliLinea.PrezzoUnitario = Math.Round(((decimal)riga.Imponibile.Value / dettagliLinea.Quantita ?? 0), 8, MidpointRounding.AwayFromZero);
                        }

                        dettagliLinea.ScontoMaggiorazione.Clear();
                        // i counts all four fields, so a discount in the third field is labelled
                        // "Sconto 3" even when the first two are zero.
                        var i = 0;		//conta i campi sconto già processati
                        foreach (var sconto in lstSconti)
                        {
                            i++;
                            if (sconto != 0)
                            {
                                dettagliLinea.AltriDatiGestionali.Add(new AltriDatiGestionali()
                                {
                                    TipoDato = $"Sconto {i}",
                                    RiferimentoTesto = $"Sconto {sconto}%"
                                });
                            }
                        }
                    }

                }
                else
                {
                    // Without discounts, VAT is removed from the gross total and divided by
                    // quantity at eight decimals. Example: total 24.40 at 22% with quantity 2
                    // gives 24.40 / 1.22 = 20, so unit price 10 and PrezzoTotale 20.00.
                    dettagliLinea.PrezzoUnitario = Math.Round(((decimal)riga.TotaleNettoSconto.Value / (1 + dettagliLinea.AliquotaIVA / 100)) / dettagliLinea.Quantita ?? 1, 8, MidpointRounding.AwayFromZero);
                    dettagliLinea.PrezzoTotale = Math.Round(dettagliLinea.PrezzoUnitario * dettagliLinea.Quantita ?? 1, 2, MidpointRounding.AwayFromZero);
                }
            }

            // Caps the unit price at eight decimals; the branch that keeps discounts can otherwise
            // leave the raw list price unrounded.
            if (Math.Round(dettagliLinea.PrezzoUnitario, 8, MidpointRounding.AwayFromZero) != dettagliLinea.PrezzoUnitario)
            {
                dettagliLinea.PrezzoUnitario = Math.Round(dettagliLinea.PrezzoUnitario, 8, MidpointRounding.AwayFromZero);
            }

            // Unlike charge lines, a missing VAT code here raises an error that names the code.
            var dbIva = ctx.tabAliquoteIvas.FirstOrDefault(ci => ci.Codice == riga.CodiceIva);
            if (dbIva == null)
            {
                throw new Exception("Codice iva non presente nel database: " + riga.CodiceIva);
            }

            var Natura = dbIva.Natura;
            if (!string.IsNullOrEmpty(Natura))
            {
                dettagliLinea.Natura = Natura;
            }

            var esigibilita = dbIva.IdTipoAliquota == 5 ? "S" : "I";

            // gestione note di credito: negativo
            if (dettagliLinea.Quantita <= 0)
            {
                // Negative quantities mark credit notes: quantity is made positive and both prices
                // negative, so quantity -2 at 10.00 becomes quantity 2 at -10.00. Zero cannot
                // reach here, because it was already turned into 1.
                dettagliLinea.Quantita = dettagliLinea.Quantita * qtaSegno;
                dettagliLinea.PrezzoUnitario = Math.Abs(dettagliLinea.PrezzoUnitario) * -1;
                dettagliLinea.PrezzoTotale = Math.Abs(dettagliLinea.PrezzoTotale) * -1;
            }

            // inserimento dettaglio articolo
            AddLinea(ref numeroLinea, dettagliLinea, fattura, riepilogo, ListaDDT.IndexOf(riga.DocumentoRiferimento), esigibilita, dbIva.Descrizione);

            // Slot totals use PrezzoTotale when discount entries remain and unit price times
            // quantity otherwise, the same choice AddLinea makes for the summary.
            decimal ImportoTotalizzatore;
            if (dettagliLinea.ScontoMaggiorazione != null && dettagliLinea.ScontoMaggiorazione.Any())
            {
                ImportoTotalizzatore = dettagliLinea.PrezzoTotale;
            }
            else
            {
                ImportoTotalizzatore = dettagliLinea.PrezzoUnitario * dettagliLinea.Quantita ?? 1;
            }
            CalculateTotals(riga.CodiceIva, (decimal)riga.AliquotaIva.Value, ImportoTotalizzatore, Math.Round(ImportoTotalizzatore * dettagliLinea.AliquotaIVA / 100, 5, MidpointRounding.AwayFromZero), MyTotals, MyTotalsCodiceIva);

            return numeroLinea;
        }

        /// <summary>
        /// Turns a row without barcode into Causale text or a zero-priced body line, depending on
        /// the mode. The line's rate is taken from the first barcode row found, or 22 when there is
        /// none or its rate is null, and the nature from the VAT code of a barcode row with that
        /// rate. Lines use esigibilità "I" and no normative reference, and carry the row's DDT link
        /// like article lines.
        /// </summary>
        int NuovaLineaDescrittiva(FatturaOrdinaria fattura,
            List<DatiRiepilogo> riepilogo,
            int numeroLinea,
            DataClassesDueDataContext ctx,
            DatiGeneraliDocumento feBodyDatiDoc,
            EnmGestioneRigaDescrittiva gestioneRigaDescrittiva,
            IQueryable<tabDettaglioFatture> listaRighe,
            List<string> ListaDDT,
            tabDettaglioFatture riga)
        {
            const int qtaServizio = 1;
            // The query runs again on every descriptive row, since listaRighe is an IQueryable.
            decimal maxIva = (decimal)listaRighe.Where(x => x.BarCode != null).Select(x => x.AliquotaIva).FirstOrDefault().GetValueOrDefault(22.0);
            string codIvaPerMaxIva = listaRighe.Where(x => x.BarCode != null && (decimal)(x.AliquotaIva.GetValueOrDefault(0)) == maxIva).Select(x => x.CodiceIva).FirstOrDefault();
            // Single requires the VAT code found above to exist exactly once in tabAliquoteIvas;
            // this runs in every mode, including the Causale mode that does not use the nature.
            string Natura = ctx.tabAliquoteIvas.Single(ci =>  ci.Codice == codIvaPerMaxIva).Natura;

            switch (gestioneRigaDescrittiva)
            {
                case EnmGestioneRigaDescrittiva.Causale:
                    // In Causale mode the cleaned description becomes a Causale entry, "_" when
                    // empty, and no line number is used.
                    string sCausale = CleanText(riga.Descrizione);

                    if (string.IsNullOrEmpty(sCausale))
                    {
                        sCausale = "_";
                    }

                    feBodyDatiDoc.Causale.Add(sCausale);
                    break;
                case EnmGestioneRigaDescrittiva.CorpoDocumentoQtaPrezzoZero:
                    // Variant with quantity 0 and no unit of measure; otherwise it follows the
                    // default case.
                    var dettagliLineaDescrQPZ = new DettaglioLinee
                    {
                        NumeroLinea = numeroLinea,
                        Descrizione = CleanText(riga.Descrizione),                        
                        Quantita = 0,
                        AliquotaIVA = maxIva,
                        PrezzoUnitario = 0,
                        PrezzoTotale = 0
                    };

                    if (string.IsNullOrEmpty(dettagliLineaDescrQPZ.Descrizione))
                    {
                        dettagliLineaDescrQPZ.Descrizione = "_";
                    }

                    if (!string.IsNullOrEmpty(Natura))
                    {
                        dettagliLineaDescrQPZ.Natura = Natura;
                    }

                    // Lines are added only for non-blank descriptions; blank rows are dropped
                    // without consuming a line number.
                    if (!string.IsNullOrEmpty(riga.Descrizione) && !string.IsNullOrWhiteSpace(riga.Descrizione))
                    {
                        AddLinea(ref numeroLinea, dettagliLineaDescrQPZ, fattura, riepilogo, ListaDDT.IndexOf(riga.DocumentoRiferimento), "I", "");
                    }
                    break;
                default:
                    // Default body line: one piece at price zero, so it is listed without changing
                    // any total.
                    var dettagliLinea = new DettaglioLinee
                    {
                        NumeroLinea = numeroLinea,
                        Descrizione = CleanText(riga.Descrizione),
                        Quantita = qtaServizio,
                        UnitaMisura = "PZ",
                        AliquotaIVA = maxIva,
                        PrezzoUnitario = 0,
                        PrezzoTotale = 0
                    };
                    
                    if (string.IsNullOrEmpty(dettagliLinea.Descrizione))
                    {
                        dettagliLinea.Descrizione = "_";
                    }

                    if (!string.IsNullOrEmpty(Natura))
                    {
                        dettagliLinea.Natura = Natura;
                    }

                    if (!string.IsNullOrEmpty(riga.Descrizione) && !string.IsNullOrWhiteSpace(riga.Descrizione)) 
                    {
                        AddLinea(ref numeroLinea, dettagliLinea, fattura, riepilogo, ListaDDT.IndexOf(riga.DocumentoRiferimento), "I", "");
                    }
                    break;
            }

            return numeroLinea;
        }
        /// <summary>
        /// Scans the slots in order and either adds to the slot whose rate equals the given rate or
        /// claims the first free slot (rate -1). Example: rates 22, 10, 22 fill slot 0 with 22
        /// (added twice) and slot 1 with 10. Amounts are rounded to five decimals before adding;
        /// the code stored is the latest one passed, so two VAT codes with the same rate share a
        /// slot.
        /// </summary>
        static void CalculateTotals(string CodiceIva, decimal AliquotaIva, decimal Imponibile, decimal Imposta, decimal[,] MyTotals, string[] MyTotalsCodiceIva)
        {
            for (byte i = 0; i < 10; i++)
            {
                if (AliquotaIva == MyTotals[0, i])
                {
                    MyTotals[1, i] += Math.Round(Imponibile, 5, MidpointRounding.AwayFromZero);
                    MyTotals[2, i] += Math.Round(Imposta, 5, MidpointRounding.AwayFromZero);
                    MyTotalsCodiceIva[i] = CodiceIva;
                    break;
                }

                if (MyTotals[0, i] == -1)
                {
                    MyTotals[0, i] = AliquotaIva;
                    MyTotals[1, i] += Math.Round(Imponibile, 5, MidpointRounding.AwayFromZero);
                    MyTotals[2, i] += Math.Round(Imposta, 5, MidpointRounding.AwayFromZero);
                    MyTotalsCodiceIva[i] = CodiceIva;
                    break;
                }
            }
        }
        /// <summary>
        /// Appends the line to the single body, merges its amount into the matching summary, links
        /// the line number to the referenced DDT and then increments the line number. Summaries are
        /// keyed by rate, nature, esigibilità and normative reference; the reference is kept only
        /// for zero-rate lines, so rated lines with different VAT code descriptions still merge
        /// into one summary.
        /// </summary>
        void AddLinea(ref int numeroRiga, DettaglioLinee dettagliLinea, FatturaOrdinaria fatturaToAdd, List<DatiRiepilogo> datiRiepilogos, int? IndiceDDTRif, string esigibilita, string rifNormativo)
        {
            fatturaToAdd.FatturaElettronicaBody[0].DatiBeniServizi.DettaglioLinee.Add(dettagliLinea);

            string sRifNorm = ((dettagliLinea.AliquotaIVA != 0) ? "" : CleanText(rifNormativo));

            // A new summary is added only when none matches, so at most one row can match and
            // SingleOrDefault does not throw.
            var datiRiepilogo = datiRiepilogos.SingleOrDefault(ci => ci.AliquotaIVA == dettagliLinea.AliquotaIVA && ci.Natura == dettagliLinea.Natura && ci.EsigibilitaIVA == esigibilita 
                && ci.RiferimentoNormativo == sRifNorm);

            if (datiRiepilogo == null)
            {
                datiRiepilogo = new DatiRiepilogo()
                {
                    AliquotaIVA = dettagliLinea.AliquotaIVA,
                    Natura = dettagliLinea.Natura,
                    ImponibileImporto = 0,
                    EsigibilitaIVA = esigibilita,
                    RiferimentoNormativo = ((dettagliLinea.AliquotaIVA != 0) ? "" : CleanText(rifNormativo))                    
                };
                datiRiepilogos.Add(datiRiepilogo);
            }

            decimal ImportoTotalizzatore;
            if (dettagliLinea.ScontoMaggiorazione != null && dettagliLinea.ScontoMaggiorazione.Any())
            {
                ImportoTotalizzatore = dettagliLinea.PrezzoTotale;
            }
            else
            {
                // Uses unit price times quantity, with a null quantity counting as 1.
                ImportoTotalizzatore = dettagliLinea.PrezzoUnitario * dettagliLinea.Quantita.GetValueOrDefault(1);
            }
            // Summaries accumulate at five decimals; the two-decimal rounding happens in
            // FatturaElettronica.
            datiRiepilogo.ImponibileImporto = Math.Round(datiRiepilogo.ImponibileImporto + ImportoTotalizzatore, 5, MidpointRounding.AwayFromZero);

            if (IndiceDDTRif != null && IndiceDDTRif.Value != -1)
            {
                // numeroRiga is read before the increment, so the DDT points at this line's own
                // number; -1 or null means no DDT link.
                fatturaToAdd.FatturaElettronicaBody[0].DatiGenerali.DatiDDT[IndiceDDTRif.Value].RiferimentoNumeroLinea.Add(numeroRiga);
            }
            numeroRiga++;
        }

        /// <summary>
        /// Maps a zero-rate nature code N1 to N7 to a fixed normative text; a non-zero rate returns
        /// empty before the nature is read, and an unknown nature returns empty after cleaning.
        /// With a zero rate, natura must not be null.
        /// </summary>
        static string GetRiferimentoNormativo(decimal aliquotaIVA, string natura)
        {
            var riferimentoNormativo = "";

            if (aliquotaIVA != 0)
            {
                return riferimentoNormativo;
            }

            switch (natura.ToUpper())
            {
                case "N1":
                    riferimentoNormativo = "Operazioni escluse ex art.1 (Art. 15 DL633/72)";
                    break;
                case "N2":
                    riferimentoNormativo = "Operazioni non soggette – Fuori campo IVA (Art. 2-3-4-5 DL633/72 – Escluso Art. 26 DL633/72);";
                    break;
                case "N3":
                    riferimentoNormativo = "Operazioni non imponibili – Dich d'intento all'esportazione (art.8 l.C–DPR633/72 e succ. modifiche)";
                    break;
                case "N4":
                    riferimentoNormativo = "Operazioni esenti (Art.10 dl 633/72)";
                    break;
                case "N5":
                    riferimentoNormativo = "Operazioni a regime del margine / IVA non esposta in fattura–Regimi base da base (Art.74 Editoria)";
                    break;
                case "N6":
                    riferimentoNormativo = "Inversione contabile";
                    break;
                case "N7":
                    riferimentoNormativo = "IVA ass.in altro statoUE exart.40c3e4 art.41c1 L.b,DL331/93;exart.7-L.f,g,DPR633/72art.74DPR633/72";
                    break;
            }
            riferimentoNormativo = CleanText(riferimentoNormativo);

            return riferimentoNormativo;
        }

        /// <summary>
        /// Reads one per-customer value from W_DATIULTERIORI in the "Fattura Elettronica" group: it
        /// first counts matching rows, then reads them, keeping the last Valore read. Returns empty
        /// when nothing matches or the value is empty, otherwise the CleanText result, which unlike
        /// settings is not uppercased. Each call opens its own connection.
        /// </summary>
        string GetDatoUlterioreCliente(int idCliente, string CodiceCampo)
        {
            SqlConnection SQLDB = new SqlConnection
            {             
                ConnectionString = _connectionString
            };

            using (SqlConnection sqlConnection1 = SQLDB)
            {
                string sSql = "";

                if (sqlConnection1.State == System.Data.ConnectionState.Closed)
                {
                    sqlConnection1.Open();
                }

                int? num = 0;
                using (SqlCommand sqlCommand = sqlConnection1.CreateCommand())
                {
                    sSql = "SELECT count(1) FROM W_DATIULTERIORI  WHERE Gruppo='Fattura Elettronica' and idRiferimento=" + idCliente.ToString() + " and campo=@campo";
                    sqlCommand.CommandType = System.Data.CommandType.Text;
                    sqlCommand.CommandText = sSql;
                    sqlCommand.Parameters.AddWithValue("@campo", CodiceCampo ?? "");
                    // COUNT returns an int, so num holds the row count; any other scalar type
                    // would leave it null and fall into the default branch.
                    num = sqlCommand.ExecuteScalar() as int?;
                }

                switch (num)
                {
                    case 0:
                        return "";
                    default:
                        using (SqlCommand sqlCommand = sqlConnection1.CreateCommand())
                        {
                            sSql = "SELECT Valore FROM W_DATIULTERIORI  WHERE Gruppo='Fattura Elettronica' and idRiferimento=" + idCliente.ToString() + " and campo=@campo";
                            sqlCommand.CommandType = System.Data.CommandType.Text;
                            sqlCommand.CommandText = sSql;
                            sqlCommand.Parameters.AddWithValue("@campo", CodiceCampo ?? "");
                            SqlDataReader reader = sqlCommand.ExecuteReader();
                            
                            string valoreTrovato = "";

                            // With several matching rows the last one read wins.
                            while (reader.Read())
                            {
                                valoreTrovato = (reader["Valore"] as string);
                            }

                            if (string.IsNullOrEmpty(valoreTrovato))
                            {
                                return "";
                            }
                            else
                            {
                                return CleanText(valoreTrovato);
                            }
                        }
                    }
                }
        }

        /// <summary>
        /// Checks through W_SCHEMA_CAMPI_2 whether tabtipologiapagamenti declares a
        /// modalitaPagamentoSDI column and only then reads it for the given id. Returns the raw
        /// value or empty; the caller applies CleanText after choosing between this value and the
        /// transcoding table.
        /// </summary>
        string GetModalitaDiPagamentoPersonalizzata(int idModalitaPagamento)
        {
            SqlConnection SQLDB = new SqlConnection
            {
                ConnectionString = _connectionString
            };

            using (SqlConnection sqlConnection1 = SQLDB)
            {
                string sSql = "";

                if (sqlConnection1.State == System.Data.ConnectionState.Closed)
                {
                    sqlConnection1.Open();
                }

                int? num = 0;
                using (SqlCommand sqlCommand = sqlConnection1.CreateCommand())
                {
                    sSql = "SELECT count(1) FROM W_SCHEMA_CAMPI_2  WHERE tablename = 'tabtipologiapagamenti' and columnname = 'modalitaPagamentoSDI'";
                    sqlCommand.CommandType = System.Data.CommandType.Text;
                    sqlCommand.CommandText = sSql;
                    num = sqlCommand.ExecuteScalar() as int?;
                }

                switch (num)
                {
                    case 0:
                        return "";
                    default:
                        using (SqlCommand sqlCommand = sqlConnection1.CreateCommand())
                        {
                            sSql = "SELECT modalitaPagamentoSDI FROM tabtipologiapagamenti  WHERE id = " + idModalitaPagamento.ToString();
                            sqlCommand.CommandType = System.Data.CommandType.Text;
                            sqlCommand.CommandText = sSql;
                            SqlDataReader reader = sqlCommand.ExecuteReader();

                            string valoreTrovato = "";

                            while (reader.Read())
                            {
                                valoreTrovato = (reader["modalitaPagamentoSDI"] as string);
                            }

                            if (string.IsNullOrEmpty(valoreTrovato))
                            {
                                return "";
                            }
                            else
                            {
                                return valoreTrovato;
                            }
                        }
                }
            }
        }

        /// <summary>
        /// Same two-step pattern for the optional EndPointId column of tabTestateFatture: empty
        /// when the column is not declared, the row is missing or the value is empty; otherwise the
        /// raw text, which the caller passes through CleanTextEndPointId.
        /// </summary>
        string GetEndPointIdFattura(int idTestataFattura)
        {
            SqlConnection SQLDB = new SqlConnection
            {
                ConnectionString = _connectionString
            };

            using (SqlConnection sqlConnection1 = SQLDB)
            {
                string sSql = "";

                if (sqlConnection1.State == System.Data.ConnectionState.Closed)
                {
                    sqlConnection1.Open();
                }

                int? num = 0;
                using (SqlCommand sqlCommand = sqlConnection1.CreateCommand())
                {
                    sSql = "SELECT count(1) FROM W_SCHEMA_CAMPI_2  WHERE tablename = 'tabTestateFatture' and columnname = 'EndPointId'";
                    sqlCommand.CommandType = System.Data.CommandType.Text;
                    sqlCommand.CommandText = sSql;
                    num = sqlCommand.ExecuteScalar() as int?;
                }

                switch (num)
                {
                    case 0:
                        return "";
                    default:
                        using (SqlCommand sqlCommand = sqlConnection1.CreateCommand())
                        {
                            sSql = "SELECT EndPointId FROM tabTestateFatture WHERE idTestata = " + idTestataFattura.ToString();
                            sqlCommand.CommandType = System.Data.CommandType.Text;
                            sqlCommand.CommandText = sSql;
                            SqlDataReader reader = sqlCommand.ExecuteReader();

                            string valoreTrovato = "";

                            while (reader.Read())
                            {
                                valoreTrovato = (reader["EndPointId"] as string);
                            }

                            if (string.IsNullOrEmpty(valoreTrovato))
                            {
                                return "";
                            }
                            else
                            {
                                return valoreTrovato;
                            }
                        }
                }
            }
        }

        /// <summary>
        /// Fills the ref arguments from the optional FattColl_ columns of the invoice header. The
        /// count uses IN over five column names, so one declared column is enough to run the read,
        /// which selects all five. Values are written only when a row is returned; null or empty
        /// values, and values that are not strings, become empty strings.
        /// </summary>
        void GetDatiFattureCollegate(int idTestataFattura, ref string cig, ref string cup, ref string numeroDoc, ref string dataDoc, ref string endPointId)
        {
            SqlConnection SQLDB = new SqlConnection
            {
                ConnectionString = _connectionString
            };

            using (SqlConnection sqlConnection1 = SQLDB)
            {
                string sSql = "";

                if (sqlConnection1.State == System.Data.ConnectionState.Closed)
                {
                    sqlConnection1.Open();
                }

                int? num = 0;
                using (SqlCommand sqlCommand = sqlConnection1.CreateCommand())
                {
                    sSql = "SELECT count(1) FROM W_SCHEMA_CAMPI_2  WHERE tablename = 'tabTestateFatture' and columnname IN ('FattColl_CIG','FattColl_CUP','FattColl_Numero','FattColl_Data','FattColl_EndPointId')";
                    sqlCommand.CommandType = System.Data.CommandType.Text;
                    sqlCommand.CommandText = sSql;
                    num = sqlCommand.ExecuteScalar() as int?;
                }

                switch (num)
                {
                    case 0:
                        return;
                    default:
                        using (SqlCommand sqlCommand = sqlConnection1.CreateCommand())
                        {
                            sSql = "SELECT FattColl_CIG,FattColl_CUP,FattColl_Numero,FattColl_Data,FattColl_EndPointId FROM tabTestateFatture WHERE idTestata = " + idTestataFattura.ToString();
                            sqlCommand.CommandType = System.Data.CommandType.Text;
                            sqlCommand.CommandText = sSql;
                            SqlDataReader reader = sqlCommand.ExecuteReader();

                            while (reader.Read())
                            {                                
                                cig = string.IsNullOrEmpty((reader["FattColl_CIG"] as string)) ? "" : (reader["FattColl_CIG"] as string);
                                cup = string.IsNullOrEmpty((reader["FattColl_CUP"] as string)) ? "" : (reader["FattColl_CUP"] as string);
                                numeroDoc = string.IsNullOrEmpty((reader["FattColl_Numero"] as string)) ? "" : (reader["FattColl_Numero"] as string);
                                dataDoc = string.IsNullOrEmpty((reader["FattColl_Data"] as string)) ? "" : (reader["FattColl_Data"] as string);
                                endPointId = string.IsNullOrEmpty((reader["FattColl_EndPointId"] as string)) ? "" : (reader["FattColl_EndPointId"] as string);
                            }                            
                            return;
                        }
                }
            }
        }

        /// <summary>
        /// Returns the export folder configured on the bollettario row, matched by name through a
        /// parameter (null becomes empty); empty when the column is not declared, no row matches or
        /// the value is empty.
        /// </summary>
        string GetPathExportFattureXMLDelBollettario(string strBollettario)
        {
            SqlConnection SQLDB = new SqlConnection
            {
                ConnectionString = _connectionString
            };

            using (SqlConnection sqlConnection1 = SQLDB)
            {
                string sSql = "";

                if (sqlConnection1.State == System.Data.ConnectionState.Closed)
                {
                    sqlConnection1.Open();
                }

                int? num = 0;
                using (SqlCommand sqlCommand = sqlConnection1.CreateCommand())
                {
                    sSql = "SELECT count(1) FROM W_SCHEMA_CAMPI_2  WHERE tablename = 'tabBollettari' and columnname = 'PathExportFattureXML'";
                    sqlCommand.CommandType = System.Data.CommandType.Text;
                    sqlCommand.CommandText = sSql;
                    num = sqlCommand.ExecuteScalar() as int?;
                }

                switch (num)
                {
                    case 0:
                        return "";
                    default:
                        using (SqlCommand sqlCommand = sqlConnection1.CreateCommand())
                        {
                            sSql = "SELECT PathExportFattureXML FROM tabBollettari WHERE Bollettario = @bollettario";
                            sqlCommand.CommandType = System.Data.CommandType.Text;
                            sqlCommand.CommandText = sSql;
                            sqlCommand.Parameters.AddWithValue("@bollettario", strBollettario ?? "");
                            SqlDataReader reader = sqlCommand.ExecuteReader();

                            string valoreTrovato = "";

                            while (reader.Read())
                            {
                                valoreTrovato = (reader["PathExportFattureXML"] as string);
                            }

                            if (string.IsNullOrEmpty(valoreTrovato))
                            {
                                return "";
                            }
                            else
                            {
                                return valoreTrovato;
                            }
                        }
                }
            }
        }

        /// <summary>
        /// Normalizes text for XML fields: null or whitespace-only input becomes empty, the euro
        /// sign becomes E, character 31 becomes a space, and every character other than whitespace,
        /// word characters and . ° ; + - \ / [ ] : * , ( ) @ &amp; ' becomes a space. \w covers
        /// Unicode letters, so accented letters survive. Example: "Prezzo 5€ &lt;netto&gt;" becomes
        /// "Prezzo 5E  netto ".
        /// </summary>
        static String CleanText(string descrizione)
        {
            
            if (string.IsNullOrWhiteSpace(descrizione))
            {
                descrizione = "";
            }
            descrizione = descrizione.Replace("€", "E");
            descrizione = descrizione.Replace((char)31, ' ');
            // Each replacement is one character for one, so the length is unchanged and only the
            // truncating overload shortens text.
            descrizione = Regex.Replace(descrizione, @"[^\s\w\.\°\;\+\-\\\/\[\]:\*\,\(\)@&']", " ");

            return descrizione;
        }

        /// <summary>
        /// Cleans first, then keeps at most maxLenght characters, so the limit applies to the
        /// cleaned text; a 65-character address with a 60 limit keeps its first 60.
        /// </summary>
        static String CleanText(string descrizione, int maxLenght)
        {
            descrizione = CleanText(descrizione);
            if (descrizione.Length > maxLenght)
            {
                descrizione = descrizione.Substring(0, maxLenght);
            }              

            return descrizione;
        }

        /// <summary>
        /// Same cleaning as CleanText, except that # is also kept, so agreement codes containing #
        /// pass through unchanged.
        /// </summary>
        static String CleanTextEndPointId(string descrizione)
        {
            if (string.IsNullOrWhiteSpace(descrizione))
            {
                descrizione = "";
            }
            descrizione = descrizione.Replace("€", "E");
            descrizione = descrizione.Replace((char)31, ' ');
            descrizione = Regex.Replace(descrizione, @"[^\s\w\.\°\;\#\+\-\\\/\[\]:\*\,\(\)@&']", " ");

            return descrizione;
        }
    }
}
