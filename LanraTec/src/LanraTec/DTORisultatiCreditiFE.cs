using System.Runtime.InteropServices;

namespace LanraTec
{
    /// <summary>
    /// Invoice totals of one customer for one month, returned to COM clients through IDTORisultatiCreditiFE.
    /// </summary>
    [ComVisible(true)]
    [Guid("DD8A78E2-AE9E-40FE-898F-EE13927F0F31")]
    [ClassInterface(ClassInterfaceType.None)]
    public class DTORisultatiCreditiFE : IDTORisultatiCreditiFE
    {
        public string CodiceCliente { get; set; }
        public string PartitaIva { get; set; }
        public string CodiceFiscale { get; set; }
        public string RagioneSociale { get; set; }
        public string Anno { get; set; }
        public string Mese { get; set; }
        public string AttiveTotaleFatture { get; set; }
        public string PassiveTotaleFatture { get; set; }
    }
}
