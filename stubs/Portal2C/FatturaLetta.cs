// Stand-in for the 2C Solutions portal, used because the real portal cannot be reached here.
// Reads the fields the portal needs from a FatturaPA file (plain XML or CAdES .p7m, DER or Base64),
// by local element names whatever the prefix, and computes the SdI outcome of a sent invoice.

using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace Portal2C
{
    internal class FatturaLetta
    {
        internal class Soggetto
        {
            public string IdPaese = "";
            public string IdCodice = "";
            public string CodiceFiscale = "";
            /// <summary>Denominazione, oppure Nome Cognome</summary>
            public string Nome = "";
            public string Codice => IdPaese + IdCodice;
        }

        public Soggetto Cedente = new Soggetto();
        public Soggetto Cessionario = new Soggetto();
        public string FormatoTrasmissione = "";
        public string CodiceDestinatario = "";
        public string PecDestinatario = "";
        public string Numero = "";
        public string Data = "";
        /// <summary>Motivo per cui il file non è leggibile come FatturaPA; null se letto.</summary>
        public string ErroreLettura;

        public static bool IsXml(byte[] file)
        {
            int i = file.Length >= 3 && file[0] == 0xEF && file[1] == 0xBB && file[2] == 0xBF ? 3 : 0;
            while (i < file.Length && char.IsWhiteSpace((char)file[i]))
            {
                i++;
            }
            return i < file.Length && file[i] == '<';
        }

        public static FatturaLetta Leggi(byte[] file)
        {
            var f = new FatturaLetta();
            XDocument doc;
            try
            {
                doc = XDocument.Load(new MemoryStream(ContenutoXml(file)));
            }
            catch (XmlException ex)
            {
                f.ErroreLettura = "file non leggibile come XML (" + ex.Message + ")";
                return f;
            }
            catch (CryptographicException ex)
            {
                f.ErroreLettura = "busta firmata .p7m non leggibile (" + ex.Message + ")";
                return f;
            }

            XElement radice = doc.Root;
            if (radice.Name.LocalName != "FatturaElettronica")
            {
                f.ErroreLettura = "il file non è una FatturaPA (elemento radice " + radice.Name.LocalName + ")";
                return f;
            }
            XElement header = Figlio(radice, "FatturaElettronicaHeader");
            f.FormatoTrasmissione = Testo(header, "DatiTrasmissione", "FormatoTrasmissione");
            f.CodiceDestinatario = Testo(header, "DatiTrasmissione", "CodiceDestinatario");
            f.PecDestinatario = Testo(header, "DatiTrasmissione", "PECDestinatario");
            f.Cedente = LeggiSoggetto(Figlio(header, "CedentePrestatore", "DatiAnagrafici"));
            f.Cessionario = LeggiSoggetto(Figlio(header, "CessionarioCommittente", "DatiAnagrafici"));
            XElement documento = Figlio(radice, "FatturaElettronicaBody", "DatiGenerali", "DatiGeneraliDocumento");
            f.Numero = Testo(documento, "Numero");
            f.Data = Testo(documento, "Data");
            return f;
        }

        private static byte[] ContenutoXml(byte[] file)
        {
            if (IsXml(file))
            {
                return file;
            }
            byte[] der = file;
            try
            {
                // .p7m salvato in Base64
                der = Convert.FromBase64String(Encoding.ASCII.GetString(file));
            }
            catch (FormatException)
            {
            }
            var cms = new SignedCms();
            // The envelope is only decoded and its signature is never checked. The SdI verifies
            // the signature of a signed file it receives.
            cms.Decode(der);
            return cms.ContentInfo.Content;
        }

        private static Soggetto LeggiSoggetto(XElement datiAnagrafici)
        {
            var s = new Soggetto
            {
                IdPaese = Testo(datiAnagrafici, "IdFiscaleIVA", "IdPaese"),
                IdCodice = Testo(datiAnagrafici, "IdFiscaleIVA", "IdCodice"),
                CodiceFiscale = Testo(datiAnagrafici, "CodiceFiscale"),
                Nome = Testo(datiAnagrafici, "Anagrafica", "Denominazione")
            };
            if (s.Nome == "")
            {
                s.Nome = (Testo(datiAnagrafici, "Anagrafica", "Nome") + " " + Testo(datiAnagrafici, "Anagrafica", "Cognome")).Trim();
            }
            return s;
        }

        private static XElement Figlio(XElement e, params string[] nomi)
        {
            foreach (string nome in nomi)
            {
                e = e?.Elements().FirstOrDefault(x => x.Name.LocalName == nome);
            }
            return e;
        }

        private static string Testo(XElement e, params string[] nomi)
        {
            return Figlio(e, nomi)?.Value.Trim() ?? "";
        }

        /// <summary>Esito SdI della fattura inviata: ricevuta di consegna, mancata consegna o notifica di scarto.</summary>
        public string Esito()
        {
            string motivo = MotivoScarto(out DateTime data);
            if (motivo != null)
            {
                return "NS - Notifica di scarto: " + motivo;
            }
            string fattura = "fattura n. " + Numero + " del " + data.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
            if (CodiceDestinatario == "0000000" && PecDestinatario == "")
            {
                return "MC - Mancata consegna: " + fattura + " messa a disposizione del cessionario/committente nella sua area riservata";
            }
            return "RC - Ricevuta di consegna: " + fattura + " consegnata al destinatario " +
                   (CodiceDestinatario == "0000000" ? PecDestinatario : CodiceDestinatario);
        }

        /// <summary>
        /// Only these few header and document fields are checked. The real SdI also checks the file
        /// name, the XML schema, the signature, duplicates and the tax codes, so a file that passes
        /// here can still be rejected there.
        /// </summary>
        private string MotivoScarto(out DateTime data)
        {
            data = default(DateTime);
            if (ErroreLettura != null)
            {
                return ErroreLettura;
            }
            if (FormatoTrasmissione != "FPA12" && FormatoTrasmissione != "FPR12")
            {
                return "FormatoTrasmissione '" + FormatoTrasmissione + "' non valido (atteso FPA12 o FPR12)";
            }
            string formatoCodice = FormatoTrasmissione == "FPA12" ? "^[A-Z0-9]{6}$" : "^[A-Z0-9]{7}$";
            if (!Regex.IsMatch(CodiceDestinatario, formatoCodice))
            {
                return "CodiceDestinatario '" + CodiceDestinatario + "' non valido per il formato " + FormatoTrasmissione;
            }
            if (Cedente.IdPaese == "" || Cedente.IdCodice == "")
            {
                return "IdFiscaleIVA del cedente/prestatore assente";
            }
            if (Cessionario.IdCodice == "" && Cessionario.CodiceFiscale == "")
            {
                return "cessionario/committente senza IdFiscaleIVA né CodiceFiscale";
            }
            if (Numero == "")
            {
                return "Numero del documento assente";
            }
            if (!DateTime.TryParseExact(Data, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out data))
            {
                return "Data del documento assente o non valida ('" + Data + "')";
            }
            return null;
        }
    }
}
