using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace ImportFatturePassiveGUI
{
    /// <summary>
    /// Elenco delle fatture passive da importare: i file .xml e .p7m della cartella
    /// "percorso\Xml\" (non quelli già spostati in "Xml\Imported\").
    /// Senza finestra (importazione automatica) restituisce tutti i file; con Show() l'utente
    /// sceglie quali importare.
    ///
    /// Non deriva da Form: sotto Mono il costruttore di Form apre già il display, e l'importazione
    /// automatica deve funzionare anche senza. La finestra si costruisce solo dentro Show().
    /// </summary>
    public class ImportForm
    {
        private readonly string _cartellaXml;

        /// <param name="percorso">Cartella di base, terminata da "\"; i file stanno in percorso + "Xml\".</param>
        public ImportForm(string percorso)
        {
            _cartellaXml = percorso + "Xml\\";
        }

        /// <summary>
        /// Percorsi completi di tutti i file da importare, ordinati per nome. Mai null.
        /// </summary>
        public List<string> GetAllInvoicesWithoutShowForm()
        {
            return Directory.GetFiles(_cartellaXml)
                .Select(Path.GetFileName)
                .Where(n => n.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) || n.EndsWith(".p7m", StringComparison.OrdinalIgnoreCase))
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .Select(n => Path.Combine(_cartellaXml, n))
                .ToList();
        }

        /// <summary>
        /// Mostra l'elenco dei file e restituisce i percorsi completi di quelli spuntati
        /// quando si preme "Importa"; lista vuota se si annulla o si chiude la finestra. Mai null.
        /// </summary>
        public List<string> Show()
        {
            List<string> files = GetAllInvoicesWithoutShowForm();

            using (var form = new Form())
            {
                form.Text = "Importazione fatture passive";
                form.StartPosition = FormStartPosition.CenterScreen;
                form.ClientSize = new Size(560, 400);

                var etichetta = new Label
                {
                    Text = files.Count == 0
                        ? "Nessuna fattura da importare in " + _cartellaXml
                        : "Spuntare le fatture da importare (" + files.Count + " in " + _cartellaXml + "):",
                    AutoSize = false,
                    Location = new Point(10, 10),
                    Size = new Size(540, 20),
                    Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
                };

                var lista = new CheckedListBox
                {
                    CheckOnClick = true,
                    IntegralHeight = false,
                    Location = new Point(10, 35),
                    Size = new Size(540, 315),
                    Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
                };
                foreach (string f in files)
                {
                    lista.Items.Add(Path.GetFileName(f), false);
                }
                if (lista.Items.Count > 0)
                {
                    lista.SelectedIndex = 0;
                }

                var importa = new Button { Text = "Importa", DialogResult = DialogResult.OK, Location = new Point(350, 362), Size = new Size(95, 28), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
                var annulla = new Button { Text = "Annulla", DialogResult = DialogResult.Cancel, Location = new Point(455, 362), Size = new Size(95, 28), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };

                form.Controls.AddRange(new Control[] { etichetta, lista, importa, annulla });
                form.AcceptButton = importa;
                form.CancelButton = annulla;
                form.ActiveControl = lista;

                if (form.ShowDialog() != DialogResult.OK)
                {
                    return new List<string>();
                }

                return lista.CheckedIndices.Cast<int>().OrderBy(i => i).Select(i => files[i]).ToList();
            }
        }
    }
}
