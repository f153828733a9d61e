/*
 * Exposes the electronic-invoicing operations to both .NET and COM callers. It downloads received
 * invoices from the portal into XML with HTML previews, and lets the user or an unattended run
 * import those XML files into the accounting database and file them under Xml\Imported. It also
 * generates, exports and sends issued invoices, and returns send outcomes and credit counters as
 * Vb6Collection objects. Download and send first confirm Util.CheckFeStatus and then run a credit
 * check on the requesting VAT number read from SQL Server; every portal call goes through a
 * Gestione2CSolution created per call from the caller's credentials. The static constructor
 * prepares the XSLT cache, keyed by stylesheet text, which is the only state shared between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Linq;
using System.IO;
using System.Xml;
using System.Xml.Xsl;
using System.Windows.Forms;

using System.Runtime.InteropServices;

using FatturaElettronica;

using System.Data;
using System.Data.SqlClient;


using ZalbeZo;
using ZalbeZo.ServiceReferenceFatturaAttiva;
using ZalbeZo.ServiceReferenceFatturaPassiva;
using ImportFatturePassiveGUI;
using DueImportXMLPrimaNota;
using FluentValidation.Results;
using VelroVel.VATChecker;
using System.Net.Http;
using System.Net.Http.Headers;

namespace LanraTec
{
    /// <summary>
    /// Classe di interfaccia per la libreria di fatturazione elettronica.
    /// Nasce come libreria unica sotto COM e .NET.
    /// </summary>
    [Guid("415D0AB9-3C9F-43F4-BB5C-C052233EF270")]
    [ProgId("LanraTec.ComInterface")]
    [ClassInterface(ClassInterfaceType.AutoDispatch)]

    // Per fare vedere a com l'assembly registrati su com come nel caso di una libreria vera e propria
    [ComVisible(true)]
    public class ComInterface
    {
        #region "Di importazione"

        // static, to avoid instantiation
        private static readonly Dictionary<string, XslCompiledTransform> _cachedTransforms;

        /// <summary>
        /// Runs once per process before the first instance or static member is used, so the cache
        /// exists and AssemblyResolver.EnsureHooked has been called before any entry point runs.
        /// </summary>
        static ComInterface()
        {
            _cachedTransforms = new Dictionary<string, XslCompiledTransform>();
            AssemblyResolver.EnsureHooked();
        }


        /// <summary>
        /// Scarica dal portale tutte le fatture passive da 'NumeroGiorniDiControllo' giorni fa.
        /// Scrive il file xml di ogni fattura non ancora presente
        /// e genera un HTML.
        /// </summary>
        /// <param name="connDBString"></param>
        /// <param name="User"></param>
        /// <param name="Password"></param>
        /// <param name="CodiceUfficio"></param>
        /// <param name="PathFile"></param>
        /// <param name="PathFileXsl"></param>
        /// <param name="NumeroGiorniDiControllo"></param>
        /// <returns></returns>
        public bool GetElencoFatturePassive(string connDBString,
                                            string User,
                                            string Password,
                                            string CodiceUfficio,
                                            string PathFile,
                                            string PathFileXsl,
                                            int NumeroGiorniDiControllo)
        {
            // A failed framework check returns false, the same value as a run that found nothing
            // new.
            if (!Util.CheckFeStatus())
            {
                return false;
            }

            // PIVA richiedente
            string piva = GetPartitaIvaRichiedente(connDBString, User);
            // When no VAT number is found the credit check is skipped and the download goes on.
            if (!string.IsNullOrEmpty(piva))
            {
                // Controllo se sono abilitato all'invio
                var crediti = CheckCrediti(piva, GetEmailAzienda(connDBString));
                if (!crediti.IsAuthorized)
                {
                    return false;
                }
            }

            // Built and dropped at once, so only the constructor's work with the connection string
            // takes effect; the portal client here gets an empty office code.
            new GenerateFile(connDBString);
            Gestione2CSolution gestione = new Gestione2CSolution(User, Password, "");

            DatiFattura[] datiFatture;
            Fattura fattura;

            try
            {
                datiFatture = gestione.GetFatturePassive(NumeroGiorniDiControllo);
            }
            catch (Exception)
            {
                // The portal error is replaced by a fixed message without the inner exception, so
                // callers see only this text.
                throw new Exception("Errore accesso portale 2CSolutions. Verificare la connessione internet o le credenziali immesse.");
            }
            bool importate = false;

            // One extra portal call per listed invoice fetches its bytes, and it is made before
            // the path and existence checks below.
            foreach (DatiFattura df in datiFatture)
            {
                // Ottiene la fattura passiva dal server 2C Solutions
                fattura = gestione.GetFatturaPassiva(df.IdSdi);

                string mittente;

                mittente = df.MittenteFattura.ToString();
                mittente = mittente.Replace("\"", "");

                string nomeFile;

                // Date parts are not zero-padded: month 3 and day 5 add "3" and "5", so with
                // sender "IT01" and portal name "A.xml" the name ends in "35IT01A.xml" after the
                // year.
                nomeFile = df.DataSdi.Year.ToString() + df.DataSdi.Month.ToString();
                nomeFile = nomeFile + df.DataSdi.Day.ToString() + mittente + df.NomeFile;

                // Percorso del file xml selezionato
                string inputFile = PathFile + @"Xml\" + nomeFile;
                string importedFile;
                importedFile = PathFile + @"Xml\Imported\" + nomeFile;
                // The HTML name keeps the .xml extension and adds .html, e.g. "A.xml.html".
                string output = PathFile + @"Html\" + nomeFile + ".html";

                // Each built path must resolve inside its own folder, or the invoice is skipped
                // without writing anything. With PathFile "C:\Fe\", a name that makes
                // "C:\Fe\Xml\x\..\..\..\y.xml" resolves to "C:\y.xml", outside "C:\Fe\Xml\", and
                // is skipped.
                if (!IsPathInsideFolder(PathFile + @"Xml\", inputFile) ||
                    !IsPathInsideFolder(PathFile + @"Xml\Imported\", importedFile) ||
                    !IsPathInsideFolder(PathFile + @"Html\", output))
                {
                    continue;
                }

                // Presence in Xml (waiting for import) or Xml\Imported (already imported) means
                // already downloaded, so repeated runs over overlapping day windows write each
                // invoice once.
                if (!File.Exists(inputFile) && !File.Exists(importedFile))
                {
                    // Salvataggio diretto del file
                    importate = true;
                    // The Xml and Html folders must exist: WriteAllBytes throws when the folder is
                    // missing, and that exception leaves the method, while rendering errors in
                    // CreaHtmlFatturaPassiva are swallowed.
                    File.WriteAllBytes(inputFile, fattura.FileFattura);


                    CreaHtmlFatturaPassiva(PathFileXsl, inputFile, output);
                }
            }
            // true only when at least one new file was written in this run.
            return importate;
        }


        /// <summary>
        /// Interactive import entry point: the same work as the automatic one, with the selection
        /// form and message boxes.
        /// </summary>
        public bool ImportFatturePassive(string connDBString,
                                         string loadXmlFromThisDirectory,
                                         out string resString,
                                         out string resInnerExeption)
        {
            return BL_ImportFatturePassive(connDBString, loadXmlFromThisDirectory, false, out resString, out resInnerExeption);
        }



        /// <summary>
        /// Unattended entry point: takes every invoice ImportForm finds without showing it and
        /// never shows a message box.
        /// </summary>
        public bool ImportAutomaticoFatturePassive(string connDBString,
                                         string loadXmlFromThisDirectory,
                                         out string resString,
                                         out string resInnerExeption)
        {

            return BL_ImportFatturePassive(connDBString, loadXmlFromThisDirectory, true, out resString, out resInnerExeption);
        }

        private bool BL_ImportFatturePassive(string connDBString,
                                         string loadXmlFromThisDirectory, bool autoImport,
                                         out string resString,
                                         out string resInnerExeption)
        {
            string percorso = loadXmlFromThisDirectory;

            // Spostamento dei file 
            if (Util.Right(percorso, 1).ToLower() != "\\")
            {
                percorso = percorso + "\\";
            }
            if (Util.Right(percorso, 4).ToLower() == "xml\\")
            {
                percorso = percorso.Substring(0, percorso.Length - 4);
            }



            // The framework check follows normalisation but comes before any file-system work;
            // both out values get the same text.
            if (!Util.CheckFeStatus())
            {
                resString = "Microsoft FrameWork 4.6.1 sembra non essere installato. Installare il framework e riavviare il PC per esportare la fattura.";
                resInnerExeption = resString;
                return false;
            }

            // The out parameters start empty, so a successful run returns "" in both.
            resString = "";
            resInnerExeption = "";

            // Controllo ESISTENZA della struttura ImportFatturaElettronica
            try
            {
                // Creates Xml and Xml\Imported when missing; importFolder ends up as the Imported
                // path, which is the move target below and the folder named in the summary.
                string importFolder = percorso + "Xml\\";
                if (!Directory.Exists(importFolder))
                {
                    Directory.CreateDirectory(importFolder);
                }
                importFolder = percorso + "Xml\\Imported\\";
                if (!Directory.Exists(importFolder))
                {
                    Directory.CreateDirectory(importFolder);
                }

                // The folder name, e.g. "B1" for "D:\Fe\B1\", is taken as bollettario and kept
                // only when the database enables it for electronic invoices; otherwise the
                // importer receives "".
                string bollettario = new DirectoryInfo(percorso).Name;

                // Controllo se esiste il bollettario
                if (!IsEsisteFolderNameComeBollettarioFe(connDBString, bollettario))
                {
                    bollettario = "";
                }


                ImportFatturePassiveGUI.ImportForm form = new ImportFatturePassiveGUI.ImportForm(percorso);
                List<string> lista;

                // Both branches give a list of strings for the importer; in interactive mode it
                // depends on the user's choice in the form.
                if (autoImport)
                {
                    lista = form.GetAllInvoicesWithoutShowForm();
                }
                else
                {
                    lista = form.Show();
                }

                ImportXMLOnPrimaNota importLib = new ImportXMLOnPrimaNota(connDBString);
                // One result per file, with IsOk, ErrorString and the full path; only successful
                // ones are rendered and moved.
                var listaDati = importLib.LoadListaFiles(lista, bollettario);

                // The stylesheet path comes from a settings key with an empty default; a bad path
                // only loses the preview, because CreaHtmlFatturaPassiva swallows its errors and
                // the move still happens.
                string pathXsl = Util.GetKeyValue("FatturaElettronica_PathXslFattureAcquisto", "");

                string htmlCompletePathAndFileName = "";
                foreach (var dati in listaDati)
                {
                    if (dati.IsOk)
                    {
                        var nomeFile = Path.GetFileNameWithoutExtension(dati.CompletePathAndFileName);
                        var path = Path.GetDirectoryName(dati.CompletePathAndFileName);
                        // The preview goes to a sibling Html folder: "D:\Fe\B1\Xml\A.xml" gives
                        // "D:\Fe\B1\Xml\..\Html\A.html", which resolves to "D:\Fe\B1\Html\A.html".
                        // Rendering must run before the move, because it reads the XML from its
                        // current path.
                        if (!Directory.Exists(path + @"\..\Html"))
                        {
                            Directory.CreateDirectory(path + @"\..\Html");
                        }
                        htmlCompletePathAndFileName = path + @"\..\Html\" + nomeFile + ".html";
                        //Crea HTML
                        CreaHtmlFatturaPassiva(pathXsl, dati.CompletePathAndFileName, htmlCompletePathAndFileName);
                        //Move
                        string importato = Path.Combine(importFolder, Path.GetFileName(dati.CompletePathAndFileName));
                        // File.Move throws when the target exists, so an older copy in Imported is
                        // deleted and replaced.
                        if (File.Exists(importato))
                        {
                            File.Delete(importato);
                        }
                        File.Move(dati.CompletePathAndFileName, importato);
                    }
                    else
                    {
                        // Failed files are not moved, so they stay in Xml and are found again next
                        // time; unattended runs report nothing about them.
                        if (!autoImport)
                        {
                            string message = "Attenzione: la fattura con nome file " + dati.CompletePathAndFileName + " non è " +
                                 "stata importata a causa di un errore interno:" + Environment.NewLine +
                                 dati.ErrorString + Environment.NewLine +
                                 "Il file non verrà spostato tra le importate." + Environment.NewLine +
                                 "Contattare il supporto tecnico.";
                            MessageBox.Show(message, "Errore", MessageBoxButtons.OK, MessageBoxIcon.Stop);
                        }
                    }
                }

                //Finito
                if (!autoImport)
                {
                    // Only successful entries are counted for the closing message.
                    switch (listaDati.Count(d => d.IsOk))
                    {
                        case 0:
                            MessageBox.Show("Nessuna fattura importata.", "Importazione non effettuata", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            break;
                        case 1:
                            MessageBox.Show("E' stata importata correttamente una fattura, ed è stata spostata in " + importFolder + ".", "Importazione completata", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            break;
                        default:
                            MessageBox.Show(string.Format("Sono state importate correttamente {0} fatture. " +
                                                         "Le fatture sono state spostate in {1}.",
                                listaDati.Count(d => d.IsOk),
                                importFolder), "Importazione completata", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            break;
                    }
                }
                // true means no exception occurred, even when zero invoices were imported.
                return true;
            }
            catch (Exception ex)
            {
                // Files moved before the exception stay in Imported; resInnerExeption is null when
                // there is no inner exception.
                resString = ex.Message;
                resInnerExeption = ex.InnerException?.ToString();
                return false;
            }
        }

        #endregion

        #region Export
        /// <summary>
        /// Esporta una fattura elettronica nel path assegnato.
        /// </summary>
        /// <param name="idFattura"></param>
        /// <param name="connDBString"></param>
        /// <param name="strPath"></param>
        /// <returns>ErrorString se in errore altrimenti stringa vuota</returns>
        public string EsportaXMLFatturaElettronica(int idFattura, string connDBString, string strPath)
        {
            // Returns the framework text, or whatever FatturaElettronicaSaveXML returns.
            if (!Util.CheckFeStatus())
            {
                return "Microsoft FrameWork 4.6.1 sembra non essere installato. Installare il framework e riavviare il PC per esportare la fattura.";
            }
            GenerateFile generatore = new GenerateFile(connDBString);
            return generatore.FatturaElettronicaSaveXML(idFattura, strPath);
        }
        #endregion

        #region Invia
        /// <summary>
        /// Invia la fattura elettronica dall'id fattura. Come campi necessita del link dati per creare l'xml
        /// e per spedirlo.
        /// User, Password e CodiceUfficio servono per spedire la fattura sul server.
        /// </summary>
        /// <param name="idFattura">id della fattura elettronica</param>
        /// <param name="connDBString">Connection string per il db</param>
        /// <param name="User">Username per la gestione2CSolutions</param>
        /// <param name="Password">Password per la gestione2CSolutions</param>
        /// <param name="CodiceUfficio"></param>
        /// <param name="returnedEsito">Messaggi di esito dell'invio</param>
        /// <returns>idSdi se inviata, stringa vuota se in errore, "-1" se il framework non è installato</returns>
        public string InviaFatturaElettronica(int idFattura,
                                              string connDBString,
                                              string User,
                                              string Password,
                                              string CodiceUfficio,
                                              ref string returnedEsito)
        {
            if (!Util.CheckFeStatus())
            {
                returnedEsito = "Microsoft FrameWork 4.6.1 sembra non essere installato. Installare il framework e riavviare il PC per inviare la fattura.";
                return "-1";
            }

            // The invoice is generated and validated first, so invalid data stops the send before
            // any credit lookup or portal call.
            GenerateFile generatore = new GenerateFile(connDBString);

            string emailCliente = "";
            bool isExportOnBollettarioSubFolder = false;
            string bollettario = "";
            string pathBollettario = "";
            FatturaResult r = generatore.FatturaElettronica(idFattura, ref emailCliente, ref isExportOnBollettarioSubFolder, ref bollettario, ref pathBollettario);

            if (!r.IsValid)
            {
                // The text combines a fixed prefix with what GenerateFile.DescriviErrori builds
                // from the result.
                returnedEsito = "Invio annullato. " + GenerateFile.DescriviErrori(r);
                return "";
            }

            // This block only stops on an explicit refusal; exceptions from the VAT or e-mail
            // lookup or from the credit service land in the empty catch, and the send continues.
            try
            {
                // PIVA richiedente
                string piva = GetPartitaIvaRichiedente(connDBString, User);
                if (!string.IsNullOrEmpty(piva))
                {
                    // Controllo se sono abilitato all'invio
                    var crediti = CheckCrediti(piva, GetEmailAzienda(connDBString));
                    if (!crediti.IsAuthorized)
                    {
                        // The refusal is also added to r.Errors, but only returnedEsito and the
                        // empty result reach the caller.
                        r.IsValid = false;
                        var fail = new ValidationFailure(null, "Verifica crediti disponibili", "Controllo crediti: " + crediti.UnauthorizedMessage);
                        r.Errors.Add(fail);
                        returnedEsito = fail.ErrorMessage;
                        return "";
                    }
                }
            }
            catch (Exception)
            {
                ;
            }

            try
            {
                Gestione2CSolution gestione = new Gestione2CSolution(User, Password, CodiceUfficio);
                bool invioEmailAttiva = IsInviaEMail2CSolution(connDBString);
                // GESTIONE2CSOLUTIONS SendFatturaAttiva invia anche una mail a seconda del parametro FatturaElettronica_InviaEMailFatturaProformaDa2CSolution letto da db
                SendInvoiceResponse ris = gestione.SendFatturaAttiva(r.Fattura, emailCliente, invioEmailAttiva);

                // A null response returns "" and leaves returnedEsito as the caller passed it in.
                if (ris == null)
                {
                    return "";
                }

                returnedEsito = "";
                if (ris.ResultMessage != null)
                {
                    // Each message is appended with a leading space: "OK" and "Inviata" give " OK
                    // Inviata".
                    for (int i = 0; i < ris.ResultMessage.Count(); i++)
                    {
                        returnedEsito += " " + ris.ResultMessage[i];
                    }
                }

                // Without an IdSdi the caller gets "" as for a failure, with the messages still in
                // returnedEsito.
                if (!ris.IdSdi.HasValue)
                {
                    return "";
                }

                return ris.IdSdi.ToString();
            }
            catch (Exception ex)
            {
                // Any failure in creating the client, reading the setting or sending lands here;
                // the fixed text plus ex.Message becomes returnedEsito.
                ValidationFailure error = new ValidationFailure(null, "Errore accesso portale 2CSolutions. Verificare la connessione internet o le credenziali immesse.\r\nErr:" + ex.Message);
                r.Errors.Add(error);
                returnedEsito = error.ErrorMessage;
                return "";
            }
        }

        #endregion

        #region Stati di trasmissione

        /// <summary>
        /// Returns one DTOFatturaElettronicaAttivaAnswer per issued invoice the portal reports for
        /// the last NumGiorni days, or an empty collection when the response is null.
        /// </summary>
        public Vb6Collection GetStatoFattureAttiveXgg(string connDBString,
                                                        string User,
                                                        string Password,
                                                        string CodiceUfficio,
                                                        int NumGiorni)
        {
            new GenerateFile(connDBString);

            Gestione2CSolution gestione = new Gestione2CSolution(User, Password, CodiceUfficio);
            ElectronicInvoiceResponse risultati = gestione.GetStatoFattureAttive(NumGiorni);

            Vb6Collection rt = new Vb6Collection();

            if (risultati != null)
            {
                foreach (var stato in risultati.ElectronicInvoices)
                {
                    DTOFatturaElettronicaAttivaAnswer esito = new DTOFatturaElettronicaAttivaAnswer();
                    esito.IdSdi = stato.IdSdi.ToString();
                    // Missing dates are replaced with a fixed placeholder, so the COM side never
                    // sees a null date.
                    esito.dataEsito = stato.DataEsito ?? new DateTime(2000, 1, 1);
                    esito.DataRicezioneDocumento = stato.DataRicezioneSdi ?? new DateTime(2000, 1, 1);
                    esito.MessaggioEsito = stato.MessaggioEsito;

                    // Add takes its four arguments by reference as object, which needs assignable
                    // locals; the key, before and after slots get fresh plain objects with no
                    // meaning.
                    object elemento;
                    object chiave;
                    object prima;
                    object dopo;

                    elemento = esito;
                    chiave = new object();
                    prima = new object();
                    dopo = new object();

                    rt.Add(ref elemento, ref chiave, ref prima, ref dopo);
                }
            }
            return rt;
        }

        #endregion

        #region Crediti

        /// <summary>
        /// Returns one DTORisultatiCreditiFE per counter row between DataInizio and DataFine; a
        /// null response gives an empty collection.
        /// </summary>
        public Vb6Collection GetSituazioneCreditiFattureElettroniche(string connDBString,
                                                                    string User,
                                                                    string Password,
                                                                    string CodiceUfficio,
                                                                    DateTime DataInizio,
                                                                    DateTime DataFine)
        {
            new GenerateFile(connDBString);

            Gestione2CSolution gestione = new Gestione2CSolution(User, Password, CodiceUfficio);
            var conteggi = gestione.GetConteggiFatture(DataInizio, DataFine);
            Vb6Collection rt = new Vb6Collection();
            int index = 0;
            if (conteggi != null)
            {
                foreach (var item in conteggi.Results)
                {
                    index++;

                    // All fields are converted to strings for the COM side; Mese may be null or
                    // empty and is normalised to "".
                    DTORisultatiCreditiFE res = new DTORisultatiCreditiFE()
                    {
                        CodiceCliente = item.CodiceCliente.ToString(),
                        PartitaIva = item.PartitaIva.ToString(),
                        CodiceFiscale = item.CodiceFiscale.ToString(),
                        RagioneSociale = item.RagioneSociale.ToString(),
                        Anno = item.Anno.ToString(),
                        Mese = string.IsNullOrEmpty(item.Mese) ? "" : item.Mese,
                        AttiveTotaleFatture = item.Attive_TotaleFatture.ToString(),
                        PassiveTotaleFatture = item.Passive_TotaleFatture.ToString()
                    };

                    object elemento;
                    object chiave;
                    object prima;
                    object dopo;

                    elemento = res;
                    chiave = new object();
                    prima = new object();
                    dopo = new object();

                    rt.Add(ref elemento, ref chiave, ref prima, ref dopo);
                }
            }
            return rt;
        }

        #endregion

        #region Utility
        /// <summary>
        /// Scrive su un path <htmlPathAndFileName> una visualizzazione grafica dell'xml della FE.
        /// </summary>
        /// <param name="xsltPathAndFileName">File .xsl per la formattazione dell'html.</param>
        /// <param name="xmlPathAndFileName">File.xml della fattura passiva.</param>
        /// <param name="htmlPathAndFileName">File dove scrivere l'html.</param>
        public void CreaHtmlFatturaPassiva(string xsltPathAndFileName, string xmlPathAndFileName, string htmlPathAndFileName)
        {
            // Each line is joined with a single space, so line breaks become spaces and the
            // stylesheet text used as cache key is the file content on one line.
            string xslt = "";
            string inputXml = "";

            string tempString;

            System.IO.StreamReader objReader = null;
            try
            {
                objReader = new System.IO.StreamReader(xsltPathAndFileName);
                while ((tempString = objReader.ReadLine()) != null)
                {
                    xslt += tempString + " ";
                }
                objReader.Close();
                tempString = "";
                objReader = new StreamReader(xmlPathAndFileName);
                while ((tempString = objReader.ReadLine()) != null)
                {
                    inputXml += tempString + " ";
                }
                objReader.Close();

                // Two stylesheet files with identical content share one compiled transform from
                // the cache.
                XslCompiledTransform transform = GetAndCacheTransform(xslt);

                var sw = new StringWriter();
                using (XmlReader xmlReader = XmlReader.Create(new StringReader(inputXml)))
                {
                    transform.Transform(xmlReader, null, sw);
                }
                // The HTML is written only after the full transform succeeds, overwriting any
                // previous file; on an exception nothing is written.
                System.IO.File.WriteAllText(htmlPathAndFileName, sw.ToString());

            }
            catch (System.Exception)
            {
                // Durante l'import delle fatture vengono effettuati dei controlli ridondanti.
                // Errore ignorato: piu' volte sullo stesso file non carica il file
                // per letture e scritture concorrenti.
                ;
            }
        }

        /// <summary>
        /// Both paths are resolved with Path.GetFullPath, so relative parts and ".." segments are
        /// collapsed before comparing. The base gets a trailing separator so a sibling sharing a
        /// prefix does not match: with base "C:\Fe\Xml", "C:\Fe\XmlOld\a.xml" fails because
        /// "C:\Fe\Xml\" is not its prefix. The comparison ignores case, and the base folder itself,
        /// given without a trailing separator, returns false.
        /// </summary>
        private static bool IsPathInsideFolder(string baseFolder, string path)
        {
            string fullBase = Path.GetFullPath(baseFolder);
            if (!fullBase.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                fullBase += Path.DirectorySeparatorChar;
            }
            return Path.GetFullPath(path).StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// For each VAT number tied to the user's FE bollettari, or the company VAT number when the
        /// customer has none, reports used credits to the portal with a fixed second argument; it
        /// always returns true, and a null User is queried as "".
        /// </summary>
        private bool InviaSaldoCrediti(string connDBString,
                                    string User,
                                    Gestione2CSolution gestione)
        {
            using (var conn = new SqlConnection())
            {
                conn.ConnectionString = connDBString;
                if (conn.State == ConnectionState.Closed)
                {
                    conn.Open();
                }
                using (var cmd = conn.CreateCommand())
                {
                    string txtSql = "";
                    txtSql = "SELECT distinct case when tabclienti.PartitaIva <>'' then tabclienti.partitaiva else (select valore from tabimpostazioni where descrizione = 'partitaiva') end as PartitaIva from due_sync.bollettarife left join tabclienti on due_sync.bollettarife.idcliente = tabclienti.idcliente where username = @username";

                    cmd.CommandType = System.Data.CommandType.Text;
                    cmd.CommandText = txtSql;
                    cmd.Parameters.AddWithValue("@username", User ?? "");
                    SqlDataReader r = cmd.ExecuteReader();


                    // Invio al server dei crediti utilizzati per ogni partita IVA
                    while (r.Read())
                    {
                        string pIva = r["PartitaIva"] as string;
                        // Empty VAT numbers are skipped, and DISTINCT in the query means each
                        // number is reported once per call.
                        if (pIva != "")
                        {
                            gestione.SendCreditiUtilizzatiToServer(pIva, "1.22");
                        }
                    }
                }
            }
            return true;
        }


        /// <summary>
        /// Returns true only when the first non-empty value of the setting equals "1"; a missing
        /// row or any other value gives false. Reading "valore" works because SqlDataReader falls
        /// back to a case-insensitive column match.
        /// </summary>
        private bool IsInviaEMail2CSolution(string connDBString)
        {
            using (var conn = new SqlConnection())
            {
                conn.ConnectionString = connDBString;
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    // dal 15/09/2020 invio email dal server della 2CSolutions
                    string txtSql = "" +
                                    "SELECT Valore FROM tabImpostazioni WHERE " +
                                    "Descrizione = 'FatturaElettronica_InviaEMailFatturaProformaDa2CSolution'";
                    cmd.CommandType = System.Data.CommandType.Text;
                    cmd.CommandText = txtSql;
                    SqlDataReader r = cmd.ExecuteReader();
                    while (r.Read())
                    {
                        string val = r["valore"] as string;
                        if (!string.IsNullOrEmpty(val))
                        {
                            return val == "1";
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Ritorna la partita IVA del richiedente.
        /// </summary>
        /// <param name="connDBString"></param>
        /// <returns></returns>
        private string GetPartitaIvaRichiedente(string connDBString, string User)
        {
            // With a user, reads the distinct VAT numbers of customers tied to that user's FE
            // bollettari, with the company VAT setting as fallback; without a user, reads the
            // company setting directly. Returns the first non-empty value, or "", which makes
            // callers skip the credit check.
            using (var conn = new SqlConnection())
            {
                conn.ConnectionString = connDBString;
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    string txtSql = "";
                    if (!string.IsNullOrEmpty(User))
                    {
                        txtSql = "SELECT distinct case when tabclienti.PartitaIva <>'' then tabclienti.partitaiva else (select valore from tabimpostazioni where descrizione = 'partitaiva') end as PartitaIva from due_sync.bollettarife left join tabclienti on due_sync.bollettarife.idcliente = tabclienti.idcliente where username = @username";
                        cmd.Parameters.AddWithValue("@username", User);
                    }
                    else
                    {
                        txtSql = "SELECT Valore AS PartitaIva FROM tabimpostazioni WHERE descrizione = 'partitaiva'";
                    }
                    cmd.CommandType = System.Data.CommandType.Text;
                    cmd.CommandText = txtSql;
                    SqlDataReader r = cmd.ExecuteReader();
                    while (r.Read())
                    {
                        string pIva = r["PartitaIva"] as string;
                        if (!string.IsNullOrEmpty(pIva))
                        {
                            return pIva;
                        }
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Ritorna true se il bollettario è abilitato come fattura elettronica.
        /// </summary>
        /// <param name="connDBString"></param>
        /// <param name="bollettarioName"></param>
        /// <returns></returns>
        private bool IsEsisteFolderNameComeBollettarioFe(string connDBString, string bollettarioName)
        {
            // An empty name counts as existing; the caller then keeps the empty bollettario.
            if (string.IsNullOrEmpty(bollettarioName))
            {
                return true;
            }
            using (var conn = new SqlConnection())
            {
                conn.ConnectionString = connDBString;
                if (conn.State == ConnectionState.Closed)
                {
                    conn.Open();
                }
                using (var cmd = conn.CreateCommand())
                {
                    string txtSql = "" +
                        "select Bollettario from due_sync.bollettariFE as Fe inner join " +
                        "tabbollettari as B on FE.id=b.id " +
                        " where AbilitaFatturaElettronica=1 and Bollettario = @bollettario";
                    cmd.CommandType = System.Data.CommandType.Text;
                    cmd.CommandText = txtSql;
                    cmd.Parameters.AddWithValue("@bollettario", bollettarioName);
                    SqlDataReader r = cmd.ExecuteReader();

                    // Only the first row is checked; no rows means the folder is not an enabled
                    // bollettario.
                    while (r.Read())
                    {
                        return (!string.IsNullOrEmpty(r["Bollettario"] as string));
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Ritorna l'indirizzo email dell'azienda.
        /// </summary>
        /// <param name="connDBString"></param>
        /// <returns></returns>
        private string GetEmailAzienda(string connDBString)
        {
            using (var conn = new SqlConnection())
            {
                conn.ConnectionString = connDBString;
                if (conn.State == ConnectionState.Closed)
                {
                    conn.Open();
                }
                using (var cmd = conn.CreateCommand())
                {
                    string txtSql = "" +
                                "SELECT Valore FROM tabImpostazioni WHERE Descrizione='email'";
                    cmd.CommandType = System.Data.CommandType.Text;
                    cmd.CommandText = txtSql;
                    SqlDataReader r = cmd.ExecuteReader();
                    while (r.Read())
                    {
                        // The first row's value, or "" when it is NULL; no row also gives "".
                        return r["Valore"] as string ?? "";
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Ottiene dalla cache il transform (se già compilato) oppure crea il transform.
        /// </summary>
        /// <param name="xslt">Stringa dell'Xslt</param>
        /// <returns></returns>
        private static XslCompiledTransform GetAndCacheTransform(string xslt)
        {
            // Compiled once per distinct stylesheet text and kept for the life of the process;
            // entries are never removed, so a changed stylesheet adds a new entry beside the old
            // one.
            XslCompiledTransform myXslTrans;

            if (!_cachedTransforms.TryGetValue(xslt, out myXslTrans))
            {
                myXslTrans = new XslCompiledTransform();
                using (XmlReader xReader = XmlReader.Create(new StringReader(xslt)))
                {
                    myXslTrans.Load(xReader);
                }

                _cachedTransforms.Add(xslt, myXslTrans);
            }

            return myXslTrans;
        }
        #endregion

        /// <summary>
        /// Public so COM clients can check credits directly; IsAuthorized and UnauthorizedMessage
        /// of the answer decide whether download and send go ahead.
        /// </summary>
        public DTOEletronicInvoicesAuthorization CheckCrediti(string vat, string emailCliente)
             {
            ControlloCrediti c = new ControlloCrediti();
            return c.Check(vat, emailCliente);
        }
    }
}
