/*
 * Exposes the program's electronic-invoice operations to COM clients. It downloads received
 * invoices from a web portal into XML files with HTML previews, and imports those XML files into
 * the accounting database. It also generates, exports and sends issued invoices, and returns send
 * outcomes and credit counters as Vb6Collection objects. Almost every entry point first passes
 * Util.CheckFeStatus; the download and send paths also look up the requesting VAT number in SQL
 * Server and ask ControlloCrediti whether to proceed. Portal traffic goes through a
 * ZalbeZo.Gestione2CSolution built per call from the caller's credentials, and the only shared
 * state is a static cache of compiled XSLT stylesheets used by CreaHtmlFatturaPassiva.
 */
using LanraTec.ServiceReferenceInvoices;
using DueImportXMLPrimaNota;
using FatturaElettronica;
using ImportFatturePassiveGUI;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Xsl;
using System.Security.Policy;
using System.Security;
using System.Security.Permissions;
using System.Runtime.InteropServices;

namespace LanraTec
{
    /// <summary>
    /// The ProgId, Guid and AutoDispatch class interface let late-bound COM clients create this
    /// class by name and call its public methods through IDispatch; instance methods keep nothing
    /// between calls, each opening its own connections and portal client.
    /// </summary>
    [ProgId("LanraTec.ComInterface")]
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    [Guid("415D0AB9-3C9F-43F4-BB5C-C052233EF270")]
    [ComVisible(true)]
    public class ComInterface
    {
        #region EXPORTED
        /// <summary>
        /// Returns true only when at least one invoice file was newly written, and false when the
        /// framework check fails or the credit check refuses; it throws when the portal list cannot
        /// be read. PathFile is concatenated as is, so it must end with a backslash, and its Xml
        /// and Html subfolders must already exist or File.WriteAllBytes throws.
        /// </summary>
        public bool GetElencoFatturePassive(string connDBString, string User, string Password,string CodiceUfficio, 
                string PathFile, string PathFileXsl, int NumeroGiorniDiControllo)
        {

            if (!Util.CheckFeStatus()) return false;

            string partitaIvaDellaAzienda = GetPartitaIvaRichiedente(connDBString, User);
            // An empty VAT number from the lookup skips the credit check entirely, so the download
            // proceeds without an authorization answer.
            if (!string.IsNullOrEmpty(partitaIvaDellaAzienda)){
                var result = CheckCrediti(partitaIvaDellaAzienda, GetEmailAzienda(connDBString));
                if (!result.IsAuthorized)
                    return false;
            }

            // The GenerateFile object is discarded at once, so only what its constructor does with
            // the connection string matters here.
            new GenerateFile(connDBString);
            ZalbeZo.Gestione2CSolution gestione;
            ZalbeZo.ServiceReferenceFatturaPassiva.DatiFattura[] datiFatture;
            bool importate = false;
            gestione = new ZalbeZo.Gestione2CSolution(User, Password,"");
            try {
                datiFatture = gestione.GetFatturePassive(NumeroGiorniDiControllo);
            }
            catch (Exception e) {
                // The caught exception is dropped; callers see only this fixed message, whatever
                // the cause.
                throw new Exception(@"Errore accesso portale 2CSolutions. Verificare la connessione internet o le credenziali immesse.");
            }

            foreach (var d in datiFatture)
            {
                // The full invoice with its XML bytes is requested for every listed entry before
                // the name and existence checks, so invoices skipped below still cost one portal
                // call each.
                ZalbeZo.ServiceReferenceFatturaPassiva.Fattura fattura = gestione.GetFatturaPassiva(d.IdSdi);

                string partitaIvaMittenteFattura =  d.MittenteFattura.ToString();
                partitaIvaMittenteFattura = partitaIvaMittenteFattura.Replace("\"", "");
                // The name joins year, month and day without zero padding, then the sender with
                // double quotes removed, then the portal file name; month 3 and day 5 add "3" and
                // "5", so sender "IT01" and file "A.xml" make the name end in "35IT01A.xml" after
                // the year.
                string sNomeFile = d.DataSdi.Year.ToString() + d.DataSdi.Month.ToString();
                sNomeFile = sNomeFile + d.DataSdi.Day.ToString() + partitaIvaMittenteFattura + d.NomeFile;
                // A name containing any character invalid in a file name, such as a path separator
                // coming from the sender or the portal file name, is skipped without a message, so
                // every written file lands directly in the Xml folder.
                if (sNomeFile.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                    continue;
                string FileXml = PathFile + @"Xml\" + sNomeFile;
                string FileXmlImp = PathFile + @"Xml\Imported\" + sNomeFile;
                // An invoice counts as already handled when it sits in Xml (downloaded, not
                // imported yet) or in Xml\Imported (moved there by BL_ImportFatturePassive), so
                // each invoice is written once across repeated runs; the Html folder plays no part
                // in this check.
                if (!File.Exists(FileXml) && !File.Exists(FileXmlImp))
                {
                    importate = true;
                    File.WriteAllBytes(FileXml, fattura.FileFattura);
                    string FileHtml = PathFile + @"Html\" + sNomeFile;
                    // The HTML name appends ".html" to the whole XML name, so "A.xml" becomes
                    // "A.xml.html"; rendering errors are swallowed inside CreaHtmlFatturaPassiva,
                    // so a missing stylesheet leaves the XML without a preview while importate is
                    // still true.
                    CreaHtmlFatturaPassiva(PathFileXsl, FileXml, FileHtml + ".html");
                }

            }
            return importate;
        }

        /// <summary>
        /// Interactive import: the user picks files in ImportForm and gets message boxes with the
        /// outcome.
        /// </summary>
        public bool ImportFatturePassive(string connDBString, string loadXmlFromThisDirectory,out string resString, out string resInnerExeption)
        {
            return BL_ImportFatturePassive(connDBString, loadXmlFromThisDirectory, false, out resString, out resInnerExeption);
        }
        /// <summary>
        /// Unattended import: every invoice ImportForm finds is processed and no message box is
        /// shown.
        /// </summary>
        public bool ImportAutomaticoFatturePassive(string connDBString, string loadXmlFromThisDirectory, out string resString, out string resInnerExeption)
        {
            return BL_ImportFatturePassive(connDBString, loadXmlFromThisDirectory, true, out resString, out resInnerExeption);
        }
        private bool BL_ImportFatturePassive(string connDBString, string loadXmlFromThisDirectory, bool autoImport, out string resString, out string resInnerExeption)
        {
            string mainPath = loadXmlFromThisDirectory;
            // The folder is made to end in a backslash, and a trailing "xml\" in any case is cut
            // so mainPath is the parent folder; for example "C:\Fe\B1\Xml" becomes "C:\Fe\B1\Xml\"
            // and then "C:\Fe\B1\", while "C:\Fe\B1" becomes "C:\Fe\B1\".
            if (Util.Right(mainPath, 1).ToLower() != "\\")
                mainPath = mainPath + "\\";

            if (Util.Right(mainPath, 4).ToLower() == "xml\\")
                mainPath = mainPath.Substring(0, mainPath.Length - 4);

            // The framework check runs before the out parameters are otherwise assigned, so both
            // receive the same message here.
            if (!Util.CheckFeStatus())
            {
                resString = "Microsoft FrameWork 4.6.1 sembra non essere installato. Installare il framework e riavviare il PC per esportare la fattura.";
                resInnerExeption = resString;
                return false;
            }

            resString = "";
            resInnerExeption = "";
            try
            {
                string pathDest = mainPath + "Xml\\";
                // Xml and Xml\Imported are created when missing; after this block pathDest keeps
                // the Imported path, which the loop below uses as move target and the summary
                // reports.
                if (!Directory.Exists(pathDest)) Directory.CreateDirectory(pathDest);
                pathDest = mainPath + "Xml\\Imported\\";
                if (!Directory.Exists(pathDest)) Directory.CreateDirectory(pathDest);


                // The last folder name, e.g. "B1" for "C:\Fe\B1\", is passed to the importer as
                // bollettario only when the database lists it as an electronic-invoice
                // bollettario; otherwise the importer gets an empty string.
                string folderNameIfAbilitato = (new DirectoryInfo(mainPath)).Name;
                if (!IsEsisteFolderNameComeBollettarioFe(connDBString, folderNameIfAbilitato))
                    folderNameIfAbilitato = "";

                ImportForm form = new ImportForm(mainPath);
                List<string> invoices;
                // Both branches yield a list of strings from an ImportForm built on mainPath; in
                // interactive mode it is whatever Show returns for the user's choice.
                if (autoImport)
                    invoices = form.GetAllInvoicesWithoutShowForm();
                else 
                    invoices = form.Show();
 

                ImportXMLOnPrimaNota importer = new ImportXMLOnPrimaNota(connDBString);
                // LoadListaFiles returns one DTOFileXml per file with IsOk, ErrorString and
                // CompletePathAndFileName; only IsOk entries are rendered and moved.
                List<DTOFileXml> importedFilesList = importer.LoadListaFiles(invoices, folderNameIfAbilitato);

                
                // The stylesheet path comes from a settings key with an empty default; an empty or
                // wrong path makes CreaHtmlFatturaPassiva fail quietly, and the XML is still
                // moved.
                string pathXsl = Util.GetKeyValue("FatturaElettronica_PathXslFattureAcquisto", "");
                string sCompletePathAndHtmlFileName = "";
                foreach(DTOFileXml dto in importedFilesList)
                {
                    if (dto.IsOk)
                    {
                        string sFilename = Path.GetFileNameWithoutExtension(dto.CompletePathAndFileName);
                        string sPath = Path.GetDirectoryName(dto.CompletePathAndFileName);
                        // Html is a sibling of the XML file's folder: "mainPath\Xml\A.xml" gets
                        // its preview at "mainPath\Xml\..\Html\A.html", with the .xml extension
                        // dropped, unlike the download path above.
                        if (!Directory.Exists(sPath + "\\..\\Html"))
                            Directory.CreateDirectory(sPath + "\\..\\Html");

                        sCompletePathAndHtmlFileName = sPath + "\\..\\Html\\" + sFilename + ".html";

                        CreaHtmlFatturaPassiva(pathXsl, dto.CompletePathAndFileName, sCompletePathAndHtmlFileName);
                        // An earlier copy in Imported is deleted first because File.Move throws
                        // when the target exists; the newer file replaces it.
                        string sImportedFile = Path.Combine(pathDest, Path.GetFileName(dto.CompletePathAndFileName));
                        if (File.Exists(sImportedFile))
                            File.Delete(sImportedFile);
                        System.IO.File.Move(dto.CompletePathAndFileName,sImportedFile);
                    } else
                    {
                        // Failed files stay where they are, so they are offered again on the next
                        // run; in automatic mode the failure leaves no trace in the return values.
                        if (!autoImport)
                            MessageBox.Show("Attenzione: la fattura con nome file "+dto.CompletePathAndFileName+" non è stata importata a causa di un errore interno:\r\n" +
                                dto.ErrorString + "\r\nIl file non verrà spostato tra le importate.\r\nContattare il supporto tecnico.", "Errore", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                                    

                    }
                }
    
                if (!autoImport)
                {
                    // The summary counts successful entries only; failures were already reported
                    // one by one.
                    switch (importedFilesList.Count(d => d.IsOk))
                    {
                        case 0:
                            MessageBox.Show(@"Nessuna fattura importata.", @"Importazione non effettuata", MessageBoxButtons.OK,
                                MessageBoxIcon.Warning);
                            break;
                        case 1:
                            MessageBox.Show(string.Format("E' stata importata correttamente una fattura, ed è stata spostata in {0}.",
                                pathDest),
                                @"Importazione completata", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            break;
                        default:
                            MessageBox.Show(string.Format("Sono state importate correttamente {0} fatture. Le fatture sono " +
                                     "state spostate in {1}.", importedFilesList.Count(d => d.IsOk), pathDest),
                                     @"Importazione completata", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            break;
                    }
                }

                // true means the batch ran without an exception, not that any invoice was
                // imported.
                return true;
            }
            catch (Exception e)
            {
                // Files moved before the exception stay moved; resInnerExeption becomes null when
                // there is no inner exception, unlike the empty string left on success.
                resString = e.Message;
                if (e.InnerException != null)
                    resInnerExeption = e.InnerException.ToString();
                else
                    resInnerExeption = null;
                return false;
            }
        }
    
        /// <summary>
        /// Returns the framework message, or whatever FatturaElettronicaSaveXML returns for the
        /// invoice id and path.
        /// </summary>
        public string EsportaXMLFatturaElettronica(int idFattura, string connDBString, string strPath)
        {
            if (!Util.CheckFeStatus())
            {
                return "Microsoft FrameWork 4.6.1 sembra non essere installato. Installare il framework e riavviare il PC per esportare la fattura.";
            }

            GenerateFile generatore = new GenerateFile(connDBString);
            return generatore.FatturaElettronicaSaveXML(idFattura, strPath);
        }

        /// <summary>
        /// Returns "-1" when the framework check fails, the IdSdi as text after a send the portal
        /// accepted, and "" otherwise, with returnedEsito carrying the explanation; generation
        /// comes first, so an invalid invoice is rejected before any credit lookup or portal call.
        /// </summary>
        public string InviaFatturaElettronica(int idFattura, string connDBString, string User, string Password, string CodiceUfficio, ref string returnedEsito)
        {

            if (!Util.CheckFeStatus())
            {
                returnedEsito = "Microsoft FrameWork 4.6.1 sembra non essere installato. Installare il framework e riavviare il PC per inviare la fattura.";
                return "-1";

            }

            GenerateFile generatore = new GenerateFile(connDBString);
            string emailCliente = "";
            bool isExportOnBollettarioSubFolder = false;
            string bollettario = "";
            string pathBollettario = "";
            FatturaResult res = generatore.FatturaElettronica(idFattura, ref emailCliente, ref isExportOnBollettarioSubFolder, ref bollettario, ref pathBollettario);
            if (!res.IsValid)
            {
                // string.Join over ValidationFailure uses each failure's ToString to build the ";
                // "-separated list.
                returnedEsito = "Errore produzione fattura " + string.Join<FluentValidation.Results.ValidationFailure>("; ", res.Errors);
                return "";
            }

            // Any exception from the VAT lookup, the e-mail lookup or the credit service is caught
            // and ignored, so only an explicit refusal stops the send.
            try
            {
                string partitaIvaDellaAzienda = GetPartitaIvaRichiedente(connDBString, User);
                if (!string.IsNullOrEmpty(partitaIvaDellaAzienda)){
                    var result = CheckCrediti(partitaIvaDellaAzienda, GetEmailAzienda(connDBString));
                    if (!result.IsAuthorized){
                        // The refusal is recorded in res as well, but only returnedEsito and the
                        // empty result reach the caller.
                        res.IsValid = false;
                        FluentValidation.Results.ValidationFailure err = new FluentValidation.Results.ValidationFailure(null, "Verifica crediti disponibili", "Controllo crediti: " + result.UnauthorizedMessage );
                        res.Errors.Add(err);
                        returnedEsito = err.ErrorMessage ;
                        return "";
                    }
                }
            } catch (Exception e)
            {

            }


            try
            {
                ZalbeZo.Gestione2CSolution gestione = new ZalbeZo.Gestione2CSolution(User, Password,CodiceUfficio);
                // A database setting decides whether the portal also e-mails the invoice to
                // emailCliente.
                bool inviaMail = IsInviaEMail2CSolution(connDBString);
                var sendResult = gestione.SendFatturaAttiva(res.Fattura, emailCliente, inviaMail);
                // On a null response returnedEsito keeps whatever value the caller passed in.
                if (sendResult == null)
                    return "";

                returnedEsito = "";
                if (sendResult.ResultMessage != null)
                {
                    // Each message is prefixed with a space, so the text starts with one; messages
                    // "OK" and "Inviata" give " OK Inviata".
                    var nEsiti = sendResult.ResultMessage.Count();
                    for (int i = 0; i < nEsiti; i++)
                    {
                        returnedEsito = returnedEsito + " " + sendResult.ResultMessage[i];
                    }

                }
                // An accepted send without an IdSdi still returns "", the same as a failure, with
                // the messages left in returnedEsito.
                if (sendResult.IdSdi.HasValue)
                    return sendResult.IdSdi.ToString();
                else
                    return "";
            }
            catch (Exception e)
            {
                // Any exception from building the client, reading the setting or sending ends
                // here; the fixed text plus the exception message goes to returnedEsito.
                string errMessage = "Errore accesso portale 2CSolutions. Verificare la connessione internet o le credenziali immesse.";
                FluentValidation.Results.ValidationFailure err = new FluentValidation.Results.ValidationFailure(null, errMessage + "\r\nErr:" + e.Message );
                res.Errors.Add(err);
                returnedEsito = err.ErrorMessage ;
                return "";
            }

        }

        /// <summary>
        /// Fills one DTOFatturaElettronicaAttivaAnswer per issued invoice the portal reports for
        /// the last NumGiorni days; a null response yields an empty collection rather than null.
        /// </summary>
        public Vb6Collection GetStatoFattureAttiveXgg(string connDBString, string User, string Password, string CodiceUfficio, int NumGiorni)
        {
            new GenerateFile(connDBString);
            ZalbeZo.Gestione2CSolution gestione = new ZalbeZo.Gestione2CSolution(User, Password, CodiceUfficio);

            ZalbeZo.ServiceReferenceFatturaAttiva.ElectronicInvoiceResponse risultati = gestione.GetStatoFattureAttive(NumGiorni);

            Vb6Collection r = new Vb6Collection();

            if (risultati != null){
                foreach (ZalbeZo.ServiceReferenceFatturaAttiva.ElectronicInvoice f in risultati.ElectronicInvoices)
                {
                    DTOFatturaElettronicaAttivaAnswer item = new DTOFatturaElettronicaAttivaAnswer();
                    item.IdSdi = f.IdSdi.ToString();
                    // Missing outcome or receipt dates get a fixed placeholder date, so the COM
                    // client never receives a null date.
                    item.dataEsito = (f.DataEsito ?? new DateTime(2000, 1, 1));
                    item.DataRicezioneDocumento = (f.DataRicezioneSdi ?? new DateTime(2000, 1, 1));
                    item.MessaggioEsito = f.MessaggioEsito;
                    // Vb6Collection.Add takes four object arguments by reference, so each needs a
                    // local variable; the key, before and after slots receive fresh plain objects
                    // rather than meaningful values.
                    object elemento = item; object chiave = new Object(); object prima = new Object(); object dopo = new Object();
                    r.Add(ref elemento, ref chiave, ref prima, ref dopo);

                }
            }

            return r;
        }

        /// <summary>
        /// Returns one DTORisultatiCreditiFE per row of the portal's invoice counters between
        /// DataInizio and DataFine; a null response yields an empty collection.
        /// </summary>
        public Vb6Collection GetSituazioneCreditiFattureElettroniche(string connDBString, string User, string Password, string CodiceUfficio, DateTime DataInizio, DateTime DataFine)
        {
            new GenerateFile(connDBString);
            ZalbeZo.Gestione2CSolution gestione = new ZalbeZo.Gestione2CSolution(User, Password, CodiceUfficio);

            ZalbeZo.ServiceReferenceFatturaAttiva.ElectronicInvoiceStateCountersResponse conteggi = gestione.GetConteggiFatture(DataInizio, DataFine);

            Vb6Collection r = new Vb6Collection();


            int i = 0;
            if (conteggi != null){
                foreach (ZalbeZo.ServiceReferenceFatturaAttiva.ElectronicInvoiceStateCountersAllData f in conteggi.Results)
                {
                    i = i + 1;
                    // Every field is turned into a string for the COM side; Mese may be null or
                    // empty in the response and becomes "".
                    var item = new DTORisultatiCreditiFE
                    {
                        CodiceCliente = f.CodiceCliente.ToString(),
                        PartitaIva = f.PartitaIva.ToString(),
                        CodiceFiscale = f.CodiceFiscale.ToString(),
                        RagioneSociale = f.RagioneSociale.ToString(),
                        Anno = f.Anno.ToString(),
                        Mese = (string.IsNullOrEmpty(f.Mese) ? "" : f.Mese),
                        AttiveTotaleFatture = f.Attive_TotaleFatture.ToString(),
                        PassiveTotaleFatture = f.Passive_TotaleFatture.ToString(),
                    };
                    object elemento = item; object chiave = new Object(); object prima = new Object(); object dopo = new Object();
                    r.Add(ref elemento, ref chiave, ref prima, ref dopo);

                }
            }

            return r;
        }

        /// <summary>
        /// Reads the stylesheet and the invoice XML line by line, runs the compiled transform from
        /// GetAndCacheTransform, and writes the HTML text to htmlPathAndFileName, overwriting any
        /// existing file. Any exception, whether from a missing file, invalid XML or stylesheet, or
        /// a locked output, is swallowed and nothing is written.
        /// </summary>
        public void CreaHtmlFatturaPassiva(string xsltPathAndFileName, string xmlPathAndFileName, string htmlPathAndFileName)
        {

            string xslt = "";
            string xml = "";
            try
            {
                // Joining lines with a single space turns every line break into a space, so the
                // cache key is the stylesheet content on one line and two files with identical
                // content share one compiled transform.
                System.IO.StreamReader sr = new System.IO.StreamReader(xsltPathAndFileName);
                string s;
                while ((s = sr.ReadLine()) != null)
                    xslt = xslt + s + " ";
                sr.Close();

                s = "";
                System.IO.StreamReader sr2 = new System.IO.StreamReader(xmlPathAndFileName);
                while ((s = sr2.ReadLine()) != null)
                    xml = xml + s + " ";
                sr2.Close();

                var xslCompiledTransform = GetAndCacheTransform(xslt);

                StringWriter results = new StringWriter();
                using (XmlReader reader = XmlReader.Create(new StringReader(xml)))
                {
                    xslCompiledTransform.Transform(reader, null, results);
                }
                // Output is written only after the whole transform succeeded, so a failed render
                // leaves no partial HTML from this method.
                System.IO.File.WriteAllText(htmlPathAndFileName, results.ToString());

            }
            catch (Exception ex)
            {
                return ;
            }

        }
        #endregion

        /// <summary>
        /// For each VAT number linked to the user's FE bollettari, or the company VAT number when
        /// the customer has none, sends the used-credit report to the portal with a fixed second
        /// argument; it always returns true. A null User is queried as an empty string.
        /// </summary>
        private bool InviaSaldoCrediti(string connDBString, string User, ZalbeZo.Gestione2CSolution gestione)
        {
            using (SqlConnection conn = new SqlConnection())
            {
                conn.ConnectionString = connDBString;
                if (conn.State == ConnectionState.Closed)
                    conn.Open();
                using (SqlCommand cmd = conn.CreateCommand())
                {
                    string sql =
                    @"SELECT distinct case when tabclienti.PartitaIva <>'' then tabclienti.partitaiva else (select valore from tabimpostazioni where descrizione = 'partitaiva') end as PartitaIva from due_sync.bollettarife left join tabclienti on due_sync.bollettarife.idcliente = tabclienti.idcliente where username = @username";

                    cmd.CommandType = CommandType.Text;
                    cmd.CommandText = sql;
                    cmd.Parameters.AddWithValue("@username", User ?? "");
                    SqlDataReader reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        string partitaIvaCliente = reader["PartitaIva"] as string;
                        // Empty VAT numbers are skipped, and DISTINCT in the query means each
                        // number is reported once per call.
                        if (partitaIvaCliente != "")
                            gestione.SendCreditiUtilizzatiToServer(partitaIvaCliente, "1.22");
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Returns true only when the first non-empty Valore of the setting equals "1"; a missing
        /// row, only empty values, or any other value gives false. The column is read as "valore",
        /// which SqlDataReader resolves case-insensitively when no exact match exists.
        /// </summary>
        private bool IsInviaEMail2CSolution(string connDBString)
        {
            using (SqlConnection conn = new SqlConnection())
            {
                conn.ConnectionString = connDBString;
                conn.Open();
                using (SqlCommand cmd = conn.CreateCommand())
                {
                    string sql =
                        @"SELECT Valore FROM tabImpostazioni WHERE Descrizione = 'FatturaElettronica_InviaEMailFatturaProformaDa2CSolution'";


                    cmd.CommandType = CommandType.Text;
                    cmd.CommandText = sql;
                    SqlDataReader reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        string valore = reader["valore"] as string;
                        if (!string.IsNullOrEmpty(valore))
                        {
                            return valore == "1";
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// With a user, reads the distinct VAT numbers of customers tied to that user's FE
        /// bollettari, falling back to the company VAT setting when a customer has none; without a
        /// user, reads the company setting directly. Returns the first non-empty value, or "" when
        /// there is none, and callers then skip the credit check.
        /// </summary>
        private string GetPartitaIvaRichiedente(string connDBString, string User)
        {
            using (SqlConnection conn = new SqlConnection())
            {
                conn.ConnectionString = connDBString;
                conn.Open();
                using (SqlCommand cmd = conn.CreateCommand())
                {
                    string sql = @"";
                    if (!string.IsNullOrEmpty(User))
                    {
                        sql = @"SELECT distinct case when tabclienti.PartitaIva <>'' then tabclienti.partitaiva else (select valore from tabimpostazioni where descrizione = 'partitaiva') end as PartitaIva from due_sync.bollettarife left join tabclienti on due_sync.bollettarife.idcliente = tabclienti.idcliente where username = @username";
                        cmd.Parameters.AddWithValue("@username", User);
                    }
                    else
                    {
                        sql = @"SELECT Valore AS PartitaIva FROM tabimpostazioni WHERE descrizione = 'partitaiva'";
                    }

                    cmd.CommandType = CommandType.Text;
                    cmd.CommandText = sql;
                    SqlDataReader reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        string partitaIva = reader["PartitaIva"] as string;
                        if (!string.IsNullOrEmpty(partitaIva))
                        {
                            return partitaIva;
                        }
                    }
                }
            }
            return "";
        }
        private bool IsEsisteFolderNameComeBollettarioFe(string connDBString, string bollettarioName)
        {
            // An empty name counts as existing, so the caller keeps it; the import then runs with
            // an empty bollettario either way.
            if (string.IsNullOrEmpty(bollettarioName))
                return true;
            using (SqlConnection conn = new SqlConnection())
            {
                conn.ConnectionString = connDBString;
                if (conn.State == ConnectionState.Closed)
                    conn.Open();
                using (SqlCommand cmd = conn.CreateCommand())
                {
                    string sql =
                    @"select Bollettario from due_sync.bollettariFE as Fe inner join tabbollettari as B on FE.id=b.id " +
                        " where AbilitaFatturaElettronica=1 and Bollettario = @bollettario";

                    cmd.CommandType = CommandType.Text;
                    cmd.CommandText = sql;
                    cmd.Parameters.AddWithValue("@bollettario", bollettarioName);
                    SqlDataReader reader = cmd.ExecuteReader();
                    // Only the first matching row is examined; no rows means the folder is not an
                    // enabled FE bollettario.
                    while (reader.Read())
                    {
                        string data = reader["Bollettario"] as string;
                        return !string.IsNullOrEmpty(data);
                    }
                }
            }

            return false;
        }
        /// <summary>
        /// Returns the first 'email' setting value, or "" when the row is missing or NULL.
        /// </summary>
        private string GetEmailAzienda(string connDBString)
        {
            using (SqlConnection conn = new SqlConnection())
            {
                conn.ConnectionString = connDBString;
                if (conn.State == ConnectionState.Closed)
                    conn.Open();
                using (SqlCommand cmd = conn.CreateCommand())
                {
                    string sql =
                        @"SELECT Valore FROM tabImpostazioni WHERE Descrizione='email'";
                    cmd.CommandType = CommandType.Text;
                    cmd.CommandText = sql;
                    SqlDataReader reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        string data = reader["Valore"] as string;
                        return data ?? "";
                    }
                }
            }

            return "";
        }

        /// <summary>
        /// Shared by all instances for the life of the process; entries are only ever added, keyed
        /// by the whole stylesheet text.
        /// </summary>
        static Dictionary<string, XslCompiledTransform> _cachedTransforms = new Dictionary<string, XslCompiledTransform>();
        private static XslCompiledTransform GetAndCacheTransform(string xslt)
        {
            XslCompiledTransform xslCompiledTransform;
            // A stylesheet is compiled once per distinct text; a changed file produces a new key
            // and a new compile, while the old entry stays.
            if (! _cachedTransforms.TryGetValue(xslt, out xslCompiledTransform))
            {
                xslCompiledTransform = new XslCompiledTransform();
                using (XmlReader reader = XmlReader.Create(new StringReader(xslt)))
                {
                    xslCompiledTransform.Load(reader);
                }
                _cachedTransforms.Add(xslt, xslCompiledTransform);

            }
            return xslCompiledTransform;
        }


        #region METODI CONTROLLO CREDITI
        /// <summary>
        /// Public so COM clients can run the credit check alone; its IsAuthorized and
        /// UnauthorizedMessage drive the download and send paths.
        /// </summary>
        public VelroVel.VATChecker.DTOEletronicInvoicesAuthorization CheckCrediti(string vat, string emailCliente)
        {
            ControlloCrediti cc = new ControlloCrediti();
            var result = cc.Check(vat, emailCliente);
            return result;
        }
        #endregion
    }

    /// <summary>
    /// Carries the output of GenerateFile.FatturaElettronica: the XML bytes sent to the portal, the
    /// validity flag, the validation failures and the typed invoice. InviaFatturaElettronica
    /// appends to Errors, so it relies on that list being set.
    /// </summary>
    public class FatturaResult
    {
        public Byte[] Fattura { get; set; }
        public bool IsValid { get; set; }
        public IList<FluentValidation.Results.ValidationFailure> Errors { get; set; }
        public FatturaElettronica.Ordinaria.FatturaOrdinaria FatturaClass { get; set; }
    }
}
