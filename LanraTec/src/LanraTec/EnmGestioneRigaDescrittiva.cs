/*
 * Enumerates three handling modes for a descriptive row, stored as integers 0 to 2.
 */
namespace LanraTec
{
    public enum EnmGestioneRigaDescrittiva
    {
        CorpoDocumento = 0,
        Causale = 1,
        CorpoDocumentoQtaPrezzoZero = 2,
    };
}
