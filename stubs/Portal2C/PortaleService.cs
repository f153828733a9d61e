// Stand-in for the 2C Solutions portal, used because the real portal cannot be reached here.
// The operations of both services: credentials check, sending and states of invoices, counters per
// customer and month, list and download of received invoices, record of used credits.

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using ZalbeZo.ServiceReferenceFatturaAttiva;
using ZalbeZo.ServiceReferenceFatturaPassiva;

namespace Portal2C
{
    /// <summary>
    /// Answers both portal contracts from one shared instance whose calls WCF runs one at a time.
    /// Every public call first checks its user and password against the pair given at construction,
    /// and a mismatch raises a FaultException. Data comes from the given Archivio, and stored
    /// invoice files are read from disk and parsed again on each query to get the outcome text,
    /// sender or customer. Counters put sent invoices under the seller and received ones under the
    /// buyer, keyed by customer code and calendar month. The whole dateTo day is included, and
    /// results come back in ordinal key order.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Single)]
    internal class PortaleService : IFatturaAttivaService, IFatturaPassivaService
    {
        private readonly string user;
        private readonly string password;
        private readonly Archivio archivio;

        public PortaleService(string user, string password, Archivio archivio)
        {
            this.user = user;
            this.password = password;
            this.archivio = archivio;
        }

        private void VerificaCredenziali(string u, string p)
        {
            if (u != user || p != password)
            {
                throw new FaultException("Credenziali non valide: utente o password errati.");
            }
        }

        public SendInvoiceResponse SendElectronicInvoice(string user, string password, string officeCode, byte[] file, string email, bool sendEmail)
        {
            VerificaCredenziali(user, password);
            if (file == null || file.Length == 0)
            {
                return new SendInvoiceResponse { ResultMessage = new[] { "Invio rifiutato: nessun file ricevuto." } };
            }

            long idSdi = archivio.SalvaInviata(file, email, sendEmail);
            var messaggi = new List<string> { "Fattura presa in carico e trasmessa allo SdI con IdSdi " + idSdi + "." };
            if (sendEmail)
            {
                messaggi.Add(string.IsNullOrWhiteSpace(email)
                    ? "Copia di cortesia non inviata: e-mail del cliente assente."
                    : "Copia di cortesia per " + email + " registrata.");
            }
            return new SendInvoiceResponse { IdSdi = idSdi, ResultMessage = messaggi.ToArray() };
        }

        public ElectronicInvoiceResponse GetElectronicInvoicesStateLastDays(string user, string password, string officeCode, int days)
        {
            VerificaCredenziali(user, password);
            DateTime dal = DateTime.Now.AddDays(-days);
            var stati = archivio.Inviate()
                .Where(i => i.DataInvio >= dal)
                .Select(i => new ElectronicInvoice
                {
                    IdSdi = i.IdSdi,
                    DataRicezioneSdi = i.DataInvio,
                    DataEsito = i.DataInvio,
                    MessaggioEsito = FatturaLetta.Leggi(File.ReadAllBytes(i.Percorso)).Esito()
                })
                .ToArray();
            return new ElectronicInvoiceResponse { ElectronicInvoices = stati };
        }

        public ElectronicInvoiceStateCountersResponse GetElectronicInvoiceStateCounters(string user, string password, DateTime dateFrom, DateTime dateTo)
        {
            VerificaCredenziali(user, password);
            DateTime dal = dateFrom.Date;
            DateTime al = dateTo.Date.AddDays(1);
            var conteggi = new SortedDictionary<string, ElectronicInvoiceStateCountersAllData>(StringComparer.Ordinal);

            // Inviate: cliente = cedente/prestatore; ricevute: cliente = cessionario/committente
            foreach (var inviata in archivio.Inviate().Where(i => i.DataInvio >= dal && i.DataInvio < al))
            {
                var f = FatturaLetta.Leggi(File.ReadAllBytes(inviata.Percorso));
                Conteggio(conteggi, f.Cedente, inviata.DataInvio).Attive_TotaleFatture++;
            }
            foreach (var ricevuta in archivio.Ricevute().Where(r => r.Data >= dal && r.Data < al))
            {
                var f = FatturaLetta.Leggi(File.ReadAllBytes(ricevuta.Percorso));
                Conteggio(conteggi, f.Cessionario, ricevuta.Data).Passive_TotaleFatture++;
            }
            return new ElectronicInvoiceStateCountersResponse { Results = conteggi.Values.ToArray() };
        }

        private static ElectronicInvoiceStateCountersAllData Conteggio(IDictionary<string, ElectronicInvoiceStateCountersAllData> conteggi,
                                                                       FatturaLetta.Soggetto cliente, DateTime data)
        {
            string chiave = cliente.Codice + "|" + data.ToString("yyyy-MM");
            if (!conteggi.TryGetValue(chiave, out var c))
            {
                c = new ElectronicInvoiceStateCountersAllData
                {
                    CodiceCliente = cliente.Codice,
                    PartitaIva = cliente.IdCodice,
                    CodiceFiscale = cliente.CodiceFiscale,
                    RagioneSociale = cliente.Nome,
                    Anno = data.Year,
                    Mese = data.Month.ToString("00")
                };
                conteggi.Add(chiave, c);
            }
            return c;
        }

        public void SendUsedCredits(string user, string password, string vatNumber, string version)
        {
            VerificaCredenziali(user, password);
            archivio.RegistraCrediti(user, vatNumber, version);
        }

        public DatiFattura[] GetInvoicesLastDays(string user, string password, int days)
        {
            VerificaCredenziali(user, password);
            DateTime dal = DateTime.Now.AddDays(-days);
            return archivio.Ricevute()
                .Where(r => r.Data >= dal)
                .Select(r =>
                {
                    var cedente = FatturaLetta.Leggi(File.ReadAllBytes(r.Percorso)).Cedente;
                    return new DatiFattura
                    {
                        IdSdi = r.IdSdi,
                        DataSdi = r.Data,
                        MittenteFattura = cedente.Nome != "" ? cedente.Nome : cedente.Codice,
                        NomeFile = Path.GetFileName(r.Percorso)
                    };
                })
                .ToArray();
        }

        public Fattura GetInvoice(string user, string password, long idSdi)
        {
            VerificaCredenziali(user, password);
            var ricevuta = archivio.Ricevute().FirstOrDefault(r => r.IdSdi == idSdi);
            if (ricevuta == null)
            {
                throw new FaultException("Nessuna fattura ricevuta con IdSdi " + idSdi + ".");
            }
            return new Fattura { FileFattura = File.ReadAllBytes(ricevuta.Percorso) };
        }
    }
}
