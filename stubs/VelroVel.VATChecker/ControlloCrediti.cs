// Stand-in for the VelroVel.VATChecker credit-check (billing) service, used because that
// service cannot be reached here. It always answers unpaid: no credits for electronic invoices.

namespace VelroVel.VATChecker
{
    /// <summary>
    /// Answer of the credit check for one VAT number.
    /// </summary>
    public class DTOEletronicInvoicesAuthorization
    {
        public bool IsAuthorized { get; set; }
        public string UnauthorizedMessage { get; set; }
    }

    public class ControlloCrediti
    {
        /// <summary>
        /// Only a test's own code can set this (InternalsVisibleTo LanraTec.Tests); nothing else
        /// makes the check answer paid.
        /// </summary>
        internal static bool CreditiAcquistati { get; set; }

        public ControlloCrediti()
        {
        }

        public DTOEletronicInvoicesAuthorization Check(string vat, string email)
        {
            if (CreditiAcquistati)
            {
                return new DTOEletronicInvoicesAuthorization { IsAuthorized = true, UnauthorizedMessage = string.Empty };
            }

            return new DTOEletronicInvoicesAuthorization
            {
                IsAuthorized = false,
                UnauthorizedMessage = "Crediti fatturazione elettronica non disponibili per la partita IVA " + vat + "."
            };
        }
    }
}
