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

        public void Ricevi(string file) =>
            File.Copy(StandIn.Data(file), Path.Combine(Cartella, "inbox", "IT01234567890_00001.xml"));

        public void Dispose() => _server.Dispose();
    }
}
