/*
 * Seeds a test database with one invoice's header, lines and payment instalments, plus named
 * settings, all through parameterised SQL. Lines and instalments point at a header by the same
 * idTestata, and FatturaUno is the ready-made invoice the job tests share.
 */
using System;

namespace LanraTec.Tests
{
    /// <summary>Puts invoices and settings into a test database.</summary>
    public static class Dati
    {
        /// <summary>
        /// Every header gets Bollettario 'FE' and one fixed document date. With the defaults
        /// (customer 7, causale 1, number "42") the generated number reads FE/42.
        /// </summary>
        public static void Testata(Db db, int id, double totIvato, int causale = 1, int cliente = 7, string numero = "42")
        {
            db.Exec("INSERT INTO dbo.tabTestateFatture (IdTestata, IdCliente, IdCausale, Bollettario, NumeroDocumento, DataDocumento, TotIvato) VALUES (@p0, @p1, @p2, 'FE', @p3, @p4, @p5)",
                id, cliente, causale, numero, new DateTime(2026, 3, 5), totIvato);
        }

        /// <summary>An article row: quantity, taxable amount and VAT code ('22', '10', 'E10').</summary>
        public static void Riga(Db db, int idTestata, int riga, double quantita, double imponibile, string codiceIva, string descrizione = "Articolo", string barCode = "8001234567890")
        {
            // Any code other than "22" or "10", such as "E10", gets rate 0. The unit price is
            // imponibile / quantita and the gross total is rounded to cents, so 200 over quantity
            // 2 gives 100 each and 244.00 at 22%.
            double aliquota = codiceIva == "22" ? 22 : codiceIva == "10" ? 10 : 0;
            db.Exec("INSERT INTO dbo.tabDettaglioFatture (IdDettaglio, IdTestata, Riga, BarCode, Descrizione, Quantita2, UM2, PrezzoVenditaNettoIva, AliquotaIva, CodiceIva, Imponibile, TotaleNettoSconto) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, 'PZ', @p6, @p7, @p8, @p9, @p10)",
                idTestata * 100 + riga, idTestata, riga, barCode, descrizione, quantita, imponibile / quantita, aliquota, codiceIva, imponibile, Math.Round(imponibile * (1 + aliquota / 100), 2));
        }

        public static void Scadenza(Db db, int idTestata, int numero, decimal importo, int tipologia)
        {
            // The instalment number builds the ID and also sets the due date: instalment n falls n
            // - 1 months after the first.
            db.Exec("INSERT INTO dbo.tabScadenzePagamenti (ID, IdTestata, IdPagamento, ImportoPagamento, DataPagamento, idTipologiaPagamento) VALUES (@p0, @p1, @p2, @p3, @p4, @p5)",
                idTestata * 100 + numero, idTestata, numero, importo, new DateTime(2026, 4, 5).AddMonths(numero - 1), tipologia);
        }

        public static void Impostazione(Db db, string nome, string valore)
        {
            // An existing setting is overwritten, and only an update that reports no row inserts
            // one, so one name never ends up with two rows.
            if (db.Exec("UPDATE dbo.tabImpostazioni SET Valore = @p1 WHERE Descrizione = @p0", nome, valore) == 0)
                db.Exec("INSERT INTO dbo.tabImpostazioni (Descrizione, Valore) VALUES (@p0, @p1)", nome, valore);
        }

        /// <summary>Invoice 1 to customer 7: two lines at 22% and 10%, one payment by bank transfer.</summary>
        public static void FatturaUno(Db db)
        {
            // Taxable 200 + 100 with VAT 44 + 10 gives the 354.00 total, paid in one instalment of
            // tipologia 2.
            Testata(db, 1, 354.00);
            Riga(db, 1, 1, 2, 200, "22", "Trapano a percussione");
            Riga(db, 1, 2, 1, 100, "10", "Manuale d'uso", "8009876543210");
            Scadenza(db, 1, 1, 354.00m, 2);
        }
    }
}
