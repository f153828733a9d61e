// Stand-in for the FatturaElettronica library (not served by any registry here), written from the callers
// (GenerateFile.cs, ImportXMLOnPrimaNota.cs): Validate() and reading of signed (.p7m) files.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.Pkcs;
using System.Text;
using System.Xml;
using FatturaElettronica.Ordinaria;
using FluentValidation.Results;

namespace FatturaElettronica.Extensions
{
    public static class ValidazioneFattura
    {
        /// <summary>
        /// Checks the invoice against the format's rules. Each failure's PropertyName is the path
        /// from the invoice root, e.g. FatturaElettronicaBody[0].DatiBeniServizi.DettaglioLinee[2].Natura.
        /// </summary>
        public static ValidationResult Validate(this FatturaOrdinaria fattura) =>
            new FatturaOrdinariaValidator().Validate(fattura);
    }

    public static class LetturaFileFirmato
    {
        /// <summary>
        /// Reads a CAdES signed file (.p7m, DER or the same as Base64 text). A file that is not such
        /// an envelope throws FormatException. With verificaFirma the signature itself is
        /// checked (not the certificate chain) and a bad one throws CryptographicException.
        /// </summary>
        public static void ReadXmlSigned(this FatturaOrdinaria fattura, string filePath, bool verificaFirma)
        {
            byte[] contenuto = ContenutoFirmato(File.ReadAllBytes(filePath), verificaFirma);
            var settings = new XmlReaderSettings { IgnoreWhitespace = true, IgnoreComments = true, IgnoreProcessingInstructions = true };
            using (var r = XmlReader.Create(new MemoryStream(contenuto), settings))
                fattura.ReadXml(r);
        }

        internal static byte[] ContenutoFirmato(byte[] file, bool verificaFirma)
        {
            // DER starts with a SEQUENCE tag; anything else may be the Base64 form.
            byte[] der = file.Length > 0 && file[0] == 0x30 ? file : DaBase64(file);

            var cms = new SignedCms();
            try
            {
                cms.Decode(der);
            }
            catch (Exception e)
            {
                throw new FormatException("Il file non è una busta firmata CAdES (p7m) valida.", e);
            }

            if (verificaFirma) cms.CheckSignature(true);

            byte[] contenuto = cms.ContentInfo?.Content;
            if (contenuto == null || contenuto.Length == 0)
                throw new FormatException("La busta firmata non contiene il documento.");
            return contenuto;
        }

        private static byte[] DaBase64(byte[] file)
        {
            // Lines such as "-----BEGIN PKCS7-----" around the text are dropped.
            string testo = string.Join("\n", Encoding.ASCII.GetString(file)
                .Split('\n').Where(riga => !riga.TrimStart().StartsWith("-----", StringComparison.Ordinal)));
            try
            {
                return Convert.FromBase64String(testo);
            }
            catch (FormatException e)
            {
                throw new FormatException("Il file non è una busta firmata p7m (né DER né Base64).", e);
            }
        }
    }
}
