using System;
using System.IO;

namespace LanraTec.Tests
{
    /// <summary>The portal stand-in with its own folder, and ZalbeZo's setting pointed at it.</summary>
    public sealed class Portale : IDisposable
    {
        public const string Utente = "demo", Password = "segreta";
        private readonly StandIn _server;
        public string Cartella { get; }

        public Portale()
        {
            Cartella = StandIn.TempDir();
            Directory.CreateDirectory(Path.Combine(Cartella, "inbox"));
            _server = new StandIn("Portal2C", Utente, Password, Cartella);
            ZalbeZo.Properties.Settings.Default["Portale2CSolutionUrl"] = "http://127.0.0.1:" + _server.Port + "/";
        }

        /// <summary>Puts the file in the inbox, dated now (the portal dates a received invoice by its last-write time).</summary>
        public void Ricevi(string file)
        {
            string ricevuto = Path.Combine(Cartella, "inbox", "IT01234567890_00001.xml");
            File.Copy(StandIn.Data(file), ricevuto);
            File.SetLastWriteTime(ricevuto, DateTime.Now);
        }

        public void Dispose() => _server.Dispose();
    }
}
