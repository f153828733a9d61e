// Stand-in for the 2C Solutions portal, used because the real portal cannot be reached here.
// Hosts its two SOAP services (sent and received invoices) on loopback with real storage in a folder:
//   mono Portal2C.exe <port> <user> <password> <dataDir>

using System;
using System.Collections.ObjectModel;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Threading;
using System.Xml;
using ZalbeZo.ServiceReferenceFatturaAttiva;
using ZalbeZo.ServiceReferenceFatturaPassiva;

namespace Portal2C
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 4 || !int.TryParse(args[0], out int porta))
            {
                Console.Error.WriteLine("uso: Portal2C.exe <port> <user> <password> <dataDir>");
                return 2;
            }

            var archivio = new Archivio(args[3]);
            string indirizzo = "http://127.0.0.1:" + porta + "/";
            var host = new ServiceHost(new PortaleService(args[1], args[2], archivio), new Uri(indirizzo));
            // Stessi indirizzi relativi usati da Gestione2CSolution
            host.AddServiceEndpoint(typeof(IFatturaAttivaService), CreaBinding(), "FatturaAttiva.svc");
            host.AddServiceEndpoint(typeof(IFatturaPassivaService), CreaBinding(), "FatturaPassiva.svc");
            host.Description.Behaviors.Add(new FaultComeInviati());
            host.Open();

            Console.WriteLine("listening on " + indirizzo);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        private static BasicHttpBinding CreaBinding()
        {
            return new BasicHttpBinding
            {
                MaxReceivedMessageSize = int.MaxValue,
                MaxBufferSize = int.MaxValue,
                ReaderQuotas = XmlDictionaryReaderQuotas.Max
            };
        }
    }

    /// <summary>
    /// Mono 6.8 risponde a ogni FaultException non tipizzata con un "InternalServiceFault" generico:
    /// questo gestore rimanda al client il motivo del fault sollevato dal servizio.
    /// </summary>
    internal class FaultComeInviati : IServiceBehavior, IErrorHandler
    {
        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            foreach (ChannelDispatcher dispatcher in serviceHostBase.ChannelDispatchers)
            {
                dispatcher.ErrorHandlers.Add(this);
            }
        }

        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase,
                                         Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
        }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }

        public bool HandleError(Exception error)
        {
            return false;
        }

        public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
        {
            if (error is FaultException faultException)
            {
                // Errore del chiamante (es. credenziali): faultcode s:Client di SOAP 1.1, come BasicHttpBinding
                var codice = new FaultCode("Client", "http://schemas.xmlsoap.org/soap/envelope/");
                fault = Message.CreateMessage(version, codice, faultException.Message, faultException.Action);
            }
        }
    }
}
