/*
 * Runs each job as the host does, through ComInterface: exporting and sending an invoice, reading
 * statuses and credit counts, downloading and importing received invoices, rendering them as HTML
 * and checking credits. Several tests change process-wide state: the static
 * ControlloCrediti.CreditiAcquistati flag, a registry value, the temporary folders and desktop
 * windows driven with xdotool. Parallel runs are therefore disabled for the assembly, and every
 * change is undone in a finally block. Tests that need the portal create a Portale and read what
 * it stored under its Cartella.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using FatturaElettronica.Ordinaria;
using VelroVel.VATChecker;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanraTec.Tests
{
    /// <summary>One test per job, through ComInterface as the host calls it.</summary>
    public class LavoriTests
    {
        /// <summary>A folder as the import and download jobs expect it: Xml\, Xml\Imported\, Html\; returned with a final backslash.</summary>
        private static string CartellaFE()
        {
            // The Xml\Imported\ and Html\ folders exist before the job runs, and the caller gets
            // the root with a trailing backslash.
            string dir = StandIn.TempDir();
            Directory.CreateDirectory(Path.Combine(dir, "Xml", "Imported"));
            Directory.CreateDirectory(Path.Combine(dir, "Html"));
            return dir + "\\";
        }

        /// <summary>The items of a returned Vb6Collection, enumerated as VBA's For Each does.</summary>
        private static System.Collections.Generic.List<T> Elementi<T>(object collezione) =>
            ((System.Collections.IEnumerable)collezione).Cast<T>().ToList();

        private static string InviaPagato(Db db, Portale portale, string password = Portale.Password)
        {
            string esito = "";
            ControlloCrediti.CreditiAcquistati = true;
            // The send job returns the IdSdi, and esito is appended to it, so callers split on the
            // first space to get the IdSdi. The flag is reset in finally so the next test starts
            // without credits.
            try { return new ComInterface().InviaFatturaElettronica(1, db.ConnectionString, Portale.Utente, password, "", ref esito) + esito; }
            finally { ControlloCrediti.CreditiAcquistati = false; }
        }

        [Fact]
        public void Esporta_scrive_un_file_FatturaPA_con_i_dati_della_fattura()
        {
            using (var db = new Db())
            {
                Dati.FatturaUno(db);
                string path = Path.Combine(StandIn.TempDir(), "fattura.xml");

                // FatturaUno goes through the export job and is read back from the file it writes.
                Assert.Equal("OK", new ComInterface().EsportaXMLFatturaElettronica(1, db.ConnectionString, path));

                var fattura = new FatturaOrdinaria();
                using (var r = XmlReader.Create(path)) fattura.ReadXml(r);
                var body = fattura.FatturaElettronicaBody[0];
                Assert.Equal("FPR12", fattura.FatturaElettronicaHeader.DatiTrasmissione.FormatoTrasmissione);
                Assert.Equal("09876543217", fattura.FatturaElettronicaHeader.CessionarioCommittente.DatiAnagrafici.IdFiscaleIVA.IdCodice);
                // With no numbering settings, the number joins the Bollettario and the header
                // number: FE/42.
                Assert.Equal("FE/42", body.DatiGenerali.DatiGeneraliDocumento.Numero);
                Assert.Equal(new DateTime(2026, 3, 5), body.DatiGenerali.DatiGeneraliDocumento.Data);
                Assert.Equal(354.00m, body.DatiGenerali.DatiGeneraliDocumento.ImportoTotaleDocumento);
                Assert.Equal(new[] { "Trapano a percussione", "Manuale d'uso" }, body.DatiBeniServizi.DettaglioLinee.Select(l => l.Descrizione));
                // One summary per rate: 44.00 for the 22% line and 10.00 for the 10% one.
                // Tipologia 2 is paid MP05.
                Assert.Equal(new[] { 44.00m, 10.00m }, body.DatiBeniServizi.DatiRiepilogo.Select(r => r.Imposta));
                var pagamento = body.DatiPagamento.Single().DettaglioPagamento.Single();
                Assert.Equal("MP05", pagamento.ModalitaPagamento);
                Assert.Equal(354.00m, pagamento.ImportoPagamento);

                // A Bollettario missing from tabBollettari and a foreign customer without a province.
                db.Exec("INSERT INTO dbo.tabClienti (idCliente, RagioneSociale1, PartitaIva, Indirizzo, CAP, Paese, Provincia, Stato, PersonaFisica, Cliente) VALUES (8, N'Dupont SA', 'FR12345678901', N'Rue Royale 3', '75008', N'Paris', NULL, N'Francia', 0, 1)");
                Dati.Testata(db, 2, 122.00, cliente: 8, numero: "43");
                // Bollettario ZZ has no tabBollettari row. The export still answers OK, as it does
                // for the customer without a province.
                db.Exec("UPDATE dbo.tabTestateFatture SET Bollettario = 'ZZ' WHERE IdTestata = 2");
                Dati.Riga(db, 2, 1, 1, 100, "22");
                Dati.Scadenza(db, 2, 1, 122.00m, 2);
                Assert.Equal("OK", new ComInterface().EsportaXMLFatturaElettronica(2, db.ConnectionString, path));

                // Framework 4.6 (Release 393295) is below the 4.6.1 the export needs; the key is opened by
                // the path Util uses, since Mono keeps one copy of a key's values per path.
                using (var chiave = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\", true))
                {
                    // The registry value is set back in finally, so later exports in the run pass
                    // this check again.
                    chiave.SetValue("Release", 393295);
                    try { Assert.StartsWith("Microsoft FrameWork 4.6.1 sembra non essere installato", new ComInterface().EsportaXMLFatturaElettronica(1, db.ConnectionString, path)); }
                    finally { chiave.SetValue("Release", 528040); }
                }
            }
        }

        [Fact]
        public void Invia_si_ferma_al_controllo_crediti_e_con_i_crediti_consegna_la_fattura_al_portale()
        {
            using (var db = new Db())
            using (var portale = new Portale())
            {
                Dati.FatturaUno(db);
                string esito = "";
                // Without credits the send job returns an empty IdSdi and stops with the credit
                // check message, before reaching the portal.
                Assert.Equal("", new ComInterface().InviaFatturaElettronica(1, db.ConnectionString, Portale.Utente, Portale.Password, "", ref esito));
                Assert.Equal("Verifica crediti disponibili", esito);

                string idSdi = InviaPagato(db, portale).Split(' ')[0];

                var fattura = new FatturaOrdinaria();
                // The portal keeps what it received as sent\<IdSdi>.xml, so the file can be read
                // back and compared with invoice 1.
                using (var r = XmlReader.Create(Path.Combine(portale.Cartella, "sent", idSdi + ".xml"))) fattura.ReadXml(r);
                var documento = fattura.FatturaElettronicaBody[0].DatiGenerali.DatiGeneraliDocumento;
                Assert.Equal("FE/42", documento.Numero);
                Assert.Equal(354.00m, documento.ImportoTotaleDocumento);
                Assert.Equal("09876543217", fattura.FatturaElettronicaHeader.CessionarioCommittente.DatiAnagrafici.IdFiscaleIVA.IdCodice);
            }
        }

        [Fact]
        public void Invia_con_credenziali_sbagliate_riporta_l_errore_del_portale()
        {
            using (var db = new Db())
            using (var portale = new Portale())
            {
                Dati.FatturaUno(db);
                // A wrong password reaches the portal, and its access error comes back in the
                // returned text.
                Assert.StartsWith("Errore accesso portale 2CSolutions", InviaPagato(db, portale, "sbagliata"));
            }
        }

        [Fact]
        public void Invia_una_fattura_non_valida_la_annulla_senza_raggiungere_il_portale()
        {
            using (var db = new Db())
            using (var portale = new Portale())
            {
                Dati.FatturaUno(db);
                db.Exec("UPDATE dbo.tabClienti SET PartitaIva = '1234567890' WHERE idCliente = 7");

                // Validation fails before the portal is contacted: the IdSdi is empty and esito
                // starts the text.
                Assert.StartsWith("Invio annullato.", InviaPagato(db, portale));   // IdSdi "" + esito
                // The pattern *.xml* also matches signed .xml.p7m files, so no file of any kind
                // was sent.
                Assert.Empty(Directory.GetFiles(Path.Combine(portale.Cartella, "sent"), "*.xml*"));
            }
        }

        [Fact]
        public void Stato_delle_fatture_attive_elenca_la_fattura_inviata_con_il_suo_esito()
        {
            using (var db = new Db())
            using (var portale = new Portale())
            {
                Dati.FatturaUno(db);
                string idSdi = InviaPagato(db, portale).Split(' ')[0];

                // The 10 is the window in days. The collection is cast to IEnumerable so its items
                // can be read as typed objects.
                var stati = Elementi<DTOFatturaElettronicaAttivaAnswer>(new ComInterface().GetStatoFattureAttiveXgg(db.ConnectionString, Portale.Utente, Portale.Password, "", 10));

                Assert.Equal(idSdi, Assert.Single(stati).IdSdi);
                Assert.StartsWith("RC", stati[0].MessaggioEsito);
            }
        }

        [Fact]
        public void Situazione_crediti_conta_fatture_inviate_e_ricevute_per_cliente_e_mese()
        {
            using (var db = new Db())
            using (var portale = new Portale())
            {
                Dati.FatturaUno(db);
                InviaPagato(db, portale);
                // One received invoice is added alongside the one sent, so both counters should
                // read 1.
                portale.Ricevi("passiva.xml");

                // The range from yesterday to tomorrow covers today's traffic whatever the time of
                // day.
                var righe = Elementi<DTORisultatiCreditiFE>(new ComInterface().GetSituazioneCreditiFattureElettroniche(db.ConnectionString, Portale.Utente, Portale.Password, "",
                    DateTime.Today.AddDays(-1), DateTime.Today.AddDays(1)));

                var riga = Assert.Single(righe);
                // There is a single row, for the sender's own VAT number, and its counters are
                // strings.
                Assert.Equal("12345678903", riga.PartitaIva);
                Assert.Equal("1", riga.AttiveTotaleFatture);
                Assert.Equal("1", riga.PassiveTotaleFatture);
            }
        }

        [Fact]
        public void Elenco_fatture_passive_scarica_solo_con_i_crediti_e_una_volta_sola()
        {
            using (var db = new Db())
            using (var portale = new Portale())
            {
                portale.Ricevi("passiva.xml");
                string dir = CartellaFE();
                var com = new ComInterface();
                Func<bool> scarica = () => com.GetElencoFatturePassive(db.ConnectionString, Portale.Utente, Portale.Password, "", dir, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FatturaPA.xsl"), 30);

                // Without credits the download returns false and writes nothing.
                Assert.False(scarica());
                Assert.Empty(Directory.GetFiles(Path.Combine(dir, "Xml")));

                ControlloCrediti.CreditiAcquistati = true;
                try
                {
                    Assert.True(scarica());
                    string xml = Assert.Single(Directory.GetFiles(Path.Combine(dir, "Xml")));
                    // The downloaded file is named after the supplier's name followed by the
                    // original file name.
                    Assert.EndsWith("Ferramenta Verdi SrlIT01234567890_00001.xml", xml);
                    Assert.Contains("Viti autofilettanti", File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(dir, "Html")))));
                    // Calling again with credits returns false, because the invoice was already
                    // downloaded.
                    Assert.False(scarica());
                }
                finally { ControlloCrediti.CreditiAcquistati = false; }
            }
        }

        [Fact]
        public void Importazione_automatica_registra_la_fattura_e_la_sposta_tra_le_importate()
        {
            using (var db = new Db())
            {
                string dir = CartellaFE();
                File.Copy(StandIn.Data("passiva.xml"), Path.Combine(dir, "Xml", "passiva.xml"));

                // res carries the job's message, which is shown if the assertion fails.
                Assert.True(new ComInterface().ImportAutomaticoFatturePassive(db.ConnectionString, dir, out string res, out string inner), res);

                // An imported file moves to Xml\Imported\, and its HTML view gets the same base
                // name in Html\.
                Assert.True(File.Exists(Path.Combine(dir, "Xml", "Imported", "passiva.xml")));
                Assert.True(File.Exists(Path.Combine(dir, "Html", "passiva.html")));
                Assert.Equal("118/A|1|FATTURA ACQUISTO", Assert.Single(db.Righe("SELECT NumeroDocumento, idCausaleContabile, Descrizione FROM tabPrimaNota_Intestazione")));
                // The supplier name is compared in upper case, so its stored casing doesn't
                // matter.
                Assert.Equal("FERRAMENTA VERDI SRL", ((string)db.Scalar("SELECT RagioneSociale1 FROM tabClienti WHERE PartitaIva = '01234567890' AND Fornitore = 1")).ToUpper());
                // On a purchase invoice the supplier is in A for 183, and purchases (150) and VAT
                // (33) are in D.
                Assert.Equal(new[] { "1|A|183", "2|D|150", "3|D|33" }, db.Righe("SELECT idConto, DareAvere, Importo FROM tabPrimaNota_Conti ORDER BY Riga"));
                Assert.Equal(183.00m, db.Scalar("SELECT ImportoPagamento FROM tabScadenzePagamenti"));
            }
        }

        [Fact]
        public void Importazione_automatica_accetta_la_cartella_Xml_senza_barra_finale()
        {
            using (var db = new Db())
            {
                string dir = CartellaFE();
                File.Copy(StandIn.Data("passiva.xml"), Path.Combine(dir, "Xml", "passiva.xml"));

                // The folder passed is the Xml folder itself, with no trailing separator, instead
                // of the root.
                Assert.True(new ComInterface().ImportAutomaticoFatturePassive(db.ConnectionString, dir + "Xml", out string res, out _), res);

                Assert.True(File.Exists(Path.Combine(dir, "Xml", "Imported", "passiva.xml")));
                Assert.Equal("118/A", db.Scalar("SELECT NumeroDocumento FROM tabPrimaNota_Intestazione"));
            }
        }

        [Fact]
        public void Importazione_con_la_finestra_importa_solo_i_file_scelti()
        {
            using (var db = new Db())
            {
                string dir = CartellaFE();
                File.Copy(StandIn.Data("passiva.xml"), Path.Combine(dir, "Xml", "a.xml"));
                // b.xml is the same invoice numbered 119/A, so it would import too if it were
                // chosen.
                File.WriteAllText(Path.Combine(dir, "Xml", "b.xml"), File.ReadAllText(StandIn.Data("passiva.xml")).Replace("<Numero>118/A<", "<Numero>119/A<"));
                bool ok = false;
                // The dialog job blocks, so it runs on a background thread that doesn't keep the
                // process alive if a window never closes. ok is read only after Join.
                var lavoro = new Thread(() => ok = new ComInterface().ImportFatturePassive(db.ConnectionString, dir, out _, out _)) { IsBackground = true };
                lavoro.Start();

                // The keys are sent only after the window appears, and every wait fails the test
                // if the job ends first.
                Xdotool(lavoro, "Importazione fatture passive", "space", "Return");   // spunta il primo file, poi Importa
                Xdotool(lavoro, "Importazione completata", "Return");                  // chiude il messaggio finale
                // Up to 60 seconds are allowed for the job to finish after the last key.
                Assert.True(lavoro.Join(TimeSpan.FromSeconds(60)));

                Assert.True(ok);
                Assert.True(File.Exists(Path.Combine(dir, "Xml", "Imported", "a.xml")));
                // Only the file ticked in the list is imported and moved. b.xml stays where it
                // was.
                Assert.True(File.Exists(Path.Combine(dir, "Xml", "b.xml")));
                Assert.Equal("118/A", Assert.Single(db.Righe("SELECT NumeroDocumento FROM tabPrimaNota_Intestazione")));
            }
        }

        /// <summary>Waits for the window with that title under Xvfb, then types the keys; fails when the job ends or 60 s pass first.</summary>
        private static void Xdotool(Thread lavoro, string titolo, params string[] tasti)
        {
            // A non-zero exit from xdotool search counts as "not found yet". 120 polls at 500 ms
            // give the 60 s limit.
            for (int i = 0; Esegui("xdotool", "search --name \"" + titolo + "\"") != 0; i++)
            {
                Assert.True(lavoro.IsAlive, "il lavoro è finito senza la finestra \"" + titolo + "\"");
                Assert.True(i < 120, "finestra \"" + titolo + "\" non trovata");
                Thread.Sleep(500);
            }
            foreach (string tasto in tasti)
            {
                // Each key waits 700 ms first, giving the window time to handle the one before.
                Thread.Sleep(700);
                Esegui("xdotool", "key " + tasto);
            }
        }

        private static int Esegui(string programma, string argomenti)
        {
            using (var p = Process.Start(new ProcessStartInfo(programma, argomenti) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                // Standard output is read to the end before waiting, so the child can't block on a
                // full pipe. Only the exit code is kept.
                p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        [Fact]
        public void Html_della_fattura_passiva_mostra_parti_righe_e_totale()
        {
            string html = Path.Combine(StandIn.TempDir(), "f.html");
            // Rendered with the stylesheet shipped next to the test binaries. The total appears as
            // 183,00, with a decimal comma.
            new ComInterface().CreaHtmlFatturaPassiva(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FatturaPA.xsl"), StandIn.Data("passiva.xml"), html);

            string testo = File.ReadAllText(html);
            Assert.Contains("Ferramenta Verdi Srl", testo);
            Assert.Contains("Lanra Srl", testo);
            Assert.Contains("Viti autofilettanti", testo);
            Assert.Contains("183,00", testo);

            // A stylesheet with a tag split across lines.
            string xsl = Path.Combine(StandIn.TempDir(), "a-capo.xsl");
            // Only the opening stylesheet tag changes: a line break replaces the space after its
            // version attribute.
            File.WriteAllText(xsl, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FatturaPA.xsl")).Replace("<xsl:stylesheet version=\"1.0\" ", "<xsl:stylesheet version=\"1.0\"\n"));
            new ComInterface().CreaHtmlFatturaPassiva(xsl, StandIn.Data("passiva.xml"), html + "2");
            Assert.Contains("Viti autofilettanti", File.ReadAllText(html + "2"));
        }

        [Fact]
        public void Controllo_crediti_risponde_non_pagato()
        {
            // The credit check for the sender's own VAT number answers unauthorised, and its
            // message quotes that number.
            var risposta = new ComInterface().CheckCrediti("12345678903", "info@lanra.example");
            Assert.False(risposta.IsAuthorized);
            Assert.Contains("12345678903", risposta.UnauthorizedMessage);
        }
    }
}
