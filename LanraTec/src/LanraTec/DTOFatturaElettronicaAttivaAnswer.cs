using System;
using System.Runtime.InteropServices;

namespace LanraTec
{
    /// <summary>
    /// Outcome of a sent invoice, returned to COM clients through IDTOFatturaElettronicaAttivaAnswer.
    /// </summary>
    [ComVisible(true)]
    [Guid("CFCF0224-C348-4FFB-A2E1-7517ADAE4422")]
    [ClassInterface(ClassInterfaceType.None)]
    public class DTOFatturaElettronicaAttivaAnswer : IDTOFatturaElettronicaAttivaAnswer
    {
        public string IdSdi { get; set; }
        public DateTime dataEsito { get; set; }
        public string MessaggioEsito { get; set; }
        public DateTime DataRicezioneDocumento { get; set; }
    }
}
