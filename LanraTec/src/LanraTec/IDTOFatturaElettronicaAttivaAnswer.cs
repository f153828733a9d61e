/*
 * Declares two COM-visible interfaces that are dispatch-only, so late-bound COM clients reach
 * their properties by name. The first pairs an identifier and a message with two timestamps. The
 * second groups client identity fields with year, month and two totals.
 */
using System;
using System.CodeDom.Compiler;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Linq.Expressions;
using System.Runtime.InteropServices;

namespace LanraTec
{
    #region InterfaceClasses

    [ComVisible(true)]
    [Guid("1505aC90-D28B-4F94-AC9F-96C204aBB1E9")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IDTOFatturaElettronicaAttivaAnswer
    {
        string IdSdi { get; set; }
        DateTime dataEsito { get; set; }
        string MessaggioEsito { get; set; }
        DateTime DataRicezioneDocumento { get; set; }
    }

    [ComVisible(true)]
    [Guid("1505aC10-D23B-4F94-AC9F-96C224aBB1E9")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IDTORisultatiCreditiFE
    {
        string CodiceCliente { get; set; }
        string PartitaIva { get; set; }
        string CodiceFiscale { get; set; }
        string RagioneSociale { get; set; }
        string Anno { get; set; }
        string Mese { get; set; }
        /// <summary>
        /// Year, month and both totals are typed as strings, so no numeric conversion happens at
        /// this boundary.
        /// </summary>
        string AttiveTotaleFatture { get; set; }
        string PassiveTotaleFatture { get; set; }
    }

    #endregion
}
