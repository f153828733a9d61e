using System;
using System.ServiceModel;
using System.Xml;
using ZalbeZo.ServiceReferenceFatturaAttiva;
using ZalbeZo.ServiceReferenceFatturaPassiva;

namespace ZalbeZo
{
    /// <summary>
    /// Accesso ai servizi del portale 2C Solutions (fatture attive e passive) con le credenziali dell'utente.
    /// I client WCF sono configurati nel codice: l'indirizzo base viene dal setting Portale2CSolutionUrl,
    /// perché i file .config degli host non portano gli endpoint. Gli errori del servizio (es. credenziali
    /// errate) arrivano al chiamante come eccezioni.
    /// </summary>
    public class Gestione2CSolution
    {
        private readonly string _user;
        private readonly string _password;
        private readonly string _codiceUfficio;

        public Gestione2CSolution(string user, string password, string codiceUfficio)
        {
            _user = user;
            _password = password;
            _codiceUfficio = codiceUfficio;
        }

        public DatiFattura[] GetFatturePassive(int numeroGiorni)
        {
            return Chiama(CreaClientPassiva(), c => c.GetInvoicesLastDays(_user, _password, numeroGiorni));
        }

        public Fattura GetFatturaPassiva(long idSdi)
        {
            return Chiama(CreaClientPassiva(), c => c.GetInvoice(_user, _password, idSdi));
        }

        /// <param name="fattura">il file FatturaPA da inviare</param>
        /// <param name="emailCliente">e-mail del cliente a cui il portale manda la copia di cortesia</param>
        /// <param name="inviaEmail">se il portale deve inviare la copia di cortesia</param>
        public SendInvoiceResponse SendFatturaAttiva(byte[] fattura, string emailCliente, bool inviaEmail)
        {
            return Chiama(CreaClientAttiva(), c => c.SendElectronicInvoice(_user, _password, _codiceUfficio, fattura, emailCliente, inviaEmail));
        }

        public ElectronicInvoiceResponse GetStatoFattureAttive(int numGiorni)
        {
            return Chiama(CreaClientAttiva(), c => c.GetElectronicInvoicesStateLastDays(_user, _password, _codiceUfficio, numGiorni));
        }

        public ElectronicInvoiceStateCountersResponse GetConteggiFatture(DateTime dataInizio, DateTime dataFine)
        {
            return Chiama(CreaClientAttiva(), c => c.GetElectronicInvoiceStateCounters(_user, _password, dataInizio, dataFine));
        }

        public void SendCreditiUtilizzatiToServer(string partitaIva, string versione)
        {
            Chiama(CreaClientAttiva(), c => { c.SendUsedCredits(_user, _password, partitaIva, versione); return true; });
        }

        private static FatturaAttivaServiceClient CreaClientAttiva()
        {
            Uri indirizzo = Indirizzo("FatturaAttiva.svc");
            return new FatturaAttivaServiceClient(CreaBinding(indirizzo), new EndpointAddress(indirizzo));
        }

        private static FatturaPassivaServiceClient CreaClientPassiva()
        {
            Uri indirizzo = Indirizzo("FatturaPassiva.svc");
            return new FatturaPassivaServiceClient(CreaBinding(indirizzo), new EndpointAddress(indirizzo));
        }

        private static Uri Indirizzo(string servizio)
        {
            string baseUrl = Properties.Settings.Default.Portale2CSolutionUrl;
            if (!baseUrl.EndsWith("/"))
            {
                baseUrl += "/";
            }
            return new Uri(new Uri(baseUrl), servizio);
        }

        private static BasicHttpBinding CreaBinding(Uri indirizzo)
        {
            var binding = new BasicHttpBinding(indirizzo.Scheme == Uri.UriSchemeHttps ? BasicHttpSecurityMode.Transport : BasicHttpSecurityMode.None);
            // Le fatture (e i loro allegati) viaggiano in base64 dentro il messaggio
            binding.MaxReceivedMessageSize = int.MaxValue;
            binding.MaxBufferSize = int.MaxValue;
            binding.ReaderQuotas = XmlDictionaryReaderQuotas.Max;
            return binding;
        }

        private static TResult Chiama<TClient, TResult>(TClient client, Func<TClient, TResult> operazione)
            where TClient : ICommunicationObject
        {
            try
            {
                TResult risultato = operazione(client);
                client.Close();
                return risultato;
            }
            catch
            {
                client.Abort();
                throw;
            }
        }
    }
}
