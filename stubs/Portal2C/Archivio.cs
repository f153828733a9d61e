// Stand-in for the 2C Solutions portal, used because the real portal cannot be reached here.
// Storage in <dataDir>: inbox/ = received invoices (.xml / .xml.p7m dropped there by the user),
// sent/ = invoices sent through the portal (<IdSdi>.xml or .xml.p7m + sent/index.txt: IdSdi, send date, e-mail, e-mail flag, file name),
// idsdi.txt = last IdSdi given, inbox-idsdi.txt = IdSdi given to each inbox file, crediti.log = used credits.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Portal2C
{
    internal class Archivio
    {
        private const string FormatoData = "yyyy-MM-ddTHH:mm:ss";

        private readonly string dataDir;
        private readonly string inbox;
        private readonly string sent;

        internal class Inviata
        {
            public long IdSdi;
            public DateTime DataInvio;
            public string Percorso;
        }

        internal class Ricevuta
        {
            public long IdSdi;
            public DateTime Data;
            public string Percorso;
        }

        public Archivio(string dataDir)
        {
            this.dataDir = dataDir;
            inbox = Path.Combine(dataDir, "inbox");
            sent = Path.Combine(dataDir, "sent");
            Directory.CreateDirectory(inbox);
            Directory.CreateDirectory(sent);
        }

        private string IndiceInviate => Path.Combine(sent, "index.txt");
        private string IndiceRicevute => Path.Combine(dataDir, "inbox-idsdi.txt");

        /// <summary>
        /// IdSdi here comes from a local counter, kept in a file and starting at 1, which sent and
        /// inbox files share. In the real exchange the SdI assigns the identifier when it receives
        /// a file.
        /// </summary>
        private long NuovoIdSdi()
        {
            string file = Path.Combine(dataDir, "idsdi.txt");
            long ultimo = File.Exists(file) ? long.Parse(File.ReadAllText(file).Trim(), CultureInfo.InvariantCulture) : 0;
            File.WriteAllText(file, (ultimo + 1).ToString(CultureInfo.InvariantCulture));
            return ultimo + 1;
        }

        public long SalvaInviata(byte[] file, string email, bool inviaEmail)
        {
            long idSdi = NuovoIdSdi();
            string nome = idSdi + (FatturaLetta.IsXml(file) ? ".xml" : ".xml.p7m");
            File.WriteAllBytes(Path.Combine(sent, nome), file);
            string riga = string.Join("\t", idSdi.ToString(CultureInfo.InvariantCulture),
                                      DateTime.Now.ToString(FormatoData, CultureInfo.InvariantCulture),
                                      Pulisci(email), inviaEmail ? "1" : "0", nome);
            File.AppendAllLines(IndiceInviate, new[] { riga });
            return idSdi;
        }

        public List<Inviata> Inviate()
        {
            if (!File.Exists(IndiceInviate))
            {
                return new List<Inviata>();
            }
            return File.ReadAllLines(IndiceInviate)
                .Where(r => r.Length > 0)
                .Select(r => r.Split('\t'))
                .Select(c => new Inviata
                {
                    IdSdi = long.Parse(c[0], CultureInfo.InvariantCulture),
                    DataInvio = DateTime.ParseExact(c[1], FormatoData, CultureInfo.InvariantCulture),
                    Percorso = Path.Combine(sent, c[4])
                })
                .ToList();
        }

        /// <summary>File della inbox con il loro IdSdi; a un file nuovo viene dato (e registrato) un IdSdi nuovo.</summary>
        public List<Ricevuta> Ricevute()
        {
            var ids = new Dictionary<string, long>(StringComparer.Ordinal);
            if (File.Exists(IndiceRicevute))
            {
                foreach (var c in File.ReadAllLines(IndiceRicevute).Where(r => r.Length > 0).Select(r => r.Split('\t')))
                {
                    ids[c[1]] = long.Parse(c[0], CultureInfo.InvariantCulture);
                }
            }

            var ricevute = new List<Ricevuta>();
            foreach (var fi in new DirectoryInfo(inbox).GetFiles()
                         .Where(f => f.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) ||
                                     f.Name.EndsWith(".p7m", StringComparison.OrdinalIgnoreCase))
                         .OrderBy(f => f.LastWriteTime).ThenBy(f => f.Name, StringComparer.Ordinal))
            {
                if (!ids.TryGetValue(fi.Name, out long idSdi))
                {
                    idSdi = NuovoIdSdi();
                    ids[fi.Name] = idSdi;
                    File.AppendAllLines(IndiceRicevute, new[] { idSdi.ToString(CultureInfo.InvariantCulture) + "\t" + fi.Name });
                }
                ricevute.Add(new Ricevuta { IdSdi = idSdi, Data = fi.LastWriteTime, Percorso = fi.FullName });
            }
            return ricevute;
        }

        public void RegistraCrediti(string user, string partitaIva, string versione)
        {
            string riga = string.Join("\t", DateTime.Now.ToString(FormatoData, CultureInfo.InvariantCulture),
                                      Pulisci(user), Pulisci(partitaIva), Pulisci(versione));
            File.AppendAllLines(Path.Combine(dataDir, "crediti.log"), new[] { riga });
        }

        private static string Pulisci(string s)
        {
            return (s ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
        }
    }
}
