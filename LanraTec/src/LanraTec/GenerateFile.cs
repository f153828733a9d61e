/*
 * Builds an Italian electronic invoice (a FatturaOrdinaria) from one invoice header row, its
 * customer, its bollettario and the settings table, then validates it and serializes it to XML
 * bytes. FatturaElettronica fills the parties, references, causale texts, withholdings and
 * payments, and hands the detail rows to ElaborazioneCorpoFattura, which builds lines through
 * NuovaLineaArticolo, NuovaLineaDescrittiva and AddLinea while filling VAT summaries and a
 * per-rate totals array. FatturaElettronica then settles any leftover cent and runs library
 * validation plus ControllaIdentificativiItaliani. FatturaElettronicaSaveXML writes the bytes to a
 * folder chosen from bollettario settings. Settings are cached per instance, and a precision flag
 * set at the start of each build steers rounding in every helper.
 */
using LanraTec.ORM;
using FatturaElettronica.Extensions;
using FatturaElettronica.Ordinaria;
using FatturaElettronica.Ordinaria.FatturaElettronicaBody.DatiBeniServizi;
using FatturaElettronica.Ordinaria.FatturaElettronicaBody.DatiGenerali;
using FatturaElettronica.Ordinaria.FatturaElettronicaBody.DatiPagamento;
using FatturaElettronica.Ordinaria.FatturaElettronicaHeader.CedentePrestatore;
using FatturaElettronica.Ordinaria.FatturaElettronicaHeader.CessionarioCommittente;
using FatturaElettronica.Ordinaria.FatturaElettronicaHeader.DatiTrasmissione;
using FluentValidation.Results;
using FluentValidation.TestHelper;
using Model;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

namespace LanraTec
{
    /// <summary>
    /// Holds the connection string, the lazily loaded settings list and the precision flag for the
    /// invoice being built. One instance can build several invoices in turn and reuses the cached
    /// settings each time. Because the precision flag lives in an instance field and is read by the
    /// helpers, builds that overlap on the same instance would share it.
    /// </summary>
    internal class GenerateFile
    {
        /// <summary>
        /// Used both for the LINQ to SQL data contexts and for the raw SqlConnection queries in the
        /// GetDatoUlteriore/GetModalita/GetEndPoint/GetDatiFatture/GetPath helpers.
        /// </summary>
        private string _connectionString;
        /// <summary>
        /// Filled from tabImpostazionis on the first GetImpostazioni call and never reloaded, so
        /// later changes to the table are not seen by GetImpostazioni for this instance. Keys that
        /// are read straight from context.tabImpostazionis elsewhere bypass this cache and come
        /// back neither uppercased nor cleaned.
        /// </summary>
        private List<tabImpostazioni> tabImpostazioni;
        /// <summary>
        /// Set from FE_UsaCalcoloPrecisioneEstesa at the start of every FatturaElettronica call.
        /// When true, line totals are taken from unit price times quantity, taxes are rounded to 5
        /// decimals, summary tax is computed before rounding the taxable amount, and a one-cent gap
        /// already triggers a rounding line.
        /// </summary>
        private bool _usaCalcoloPrecisioneEstesa;

        // Codici di errore strutturati per i controlli di formato dei codici fiscali italiani
        internal const string CodicePartitaIvaItaliana = "PartitaIvaItaliana";
        internal const string CodiceTrasmittenteItaliano = "IdTrasmittenteItaliano";
        /// <summary>
        /// Only stores the connection string; no database access happens until a build or save
        /// method is called.
        /// </summary>
        internal GenerateFile(string ConnectionString)
        {
            _connectionString = ConnectionString;
        }

        /// <summary>
        /// Returns the Valore of the first setting whose descrizione equals the name, uppercased
        /// and passed through CleanText, or an empty string when no row matches. Callers compare
        /// against "1" to read flags, so a missing flag counts as off. Values such as addresses and
        /// e-mails also come back uppercased.
        /// </summary>
        private string GetImpostazioni(string NomeImpostazione)
        {
            using (ORM.DataClassesDueDataContext context = new ORM.DataClassesDueDataContext(_connectionString))
            {
                // The context is only queried on the first call; later calls still open a context
                // but read from the cached list.
                if (tabImpostazioni == null) tabImpostazioni = context.tabImpostazionis.ToList();

                // With duplicate descriptions the first row in the loaded order wins.
                tabImpostazioni impostazione = tabImpostazioni.FirstOrDefault(ci => ci.descrizione == NomeImpostazione);

                return impostazione == null ? string.Empty : CleanText(impostazione.Valore.ToUpper());
            }
        }

        /// <summary>
        /// Builds, validates and serializes one invoice. The ref parameters return the customer
        /// e-mail, the bollettario code, its export path and whether to export into a bollettario
        /// subfolder, which FatturaElettronicaSaveXML uses to place the file. Every exception is
        /// caught and turned into one failure in the result, so callers must check IsValid instead
        /// of catching. Ref values assigned before a failure stay assigned.
        /// </summary>
        internal FatturaResult FatturaElettronica(long idDocumento, ref string emailCliente, ref bool isExportOnBollettarioSubFolder, ref string sBollettario, ref string sPathBollettario)
        {
            FatturaResult result = new FatturaResult();

            try
            {

                using (ORM.DataClassesDueDataContext context = new ORM.DataClassesDueDataContext(_connectionString))
                {

                    // When this flag is "1", a leftover one- or two-cent difference goes into the
                    // Arrotondamento tag and the document total; otherwise a one-cent gap is
                    // pushed into the tax of the highest-rate summary.
                    bool bArrotondaTag = GetImpostazioni("FE_ArrotondaTotaleConTagSpecifico") == "1";

                    // Must be set before ElaborazioneCorpoFattura and the summary loop below run,
                    // since both read the field.
                    _usaCalcoloPrecisioneEstesa = GetImpostazioni("FE_UsaCalcoloPrecisioneEstesa") == "1";

                    // Single throws when the header or customer is missing; the exception ends in
                    // the catch block and becomes a validation failure. A null IdCliente fails the
                    // same way through .Value.
                    tabTestateFatture dbTestataFattura = context.tabTestateFattures.Single(ci => ci.IdTestata == idDocumento);
                    tabClienti dbCliente = context.tabClientis.Single(ci => ci.IdCLiente == dbTestataFattura.IdCliente.Value);

                    emailCliente = dbCliente.Email;

                    // Falls back from Email to MailAmministrazione to MailCommerciale, taking the
                    // first that is not blank; the final step strips line breaks so the address
                    // fits on one line.
                    if (string.IsNullOrWhiteSpace(emailCliente) || string.IsNullOrEmpty(emailCliente))
                        emailCliente = dbCliente.MailAmministrazione;

                    if (string.IsNullOrWhiteSpace(emailCliente) || string.IsNullOrEmpty(emailCliente))
                        emailCliente = dbCliente.MailCommerciale;

                    if (!string.IsNullOrWhiteSpace(emailCliente) && !string.IsNullOrEmpty(emailCliente))
                        emailCliente = emailCliente.Replace("\r\n", "").Replace("\r", "").Replace("\n", "");

                    // The bollettario row and its extra FE data are optional; the extra data is
                    // matched on the same ID as the bollettario row and is null when either is
                    // missing.
                    tabBollettari dbBollettario = context.tabBollettaris.FirstOrDefault(ci => ci.Bollettario == dbTestataFattura.Bollettario);
                    bollettariFE dbBollettarioExtraDati = dbBollettario == null ? null : context.bollettariFEs.FirstOrDefault(ci => ci.ID == dbBollettario.ID);

                    // Looked up by bollettario code alone, independently of the rows fetched just
                    // above; empty when the optional column is not registered.
                    sPathBollettario = GetPathExportFattureXMLDelBollettario(dbTestataFattura.Bollettario);
                    isExportOnBollettarioSubFolder = GetImpostazioni("FE_CreaSottoCartellePerBollettario") == "1";

                    // The PA or private template is picked from the customer flag; the
                    // transmission format it carries is read back later when checking the
                    // recipient code length against FPR12.
                    FatturaOrdinaria fattura = FatturaOrdinaria.CreateInstance(dbCliente.isPubblicaAmministrazione.GetValueOrDefault()
                        ? global::FatturaElettronica.Defaults.Instance.PubblicaAmministrazione
                        : global::FatturaElettronica.Defaults.Instance.Privati);

                    //*** BODY ***
                    global::FatturaElettronica.Ordinaria.FatturaElettronicaBody.FatturaElettronicaBody FE_Body = new global::FatturaElettronica.Ordinaria.FatturaElettronicaBody.FatturaElettronicaBody();
                    // The body is attached before it is filled; every helper reaches it as
                    // FatturaElettronicaBody[0], so exactly one body is expected.
                    fattura.FatturaElettronicaBody.Add(FE_Body);

                    //Dati Generali Documento
                    tabCausali dbCausale = context.tabCausalis.FirstOrDefault(ci => ci.IdCausale == dbTestataFattura.IdCausale);

                    // A causale with TipoDocumentoPA is required; otherwise the build stops with a
                    // message naming the causale id. Past this point dbCausale is known to be
                    // non-null, which the numbering code relies on.
                    if (dbCausale != null && !string.IsNullOrEmpty(dbCausale.TipoDocumentoPA))
                        FE_Body.DatiGenerali.DatiGeneraliDocumento.TipoDocumento = CleanText(dbCausale.TipoDocumentoPA.ToUpper());
                    else
                        throw new ValidationTestException(string.Format("Tipo documento PA non impostato per causale con id {0}. Verificare la sezione causali.", dbTestataFattura.IdCausale));

                    FE_Body.DatiGenerali.DatiGeneraliDocumento.Divisa = "EUR";

                    #region Numerazione documento

                    // Builds the document number from sezionale (bollettario), number, date and
                    // causale. By default the bollettario and number are joined with
                    // CarattereSeparatoreNumDoc: bollettario "A", number 15, separator "/" gives
                    // "A/15". An empty bollettario gives "/15", and a null separator acts as
                    // empty, giving "A15".
                    string numeroDocumento = "";
                    string causale_chiaro = "";
                    string strBollettario = "";
                    int numeroFattura = 0;
                    string sData = "";

                    string CarSepNumDoc = context.tabImpostazionis
                        .Where(x => x.descrizione == "CarattereSeparatoreNumDoc")
                        .Select(x => x.Valore).FirstOrDefault();

                    string FormatoNumDoc = context.tabImpostazionis
                        .Where(x => x.descrizione == "FE_FormatoNumDoc")
                        .Select(x => x.Valore).FirstOrDefault();

                    string FormatoNumDoc_NumeroPattern = context.tabImpostazionis
                        .Where(x => x.descrizione == "FE_FormatoNumDoc_NumeroPattern")
                        .Select(x => x.Valore).FirstOrDefault();
                    // The number pattern is only used in the token form of FE_FormatoNumDoc;
                    // {0:D7} pads 15 to "0000015".
                    if (string.IsNullOrEmpty(FormatoNumDoc_NumeroPattern))
                        FormatoNumDoc_NumeroPattern = "{0:D7}";

                    string FormatoNumDoc_DataPattern = context.tabImpostazionis
                        .Where(x => x.descrizione == "FE_FormatoNumDoc_DataPattern")
                        .Select(x => x.Valore).FirstOrDefault();
                    if (string.IsNullOrEmpty(FormatoNumDoc_DataPattern))
                        FormatoNumDoc_DataPattern = "dd/MM/yyyy";

                    // Empty or blank bollettario stays "" and is also what the caller receives in
                    // sBollettario for the subfolder name.
                    if (!string.IsNullOrWhiteSpace(dbTestataFattura.Bollettario) && !string.IsNullOrEmpty(dbTestataFattura.Bollettario))
                        strBollettario = dbTestataFattura.Bollettario.ToString();

                    sBollettario = strBollettario;

                    // The readable causale prefers CausaleEsterna and falls back to Causale; it
                    // only feeds the %Causale% token.
                    if (!string.IsNullOrWhiteSpace(dbCausale.CausaleEsterna) && !string.IsNullOrEmpty(dbCausale.CausaleEsterna))
                        causale_chiaro = dbCausale.CausaleEsterna.ToString();
                    else if (!string.IsNullOrWhiteSpace(dbCausale.Causale) && !string.IsNullOrEmpty(dbCausale.Causale))
                        causale_chiaro = dbCausale.Causale.ToString();

                    if (dbTestataFattura.NumeroDocumento != null)
                        numeroFattura = Convert.ToInt32(dbTestataFattura.NumeroDocumento);


                    // sData is formatted with the configured pattern, "dd/MM/yyyy" by default, and
                    // only feeds the %Data% token.
                    if (dbTestataFattura.DataDocumento != null)
                        sData = dbTestataFattura.DataDocumento.Value.Date.ToString(FormatoNumDoc_DataPattern);


                    numeroDocumento = String.Join(CarSepNumDoc, new List<string> { strBollettario, numeroFattura.ToString() });

                    // FE_FormatoNumDoc, when set, replaces the default join. Without %Numero% it
                    // is a composite format with {0} as bollettario and {1} as number, e.g.
                    // "{1}-{0}" gives "15-A". With %Numero% the tokens are replaced:
                    // "%Sezionale%/%Numero%" gives "A/0000015" with the default pattern.
                    if (!string.IsNullOrEmpty(FormatoNumDoc))
                    {
                        // Replacing %Numero% with nothing changes the string only when the token
                        // is present, so equality means the token-free form.
                        if (FormatoNumDoc == FormatoNumDoc.Replace("%Numero%", ""))
                            numeroDocumento = String.Format(FormatoNumDoc, strBollettario, numeroFattura.ToString());
                        else
                        {
                            numeroDocumento = FormatoNumDoc.Replace("%Numero%", String.Format(FormatoNumDoc_NumeroPattern, numeroFattura));
                            numeroDocumento = numeroDocumento.Replace("%Data%", sData);
                            numeroDocumento = numeroDocumento.Replace("%Sezionale%", strBollettario);
                            numeroDocumento = numeroDocumento.Replace("%Causale%", causale_chiaro);



                        }
                    }


                    FE_Body.DatiGenerali.DatiGeneraliDocumento.Numero = numeroDocumento;

                    #endregion

                    // A null DataDocumento throws here and aborts the build.
                    FE_Body.DatiGenerali.DatiGeneraliDocumento.Data = dbTestataFattura.DataDocumento.Value;

                    #region Header: Dati Generali

                    DatiTrasmissione FE_Trasmissione = fattura.FatturaElettronicaHeader.DatiTrasmissione;
                    // Uses the customer's CodiceUnivocoUfficio uppercased, or seven zeros when it
                    // is empty.
                    FE_Trasmissione.CodiceDestinatario = CleanText(string.IsNullOrEmpty(dbCliente.CodiceUnivocoUfficio) ? "0000000" : dbCliente.CodiceUnivocoUfficio.ToUpper());

                    // With the FPR12 format any code whose length is not 7 is replaced with seven
                    // zeros; with the other format the code is kept as given.
                    if (FE_Trasmissione.CodiceDestinatario.Length != 7 &&
                        FE_Trasmissione.FormatoTrasmissione == "FPR12")
                    {
                        FE_Trasmissione.CodiceDestinatario = CleanText("0000000");
                    }

                    // The PEC address is written only when the recipient code is the all-zero
                    // default, so a real code wins over the PEC.
                    if (!string.IsNullOrEmpty(dbCliente.EmailPec) && FE_Trasmissione.CodiceDestinatario == "0000000")
                        FE_Trasmissione.PECDestinatario = CleanText(dbCliente.EmailPec.Replace("\r\n", "").Replace("\r", "").Replace("\n", ""));

                    // Codice fiscale del trasmittente da configurazione.
                    // Se non presente prendiamo in considerazione la partita iva.
                    string codiceFiscaleTrasmittente = NormalizzaPartitaIva(GetImpostazioni("CodiceFiscale"));

                    // Both settings go through NormalizzaPartitaIva, which removes blanks and a
                    // leading "IT"; the PartitaIva setting is used only when CodiceFiscale comes
                    // back empty. The country is fixed to IT and ProgressivoInvio to "1".
                    FE_Trasmissione.IdTrasmittente.IdCodice = string.IsNullOrEmpty(codiceFiscaleTrasmittente) ? NormalizzaPartitaIva(GetImpostazioni("PartitaIva")) : codiceFiscaleTrasmittente;
                    FE_Trasmissione.IdTrasmittente.IdPaese = "IT";
                    FE_Trasmissione.ProgressivoInvio = "1";
                    #endregion

                    #region Header: Cedente Prestatore

                    // Dati generali
                    CedentePrestatore FE_Cedente = fattura.FatturaElettronicaHeader.CedentePrestatore;
                    // Copied from the setting as stored, uppercased and cleaned by
                    // GetImpostazioni.
                    FE_Cedente.DatiAnagrafici.RegimeFiscale = GetImpostazioni("CodiceRegimeFiscale");

                    // Check se abbiamo un cliente forzato nei parametri del bollettario del documento
                    // Nel caso lo usiamo per compilare la fattura
                    tabClienti dbCedenteForzato = null;

                    // A customer linked in the bollettario extra data replaces the company as
                    // supplier for ordinary documents, or replaces the company as buyer for
                    // TD16–TD20.
                    if (dbBollettarioExtraDati != null && dbBollettarioExtraDati.idCliente != null)
                    {
                        dbCedenteForzato = context.tabClientis.FirstOrDefault(ci => ci.IdCLiente == dbBollettarioExtraDati.idCliente.Value);
                    }

                    // For TD16–TD20 the roles are swapped: the invoice's customer becomes
                    // CedentePrestatore, and the company (or the forced customer) becomes
                    // CessionarioCommittente in the section below.
                    if (FE_Body.DatiGenerali.DatiGeneraliDocumento.TipoDocumento == "TD16" ||
                        FE_Body.DatiGenerali.DatiGeneraliDocumento.TipoDocumento == "TD17" ||
                        FE_Body.DatiGenerali.DatiGeneraliDocumento.TipoDocumento == "TD18" ||
                        FE_Body.DatiGenerali.DatiGeneraliDocumento.TipoDocumento == "TD19" ||
                        FE_Body.DatiGenerali.DatiGeneraliDocumento.TipoDocumento == "TD20")
                    {
                        CedentePrestatoreForzato(context, fattura, FE_Trasmissione, FE_Cedente, dbCliente);

                    }
                    else
                    {
                        if (dbCedenteForzato == null)
                        {
                            CedentePrestatoreAziendale(FE_Cedente);

                        }
                        else
                        {
                            CedentePrestatoreForzato(context, fattura, FE_Trasmissione, FE_Cedente, dbCedenteForzato);
                        }


                        // REA data is added only outside TD16–TD20. When REA_NumeroREA is set,
                        // REA_CapitaleSociale must be numeric, since Convert.ToDecimal throws on
                        // an empty or non-numeric value and the build fails.
                        if (!string.IsNullOrEmpty(GetImpostazioni("REA_NumeroREA")))
                        {
                            fattura.FatturaElettronicaHeader.CedentePrestatore.IscrizioneREA.NumeroREA = GetImpostazioni("REA_NumeroREA");
                            fattura.FatturaElettronicaHeader.CedentePrestatore.IscrizioneREA.CapitaleSociale = Convert.ToDecimal(GetImpostazioni("REA_CapitaleSociale"));

                            if (!string.IsNullOrEmpty(GetImpostazioni("REA_SocioUnico")))
                                fattura.FatturaElettronicaHeader.CedentePrestatore.IscrizioneREA.SocioUnico = GetImpostazioni("REA_SocioUnico");

                            if (!string.IsNullOrEmpty(GetImpostazioni("REA_StatoLiquidazione")))
                                fattura.FatturaElettronicaHeader.CedentePrestatore.IscrizioneREA.StatoLiquidazione = GetImpostazioni("REA_StatoLiquidazione");

                            fattura.FatturaElettronicaHeader.CedentePrestatore.IscrizioneREA.Ufficio = GetImpostazioni("REA_Ufficio");


                        }
                    }

                    // The intermediary is a customer whose id, as text, equals the setting; Single
                    // throws when no customer or more than one matches, which aborts the build.
                    string idClienteIntermediario = GetImpostazioni("idClienteIntermediario");

                    if (!string.IsNullOrEmpty(idClienteIntermediario))
                    {
                        tabClienti datiIntermediario = context.tabClientis.Single(ci => ci.IdCLiente.ToString() == idClienteIntermediario);

                        global::FatturaElettronica.Common.DatiAnagrafici FE_DatiAnagraficiIntermediario =
                            fattura.FatturaElettronicaHeader.TerzoIntermediarioOSoggettoEmittente.DatiAnagrafici;

                        if (datiIntermediario != null)
                        {
                            FE_DatiAnagraficiIntermediario.IdFiscaleIVA.IdPaese = "IT";
                            FE_DatiAnagraficiIntermediario.IdFiscaleIVA.IdCodice = NormalizzaPartitaIva(datiIntermediario.PartitaIva);
                            FE_DatiAnagraficiIntermediario.CodiceFiscale = NormalizzaCodiceFiscale(datiIntermediario.CodiceFiscale);

                            // A natural person gets Nome and Cognome cut to 60 characters;
                            // otherwise both business-name fields are joined with a space and cut
                            // to 80 characters for Denominazione.
                            if (datiIntermediario.PersonaFisica == true)
                            {
                                FE_DatiAnagraficiIntermediario.Anagrafica.Nome = CleanText(datiIntermediario.RagioneSociale1, 60);
                                FE_DatiAnagraficiIntermediario.Anagrafica.Cognome = CleanText(datiIntermediario.RagioneSociale2, 60);
                            }
                            else
                            {
                                FE_DatiAnagraficiIntermediario.Anagrafica.Denominazione =
                                    CleanText($"{datiIntermediario.RagioneSociale1} {datiIntermediario.RagioneSociale2}", 80);
                            }

                            FE_DatiAnagraficiIntermediario.Anagrafica.CodEORI = GetImpostazioni("idClienteIntermediario_CodEORI").ToString();

                            fattura.FatturaElettronicaHeader.SoggettoEmittente = GetImpostazioni("FE_SoggettoEmittente");

                        }

                    }

                    #endregion

                    #region Header: Cessionario Committente

                    CessionarioCommittente FE_Cessionario = fattura.FatturaElettronicaHeader.CessionarioCommittente;

                    // For TD16–TD20 the buyer is the company from settings unless the bollettario
                    // forces a customer; for every other type it is the invoice's customer.
                    if (FE_Body.DatiGenerali.DatiGeneraliDocumento.TipoDocumento == "TD16" ||
                        FE_Body.DatiGenerali.DatiGeneraliDocumento.TipoDocumento == "TD17" ||
                        FE_Body.DatiGenerali.DatiGeneraliDocumento.TipoDocumento == "TD18" ||
                        FE_Body.DatiGenerali.DatiGeneraliDocumento.TipoDocumento == "TD19" ||
                        FE_Body.DatiGenerali.DatiGeneraliDocumento.TipoDocumento == "TD20")
                    {
                        if (dbCedenteForzato == null)
                        {
                            CessionarioCommittenteAziendale(FE_Cessionario);
                        }
                        else
                        {
                            CessionarioCommittenteClienteFattura(context, dbCedenteForzato, fattura, FE_Trasmissione, FE_Cessionario);
                        }

                    }
                    else
                    {
                        CessionarioCommittenteClienteFattura(context, dbCliente, fattura, FE_Trasmissione, FE_Cessionario);
                    }

                    // Any IdPaese other than IT or SM sets the recipient code to seven X's,
                    // overriding the code set earlier. When IdPaese is null, as for an Italian
                    // customer with no VAT number, the code is left unchanged.
                    if (FE_Cessionario?.DatiAnagrafici?.IdFiscaleIVA?.IdPaese != null)
                        if (FE_Cessionario?.DatiAnagrafici?.IdFiscaleIVA?.IdPaese != "IT")
                            if (FE_Cessionario?.DatiAnagrafici?.IdFiscaleIVA?.IdPaese != "SM")
                                FE_Trasmissione.CodiceDestinatario = "XXXXXXX";

                    // Empty when the optional EndPointId column is not registered; "-1" is treated
                    // below as no value.
                    string EndPointId = GetEndPointIdFattura(dbTestataFattura.IdTestata);

                    //Dati Ordine Acquisto  BT 13
                    if ((!string.IsNullOrEmpty(dbTestataFattura.CIG) || !string.IsNullOrEmpty(dbTestataFattura.CUP)) || !string.IsNullOrEmpty(dbTestataFattura.RifNumeroDocumento))
                    {
                        DatiOrdineAcquisto datiOrdineAcquisto = new DatiOrdineAcquisto();

                        if (!string.IsNullOrEmpty(dbTestataFattura.CIG))
                            datiOrdineAcquisto.CodiceCIG = CleanText(dbTestataFattura.CIG);

                        if (!string.IsNullOrEmpty(dbTestataFattura.CUP))
                            datiOrdineAcquisto.CodiceCUP = CleanText(dbTestataFattura.CUP);

                        if (dbTestataFattura.RifNumeroDocumento != null && !string.IsNullOrEmpty(dbTestataFattura.RifNumeroDocumento))
                            datiOrdineAcquisto.IdDocumento = CleanText(dbTestataFattura.RifNumeroDocumento.Length > 20 ? dbTestataFattura.RifNumeroDocumento.Substring(0, 20) : dbTestataFattura.RifNumeroDocumento);

                        // TryParse and Convert.ToDateTime both use the current culture, so a
                        // string accepted by the first converts with the second.
                        if (DateTime.TryParse(dbTestataFattura.RifDataDocumento, out DateTime _))
                            datiOrdineAcquisto.Data = Convert.ToDateTime(dbTestataFattura.RifDataDocumento);

                        if (!string.IsNullOrEmpty(EndPointId) && EndPointId != "-1")
                            datiOrdineAcquisto.CodiceCommessaConvenzione = CleanTextEndPointId(EndPointId);


                        FE_Body.DatiGenerali.DatiOrdineAcquisto.Add(datiOrdineAcquisto);
                    }


                    string CIG = "", CUP = "", strNumeroDoc = "", strDataDoc = "", strEndPointId = "";

                    // The five ref strings start empty and stay empty when the optional columns
                    // are not registered; a linked-invoice block is added when any of them has a
                    // value.
                    GetDatiFattureCollegate(dbTestataFattura.IdTestata, ref CIG, ref CUP, ref strNumeroDoc, ref strDataDoc, ref strEndPointId);





                    if ((!string.IsNullOrEmpty(CIG) || !string.IsNullOrEmpty(CUP)) || !string.IsNullOrEmpty(strNumeroDoc) || !string.IsNullOrEmpty(strDataDoc) || !string.IsNullOrEmpty(strEndPointId))
                    {
                        // The list is empty before this Add, so index 0 on the next line is the
                        // entry just added; the date is set only when it parses.
                        FE_Body.DatiGenerali.DatiFattureCollegate.Add(new DatiFattureCollegate() { CodiceCIG = CIG, CodiceCUP = CUP, CodiceCommessaConvenzione = strEndPointId, IdDocumento = strNumeroDoc });
                        if (DateTime.TryParse(strDataDoc, out DateTime _))
                            FE_Body.DatiGenerali.DatiFattureCollegate[0].Data = Convert.ToDateTime(strDataDoc);
                    }



                    #endregion

                    //Dati Generali
                    double dblTotIvato = dbTestataFattura.TotIvato.Value;
                    // The stored TotIvato has the active withholdings and the split payment added
                    // back to form the document total: TotIvato 980 with Ritenuta1 20 active gives
                    // 1000. It is rounded to 2 decimals away from zero and may still move by one
                    // or two cents in the reconciliation below.
                    if (dbTestataFattura.isAttiva_Ritenuta1 == true)
                        dblTotIvato += dbTestataFattura.Ritenuta1.Value;
                    if (dbTestataFattura.isAttiva_Ritenuta2 == true)
                        dblTotIvato += dbTestataFattura.Ritenuta2.Value;
                    if (dbTestataFattura.SplitPayment != null)
                        dblTotIvato += dbTestataFattura.SplitPayment.Value;

                    FE_Body.DatiGenerali.DatiGeneraliDocumento.ImportoTotaleDocumento = (decimal)Math.Round(dblTotIvato, 2, MidpointRounding.AwayFromZero);

                    //Aggiunta della Lettera
                    string strLettera = GetDatoUlterioreCliente(dbCliente.IdCLiente, "Causale");
                    // The customer's "Causale" extra data becomes the first causale text when
                    // present.
                    if (!string.IsNullOrEmpty(strLettera))
                        FE_Body.DatiGenerali.DatiGeneraliDocumento.Causale.Add(strLettera);

                    // Se presente lettera d'intento la segnaliamo nella causale del documento (fino a fine 2021)
                    if (DateTime.Now.Date <= new DateTime(2021, 12, 31))
                    {
                        // Before a fixed cutoff date an intent letter goes into the causale when
                        // the customer has foreign invoicing or the header has the intent flag. A
                        // positive declaration id picks that record; a null or non-positive id
                        // picks the most recently registered declaration in the whole table. A
                        // missing registration date falls back to a fixed date.
                        if ((dbCliente.IsAttivaFattEstera == true || dbTestataFattura.isAttivaDichiarazioneIntento == true) && dbTestataFattura.IdDichiarazioneIntento.GetValueOrDefault(-1) > 0)
                        {
                            var DichiarazioneIntento = context.tabDichiarazioneIntentis.FirstOrDefault(x => x.Id == dbTestataFattura.IdDichiarazioneIntento);

                            if (DichiarazioneIntento != null)
                            {
                                FE_Body.DatiGenerali.DatiGeneraliDocumento.Causale.Add(String.Format("LETTERA D'INTENTO N. {0} DEL {1:d}", DichiarazioneIntento.NumRegistrazione.GetValueOrDefault(), DichiarazioneIntento.DataRegistrazione ?? new DateTime(2000, 1, 1)));
                            }
                        }
                        else if ((dbCliente.IsAttivaFattEstera == true || dbTestataFattura.isAttivaDichiarazioneIntento == true) && dbTestataFattura.IdDichiarazioneIntento.GetValueOrDefault(-1) <= 0)
                        {
                            var DichiarazioneIntento = context.tabDichiarazioneIntentis.OrderByDescending(x => x.DataRegistrazione).FirstOrDefault();

                            if (DichiarazioneIntento != null)
                            {
                                FE_Body.DatiGenerali.DatiGeneraliDocumento.Causale.Add(String.Format("LETTERA D'INTENTO N. {0} DEL {1:d}", DichiarazioneIntento.NumRegistrazione.GetValueOrDefault(), DichiarazioneIntento.DataRegistrazione ?? new DateTime(2000, 1, 1)));
                            }
                        }
                    }


                    string str = "";
                    // Before the same cutoff the receipt number of the intent declaration is
                    // appended to a prefix text in the causale; after it, ElaborazioneCorpoFattura
                    // attaches number and date to each article line instead.
                    if (DateTime.Now.Date <= new DateTime(2021, 12, 31))
                    {
                        string strNum = GetDatoUlterioreCliente(dbCliente.IdCLiente, "Numero Protocollo Ricevuta Dichiarazione Intento");
                        string strData = GetDatoUlterioreCliente(dbCliente.IdCLiente, "Data Protocollo Ricevuta Dichiarazione Intento");

                        if (!string.IsNullOrEmpty(strNum) && !string.IsNullOrWhiteSpace(strNum))
                        {
                            // The prefix comes from FE_RigaDescrittivaRicevDichIntento (uppercased
                            // by GetImpostazioni) or the built-in text, and the number is appended
                            // with no separator.
                            str = GetImpostazioni("FE_RigaDescrittivaRicevDichIntento");
                            if (string.IsNullOrEmpty(str))
                                str = "Ricevuta dichiarazione di intento numero ";

                            str += strNum;

                            FE_Body.DatiGenerali.DatiGeneraliDocumento.Causale.Add(str);
                        }

                    }

                    // Aggiungo le note al documento se presenti
                    if (!string.IsNullOrEmpty(dbTestataFattura.Note))
                    {
                        // Note text is added with "€" replaced by "EUR" and is not passed through
                        // CleanText.
                        FE_Body.DatiGenerali.DatiGeneraliDocumento.Causale.Add(dbTestataFattura.Note.Replace("€", "EUR"));
                    }

                    // Aggiunta riga DESCRITTIVA Conai se attivo o prezzo non netto da conai
                    bool isConaiAttivo = GetImpostazioni("Conai_Attivo") == "1" ? true : false;
                    // The customer's "Conai" extra data decides: "0" always suppresses the CONAI
                    // line, "1" always adds it, and any other value (including none) follows the
                    // global Conai_Attivo setting.
                    string isConaiSeparatoInFattura = GetDatoUlterioreCliente(dbCliente.IdCLiente, "Conai");
                    if (isConaiSeparatoInFattura == "0") { }
                    else
                    {
                        if (isConaiAttivo || isConaiSeparatoInFattura == "1")
                        {
                            str = GetImpostazioni("FE_RigaDescrittivaConai");
                            if (string.IsNullOrEmpty(str))
                                str = "Corrispettivo comprensivo del contributo CONAI già assolto dal fornitore ove dovuto";

                            FE_Body.DatiGenerali.DatiGeneraliDocumento.Causale.Add(str);
                        }


                    }

                    //Dati Ritenuta (Opzionale)
                    if (dbTestataFattura.isAttiva_Ritenuta1 == true)
                    {
                        // Withholding 1: the rate comes from RitenutaAcconto1MIN and must be
                        // numeric or Convert.ToDecimal throws; the type defaults to RT01 when
                        // TipoRitenuta1 is empty. Withholding 2 below follows the same rules with
                        // RT04 as default.
                        DatiRitenuta dtr = new DatiRitenuta()
                        {
                            AliquotaRitenuta = Convert.ToDecimal(GetImpostazioni("RitenutaAcconto1MIN")),
                            ImportoRitenuta = (decimal)dbTestataFattura.Ritenuta1.Value,
                            TipoRitenuta = GetImpostazioni("TipoRitenuta1"),
                            CausalePagamento = GetImpostazioni("CausalePagamentoRitenuta1")
                        };

                        if (string.IsNullOrEmpty(dtr.TipoRitenuta))
                            dtr.TipoRitenuta = "RT01";

                        FE_Body.DatiGenerali.DatiGeneraliDocumento.DatiRitenuta.Add(dtr);
                    }

                    if (dbTestataFattura.isAttiva_Ritenuta2 == true)
                    {
                        DatiRitenuta dtr = new DatiRitenuta()
                        {
                            AliquotaRitenuta = Convert.ToDecimal(GetImpostazioni("RitenutaAcconto2MIN")),
                            ImportoRitenuta = (decimal)dbTestataFattura.Ritenuta2.Value,
                            TipoRitenuta = GetImpostazioni("TipoRitenuta2"),
                            CausalePagamento = GetImpostazioni("CausalePagamentoRitenuta2")
                        };

                        if (string.IsNullOrEmpty(dtr.TipoRitenuta))
                            dtr.TipoRitenuta = "RT04";

                        FE_Body.DatiGenerali.DatiGeneraliDocumento.DatiRitenuta.Add(dtr);
                    }

                    //Spese Bollo
                    if (dbTestataFattura.SpeseBollo > 0)
                    {
                        // Single throws when CodiceIvaSpeseBollo matches no VAT code or several,
                        // aborting before the stamp duty is declared. The duty is declared as
                        // virtual with the amount rounded to 2 decimals; the matching line is
                        // added in the body.
                        var AliquotaBollo = context.tabAliquoteIvas.Single(ci => ci.Codice == dbTestataFattura.CodiceIvaSpeseBollo);
                        FE_Body.DatiGenerali.DatiGeneraliDocumento.DatiBollo.BolloVirtuale = "SI";
                        FE_Body.DatiGenerali.DatiGeneraliDocumento.DatiBollo.ImportoBollo = (decimal)Math.Round(dbTestataFattura.SpeseBollo.Value, 2, MidpointRounding.AwayFromZero);
                    }


                    //Dati Beni/Servizi
                    bool bInserisciSpeseBolloInCorpoFattura = true;

                    // The summary list and the line counter are shared with the body helpers:
                    // numeroLinea starts at 1 and is passed by ref so each helper advances it.
                    List<DatiRiepilogo> riepilogo = new List<DatiRiepilogo>();
                    int numeroLinea = 1;

                    EnmGestioneRigaDescrittiva gestioneRigaDescrittiva = EnmGestioneRigaDescrittiva.CorpoDocumento;

                    string sGestioneRigaDescrittiva = context.tabImpostazionis
                        .Where(x => x.descrizione == "FE_GestioneRigaDescrittiva")
                        .Select(x => x.Valore).FirstOrDefault();

                    // "1" sends descriptive rows to the causale; any other value keeps them as
                    // zero-priced lines in the body.
                    if (sGestioneRigaDescrittiva == "1")
                        gestioneRigaDescrittiva = EnmGestioneRigaDescrittiva.Causale;

                    // Fills DettaglioLinee, riepilogo and DatiDDT, and may add rounding lines,
                    // before the summaries are finalized below.
                    ElaborazioneCorpoFattura(dbTestataFattura, fattura, riepilogo, ref numeroLinea, context, dbCliente.isPubblicaAmministrazione.GetValueOrDefault(), FE_Body.DatiGenerali.DatiGeneraliDocumento, gestioneRigaDescrittiva, bInserisciSpeseBolloInCorpoFattura, dbCliente);

                    // Rounds each summary to 2 decimals. In extended mode the tax is computed from
                    // the unrounded taxable amount; otherwise from the rounded one. With 0.045 at
                    // 10%: extended gives tax 0.0045 → 0.00 and taxable 0.05; standard gives
                    // taxable 0.05 and tax 0.005 → 0.01.
                    foreach (DatiRiepilogo dr in riepilogo)
                    {
                        if (_usaCalcoloPrecisioneEstesa)
                        {
                            dr.Imposta = Math.Round((dr.ImponibileImporto * (dr.AliquotaIVA / 100)), 2, MidpointRounding.AwayFromZero);
                            dr.ImponibileImporto = Math.Round(dr.ImponibileImporto, 2, MidpointRounding.AwayFromZero);
                        }
                        else
                        {
                            dr.ImponibileImporto = Math.Round(dr.ImponibileImporto, 2, MidpointRounding.AwayFromZero);
                            dr.Imposta = Math.Round((dr.ImponibileImporto * (dr.AliquotaIVA / 100)), 2, MidpointRounding.AwayFromZero);
                        }
                    }

                    //verifico la diff tra imponibile + iva e tot fattura
                    decimal dbSommaImponibileIVA = riepilogo.Sum(x => x.ImponibileImporto) + riepilogo.Sum(x => x.Imposta);
                    // Summaries add up taxable plus tax; subtracting active withholdings makes the
                    // sum comparable with TotIvato, and the split payment is added to the other
                    // side so both sides describe the same amount.
                    dbSommaImponibileIVA = Math.Round(dbSommaImponibileIVA, 2, MidpointRounding.AwayFromZero);


                    //Tolgo le ritenute
                    if (dbTestataFattura.isAttiva_Ritenuta1 == true)
                        dbSommaImponibileIVA -= (decimal)dbTestataFattura.Ritenuta1;
                    if (dbTestataFattura.isAttiva_Ritenuta2 == true)
                        dbSommaImponibileIVA -= (decimal)dbTestataFattura.Ritenuta2;

                    if (dbTestataFattura.SpeseBollo > 0 && !bInserisciSpeseBolloInCorpoFattura)
                        dbSommaImponibileIVA += (decimal)Math.Round(dbTestataFattura.SpeseBollo.Value, 2, MidpointRounding.AwayFromZero);

                    // Positive when the stored total exceeds the summaries: TotIvato 122.01
                    // against 100.00 taxable and 22.00 tax gives +0.01.
                    decimal differenzaTotali = (decimal)dbTestataFattura.TotIvato + (decimal)dbTestataFattura.SplitPayment.GetValueOrDefault() - dbSommaImponibileIVA;

                    differenzaTotali = Math.Round(differenzaTotali, 2, MidpointRounding.AwayFromZero);

                    // Differenze residue di uno o due centesimi: arrotondamento sul totale o sull'imposta, altrimenti blocco
                    decimal differenzaArrotondamento = Math.Abs(differenzaTotali);

                    // A +0.01 gap either lowers the document total with Arrotondamento +0.01 (tag
                    // mode) or is added to the tax of the highest-rate summary, making 22.00 into
                    // 22.01 in the example. A −0.01 gap changes something only in tag mode. A 0.02
                    // gap needs tag mode and otherwise stops the build; any other non-zero gap
                    // always stops it.
                    if (differenzaArrotondamento == 0.01M)
                    {
                        if (differenzaTotali > 0)
                        {
                            if (bArrotondaTag)
                            {
                                FE_Body.DatiGenerali.DatiGeneraliDocumento.ImportoTotaleDocumento -= 0.01M;
                                FE_Body.DatiGenerali.DatiGeneraliDocumento.Arrotondamento = 0.01M;
                            }
                            else
                            {
                                // Among summaries with the same highest rate, the first one in
                                // list order receives the cent.
                                riepilogo.FirstOrDefault(y => y.AliquotaIVA == riepilogo.Max(x => x.AliquotaIVA)).Imposta += differenzaTotali;
                            }
                        }
                        else if (bArrotondaTag)
                        {
                            FE_Body.DatiGenerali.DatiGeneraliDocumento.ImportoTotaleDocumento += 0.01M;
                            FE_Body.DatiGenerali.DatiGeneraliDocumento.Arrotondamento = -0.01M;
                        }
                    }
                    else if (differenzaArrotondamento == 0.02M)
                    {
                        if (!bArrotondaTag)
                            throw new ValidationTestException(string.Format("Differenza di calcolo tra totale e imponibile + iva pari a {0} cent: procedura bloccata. Documento nr {1}. Contattare il supporto tecnico. ", differenzaArrotondamento, numeroFattura));

                        if (differenzaTotali > 0)
                        {
                            FE_Body.DatiGenerali.DatiGeneraliDocumento.ImportoTotaleDocumento -= differenzaArrotondamento;
                            FE_Body.DatiGenerali.DatiGeneraliDocumento.Arrotondamento = differenzaArrotondamento;
                        }
                        else
                        {
                            FE_Body.DatiGenerali.DatiGeneraliDocumento.ImportoTotaleDocumento += differenzaArrotondamento;
                            FE_Body.DatiGenerali.DatiGeneraliDocumento.Arrotondamento = -differenzaArrotondamento;
                        }
                    }
                    else if (differenzaArrotondamento != 0)
                    {
                        throw new ValidationTestException(string.Format("Differenza di calcolo tra totale e imponibile + iva pari a {0} cent: procedura bloccata. Documento nr {1}. Contattare il supporto tecnico. ", differenzaArrotondamento, numeroFattura));
                    }

                    // Summaries are attached only after the cent adjustment above, so the XML
                    // carries the adjusted tax.
                    FE_Body.DatiBeniServizi.DatiRiepilogo.AddRange(riepilogo);

                    //Dati Pagamento
                    IQueryable<tabScadenzePagamenti> dbScadenzePagamenti = context.tabScadenzePagamentis.Where(ci => ci.IdTestata == idDocumento);

                    // The IQueryable is evaluated again by Any, Count and the foreach. One due
                    // date gives TP02, several give TP01, none leaves DatiPagamento out.
                    if (dbScadenzePagamenti.Any())
                    {
                        DatiPagamento datiPagamento = new DatiPagamento();
                        FE_Body.DatiPagamento.Add(datiPagamento);
                        datiPagamento.CondizioniPagamento = dbScadenzePagamenti.Count() == 1 ? "TP02" : "TP01";

                        foreach (var datiPagamentoScadenzePagamenti in dbScadenzePagamenti)
                        {
                            var dettaglioPagamento = new DettaglioPagamento { ImportoPagamento = Math.Round(datiPagamentoScadenzePagamenti.ImportoPagamento, 2, MidpointRounding.AwayFromZero) };
                            // A payment type's own SDI mode, when the optional column exists and
                            // has a value, takes precedence over the built-in map below.
                            string strMPPersonalizzata = GetModalitaDiPagamentoPersonalizzata(datiPagamentoScadenzePagamenti.idTipologiaPagamento.Value);

                            // Type id 0 is rejected with a message pointing at the payment methods
                            // to check.
                            if (datiPagamentoScadenzePagamenti.idTipologiaPagamento == 0)
                                throw new Exception($"La scadenza con idPagamento: {datiPagamentoScadenzePagamenti.IdPagamento} e idTipologiaPagamento {datiPagamentoScadenzePagamenti.idTipologiaPagamento} non è valida. Controllare i metodi di pagamento (es: Pos -> bonifico bancario)");

                            string strMP = "";
                            if (string.IsNullOrEmpty(strMPPersonalizzata))
                            {
                                try
                                {
                                    // An id missing from TranscodificaModalitaPagamento throws
                                    // KeyNotFoundException, which is replaced by the same
                                    // explanatory message as for id 0.
                                    strMP = TranscodificaModalitaPagamento[datiPagamentoScadenzePagamenti.idTipologiaPagamento.Value];
                                }
                                catch (Exception)
                                {
                                    throw new Exception($"La scadenza con idPagamento: {datiPagamentoScadenzePagamenti.IdPagamento} e idTipologiaPagamento {datiPagamentoScadenzePagamenti.idTipologiaPagamento} non è valida. Controllare i metodi di pagamento (es: Pos -> bonifico bancario)");
                                }
                            }
                            else
                                strMP = strMPPersonalizzata;
                            
                            dettaglioPagamento.ModalitaPagamento = strMP;
                            // The header IBAN is attached only to MP05 instalments, whether that
                            // mode came from the map or from the custom column.
                            if (dettaglioPagamento.ModalitaPagamento == "MP05" &&
                                !string.IsNullOrEmpty(dbTestataFattura.IBAN))
                            {
                                dettaglioPagamento.IBAN = dbTestataFattura.IBAN.ToString();
                            }

                            dettaglioPagamento.DataScadenzaPagamento = datiPagamentoScadenzePagamenti.DataPagamento;
                            // The mode is cleaned after the MP05 comparison, so a custom value
                            // with stray characters is compared before cleaning.
                            dettaglioPagamento.ModalitaPagamento = CleanText(dettaglioPagamento.ModalitaPagamento);

                            datiPagamento.DettaglioPagamento.Add(dettaglioPagamento);

                        }
                    }

                    // Validazione SDI: per i clienti esteri può essere saltata tramite impostazione.
                    string nazioneCliente = fattura?
                        .FatturaElettronicaHeader?
                        .CessionarioCommittente?
                        .DatiAnagrafici?
                        .IdFiscaleIVA?
                        .IdPaese;

                    // A missing buyer country counts as IT, so validation then always runs.
                    nazioneCliente = nazioneCliente ?? "IT";

                    bool bypassValidazioneClientiEsteri = GetImpostazioni("FE_BypassValidazioneClientiEsteri") == "1";

                    // Validation is skipped only when the buyer is foreign and
                    // FE_BypassValidazioneClientiEsteri is "1"; the result is then marked valid
                    // with no errors.
                    if (nazioneCliente == "IT" || !bypassValidazioneClientiEsteri)
                    {
                        ValidationResult Validazione = fattura.Validate();
                        Console.WriteLine(Validazione.IsValid);

                        // Library validation errors are combined with the Italian format checks,
                        // and the result is valid only if both lists are empty.
                        List<ValidationFailure> errori = new List<ValidationFailure>(Validazione.Errors);
                        errori.AddRange(ControllaIdentificativiItaliani(fattura));

                        result.Errors = errori;
                        result.IsValid = errori.Count == 0;
                    }
                    else
                    {
                        Console.WriteLine("Bypass validazione SDI attivo per cliente estero (nazione: " + nazioneCliente + ").");
                        result.Errors = new List<ValidationFailure>();
                        result.IsValid = true;
                    }



                    // The object and the XML are returned even when validation failed, so
                    // DescriviErrori can work with the object and the caller decides on IsValid.
                    result.FatturaClass = fattura;




                    // Writes indented XML with the default UTF-8 encoding of XmlWriterSettings;
                    // Flush pushes buffered output into the stream before ToArray copies it.
                    using (var ms = new MemoryStream())
                    {
                        XmlWriterSettings settings = new XmlWriterSettings();
                        settings.Indent = true;
                        using (var writer = System.Xml.XmlWriter.Create(ms, settings))
                        {
                            fattura.WriteXml(writer);
                            writer.Flush();

                            result.Fattura = ms.ToArray();
                        }
                    }

                }
            }
            catch (Exception exx)
            {
                // An exception after validation keeps the errors already set and appends one more;
                // otherwise a new list is created.
                if (result.Errors == null) result.Errors = new List<ValidationFailure>();

                var x = exx;

                // Only the innermost exception's message is reported, behind a fixed prefix.
                while (x.InnerException != null)
                    x = x.InnerException;

                string erroreInterno = "selvaRio Internal Error:" + x.Message;
                // Whatever AssemblyResolver.ErroriRisoluzione returns is appended in brackets when
                // it is non-empty.
                string ErroriRisoluzione = AssemblyResolver.ErroriRisoluzione();
                if (!String.IsNullOrEmpty(ErroriRisoluzione)) erroreInterno = erroreInterno + " [Librerie: " + ErroriRisoluzione + "]";

                result.Errors.Add(new ValidationFailure(null, erroreInterno));
                result.IsValid = false;
            }
            return result;
        }

        /// <summary>
        /// Gestisce il cedente/prestatore per i cedenti forzati (Da parametri di bollettario)
        /// Tipicamente per le autofatture
        /// </summary>
        /// <param name="context"></param>
        /// <param name="fattura"></param>
        /// <param name="datiTrasmissione"></param>
        /// <param name="FE_Cedente"></param>
        /// <param name="dbCedenteForzato"></param>
        private void CedentePrestatoreForzato(ORM.DataClassesDueDataContext context, FatturaOrdinaria fattura, DatiTrasmissione datiTrasmissione, CedentePrestatore FE_Cedente, tabClienti dbCedenteForzato)
        {
            // The customer's Stato text is matched against tabStatis.Descrizione to get the ISO
            // code; no match, or an empty code, stops the build with a message naming the state.
            string strNazioneCode = context.tabStatis.FirstOrDefault(ci => ci.Descrizione == dbCedenteForzato.Stato)?.CodiceISO ?? "";


            if (string.IsNullOrEmpty(strNazioneCode))
            {
                throw new Exception($"Codice ISO non trovato o non valido per la nazione {dbCedenteForzato.Stato}. Consultare e correggere anagrafica nazioni.");
            }

            var FE_DatiAnagraficiCedente = FE_Cedente.DatiAnagrafici.IdFiscaleIVA;
            string partitaIvaCedente = NormalizzaPartitaIva(dbCedenteForzato.PartitaIva);
            string codiceFiscaleCedente = NormalizzaCodiceFiscale(dbCedenteForzato.CodiceFiscale);

            // For Italy the fiscal code and VAT number are both optional. The IdFiscaleIVA block
            // is filled only with a VAT number, and its country is the ISO code found above.
            if (strNazioneCode == "IT")
            {
                if (!string.IsNullOrEmpty(codiceFiscaleCedente))
                    FE_Cedente.DatiAnagrafici.CodiceFiscale = codiceFiscaleCedente;

                if (!string.IsNullOrEmpty(partitaIvaCedente))
                {
                    FE_DatiAnagraficiCedente.IdCodice = partitaIvaCedente;
                    FE_DatiAnagraficiCedente.IdPaese = strNazioneCode;
                }

                FE_Cedente.Sede.Nazione = CleanText(strNazioneCode);
                FE_Cedente.Sede.CAP = CleanText(string.IsNullOrEmpty(dbCedenteForzato.CAP) ? "" : dbCedenteForzato.CAP);

                // When only a fiscal code is present the IdFiscaleIVA block is removed, so the
                // supplier is identified by CodiceFiscale alone.
                if (!string.IsNullOrEmpty(codiceFiscaleCedente) && string.IsNullOrEmpty(FE_DatiAnagraficiCedente.IdCodice))
                {
                    FE_Cedente.DatiAnagrafici.IdFiscaleIVA = null;
                }
            }
            else
            {
                if (string.IsNullOrEmpty(dbCedenteForzato.Stato))
                {
                    throw new Exception("Nazione non impostata nel cliente. Consultare e correggere anagrafica del cliente.");
                }

                // A foreign party without a VAT number gets the placeholder "OO 99999999999", and
                // an empty postal code becomes "00000".
                FE_DatiAnagraficiCedente.IdCodice = string.IsNullOrEmpty(partitaIvaCedente) ? "OO 99999999999" : partitaIvaCedente;
                FE_DatiAnagraficiCedente.IdPaese = strNazioneCode;
                FE_Cedente.Sede.Nazione = CleanText(strNazioneCode);
                FE_Cedente.Sede.CAP = CleanText(string.IsNullOrEmpty(dbCedenteForzato.CAP) ? "00000" : dbCedenteForzato.CAP);
            }

            // Dati generali of cedente forzato
            FE_Cedente.Sede.Indirizzo = CleanText(dbCedenteForzato.Indirizzo, 60);
            FE_Cedente.Sede.Comune = CleanText(dbCedenteForzato.Paese, 60);
            FE_Cedente.Sede.Provincia = CleanText(dbCedenteForzato.Provincia?.ToUpper());

            // The forced customer's "RiferimentoAmministrazione" extra data, when present, is
            // written on the supplier.
            string strRifAmministrazioneCedente = GetDatoUlterioreCliente(dbCedenteForzato.IdCLiente, "RiferimentoAmministrazione");
            if (!string.IsNullOrEmpty(strRifAmministrazioneCedente))
            {
                fattura.FatturaElettronicaHeader.CedentePrestatore.RiferimentoAmministrazione = strRifAmministrazioneCedente;
            }

            // Nome and Cognome are used only for a natural person with both name fields non-blank;
            // otherwise the two fields are joined with a space (a null part counts as empty, so
            // "X" and null give "X ") and cut to 80 characters.
            if (!string.IsNullOrWhiteSpace(dbCedenteForzato.RagioneSociale1) && !string.IsNullOrWhiteSpace(dbCedenteForzato.RagioneSociale2) && dbCedenteForzato.PersonaFisica == true)
            {
                FE_Cedente.DatiAnagrafici.Anagrafica.Nome = CleanText(dbCedenteForzato.RagioneSociale1, 60);
                FE_Cedente.DatiAnagrafici.Anagrafica.Cognome = CleanText(dbCedenteForzato.RagioneSociale2, 60);
            }
            else
            {
                string strRagSoc = String.Join(" ", new List<string> { dbCedenteForzato.RagioneSociale1, dbCedenteForzato.RagioneSociale2 });
                FE_Cedente.DatiAnagrafici.Anagrafica.Denominazione = CleanText(strRagSoc, 80);
            }
        }

        /// <summary>
        /// Gestisce il cedente/prestatore per i cedenti anagrafica (Da parametri settings nella tabella impostazioni)
        /// </summary>
        /// <param name="FE_Cedente"></param>
        private void CedentePrestatoreAziendale(CedentePrestatore FE_Cedente)
        {
            // Every supplier field comes from settings, already uppercased and cleaned by
            // GetImpostazioni; country is fixed to IT, and address, city and name are also cut to
            // the SDI field lengths.
            FE_Cedente.DatiAnagrafici.IdFiscaleIVA.IdPaese = "IT";
            FE_Cedente.DatiAnagrafici.IdFiscaleIVA.IdCodice = NormalizzaPartitaIva(GetImpostazioni("PartitaIva"));
            string codiceFiscaleCedente = NormalizzaCodiceFiscale(GetImpostazioni("CodiceFiscale"));

            if (!string.IsNullOrEmpty(codiceFiscaleCedente))
                FE_Cedente.DatiAnagrafici.CodiceFiscale = codiceFiscaleCedente;

            FE_Cedente.DatiAnagrafici.Anagrafica.Denominazione = CleanText(GetImpostazioni("RagioneSociale"), 80);
            FE_Cedente.Sede.Indirizzo = CleanText(GetImpostazioni("Indirizzo"), 60);
            FE_Cedente.Sede.CAP = GetImpostazioni("CAP");
            FE_Cedente.Sede.Comune = CleanText(GetImpostazioni("Citta"), 60);
            FE_Cedente.Sede.Provincia = GetImpostazioni("Provincia").ToUpper();
            FE_Cedente.Sede.Nazione = "IT";
            // The PEC setting fills the contact e-mail, with line breaks stripped; it is
            // uppercased like every setting.
            FE_Cedente.Contatti.Email = GetImpostazioni("emailPEC");

            if (!string.IsNullOrEmpty(FE_Cedente.Contatti.Email))
                FE_Cedente.Contatti.Email = FE_Cedente.Contatti.Email.Replace("\r\n", "").Replace("\r", "").Replace("\n", "");
        }

        /// <summary>
        /// Gestisce il Cessionario/Committente
        /// </summary>
        /// <param name="context"></param>
        /// <param name="dbCliente"></param>
        /// <param name="fattura"></param>
        /// <param name="datiTrasmissione"></param>
        /// <param name="FE_CessComm"></param>
        private void CessionarioCommittenteClienteFattura(ORM.DataClassesDueDataContext context, tabClienti dbCliente, FatturaOrdinaria fattura, DatiTrasmissione datiTrasmissione, CessionarioCommittente FE_CessComm)
        {
            // Same lookup as for the forced supplier: the customer's Stato must map to an ISO code
            // or the build stops.
            string strNazioneCode = context.tabStatis.FirstOrDefault(ci => ci.Descrizione == dbCliente.Stato)?.CodiceISO ?? "";

            if (string.IsNullOrEmpty(strNazioneCode))
            {
                throw new Exception($"Codice ISO non trovato o non valido per la nazione {dbCliente.Stato}. Consultare e correggere anagrafica nazioni.");
            }

            var FE_DatiAnagraficiCliente = FE_CessComm.DatiAnagrafici.IdFiscaleIVA;
            string partitaIvaCliente = NormalizzaPartitaIva(dbCliente.PartitaIva);
            string codiceFiscaleCliente = NormalizzaCodiceFiscale(dbCliente.CodiceFiscale);

            // San Marino is treated like Italy here: fiscal code and VAT number are optional and
            // the postal code may stay empty.
            if (strNazioneCode == "IT" || strNazioneCode == "SM")
            {
                if (!string.IsNullOrEmpty(codiceFiscaleCliente))
                    FE_CessComm.DatiAnagrafici.CodiceFiscale = codiceFiscaleCliente;

                if (!string.IsNullOrEmpty(partitaIvaCliente))
                {
                    FE_DatiAnagraficiCliente.IdCodice = partitaIvaCliente;
                    FE_DatiAnagraficiCliente.IdPaese = strNazioneCode;
                }

                FE_CessComm.Sede.Nazione = CleanText(strNazioneCode);
                FE_CessComm.Sede.CAP = CleanText(string.IsNullOrEmpty(dbCliente.CAP) ? "" : dbCliente.CAP);
            }
            else
            {
                if (string.IsNullOrEmpty(dbCliente.Stato))
                {
                    throw new Exception("Nazione non impostata nel cliente. Consultare e correggere anagrafica del cliente.");
                }

                // Foreign buyers without a VAT number get the "OO 99999999999" placeholder and
                // "00000" as postal code when it is empty.
                FE_DatiAnagraficiCliente.IdCodice = string.IsNullOrEmpty(partitaIvaCliente) ? "OO 99999999999" : partitaIvaCliente;
                FE_DatiAnagraficiCliente.IdPaese = strNazioneCode;
                FE_CessComm.Sede.Nazione = CleanText(strNazioneCode);
                FE_CessComm.Sede.CAP = CleanText(string.IsNullOrEmpty(dbCliente.CAP) ? "00000" : dbCliente.CAP);
            }

            // Dati generali
            FE_CessComm.Sede.Indirizzo = CleanText(dbCliente.Indirizzo, 60);
            FE_CessComm.Sede.Comune = CleanText(dbCliente.Paese, 60);
            FE_CessComm.Sede.Provincia = CleanText(dbCliente.Provincia?.ToUpper());

            string strRifAmministrazione = GetDatoUlterioreCliente(dbCliente.IdCLiente, "RiferimentoAmministrazione");
            if (!string.IsNullOrEmpty(strRifAmministrazione))
            {
                fattura.FatturaElettronicaHeader.CedentePrestatore.RiferimentoAmministrazione = strRifAmministrazione;
            }

            // Same name rule as for the supplier: natural persons with both parts non-blank get
            // Nome and Cognome, everyone else a Denominazione of at most 80 characters.
            if (!string.IsNullOrWhiteSpace(dbCliente.RagioneSociale1) && !string.IsNullOrWhiteSpace(dbCliente.RagioneSociale2) && dbCliente.PersonaFisica == true)
            {
                FE_CessComm.DatiAnagrafici.Anagrafica.Nome = CleanText(dbCliente.RagioneSociale1, 60);
                FE_CessComm.DatiAnagrafici.Anagrafica.Cognome = CleanText(dbCliente.RagioneSociale2, 60);
            }
            else
            {
                string strRagSoc = String.Join(" ", new List<string> { dbCliente.RagioneSociale1, dbCliente.RagioneSociale2 });
                FE_CessComm.DatiAnagrafici.Anagrafica.Denominazione = CleanText(strRagSoc, 80);
            }
        }

        /// <summary>
        /// Descrive il cessionario come dato dalle impostazioni nel database (Es: Per autofatture VT)
        /// </summary>
        /// <param name="FE_Cessionario"></param>
        private void CessionarioCommittenteAziendale(CessionarioCommittente FE_Cessionario)
        {
            // The company from settings used as buyer; unlike CedentePrestatoreAziendale it sets
            // no contact e-mail.
            FE_Cessionario.DatiAnagrafici.IdFiscaleIVA.IdPaese = "IT";
            FE_Cessionario.DatiAnagrafici.IdFiscaleIVA.IdCodice = NormalizzaPartitaIva(GetImpostazioni("PartitaIva"));
            string codiceFiscaleCliente = NormalizzaCodiceFiscale(GetImpostazioni("CodiceFiscale"));

            if (!string.IsNullOrEmpty(codiceFiscaleCliente))
                FE_Cessionario.DatiAnagrafici.CodiceFiscale = codiceFiscaleCliente;

            FE_Cessionario.DatiAnagrafici.Anagrafica.Denominazione = CleanText(GetImpostazioni("RagioneSociale"), 80);
            FE_Cessionario.Sede.Indirizzo = CleanText(GetImpostazioni("Indirizzo"), 60);
            FE_Cessionario.Sede.CAP = GetImpostazioni("CAP");
            FE_Cessionario.Sede.Comune = CleanText(GetImpostazioni("Citta"), 60);
            FE_Cessionario.Sede.Provincia = GetImpostazioni("Provincia").ToUpper();
            FE_Cessionario.Sede.Nazione = "IT";
        }

        /// <summary>
        /// Returns "OK" after writing the file, the DescriviErrori text when validation failed, or
        /// an error message when the folder or file cannot be written.
        /// </summary>
        internal string FatturaElettronicaSaveXML(long IDDocumento, string path)
        {
            string emailCliente = "";
            bool isExportOnBollettarioSubFolder = false;
            string sBollettario = "";
            string sPathBollettario = "";

            FatturaResult Validazione = this.FatturaElettronica(IDDocumento, ref emailCliente, ref isExportOnBollettarioSubFolder, ref sBollettario, ref sPathBollettario);

            if (Validazione.IsValid)
            {
                // A configured export path wins: only the file name from path is kept and joined
                // to that folder with a backslash.
                if (sPathBollettario != "")
                {
                    string fileName = Path.GetFileName(path);
                    path = sPathBollettario + "\\" + fileName;
                }
                else
                if (isExportOnBollettarioSubFolder)
                {
                    string directory = Path.GetDirectoryName(path);
                    string fileName = Path.GetFileName(path);

                    string newDirectory = Path.Combine(directory, sBollettario);
                    if (!Directory.Exists(newDirectory))
                    {
                        try
                        {
                            Directory.CreateDirectory(newDirectory);
                        }
                        catch (Exception exD)
                        {

                            return $"Errore creazione sottocartella {path} . Errore fattura: {exD}";
                        }
                    }

                    path = newDirectory + "\\" + fileName;

                }

                try
                {
                    // An existing file at the final path is overwritten.
                    File.WriteAllBytes(path, Validazione.Fattura);
                    return "OK";
                }
                catch (Exception exx)
                {
                    return exx.Message + "\r\n" + exx.InnerException;
                }

            }
            else
            {
                return DescriviErrori(Validazione);
            }

        }

        /// <summary>
        /// Builds the error text through TraduttoreErroriFE; if that throws, it falls back to the
        /// failures joined with "; ".
        /// </summary>
        internal static string DescriviErrori(FatturaResult validazione)
        {
            try
            {
                return TraduttoreErroriFE.ComponiEsito(validazione.Errors, validazione.FatturaClass);
            }
            catch
            {
                return "Errore produzione fattura " + string.Join("; ", validazione.Errors ?? new List<ValidationFailure>());
            }
        }

        /// <summary>
        /// MyTotals has one column per VAT rate, up to 10: row 0 holds the rate (−1 marks a free
        /// slot), row 1 the taxable amount and row 2 the tax, while MyTotalsCodiceIva keeps the
        /// last VAT code seen for each slot. After the rows and the transport, collection and stamp
        /// lines, up to two rounding lines bring the totals in line with the stored invoice total.
        /// </summary>
        private void ElaborazioneCorpoFattura(tabTestateFatture doc, FatturaOrdinaria fattura, List<DatiRiepilogo> riepilogo, ref int numeroLinea,
            ORM.DataClassesDueDataContext ctx, bool dbCliente_isPubblicaAmministrazione, DatiGeneraliDocumento feBodyDatiDoc,
            EnmGestioneRigaDescrittiva gestioneRigaDescrittiva, bool bInserisciSpeseBolloInCorpoFattura, tabClienti dbClienteFattura)
        {
            tabTestateFatture dbTestataFattura = doc;

            int iQtaDefaultIncaseOfError = 1;

            // The query is deferred and ordered by Riga; it is reused for the DDT list and the
            // main loop, and NuovaLineaDescrittiva also runs queries on it.
            var dbDettaglioFatture = ctx.tabDettaglioFattures.Where(ci => ci.IdTestata == dbTestataFattura.IdTestata).OrderBy(x => x.Riga);

            decimal[,] MyTotals = new decimal[4, 10];
            string[] MyTotalsCodiceIva = new string[10];
            List<string> ListaDDT = new List<string>();

            // These settings are read straight from the table, not through the uppercased cache;
            // the DDT setting defaults to "1" when missing.
            bool _aggiuntaPrezzoUnitarioIvatoInAltriDatiGestionali = ctx.tabImpostazionis.Where(x => x.descrizione == "FE_AggiuntiPrezzoUnitarioIvatoInAltriDatiGestionali").Select(x => x.Valore).FirstOrDefault() == "1";
            bool _forzaScontoInScontoMaggiorazione = ctx.tabImpostazionis.Where(x => x.descrizione == "FE_ForzaScontoInScontoMaggiorazione").Select(x => x.Valore).FirstOrDefault() == "1";

            string _includiEstremiDDT = ctx.tabImpostazionis.Where(x => x.descrizione == "FE_IncludiEstremiDDTSePresenti").Select(x => x.Valore).FirstOrDefault();
            if (string.IsNullOrEmpty(_includiEstremiDDT)) _includiEstremiDDT = "1";

            if (_includiEstremiDDT == "1")
            {
                // Referenced DDTs are added in list order, and those not found are removed so each
                // remaining ListaDDT index equals its DatiDDT position. Refs "12","15","20" with
                // 15 missing leave DatiDDT [12,20] and ListaDDT ["12","20"], so rows citing "20"
                // link to index 1 and rows citing "15" get −1.
                ListaDDT = dbDettaglioFatture.Where(ck => ck.DocumentoRiferimento != null).Select(ci => ci.DocumentoRiferimento).Distinct().ToList();
                if (ListaDDT != null && ListaDDT.Count > 0)
                {
                    var ddtNonTrovati = new List<string>();
                    foreach (var idDDTString in ListaDDT)
                    {
                        var ddt = ctx.tabTestateMagazzinos.FirstOrDefault(ci => ci.IdTestata == Convert.ToInt32(idDDTString));
                        if (ddt != null)
                        {
                            var datiDDT = new DatiDDT
                            {
                                DataDDT = ddt.DataDocumento.Value,
                                NumeroDDT = ddt.NumeroDocumento.ToString()
                            };

                            fattura.FatturaElettronicaBody[0].DatiGenerali.DatiDDT.Add(datiDDT);

                        }
                        else
                        {
                            ddtNonTrovati.Add(idDDTString);
                        }
                    }
                    foreach (var idddt in ddtNonTrovati)
                    {
                        ListaDDT.Remove(idddt);
                    }
                }
                else // Riprova considerando le righe che provengono dalle gioacenze.
                {
                    // With no referenced DDTs, the warehouse documents invoiced into this invoice
                    // are listed instead; ListaDDT stays empty, so no line is linked to them.
                    foreach (var ddt in ctx.tabTestateMagazzinos.Where(ck => ck.IdFattura == dbTestataFattura.IdTestata).ToList())
                    {
                        fattura.FatturaElettronicaBody[0].DatiGenerali.DatiDDT.Add(
                            new DatiDDT
                            {
                                DataDDT = ddt.DataDocumento.Value,
                                NumeroDDT = ddt.NumeroDocumento.ToString()
                            });
                    }
                }

            }

            // Marks all 10 slots free before any line is added.
            for (int j = 0; j < 10; j++)
            {
                MyTotals[0, j] = -1;
            }

            foreach (var r in dbDettaglioFatture.OrderBy(x => x.Riga))
            {

                //Corpo riga descrittiva
                if (string.IsNullOrEmpty(r.BarCode))
                {
                    // A row without BarCode is descriptive; NuovaLineaDescrittiva returns the
                    // counter unchanged when it adds no line.
                    numeroLinea = NuovaLineaDescrittiva(fattura, riepilogo, numeroLinea, ctx, feBodyDatiDoc, gestioneRigaDescrittiva, dbDettaglioFatture, ListaDDT, r);
                }
                else //Corpo articolo
                {
                    //Se è righa di omaggio di riferimento della prima riga di un 2x1 la skippo
                    if (r.idDettaglio_RifMPF != null && r.idDettaglio_RifMPF >= 0)
                        continue;

                    // Rows skipped just above never reach this call, so they take no line number
                    // and add nothing to the totals.
                    numeroLinea = NuovaLineaArticolo(fattura, riepilogo, numeroLinea, ctx, dbCliente_isPubblicaAmministrazione, MyTotals, MyTotalsCodiceIva, ListaDDT, r, _aggiuntaPrezzoUnitarioIvatoInAltriDatiGestionali, _forzaScontoInScontoMaggiorazione);

                    // Aggiunta dati lettera intento e data ricevuta per Fattura elettronica
                    // SPOSTATO OLTRE IL 2021
                    if (DateTime.Now.Date > new DateTime(2021, 12, 31))
                    {
                        // After the cutoff date each article line gets an INTENTO entry with the
                        // receipt number and date from the customer's extra data. A number with a
                        // blank or unparseable date stops the build; the extra data is queried
                        // again for every article row.
                        string strNum = GetDatoUlterioreCliente(dbClienteFattura.IdCLiente, "Numero Protocollo Ricevuta Dichiarazione Intento");
                        string strData = GetDatoUlterioreCliente(dbClienteFattura.IdCLiente, "Data Protocollo Ricevuta Dichiarazione Intento");

                        if (!string.IsNullOrEmpty(strNum) && !string.IsNullOrWhiteSpace(strNum))
                        {
                            if (string.IsNullOrEmpty(strData) || string.IsNullOrWhiteSpace(strData))
                            {
                                throw new ValidationTestException("Data Protocollo Ricevuta Dichiarazione Intento non valida per il documento. Impostare questo valore nei dati ulteriori del cliente.");
                            }

                            DateTime dtProt;
                            if (!DateTime.TryParse(strData, out dtProt))
                            {
                                throw new ValidationTestException("Data Protocollo Ricevuta Dichiarazione Intento non valida per il documento: " + strData + ". Impostare correttamente questo valore nei dati ulteriori del cliente.");
                            }

                            // Last() is the line just added by NuovaLineaArticolo, since it adds
                            // exactly one line per call.
                            fattura.FatturaElettronicaBody[0].DatiBeniServizi.DettaglioLinee.Last()
                                        .AltriDatiGestionali.Add(new AltriDatiGestionali { TipoDato = "INTENTO", RiferimentoTesto = strNum, RiferimentoData = dtProt });
                        }
                    }
                }
            }

            //Spese trasporto (BT-08)
            if (dbTestataFattura.SpeseTrasporto > 0)
            {
                // Transport costs become a one-unit line priced at the amount rounded to 2
                // decimals. Rate type 5 maps to EsigibilitaIVA "S" and all others to "I"; the
                // nature is copied only when the VAT code has one.
                var dettaglioLinee = new DettaglioLinee { NumeroLinea = numeroLinea, Descrizione = "Spese di spedizione", Quantita = iQtaDefaultIncaseOfError };

                var ivaSpeseTrasporto = ctx.tabAliquoteIvas.Single(ci => ci.Codice == dbTestataFattura.CodiceIvaSpeseTrasporto);

                dettaglioLinee.AliquotaIVA = (decimal)ivaSpeseTrasporto.AliquotaIva.Value;

                decimal importoSpeseTrasporto = (decimal)Math.Round(dbTestataFattura.SpeseTrasporto.Value, 2, MidpointRounding.AwayFromZero);

                dettaglioLinee.PrezzoUnitario = importoSpeseTrasporto;
                dettaglioLinee.PrezzoTotale = importoSpeseTrasporto;

                if (!string.IsNullOrEmpty(ivaSpeseTrasporto.Natura))
                {
                    dettaglioLinee.Natura = ivaSpeseTrasporto.Natura;
                }

                string esigIva = ivaSpeseTrasporto.IdTipoAliquota == 5 ? "S" : "I";

                AddLinea(ref numeroLinea, dettaglioLinee, fattura, riepilogo, null, esigIva, ivaSpeseTrasporto.Descrizione);
                // The tax passed to the totals is rounded to 5 decimals in extended mode and 2
                // otherwise.
                CalculateTotals(dbTestataFattura.CodiceIvaSpeseTrasporto, dettaglioLinee.AliquotaIVA, importoSpeseTrasporto,
                    (decimal)Math.Round((dbTestataFattura.SpeseTrasporto.Value * ivaSpeseTrasporto.AliquotaIva.Value / 100), _usaCalcoloPrecisioneEstesa ? 5 : 2, MidpointRounding.AwayFromZero), MyTotals, MyTotalsCodiceIva);

            }

            //Spese incasso
            if (dbTestataFattura.SpeseIncasso > 0)
            {
                // Collection costs follow the same pattern as transport costs, with their own VAT
                // code.
                var dettaglioLinee = new DettaglioLinee { NumeroLinea = numeroLinea, Descrizione = "Spese di incasso", Quantita = iQtaDefaultIncaseOfError };

                var ivaSpeseIncasso = ctx.tabAliquoteIvas.Single(ci => ci.Codice == dbTestataFattura.CodiceIvaSpeseIncasso);

                dettaglioLinee.AliquotaIVA = (decimal)ivaSpeseIncasso.AliquotaIva.Value;

                decimal importoSpeseIncasso = (decimal)Math.Round(dbTestataFattura.SpeseIncasso.Value, 2, MidpointRounding.AwayFromZero);

                dettaglioLinee.PrezzoUnitario = importoSpeseIncasso;
                dettaglioLinee.PrezzoTotale = importoSpeseIncasso;

                if (!string.IsNullOrEmpty(ivaSpeseIncasso.Natura))
                {
                    dettaglioLinee.Natura = ivaSpeseIncasso.Natura;
                }

                string esigIva = ivaSpeseIncasso.IdTipoAliquota == 5 ? "S" : "I";

                AddLinea(ref numeroLinea, dettaglioLinee, fattura, riepilogo, null, esigIva, ivaSpeseIncasso.Descrizione);
                CalculateTotals(dbTestataFattura.CodiceIvaSpeseIncasso, dettaglioLinee.AliquotaIVA, importoSpeseIncasso,
                    (decimal)Math.Round((dbTestataFattura.SpeseIncasso.Value * ivaSpeseIncasso.AliquotaIva.Value / 100), _usaCalcoloPrecisioneEstesa ? 5 : 2, MidpointRounding.AwayFromZero), MyTotals, MyTotalsCodiceIva);

            }


            //Spese Bollo
            if (dbTestataFattura.SpeseBollo > 0 && bInserisciSpeseBolloInCorpoFattura)
            {
                // Stamp duty is added as a body line with its own VAT code; the header DatiBollo
                // was filled earlier.
                var dettaglioLinee = new DettaglioLinee { NumeroLinea = numeroLinea, Descrizione = "Spese bollo", Quantita = iQtaDefaultIncaseOfError };

                var ivaSpeseBollo = ctx.tabAliquoteIvas.Single(ci => ci.Codice == dbTestataFattura.CodiceIvaSpeseBollo);

                dettaglioLinee.AliquotaIVA = (decimal)ivaSpeseBollo.AliquotaIva.Value;

                decimal importoSpeseBollo = (decimal)Math.Round(dbTestataFattura.SpeseBollo.Value, 2, MidpointRounding.AwayFromZero);

                dettaglioLinee.PrezzoUnitario = importoSpeseBollo;
                dettaglioLinee.PrezzoTotale = importoSpeseBollo;

                if (!string.IsNullOrEmpty(ivaSpeseBollo.Natura))
                {
                    dettaglioLinee.Natura = ivaSpeseBollo.Natura;
                }

                string esigIva = ivaSpeseBollo.IdTipoAliquota == 5 ? "S" : "I";

                AddLinea(ref numeroLinea, dettaglioLinee, fattura, riepilogo, null, esigIva, ivaSpeseBollo.Descrizione);
                CalculateTotals(dbTestataFattura.CodiceIvaSpeseBollo, dettaglioLinee.AliquotaIVA, importoSpeseBollo,
                    (decimal)Math.Round((dbTestataFattura.SpeseBollo.Value * ivaSpeseBollo.AliquotaIva.Value / 100), _usaCalcoloPrecisioneEstesa ? 5 : 2, MidpointRounding.AwayFromZero), MyTotals, MyTotalsCodiceIva);

            }

            // Compares the stored total (TotIvato plus split payment plus active withholdings)
            // with the slot totals, where each slot's tax is recomputed as taxable times rate
            // rounded to 2 decimals. Free slots have zero taxable amount and add nothing.
            decimal dbMySommaImponibileIVA = 0;
            decimal dbMySommaImposta = 0;
            int indiceMaxAliquotaIVa = 0;
            decimal maxAliquotaRiepilogo = -1;
            //verifico la diff tra imponibile + iva e tot fattura
            int j1;

            for (j1 = 0; j1 < 10; j1++)
            {
                dbMySommaImponibileIVA += MyTotals[1, j1];
                dbMySommaImposta += Math.Round(MyTotals[1, j1] * MyTotals[0, j1] / 100, 2, MidpointRounding.AwayFromZero);
            }

            decimal sommaConIVA = (decimal)(dbTestataFattura.TotIvato + dbTestataFattura.SplitPayment.GetValueOrDefault());
            if (dbTestataFattura.isAttiva_Ritenuta1 == true)
                sommaConIVA += (decimal)dbTestataFattura.Ritenuta1;
            if (dbTestataFattura.isAttiva_Ritenuta2 == true)
                sommaConIVA += (decimal)dbTestataFattura.Ritenuta2;

            if (dbTestataFattura.SpeseBollo > 0 && !bInserisciSpeseBolloInCorpoFattura)
                dbMySommaImponibileIVA += (decimal)Math.Round(dbTestataFattura.SpeseBollo.Value, 2, MidpointRounding.AwayFromZero);

            decimal dbSommaImponibileIVA = Math.Round(sommaConIVA - (dbMySommaImponibileIVA + dbMySommaImposta), 2, MidpointRounding.AwayFromZero);

            // Extended mode reacts to a gap of one cent or more; standard mode only to more than
            // one cent, leaving a single cent to the reconciliation in FatturaElettronica.
            if (_usaCalcoloPrecisioneEstesa ? Math.Abs(dbSommaImponibileIVA) >= 0.01M : Math.Abs(dbSommaImponibileIVA) > 0.01M)
            {
                DettaglioLinee dl = new DettaglioLinee
                {
                    NumeroLinea = numeroLinea,
                    Descrizione = "Arrotondamento su somma importi imponibili",
                    Quantita = iQtaDefaultIncaseOfError
                };

                // Picks the slot with the highest rate whose taxable amount covers the gap, ties
                // going to the later slot. If none qualifies, the last slot whose absolute taxable
                // amount covers it is used; if still none, the index stays −1 and the array access
                // below throws, aborting the build.
                maxAliquotaRiepilogo = 0;
                indiceMaxAliquotaIVa = -1;

                for (j1 = 0; j1 < 10; j1++)
                {
                    if (MyTotals[0, j1] >= maxAliquotaRiepilogo && MyTotals[1, j1] >= Math.Abs(dbSommaImponibileIVA))
                    {
                        maxAliquotaRiepilogo = MyTotals[0, j1];
                        indiceMaxAliquotaIVa = j1;
                    }
                }

                if (indiceMaxAliquotaIVa == -1)
                {
                    for (j1 = 0; j1 < 10; j1++)
                    {
                        if (Math.Abs(MyTotals[1, j1]) >= Math.Abs(dbSommaImponibileIVA))
                        {
                            maxAliquotaRiepilogo = MyTotals[0, j1];
                            indiceMaxAliquotaIVa = j1;
                        }
                    }
                }

                var ivaMax = ctx.tabAliquoteIvas.Single(ci => ci.Codice == MyTotalsCodiceIva[indiceMaxAliquotaIVa]);
                dl.AliquotaIVA = (decimal)ivaMax.AliquotaIva;

                // The gap is taken out of VAT at the chosen rate: a gap of 1.22 at 22% gives a
                // 1.00 line whose 0.22 tax closes it.
                decimal dbArrotondamentoFix = Math.Round((sommaConIVA - (dbMySommaImponibileIVA + dbMySommaImposta)) / (1 + dl.AliquotaIVA / 100), 2, MidpointRounding.AwayFromZero);

                dl.PrezzoUnitario = dbArrotondamentoFix;
                dl.PrezzoTotale = dbArrotondamentoFix;

                if (!string.IsNullOrEmpty(ivaMax.Natura))
                {
                    dl.Natura = ivaMax.Natura;
                }

                string esigIva = ivaMax.IdTipoAliquota == 5 ? "S" : "I";

                // A fix that rounds to zero adds no line and does not consume a line number.
                if (dbArrotondamentoFix != 0)
                {
                    AddLinea(ref numeroLinea, dl, fattura, riepilogo, null, esigIva, ivaMax.Descrizione);
                    CalculateTotals(MyTotalsCodiceIva[indiceMaxAliquotaIVa], dl.AliquotaIVA, dbArrotondamentoFix, Math.Round((dbArrotondamentoFix * dl.AliquotaIVA) / 100, 2, MidpointRounding.AwayFromZero), MyTotals, MyTotalsCodiceIva);
                }
            }

            // A second pass recomputes the sums including the first rounding line. Its line uses
            // the slot chosen in the first pass; when the first pass did not run the index is
            // still 0, the first slot.
            dbMySommaImponibileIVA = 0;
            dbMySommaImposta = 0;

            for (j1 = 0; j1 < 10; j1++)
            {
                dbMySommaImponibileIVA += MyTotals[1, j1];
                dbMySommaImposta += Math.Round(MyTotals[1, j1] * MyTotals[0, j1] / 100, 2, MidpointRounding.AwayFromZero);
            }

            if (dbTestataFattura.SpeseBollo > 0 && !bInserisciSpeseBolloInCorpoFattura)
                dbMySommaImponibileIVA += (decimal)Math.Round(dbTestataFattura.SpeseBollo.Value, 2, MidpointRounding.AwayFromZero);

            decimal dbSommaImponibileIVA_itera2 = Math.Round(sommaConIVA - (dbMySommaImponibileIVA + dbMySommaImposta), 2, MidpointRounding.AwayFromZero);

            if (_usaCalcoloPrecisioneEstesa ? Math.Abs(dbSommaImponibileIVA_itera2) >= 0.01M : Math.Abs(dbSommaImponibileIVA_itera2) > 0.01M)
            {
                DettaglioLinee dl = new DettaglioLinee
                {
                    NumeroLinea = numeroLinea,
                    Descrizione = "Arrotondamento su scorporo IVA",
                    Quantita = iQtaDefaultIncaseOfError
                };

                var ivaMax = ctx.tabAliquoteIvas.Single(ci => ci.Codice == MyTotalsCodiceIva[indiceMaxAliquotaIVa]);
                dl.AliquotaIVA = (decimal)ivaMax.AliquotaIva;

                decimal dbArrotondamentoFix = Math.Round((sommaConIVA - (dbMySommaImponibileIVA + dbMySommaImposta)) / (1 + dl.AliquotaIVA / 100), 2, MidpointRounding.AwayFromZero);

                dl.PrezzoUnitario = dbArrotondamentoFix;
                dl.PrezzoTotale = dbArrotondamentoFix;

                if (!string.IsNullOrEmpty(ivaMax.Natura))
                {
                    dl.Natura = ivaMax.Natura;
                }

                string esigIva = ivaMax.IdTipoAliquota == 5 ? "S" : "I";

                if (dbArrotondamentoFix != 0)
                {
                    AddLinea(ref numeroLinea, dl, fattura, riepilogo, null, esigIva, ivaMax.Descrizione);
                    CalculateTotals(MyTotalsCodiceIva[indiceMaxAliquotaIVa], dl.AliquotaIVA, dbArrotondamentoFix, Math.Round((dbArrotondamentoFix * dl.AliquotaIVA) / 100, 2, MidpointRounding.AwayFromZero), MyTotals, MyTotalsCodiceIva);
                }
            }
        }

        /// <summary>
        /// Builds one article line and returns the next line number. The EAN from BarCode is always
        /// listed; for non-PA customers the internal article code (or the dish code when IdArticolo
        /// is −100 with a positive idPietanza) is added too. Prices are then derived from the row
        /// so unit price, quantity, discounts and total agree, before the line and its totals are
        /// recorded.
        /// </summary>
        private int NuovaLineaArticolo(FatturaOrdinaria fattura, List<DatiRiepilogo> riepilogo, int numeroLinea,
            ORM.DataClassesDueDataContext ctx, bool dbCliente_isPubblicaAmministrazione, decimal[,] MyTotals, string[] MyTotalsCodiceIva, List<string> ListaDDT,
            tabDettaglioFatture riga, bool bAggiungiPrezzoUnitarioIvatoInAltriDatiGestionali, bool bForzaScontoInScontoMaggiorazione)
        {
            int iQtaDefaultIncaseOfError = 1;
            // Used to turn a negative quantity positive further down.
            int iMoltiplicatoreSegno = -1;

            int lineaCorrente = numeroLinea;

            var dettaglioLinee = new DettaglioLinee { NumeroLinea = lineaCorrente };
            dettaglioLinee.CodiceArticolo.Add(new global::FatturaElettronica.Ordinaria.FatturaElettronicaBody.DatiBeniServizi.CodiceArticolo { CodiceTipo = "EAN", CodiceValore = riga.BarCode });

            if (!dbCliente_isPubblicaAmministrazione)
            {
                string strCodiceArticolo = "";

                if (riga.IdArticolo == -100 && riga.idPietanza != null && riga.idPietanza > 0)
                    strCodiceArticolo = ctx.PIZ_tabPietanzes.Where(x => x.idPietanza == riga.idPietanza).Select(x => x.Codice).FirstOrDefault();
                else
                    strCodiceArticolo = ctx.tabArticolis.Where(x => x.idArticolo == riga.IdArticolo).Select(x => x.CodiceArticolo).FirstOrDefault();

                if (!string.IsNullOrEmpty(strCodiceArticolo))
                {
                    dettaglioLinee.CodiceArticolo.Add(new global::FatturaElettronica.Ordinaria.FatturaElettronicaBody.DatiBeniServizi.CodiceArticolo { CodiceTipo = "Codice", CodiceValore = CleanText(strCodiceArticolo) });
                }

            }

            // A blank description becomes "_" so the line never goes out with an empty
            // description.
            dettaglioLinee.Descrizione = string.IsNullOrWhiteSpace(riga.Descrizione) ? "_" : CleanText(riga.Descrizione);
            if (dettaglioLinee.Descrizione == "") dettaglioLinee.Descrizione = "_";

            // Rows with tipoDocumentoFatturato 9 that point to a receipt get a SCONTRINO
            // reference, e.g. "Sc. 3-17 del …, Matr. …", when any receipt field is filled; the
            // number and date are set only when they parse.
            if (riga.tipoDocumentoFatturato == 9 && riga.idTestataDocumentoFatturato != null && riga.idTestataDocumentoFatturato > 0)
            {
                var scontrino = ctx.tabTestateScontrinis.Where(x => x.idTestata == riga.idTestataDocumentoFatturato).FirstOrDefault();

                if (scontrino != null)
                {
                    if ((!string.IsNullOrEmpty(scontrino.RT_numScontrino) && !string.IsNullOrWhiteSpace(scontrino.RT_numScontrino)) ||
                        (!string.IsNullOrEmpty(scontrino.RT_numChiusura) && !string.IsNullOrWhiteSpace(scontrino.RT_numChiusura)) ||
                        (!string.IsNullOrEmpty(scontrino.RT_matricolaFiscale) && !string.IsNullOrWhiteSpace(scontrino.RT_matricolaFiscale)) ||
                        (!string.IsNullOrEmpty(scontrino.RT_DataScontrino) && !string.IsNullOrWhiteSpace(scontrino.RT_DataScontrino)))
                    {
                        var piGest = new AltriDatiGestionali();
                        piGest.TipoDato = "SCONTRINO";
                        piGest.RiferimentoTesto = $"Sc. {scontrino.RT_numChiusura}-{scontrino.RT_numScontrino} del {scontrino.RT_DataScontrino}, Matr. {scontrino.RT_matricolaFiscale}";

                        if (int.TryParse(scontrino.RT_numScontrino, out int iNum))
                            piGest.RiferimentoNumero = iNum;

                        if (DateTime.TryParse(scontrino.RT_DataScontrino, out DateTime dt))
                            piGest.RiferimentoData = dt.Date;

                        dettaglioLinee.AltriDatiGestionali.Add(piGest);
                    }
                }
            }


            // Non-blank annotations are copied unchanged as a "Note Riga" entry.
            if (!string.IsNullOrEmpty(riga.Annotazioni) && !string.IsNullOrWhiteSpace(riga.Annotazioni))
            {
                dettaglioLinee.AltriDatiGestionali.Add(new global::FatturaElettronica.Ordinaria.FatturaElettronicaBody.DatiBeniServizi.AltriDatiGestionali
                {
                    TipoDato = "Note Riga",
                    RiferimentoTesto = riga.Annotazioni
                });
            }

            dettaglioLinee.Quantita = (decimal?)riga.Quantita2;
            dettaglioLinee.UnitaMisura = riga.UM2;
            dettaglioLinee.AliquotaIVA = (decimal)riga.AliquotaIva;

            //Caso in cui la quantità non sia stata valorizzata
            if (dettaglioLinee.Quantita == 0 || dettaglioLinee.Quantita == null)
            {
                // A zero or missing quantity becomes 1 with zero prices, so the line carries no
                // amount.
                dettaglioLinee.Quantita = iQtaDefaultIncaseOfError;
                dettaglioLinee.PrezzoUnitario = 0;
                dettaglioLinee.PrezzoTotale = 0;
            }
            else
            {
                //Ripristino info sconti se presenti
                var sconti = new List<decimal>();
                // The four discount percentages are rebuilt as SC for positive and MG for negative
                // values, each rounded to 2 decimals; zero discounts are left out.
                sconti.Add((decimal)riga.Sconto1.GetValueOrDefault());
                sconti.Add((decimal)riga.Sconto2.GetValueOrDefault());
                sconti.Add((decimal)riga.Sconto3.GetValueOrDefault());
                sconti.Add((decimal)riga.Sconto4.GetValueOrDefault());

                if (sconti.Any(x => x != 0))
                {
                    dettaglioLinee.PrezzoUnitario = (decimal)riga.PrezzoVenditaNettoIva.GetValueOrDefault();
                    foreach (var sconto in sconti)
                    {
                        if (sconto != 0)
                            dettaglioLinee.ScontoMaggiorazione.Add(new global::FatturaElettronica.Common.ScontoMaggiorazione
                            {
                                Tipo = sconto < 0 ? "MG" : "SC",
                                Percentuale = Math.Round(Math.Abs(sconto), 2, MidpointRounding.AwayFromZero)
                            });
                    }

                    // The total comes from the stored Imponibile; the recomputation below checks
                    // that unit price, quantity and percentages reproduce it.
                    dettaglioLinee.PrezzoTotale = Math.Round((decimal)riga.Imponibile, 5, MidpointRounding.AwayFromZero);

                    // Applies the discounts in sequence: price 10, quantity 3 and discounts 10 and
                    // 5 give 30 × 0.90 × 0.95 = 25.65; if Imponibile is 25.65 the percentages are
                    // kept as they are.
                    decimal importoConScontoFattura = dettaglioLinee.PrezzoUnitario * (decimal)dettaglioLinee.Quantita;
                    importoConScontoFattura = importoConScontoFattura * (1 - (Math.Round((decimal)riga.Sconto1.GetValueOrDefault(), 2) / 100));
                    importoConScontoFattura = importoConScontoFattura * (1 - (Math.Round((decimal)riga.Sconto2.GetValueOrDefault(), 2) / 100));
                    importoConScontoFattura = importoConScontoFattura * (1 - (Math.Round((decimal)riga.Sconto3.GetValueOrDefault(), 2) / 100));
                    importoConScontoFattura = importoConScontoFattura * (1 - (Math.Round((decimal)riga.Sconto4.GetValueOrDefault(), 2) / 100));

                    importoConScontoFattura = Math.Round(importoConScontoFattura, 5, MidpointRounding.AwayFromZero);

                    if (Math.Round(importoConScontoFattura, 5, MidpointRounding.AwayFromZero) != Math.Round(dettaglioLinee.PrezzoTotale, 5, MidpointRounding.AwayFromZero))
                    {
                        // Se il parametro è abilitato forza la combinazione sconto + prezzo unitario a risultare coerente con il prezzo finale
                        if (bForzaScontoInScontoMaggiorazione)
                        {
                            // Forced mode replaces the percentages with one per-unit amount
                            // discount, using the fewest decimals (2 to 7) that reproduce the
                            // total at 2 decimals. Price 10, quantity 3, total 25.64: 1.45 gives
                            // 25.65, 1.453 gives 25.641 → 25.64, so SC 1.453; with no match the
                            // 8-decimal value is kept.
                            decimal qtyCalc = dettaglioLinee.Quantita.GetValueOrDefault(1);
                            decimal UnitaDecimale = dettaglioLinee.PrezzoTotale / qtyCalc;
                            decimal scVal = dettaglioLinee.PrezzoUnitario - UnitaDecimale;

                            decimal sValTemp = Math.Round(scVal, 8, MidpointRounding.AwayFromZero);

                            for (int iScVal = 2; iScVal < 8; iScVal++)
                            {
                                decimal sValTestRounded = Math.Round(scVal, iScVal, MidpointRounding.AwayFromZero);
                                if (Math.Round(((dettaglioLinee.PrezzoUnitario - sValTestRounded) * qtyCalc), 2, MidpointRounding.AwayFromZero) == Math.Round(dettaglioLinee.PrezzoTotale, 2, MidpointRounding.AwayFromZero))
                                {
                                    sValTemp = sValTestRounded;
                                    break;
                                }

                            }
                            dettaglioLinee.ScontoMaggiorazione.Clear();
                            dettaglioLinee.ScontoMaggiorazione.Add(new global::FatturaElettronica.Common.ScontoMaggiorazione
                            {
                                Tipo = sValTemp >= 0 ? "SC" : "MG",
                                Importo = Math.Abs(sValTemp)
                            });

                        }
                        else
                        {
                            // Arrotondo il prezzo unitario per dare coerenza alla fattura
                            dettaglioLinee.PrezzoUnitario = Math.Round((((decimal)riga.Imponibile) / dettaglioLinee.Quantita) ?? default(decimal), 5, MidpointRounding.AwayFromZero);
                            // Without forcing, the unit price is recomputed from Imponibile so
                            // that unit price times quantity gives the total, first at 5 decimals
                            // and, if that misses, at 8.
                            dettaglioLinee.PrezzoTotale = Math.Round((decimal)riga.Imponibile, _usaCalcoloPrecisioneEstesa ? 2 : 5, MidpointRounding.AwayFromZero);

                            if (Math.Round(dettaglioLinee.PrezzoUnitario * (decimal)dettaglioLinee.Quantita, 5, MidpointRounding.AwayFromZero) != Math.Round(dettaglioLinee.PrezzoTotale, 5, MidpointRounding.AwayFromZero))
                            {
                                dettaglioLinee.PrezzoUnitario = Math.Round((((decimal)riga.Imponibile) / dettaglioLinee.Quantita) ?? default(decimal), 8, MidpointRounding.AwayFromZero);
                            }

                            // The percentages are removed from the line and kept only as text
                            // entries ("Sconto 1", …), so they no longer change the computed
                            // amount.
                            dettaglioLinee.ScontoMaggiorazione.Clear();
                            int indice = 0;
                            foreach (var sconto in sconti)
                            {
                                indice += 1;
                                if (sconto != 0)
                                    dettaglioLinee.AltriDatiGestionali.Add(new global::FatturaElettronica.Ordinaria.FatturaElettronicaBody.DatiBeniServizi.AltriDatiGestionali
                                    {
                                        TipoDato = $"Sconto {indice}",
                                        RiferimentoTesto = $"Sconto {sconto}%"
                                    });
                            }
                        }
                    }
                }
                else
                {
                    // Extended mode takes the VAT out of the gross row total: 12.20 at 22% for one
                    // unit gives 10.00000000 and a 10.00 total. Standard mode divides Imponibile
                    // by quantity: 10 over 3 gives 3.33333, whose product 9.99999 misses 10 and so
                    // is redone at 8 decimals.
                    if (_usaCalcoloPrecisioneEstesa)
                    {
                        dettaglioLinee.PrezzoUnitario = Math.Round(((decimal)riga.TotaleNettoSconto / (1 + dettaglioLinee.AliquotaIVA / 100)) / (dettaglioLinee.Quantita ?? 1), 8, MidpointRounding.AwayFromZero);
                        dettaglioLinee.PrezzoTotale = Math.Round(dettaglioLinee.PrezzoUnitario * (dettaglioLinee.Quantita ?? 1), 2, MidpointRounding.AwayFromZero);
                    }
                    else
                    {
                        dettaglioLinee.PrezzoUnitario = Math.Round((((decimal)riga.Imponibile) / dettaglioLinee.Quantita) ?? default(decimal), 5, MidpointRounding.AwayFromZero);
                        dettaglioLinee.PrezzoTotale = Math.Round((decimal)riga.Imponibile, 5, MidpointRounding.AwayFromZero);

                        if (Math.Round(dettaglioLinee.PrezzoUnitario * (decimal)dettaglioLinee.Quantita, 5, MidpointRounding.AwayFromZero) != Math.Round(dettaglioLinee.PrezzoTotale, 5, MidpointRounding.AwayFromZero))
                        {
                            dettaglioLinee.PrezzoUnitario = Math.Round((((decimal)riga.Imponibile) / dettaglioLinee.Quantita) ?? default(decimal), 8, MidpointRounding.AwayFromZero);
                        }
                    }
                }

            }

            // Caps the unit price at 8 decimals whichever branch set it.
            if (Math.Round(dettaglioLinee.PrezzoUnitario, 8, MidpointRounding.AwayFromZero) != dettaglioLinee.PrezzoUnitario)
            {
                dettaglioLinee.PrezzoUnitario = Math.Round(dettaglioLinee.PrezzoUnitario, 8, MidpointRounding.AwayFromZero);
            }

            // The row's VAT code must exist; it supplies the nature, the esigibilità and the text
            // used as summary reference for zero-rate lines.
            var dbIva = ctx.tabAliquoteIvas.FirstOrDefault(ci => ci.Codice == riga.CodiceIva);
            if (dbIva == null)
                throw new Exception("Codice iva non presente nel database: " + riga.CodiceIva);

            if (!string.IsNullOrEmpty(dbIva.Natura))
            {
                dettaglioLinee.Natura = dbIva.Natura;
            }

            string esigIva = dbIva.IdTipoAliquota == 5 ? "S" : "I";

            // A negative quantity is made positive while both prices become negative and amount
            // discounts swap SC and MG: quantity −2, unit 5, total −10 become 2, −5, −10.
            // Percentage discounts keep their type.
            if (dettaglioLinee.Quantita <= 0)
            {
                dettaglioLinee.Quantita = dettaglioLinee.Quantita * iMoltiplicatoreSegno;
                dettaglioLinee.PrezzoUnitario = Math.Abs(dettaglioLinee.PrezzoUnitario) * -1;
                dettaglioLinee.PrezzoTotale = Math.Abs(dettaglioLinee.PrezzoTotale) * -1;
                foreach (var sconto in dettaglioLinee.ScontoMaggiorazione)
                {
                    if (sconto.Importo != null)
                    {
                        sconto.Tipo = (sconto.Tipo == "SC") ? "MG" : "SC";
                    }
                }
            }

            // Adds the gross unit price (TotaleNettoSconto over the now positive quantity, 5
            // decimals) as PrzUnitIvt when the setting is on.
            if (bAggiungiPrezzoUnitarioIvatoInAltriDatiGestionali &&
                dettaglioLinee.Quantita != 0 &&
                riga.TotaleNettoSconto != null)
            {
                decimal puIvato = Math.Round((decimal)riga.TotaleNettoSconto / (dettaglioLinee.Quantita ?? 1), 5, MidpointRounding.AwayFromZero);
                dettaglioLinee.AltriDatiGestionali.Add(new global::FatturaElettronica.Ordinaria.FatturaElettronicaBody.DatiBeniServizi.AltriDatiGestionali
                {
                    TipoDato = "PrzUnitIvt",
                    RiferimentoNumero = puIvato
                });
            }

            // IndexOf returns −1 when the row cites no DDT or one removed as not found, and
            // AddLinea then links nothing.
            AddLinea(
                ref numeroLinea,
                dettaglioLinee,
                fattura,
                riepilogo,
                ListaDDT.IndexOf(riga.DocumentoRiferimento),
                esigIva,
                dbIva.Descrizione);

            // Extended mode feeds the totals with the line amount (total when discounts exist,
            // otherwise unit price times quantity) and 5-decimal tax; standard mode uses the row's
            // Imponibile, with tax computed in double and then converted.
            if (_usaCalcoloPrecisioneEstesa)
            {
                decimal lineaTotal = (dettaglioLinee.ScontoMaggiorazione != null && dettaglioLinee.ScontoMaggiorazione.Any())
                    ? dettaglioLinee.PrezzoTotale
                    : dettaglioLinee.PrezzoUnitario * (dettaglioLinee.Quantita ?? 1);
                CalculateTotals(riga.CodiceIva, (decimal)riga.AliquotaIva, lineaTotal,
                    Math.Round((lineaTotal * dettaglioLinee.AliquotaIVA / 100), 5, MidpointRounding.AwayFromZero), MyTotals, MyTotalsCodiceIva);
            }
            else
            {
                CalculateTotals(riga.CodiceIva, (decimal)riga.AliquotaIva, (decimal)riga.Imponibile,
                    (decimal)Math.Round(((double)riga.Imponibile * (double)riga.AliquotaIva / 100), 5, MidpointRounding.AwayFromZero), MyTotals, MyTotalsCodiceIva);
            }

            return numeroLinea;
        }

        private int NuovaLineaDescrittiva(FatturaOrdinaria fattura, List<DatiRiepilogo> riepilogo, int numeroLinea,
            ORM.DataClassesDueDataContext ctx, DatiGeneraliDocumento feBodyDatiDoc, EnmGestioneRigaDescrittiva gestioneRigaDescrittiva,
            IQueryable<tabDettaglioFatture> listaRighe, List<string> ListaDDT, tabDettaglioFatture riga)
        {
            int iQtaDefaultIncaseOfError = 1;

            // Despite its name, the rate is the rate of the first article row in Riga order, or 22
            // when there are none; its VAT code supplies the nature copied to descriptive lines.
            decimal maxIva = (decimal)(listaRighe.Where(x => x.BarCode != null).Select(x => x.AliquotaIva).FirstOrDefault() ?? 22);
            string codIvaPerMaxIva = listaRighe.Where(x => x.BarCode != null && (decimal)(x.AliquotaIva ?? 0) == maxIva).Select(x => x.CodiceIva).FirstOrDefault();
            string esenzioneIva = ctx.tabAliquoteIvas.Single(ci => ci.Codice == codIvaPerMaxIva).Natura;
            switch (gestioneRigaDescrittiva)
            {
                // In causale mode the description goes into the document causale and no line
                // number is used.
                case EnmGestioneRigaDescrittiva.Causale:
                    string strDescr = CleanText(riga.Descrizione);
                    if (string.IsNullOrEmpty(strDescr)) strDescr = "_";
                    feBodyDatiDoc.Causale.Add(strDescr);
                    break;
                // Adds a zero-quantity, zero-price line only when the description is non-blank.
                case EnmGestioneRigaDescrittiva.CorpoDocumentoQtaPrezzoZero:
                    var dettaglioLinee = new DettaglioLinee { NumeroLinea = numeroLinea, Descrizione = CleanText(riga.Descrizione), Quantita = 0, AliquotaIVA = maxIva, PrezzoUnitario = 0, PrezzoTotale = 0 };

                    if (string.IsNullOrEmpty(dettaglioLinee.Descrizione))
                        dettaglioLinee.Descrizione = "_";

                    if (!string.IsNullOrEmpty(esenzioneIva))
                    {
                        dettaglioLinee.Natura = esenzioneIva;
                    }

                    if (!string.IsNullOrEmpty(riga.Descrizione) && !string.IsNullOrWhiteSpace(riga.Descrizione))
                    {
                        AddLinea(ref numeroLinea, dettaglioLinee, fattura, riepilogo, ListaDDT.IndexOf(riga.DocumentoRiferimento), "I", "");
                    }

                    break;
                // Default mode: one unit "PZ" at zero price, again only for a non-blank
                // description. AddLinea still creates a summary with zero taxable amount if no
                // article shares its rate, nature and "I" esigibilità.
                default:

                    DettaglioLinee dettaglioLineeRD = new DettaglioLinee { NumeroLinea = numeroLinea, Descrizione = CleanText(riga.Descrizione), Quantita = iQtaDefaultIncaseOfError, UnitaMisura = "PZ", AliquotaIVA = maxIva, PrezzoUnitario = 0, PrezzoTotale = 0 };

                    if (string.IsNullOrEmpty(dettaglioLineeRD.Descrizione))
                        dettaglioLineeRD.Descrizione = "_";

                    if (!string.IsNullOrEmpty(esenzioneIva))
                    {
                        dettaglioLineeRD.Natura = esenzioneIva;
                    }

                    if (!string.IsNullOrEmpty(riga.Descrizione) && !string.IsNullOrWhiteSpace(riga.Descrizione))
                    {
                        AddLinea(ref numeroLinea, dettaglioLineeRD, fattura, riepilogo, ListaDDT.IndexOf(riga.DocumentoRiferimento), "I", "");
                    }

                    break;
            }

            return numeroLinea;
        }

        /// <summary>
        /// Adds to the slot with the same rate, or claims the first free slot. Rates 22, 10, 22
        /// fill slot 0 with 22 and slot 1 with 10. The VAT code is overwritten by the latest call.
        /// With more than 10 distinct rates the loop ends without storing the amount.
        /// </summary>
        private void CalculateTotals(string CodiceIva, decimal AliquotaIva, decimal Imponibile, decimal Imposta, decimal[,] MyTotals, string[] MyTotalsCodiceIva)
        {
            int myDecimalRounding = 6;

            // Amounts are stored to 5 decimals in extended mode and 6 otherwise.
            if (_usaCalcoloPrecisioneEstesa)
                myDecimalRounding = 5;
            for (int j = 0; j < 10; j++)
            {
                if (AliquotaIva == MyTotals[0, j])
                {
                    MyTotals[1, j] = MyTotals[1, j] + Math.Round(Imponibile, myDecimalRounding, MidpointRounding.AwayFromZero);
                    MyTotals[2, j] = MyTotals[2, j] + Math.Round(Imposta, myDecimalRounding, MidpointRounding.AwayFromZero);
                    MyTotalsCodiceIva[j] = CodiceIva;
                    return;
                }
                else
                if (MyTotals[0, j] == -1)
                {
                    MyTotals[0, j] = AliquotaIva;
                    MyTotals[1, j] = MyTotals[1, j] + Math.Round(Imponibile, myDecimalRounding, MidpointRounding.AwayFromZero);
                    MyTotals[2, j] = MyTotals[2, j] + Math.Round(Imposta, myDecimalRounding, MidpointRounding.AwayFromZero);
                    MyTotalsCodiceIva[j] = CodiceIva;
                    return;
                }
            }
        }

        /// <summary>
        /// Appends the line, then adds its amount to the summary matching rate, nature, esigibilità
        /// and normative reference, creating one when none matches. The caller must have set
        /// NumeroLinea from the same counter that is incremented here, and that value is the one
        /// recorded on the DDT.
        /// </summary>
        private void AddLinea(ref int numeroRiga, DettaglioLinee dettagliLinea, FatturaOrdinaria fatturaToAdd,
            List<DatiRiepilogo> datiRiepilogos, int? IndiceDDTRif, string esigibilita, string rifNormativo)
        {
            fatturaToAdd.FatturaElettronicaBody[0].DatiBeniServizi.DettaglioLinee.Add(dettagliLinea);

            // The reference text only counts for zero-rate lines, so all 22% lines share one
            // summary whatever their VAT code description.
            string sRifNorm = dettagliLinea.AliquotaIVA == 0 ? CleanText(rifNormativo) : "";
            var datiRiepilogo = datiRiepilogos.SingleOrDefault(ci =>
                ci.AliquotaIVA == dettagliLinea.AliquotaIVA &&
                ci.Natura == dettagliLinea.Natura &&
                ci.EsigibilitaIVA == esigibilita &&
                ci.RiferimentoNormativo == sRifNorm
            );

            if (datiRiepilogo == null)
            {
                datiRiepilogo = new DatiRiepilogo
                {
                    AliquotaIVA = dettagliLinea.AliquotaIVA,
                    Natura = dettagliLinea.Natura,
                    ImponibileImporto = 0,
                    EsigibilitaIVA = esigibilita,
                    RiferimentoNormativo = (dettagliLinea.AliquotaIVA != 0) ? "" : CleanText(rifNormativo)
                };

                datiRiepilogos.Add(datiRiepilogo);
            }

            // The taxable amount is accumulated to 5 decimals; FatturaElettronica rounds it to 2
            // afterwards.
            if (_usaCalcoloPrecisioneEstesa)
            {
                decimal lineaTotal = (dettagliLinea.ScontoMaggiorazione != null && dettagliLinea.ScontoMaggiorazione.Any())
                    ? dettagliLinea.PrezzoTotale
                    : dettagliLinea.PrezzoUnitario * (dettagliLinea.Quantita ?? 1);
                datiRiepilogo.ImponibileImporto = Math.Round(datiRiepilogo.ImponibileImporto + lineaTotal, 5, MidpointRounding.AwayFromZero);
            }
            else
            {
                datiRiepilogo.ImponibileImporto = Math.Round(datiRiepilogo.ImponibileImporto + dettagliLinea.PrezzoTotale, 5, MidpointRounding.AwayFromZero);
            }

            // Records the current line number on the linked DDT; the index must match DatiDDT as
            // kept by ElaborazioneCorpoFattura.
            if (IndiceDDTRif != null && IndiceDDTRif != -1)
            {
                fatturaToAdd.FatturaElettronicaBody[0].DatiGenerali.DatiDDT[(int)IndiceDDTRif].RiferimentoNumeroLinea.Add(numeroRiga);
            }

            numeroRiga = numeroRiga + 1;
        }

        /// <summary>
        /// Returns a fixed normative text for natures N1–N7 when the rate is zero, an empty string
        /// for non-zero rates or other natures, and cleans the text with CleanText.
        /// </summary>
        private static string GetRiferimentoNormativo(decimal aliquotaIVA, string natura)
        {
            string rifNorm = "";
            if (aliquotaIVA != 0)
                return rifNorm;

            switch (natura.ToUpper())
            {
                case "N1":
                    rifNorm = "Operazioni escluse ex art.1 (Art. 15 DL633/72)";
                    break;
                case "N2":
                    rifNorm = "Operazioni non soggette – Fuori campo IVA (Art. 2-3-4-5 DL633/72 – Escluso Art. 26 DL633/72);";
                    break;
                case "N3":
                    rifNorm = "Operazioni non imponibili – Dich d'intento all'esportazione (art.8 l.C–DPR633/72 e succ. modifiche)";
                    break;
                case "N4":
                    rifNorm = "Operazioni esenti (Art.10 dl 633/72)";
                    break;
                case "N5":
                    rifNorm = "Operazioni a regime del margine / IVA non esposta in fattura–Regimi base da base (Art.74 Editoria)";
                    break;
                case "N6":
                    rifNorm = "Inversione contabile";
                    break;
                case "N7":
                    rifNorm = "IVA ass.in altro statoUE exart.40c3e4 art.41c1 L.b,DL331/93;exart.7-L.f,g,DPR633/72art.74DPR633/72";
                    break;
            }

            rifNorm = CleanText(rifNorm);

            return rifNorm;
        }

        /// <summary>
        /// Reads one "Fattura Elettronica" extra-data value for a customer. A count query runs
        /// first and an empty string is returned when it is zero; otherwise the value from the last
        /// row read is returned after CleanText. Each call opens its own connection.
        /// </summary>
        private string GetDatoUlterioreCliente(int idCliente, string CodiceCampo)
        {
            using (var src = new SqlConnection() { ConnectionString = _connectionString })
            {
                if (src.State == System.Data.ConnectionState.Closed)
                    src.Open();

                string strQRY = "";

                int? countExists = 0;

                using (SqlCommand comm = src.CreateCommand())
                {
                    // Both queries use parameters for the customer id and field name; a null field
                    // name is sent as an empty string.
                    strQRY = "SELECT count(1) FROM W_DATIULTERIORI  WHERE Gruppo='Fattura Elettronica' and idRiferimento=@idRiferimento and campo=@campo";
                    comm.CommandType = System.Data.CommandType.Text;
                    comm.CommandText = strQRY;
                    comm.Parameters.AddWithValue("@idRiferimento", idCliente);
                    comm.Parameters.AddWithValue("@campo", CodiceCampo ?? "");
                    countExists = comm.ExecuteScalar() as int?;
                }



                if (countExists == 0)
                    return "";
                else
                {
                    using (SqlCommand comm = src.CreateCommand())
                    {
                        strQRY = "SELECT Valore FROM W_DATIULTERIORI  WHERE Gruppo='Fattura Elettronica' and idRiferimento=@idRiferimento and campo=@campo";
                        comm.CommandType = System.Data.CommandType.Text;
                        comm.CommandText = strQRY;
                        comm.Parameters.AddWithValue("@idRiferimento", idCliente);
                        comm.Parameters.AddWithValue("@campo", CodiceCampo ?? "");
                        SqlDataReader reader = comm.ExecuteReader();
                        string strRetVal = "";

                        while (reader.Read())
                        {
                            strRetVal = reader["Valore"] as string;
                        }

                        if (string.IsNullOrEmpty(strRetVal))
                            return "";
                        else
                            return CleanText(strRetVal);
                    }
                }
            }
        }

        /// <summary>
        /// The count on W_SCHEMA_CAMPI_2 checks that the optional modalitaPagamentoSDI column is
        /// registered before it is selected, so databases without it return an empty string instead
        /// of failing the query. The value is returned uncleaned; FatturaElettronica cleans it
        /// after use.
        /// </summary>
        private string GetModalitaDiPagamentoPersonalizzata(int idModalitaPagamento)
        {
            using (var src = new SqlConnection() { ConnectionString = _connectionString })
            {
                if (src.State == System.Data.ConnectionState.Closed)
                    src.Open();

                string strQRY = "";

                int? countExists = 0;

                using (SqlCommand comm = src.CreateCommand())
                {
                    strQRY = "SELECT count(1) FROM W_SCHEMA_CAMPI_2  WHERE tablename = 'tabtipologiapagamenti' and columnname = 'modalitaPagamentoSDI'";
                    comm.CommandType = System.Data.CommandType.Text;
                    comm.CommandText = strQRY;
                    countExists = comm.ExecuteScalar() as int?;
                }



                if (countExists == 0)
                    return "";
                else
                {
                    using (SqlCommand comm = src.CreateCommand())
                    {
                        strQRY = "SELECT modalitaPagamentoSDI FROM tabtipologiapagamenti  WHERE id = @id";
                        comm.CommandType = System.Data.CommandType.Text;
                        comm.CommandText = strQRY;
                        comm.Parameters.AddWithValue("@id", idModalitaPagamento);
                        SqlDataReader reader = comm.ExecuteReader();
                        string strRetVal = "";

                        while (reader.Read())
                        {
                            strRetVal = reader["modalitaPagamentoSDI"] as string;
                        }

                        if (string.IsNullOrEmpty(strRetVal))
                            return "";
                        else
                            return strRetVal;
                    }
                }
            }
        }

        /// <summary>
        /// Same registration check for the optional EndPointId column of tabTestateFatture; an
        /// empty string means no value or no column.
        /// </summary>
        private string GetEndPointIdFattura(int idTestataFattura)
        {
            using (var src = new SqlConnection() { ConnectionString = _connectionString })
            {
                if (src.State == System.Data.ConnectionState.Closed)
                    src.Open();

                string strQRY = "";

                int? countExists = 0;

                using (SqlCommand comm = src.CreateCommand())
                {
                    strQRY = "SELECT count(1) FROM W_SCHEMA_CAMPI_2  WHERE tablename = 'tabTestateFatture' and columnname = 'EndPointId'";
                    comm.CommandType = System.Data.CommandType.Text;
                    comm.CommandText = strQRY;
                    countExists = comm.ExecuteScalar() as int?;
                }



                if (countExists == 0)
                    return "";
                else
                {
                    using (SqlCommand comm = src.CreateCommand())
                    {
                        strQRY = "SELECT EndPointId FROM tabTestateFatture WHERE idTestata = @idTestata";
                        comm.CommandType = System.Data.CommandType.Text;
                        comm.CommandText = strQRY;
                        comm.Parameters.AddWithValue("@idTestata", idTestataFattura);
                        SqlDataReader reader = comm.ExecuteReader();
                        string strRetVal = "";

                        while (reader.Read())
                        {
                            strRetVal = reader["EndPointId"] as string;
                        }

                        if (string.IsNullOrEmpty(strRetVal))
                            return "";
                        else
                            return strRetVal;
                    }
                }
            }
        }

        /// <summary>
        /// Recupera i dati per i doc collegati
        /// </summary>
        /// <param name="idTestataFattura"></param>
        /// <param name="cig"></param>
        /// <param name="cup"></param>
        /// <param name="numeroDoc"></param>
        /// <param name="dataDoc"></param>
        /// <param name="endPointId"></param>
        private void GetDatiFattureCollegate(int idTestataFattura, ref string cig, ref string cup, ref string numeroDoc, ref string dataDoc, ref string endPointId)
        {
            using (var src = new SqlConnection() { ConnectionString = _connectionString })
            {
                if (src.State == System.Data.ConnectionState.Closed)
                    src.Open();

                string strQRY = "";

                int? countExists = 0;

                using (SqlCommand comm = src.CreateCommand())
                {
                    strQRY = "SELECT count(1) FROM W_SCHEMA_CAMPI_2  WHERE tablename = 'tabTestateFatture' and columnname IN ('FattColl_CIG','FattColl_CUP','FattColl_Numero','FattColl_Data','FattColl_EndPointId')";
                    comm.CommandType = System.Data.CommandType.Text;
                    comm.CommandText = strQRY;
                    countExists = comm.ExecuteScalar() as int?;
                }



                if (countExists == 0)
                    return;
                else
                {
                    using (SqlCommand comm = src.CreateCommand())
                    {
                        strQRY = "SELECT FattColl_CIG,FattColl_CUP,FattColl_Numero,FattColl_Data,FattColl_EndPointId FROM tabTestateFatture WHERE idTestata = @idTestata";
                        comm.CommandType = System.Data.CommandType.Text;
                        comm.CommandText = strQRY;
                        comm.Parameters.AddWithValue("@idTestata", idTestataFattura);
                        SqlDataReader reader = comm.ExecuteReader();


                        while (reader.Read())
                        {
                            cig = string.IsNullOrEmpty(reader["FattColl_CIG"] as string) ? "" : reader["FattColl_CIG"] as string;
                            cup = string.IsNullOrEmpty(reader["FattColl_CUP"] as string) ? "" : reader["FattColl_CUP"] as string;
                            numeroDoc = string.IsNullOrEmpty(reader["FattColl_Numero"] as string) ? "" : reader["FattColl_Numero"] as string;
                            dataDoc = string.IsNullOrEmpty(reader["FattColl_Data"] as string) ? "" : reader["FattColl_Data"] as string;
                            endPointId = string.IsNullOrEmpty(reader["FattColl_EndPointId"] as string) ? "" : reader["FattColl_EndPointId"] as string;
                        }

                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Recupera la path di export delle fatture
        /// </summary>
        /// <param name="strBollettario"></param>
        /// <returns></returns>
        private string GetPathExportFattureXMLDelBollettario(string strBollettario)
        {
            using (var src = new SqlConnection() { ConnectionString = _connectionString })
            {
                if (src.State == System.Data.ConnectionState.Closed)
                    src.Open();

                string strQRY = "";

                int? countExists = 0;

                using (SqlCommand comm = src.CreateCommand())
                {
                    strQRY = "SELECT count(1) FROM W_SCHEMA_CAMPI_2  WHERE tablename = 'tabBollettari' and columnname = 'PathExportFattureXML'";
                    comm.CommandType = System.Data.CommandType.Text;
                    comm.CommandText = strQRY;
                    countExists = comm.ExecuteScalar() as int?;
                }



                if (countExists == 0)
                    return "";
                else
                {
                    using (SqlCommand comm = src.CreateCommand())
                    {
                        strQRY = "SELECT PathExportFattureXML FROM tabBollettari WHERE Bollettario = @bollettario";
                        comm.CommandType = System.Data.CommandType.Text;
                        comm.CommandText = strQRY;
                        comm.Parameters.AddWithValue("@bollettario", strBollettario ?? "");
                        SqlDataReader reader = comm.ExecuteReader();
                        string strRetVal = "";

                        while (reader.Read())
                        {
                            strRetVal = reader["PathExportFattureXML"] as string;
                        }

                        if (string.IsNullOrEmpty(strRetVal))
                            return "";
                        else
                            return strRetVal;
                    }
                }
            }
        }

        /// <summary>
        /// Makes text fit the characters the invoice accepts: blank becomes "", "€" becomes "E",
        /// the unit separator becomes a space, and any character that is not whitespace, a Unicode
        /// word character or listed punctuation becomes a space. "A&lt;B&gt;" turns into "A B ".
        /// Text is neither trimmed nor collapsed.
        /// </summary>
        private static string CleanText(string descrizione)
        {
            if (string.IsNullOrWhiteSpace(descrizione))
                descrizione = "";

            // Sostituzioni specifiche
            descrizione = descrizione.Replace("€", "E");      // simbolo euro
            descrizione = descrizione.Replace((char)31, ' '); // separatore di unità logica

            // Conversione manuale a tutti gli spazi
            descrizione = Regex.Replace(descrizione, @"[^\s\w\.\°\;\+\-\\\/\[\]:\*\,\(\)@&']", " ", RegexOptions.None);

            return descrizione;
        }

        private static string NormalizzaCodiceFiscale(string codiceFiscale)
        {
            // Removes whitespace, control and format characters and uppercases with the invariant
            // culture: " it 0123\t" becomes "IT0123". Null becomes an empty string.
            return Regex.Replace(codiceFiscale ?? "", @"[\s\p{Cc}\p{Cf}]+", "").ToUpperInvariant();
        }

        private static string NormalizzaPartitaIva(string partitaIva)
        {
            string codice = NormalizzaCodiceFiscale(partitaIva);
            // Any value that starts with "IT" after normalization loses those two letters: "it
            // 12345678901" becomes "12345678901".
            return codice.StartsWith("IT") ? codice.Substring(2) : codice;
        }

        /// <summary>
        /// Controlli di formato sui codici fiscali italiani presenti in fattura, in aggiunta a quelli
        /// proposti dalla validazione standard FatturaElettronica.
        /// </summary>
        internal static List<ValidationFailure> ControllaIdentificativiItaliani(FatturaOrdinaria fattura)
        {
            // Checks added to library validation: an Italian transmitter must have 11 digits or 16
            // uppercase alphanumerics, and any Italian IdFiscaleIVA of supplier, buyer or
            // intermediary must have exactly 11 digits. A missing header gives an empty list.
            // Failures carry the class's error codes so callers can tell them apart.
            List<ValidationFailure> errori = new List<ValidationFailure>();

            var header = fattura?.FatturaElettronicaHeader;
            if (header == null)
            {
                return errori;
            }

            var trasmittente = header.DatiTrasmissione?.IdTrasmittente;

            // "12345678901" and a 16-character code pass; a 10-digit value or one with lowercase
            // letters fails.
            if (trasmittente != null && trasmittente.IdPaese == "IT" && !string.IsNullOrEmpty(trasmittente.IdCodice) && !Regex.IsMatch(trasmittente.IdCodice, "^([0-9]{11}|[A-Z0-9]{16})$"))
            {
                errori.Add(new ValidationFailure("FatturaElettronicaHeader.DatiTrasmissione.IdTrasmittente.IdCodice",
                    "il codice del trasmittente non e' un codice fiscale o una partita IVA italiana validi",
                    trasmittente.IdCodice)
                {
                    ErrorCode = CodiceTrasmittenteItaliano
                });
            }

            ControllaPartitaIvaItaliana(header.CedentePrestatore?.DatiAnagrafici?.IdFiscaleIVA, "FatturaElettronicaHeader.CedentePrestatore.DatiAnagrafici.IdFiscaleIVA.IdCodice", errori);
            ControllaPartitaIvaItaliana(header.CessionarioCommittente?.DatiAnagrafici?.IdFiscaleIVA, "FatturaElettronicaHeader.CessionarioCommittente.DatiAnagrafici.IdFiscaleIVA.IdCodice", errori);
            ControllaPartitaIvaItaliana(header.TerzoIntermediarioOSoggettoEmittente?.DatiAnagrafici?.IdFiscaleIVA, "FatturaElettronicaHeader.TerzoIntermediarioOSoggettoEmittente.DatiAnagrafici.IdFiscaleIVA.IdCodice", errori);

            return errori;
        }

        private static void ControllaPartitaIvaItaliana(global::FatturaElettronica.Common.IdFiscaleIVA id, string percorso, List<ValidationFailure> errori)
        {
            // Non-Italian, missing or empty identifiers are skipped, so a foreign placeholder such
            // as "OO 99999999999" is never checked here.
            if (id == null || id.IdPaese != "IT" || string.IsNullOrEmpty(id.IdCodice))
            {
                return;
            }

            if (!Regex.IsMatch(id.IdCodice, "^[0-9]{11}$"))
            {
                errori.Add(new ValidationFailure(percorso, "la partita IVA italiana deve avere esattamente 11 cifre", id.IdCodice)
                {
                    ErrorCode = CodicePartitaIvaItaliana
                });
            }
        }

        /// <summary>
        /// Cleans first, then cuts to the first maxLenght characters, so the limit applies to the
        /// cleaned text.
        /// </summary>
        private static string CleanText(string descrizione, int maxLenght)
        {
            descrizione = CleanText(descrizione);
            if (descrizione.Length > maxLenght)
                descrizione = descrizione.Substring(0, maxLenght);

            return descrizione;
        }

        /// <summary>
        /// Same cleaning as CleanText except that '#' is kept, so an endpoint id containing it
        /// passes through unchanged.
        /// </summary>
        private static string CleanTextEndPointId(string descrizione)
        {
            if (string.IsNullOrWhiteSpace(descrizione))
                descrizione = "";

            // Sostituzioni specifiche
            descrizione = descrizione.Replace("€", "E");      // simbolo euro
            descrizione = descrizione.Replace((char)31, ' '); // separatore di unità logica

            // Conversione manuale a tutti gli spazi
            descrizione = Regex.Replace(descrizione, @"[^\s\w\.\°\;\#\+\-\\\/\[\]:\*\,\(\)@&']", " ", RegexOptions.None);

            return descrizione;
        }

        /// <summary>
        /// Maps internal payment type ids 1–10 to SDI payment modes, with several ids sharing MP01;
        /// only MP05 makes FatturaElettronica attach the IBAN. Ids missing here fail unless the
        /// payment type has its own custom SDI mode.
        /// </summary>
        private static readonly Dictionary<int, string> TranscodificaModalitaPagamento = new Dictionary<int, string>
        {
            {1,"MP12"},
            {2,"MP05"},
            {3,"MP01"},
            {4,"MP02"},
            {5,"MP01"},
            {6,"MP01"},
            {7,"MP01"},
            {8,"MP01"},
            {9,"MP09"},
            {10,"MP13"},
        };
    }
}
