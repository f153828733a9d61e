/*
 * Turns FluentValidation failures raised on an invoice into a single bounded line of text, using
 * matching rules and message templates read from a JSON catalog placed next to the assembly.
 * ComponiEsito finds the catalog, and CaricaCatalogo parses it and keeps it in a shared cache
 * keyed by path, write time and size. Componi passes each failure to TraduciUno, which takes the
 * first matching place entry and the first matching item. It expands {…} placeholders by reading
 * invoice values through reflection, then joins location, problem, allowed values and fix.
 * Failures degrade step by step: a malformed entry is dropped, a failing translation falls back to
 * the basic message, a failing composition is redone with an empty catalog, and the last resort is
 * the raw list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using FluentValidation.Results;

namespace LanraTec
{
    /// <summary>
    /// Trasforma gli errori tecnici di validazione delle fatture in testi comprensibili
    /// a chi compila il file: cosa c'è che non va, perché, e come si corregge.
    ///
    /// I testi non sono nel codice: stanno nel file ErroriFE.json accanto al programma,
    /// così si affinano senza ricompilare nulla.
    /// Se il file manca, non si legge o non si capisce, resta il messaggio tecnico di base.
    /// </summary>
    internal static class TraduttoreErroriFE
    {
        /// <summary>
        /// Combined with the assembly's directory in PercorsoCatalogo; the same file name also
        /// appears literally in the diagnostic notes built while loading.
        /// </summary>
        internal const string NomeCatalogo = "ErroriFE.json";

        /// Versione del formato supportata da questa copia del programma.
        internal const int VersioneSchemaSupportata = 1;

        /// Lunghezza massima del testo prodotto.
        internal const int LunghezzaMassima = 3500;

        /// Lunghezza massima del valore riportato dentro al messaggio.
        private const int LunghezzaMassimaValore = 80;

        /// <summary>
        /// Every whitespace character inside a quoted value is replaced with this mark. Finding it
        /// in the output adds the "(· = spazio)" legend, so a value that already contains this
        /// character also triggers the legend.
        /// </summary>
        private const char SpazioVisibile = '·';

        /// <summary>
        /// Starts every composed text; TestoStorico writes the same words as a literal rather than
        /// through this constant.
        /// </summary>
        internal const string Prefisso = "Errore produzione fattura";
        /// <summary>
        /// Goes between detail blocks, and before the "not shown" and "suggestions unavailable"
        /// notes.
        /// </summary>
        internal const string SeparatoreErrori = " | ";

        /// <summary>
        /// Only these six names are placeholders; other braces stay in the text unchanged. The
        /// optional ":arg" is a property path used by fattura and elemento. For example,
        /// "{fattura:DatiGenerali.Numero}" gives nome "fattura" and arg "DatiGenerali.Numero".
        /// </summary>
        private const string PatternSegnaposto = @"\{(?<nome>valore|riga|campo|fattura|elemento|messaggio)(?::(?<arg>[A-Za-z0-9_.\[\]]+))?\}";

        /// <summary>
        /// Catalogo già interpretato. Rileggere e ricompilare le regex a ogni fattura
        /// sarebbe uno spreco: si rilegge solo se il file cambia.
        /// </summary>
        private static CatalogoCaricato _cache;
        /// <summary>
        /// Guards only the read and the write of _cache. The file is parsed outside the lock, so
        /// two concurrent callers may both parse it, and the last write wins.
        /// </summary>
        private static readonly object _lock = new object();

        // ================================================================
        //  PUNTI DI INGRESSO
        // ================================================================

        /// <summary>
        /// Produce il testo dell'esito di validazione: prima il riassunto, poi il dettaglio
        /// di ciascun errore.
        /// </summary>
        /// <param name="fattura">La fattura validata: serve solo a riportare a chi corregge
        /// il valore che ha dato problema (quale aliquota IVA, quale importo). Può essere null.</param>
        internal static string ComponiEsito(IList<ValidationFailure> errori, object fattura)
        {
            // If the path cannot be worked out, it stays null. CaricaCatalogo then returns an
            // empty catalog with no Problema, so the text carries no "suggestions unavailable"
            // note.
            string percorso = null;
            try { percorso = PercorsoCatalogo(); } catch { /* niente catalogo esterno */ }
            return ComponiEsito(errori, fattura, percorso);
        }

        // Sovraccarico per i test: percorso esplicito invece di quello del programma.
        internal static string ComponiEsito(IList<ValidationFailure> errori, object fattura, string percorsoCatalogo)
        {
            try
            {
                return Componi(errori, fattura, CaricaCatalogo(percorsoCatalogo));
            }
            catch (Exception e)
            {
                // Un errore del traduttore non deve far perdere l'esito: si riprova senza catalogo.
                Trace.WriteLine("TraduttoreErroriFE: traduzione fallita, si usa il messaggio base. " + e.Message);
            }
            try
            {
                // The second attempt does not depend on the file: with no items, every failure
                // that has a property or code goes through MessaggioBase. The Problema set here
                // adds a note saying why.
                return Componi(errori, fattura, CatalogoCaricato.Vuoto("errore interno del traduttore"));
            }
            catch
            {
                // Reached only if composition fails even without a catalog.
                return TestoStorico(errori);
            }
        }

        /// <summary>
        /// Ultima risorsa: il prefisso seguito da tutti gli errori così come sono, separati da "; ".
        /// </summary>
        internal static string TestoStorico(IList<ValidationFailure> errori)
        {
            // string.Join uses each failure's ToString. A null list gives the prefix followed by
            // one trailing space.
            return "Errore produzione fattura " + (errori == null ? string.Empty : string.Join("; ", errori));
        }

        // ================================================================
        //  COMPOSIZIONE
        // ================================================================

        private static string Componi(IList<ValidationFailure> errori, object fattura, CatalogoCaricato catalogo)
        {
            // Rows keep the order of the input failures; numbering and the "not shown" count
            // depend on this order.
            var righe = new List<Riga>();

            if (errori != null)
            {
                foreach (var e in errori)
                {
                    Riga r;
                    // An exception while translating one failure affects only that failure, which
                    // falls back to the basic message with no place text.
                    try { r = TraduciUno(e, fattura, catalogo); }
                    catch { r = new Riga { Dettaglio = MessaggioBase(e, null) }; }

                    // Drops null failures, and failures with no property, no code and an empty
                    // message.
                    if (r == null || string.IsNullOrEmpty(r.Dettaglio)) continue;

                    // Stesso errore segnalato più volte: una riga sola è più leggibile
                    // e spreca meno caratteri.
                    if (righe.Any(x => x.Dettaglio == r.Dettaglio)) continue;

                    // Duplicates are detected by exact Dettaglio text, so the first occurrence's
                    // Riassunto is the one kept.
                    righe.Add(r);
                }
            }

            var sb = new StringBuilder(Prefisso);
            // The summary comes from the first row that has one, which need not be the first row.
            // Rows built from MessaggioBase never have one, so with no catalog match there is no
            // ": … Dettaglio:" section.
            Riga preventiva = righe.FirstOrDefault(r => !string.IsNullOrEmpty(r.Riassunto));
            if (preventiva != null)
            {
                sb.Append(": ").Append(UnaRiga(preventiva.Riassunto));
                // The count covers every other row, with or without a summary: 4 rows give " + 3
                // altri errori".
                if (righe.Count == 2) sb.Append(" + 1 altro errore");
                else if (righe.Count > 2) sb.Append(" + " + (righe.Count - 1).ToString(CultureInfo.InvariantCulture) + " altri errori");
                sb.Append(". Dettaglio:");
            }
            for (int i = 0; i < righe.Count; i++)
            {
                // Numbering is used only with more than one row, e.g. "2) …"; newlines in the
                // detail are flattened so the whole result stays on one line.
                string blocco = (righe.Count == 1 ? "" : (i + 1).ToString(CultureInfo.InvariantCulture) + ") ") + UnaRiga(righe[i].Dettaglio);
                // The first block follows the prefix or "Dettaglio:" after a plain space; later
                // blocks use " | ".
                string sep = (i == 0 ? " " : SeparatoreErrori);

                // Si lascia un margine sotto alla lunghezza massima per la nota finale:
                // gli errori che non ci stanno vengono solo contati.
                if (sb.Length + sep.Length + blocco.Length > LunghezzaMassima - 200)
                {
                    // Blocks must fit within 3300 characters. If block i (0-based) 5 of 8 would
                    // exceed that, the note reads "altri 3 errori", and later blocks are not tried
                    // even if they are shorter.
                    sb.Append(SeparatoreErrori).Append("(... altri " + (righe.Count - i).ToString(CultureInfo.InvariantCulture) + " errori non mostrati)");
                    break;
                }
                sb.Append(sep).Append(blocco);
            }

            // Problema is set by Vuoto when the file is unreadable, empty, of an unsupported
            // schema version, or when the first attempt failed.
            if (!string.IsNullOrEmpty(catalogo.Problema))
                sb.Append(SeparatoreErrori).Append("(suggerimenti non disponibili: " + catalogo.Problema + ")");

            // The margin of 200 usually leaves room for the notes. If the notes are longer than
            // the margin, this cut at 3500 falls inside them, with no ellipsis.
            string esito = sb.ToString();

            // Ultima rete, indipendente dal conteggio: alcuni messaggi sono lunghi da soli,
            // e il testo si tronca alla lunghezza massima.
            return esito.Length <= LunghezzaMassima ? esito : esito.Substring(0, LunghezzaMassima);
        }

        /// <summary>
        /// Riporta un valore tra virgolette rendendo visibile ogni spazio o altro whitespace
        /// con un segno apposito, così che spazi iniziali o finali non passino inosservati.
        /// I valori troppo lunghi vengono troncati; stringa vuota e valore assente restano distinti.
        /// </summary>
        internal static string RendiVisibile(string s)
        {
            // A missing value and an empty string give different texts, so a reader can tell a
            // missing field from a blank one.
            if (s == null) return "(vuoto)";
            if (s.Length == 0) return "\"\" (vuoto)";

            var sb = new StringBuilder(s.Length + 2);
            sb.Append('"');

            // The value is cut at 80 characters before the marks are applied. A 100-character
            // value shows 80 characters followed by "..." inside the quotes.
            string parteVisibile = s.Length > LunghezzaMassimaValore ? s.Substring(0, LunghezzaMassimaValore) : s;
            for (int i = 0; i < parteVisibile.Length; i++)
            {
                char c = parteVisibile[i];
                // char.IsWhiteSpace also covers tabs, newlines and non-breaking spaces, so these
                // show up and the value cannot break the line.
                sb.Append(char.IsWhiteSpace(c) ? SpazioVisibile : c);
            }
            if (s.Length > LunghezzaMassimaValore) sb.Append("...");

            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>
        /// Porta il testo su una sola riga, sostituendo gli a capo con uno spazio.
        /// </summary>
        private static string UnaRiga(string s)
        {
            // Each run of CR/LF becomes a single space: "a\r\n\r\nb" gives "a b".
            return s == null ? "" : Regex.Replace(s, "[\\r\\n]+", " ");
        }

        private static Riga TraduciUno(ValidationFailure e, object fattura, CatalogoCaricato catalogo)
        {
            // Componi discards a null row.
            if (e == null) return null;

            // Errore senza proprietà né codice: si riporta il messaggio così com'è.
            if (string.IsNullOrEmpty(e.PropertyName) && string.IsNullOrEmpty(e.ErrorCode))
                return new Riga { Dettaglio = e.ErrorMessage };

            // One context per failure. Visibile may set HaSpazi during expansion, so the legend
            // check below has to come after every Espandi call.
            var ctx = new Contesto(e, fattura);

            // Entries are tried in file order and the first match wins. Place entries are chosen
            // independently of items.
            VoceCaricata voce = catalogo.Voci.FirstOrDefault(v => Corrisponde(v, ctx));
            // Place entries have no codes and no value regex, so they match on the property regex
            // and the "quando" conditions only.
            VoceCaricata luogoVoce = catalogo.Luoghi.FirstOrDefault(l => Corrisponde(l, ctx));

            // Without a matching item, the only catalog text used is the expanded place text,
            // which replaces the property name in the basic message.
            if (voce == null)
                return new Riga { Dettaglio = MessaggioBase(e, luogoVoce == null ? null : Espandi(luogoVoce.Testo, ctx)) };

            // Il "breve" del luogo precede il riassunto solo se la voce non ha un "dove" suo:
            // così il testo non ripete la stessa indicazione due volte.
            string riassunto = null;
            if (!string.IsNullOrEmpty(voce.Riassunto))
            {
                string prima = string.IsNullOrEmpty(voce.Dove) && luogoVoce != null
                    ? Espandi(luogoVoce.Breve, ctx)
                    : null;
                riassunto = (string.IsNullOrEmpty(prima) ? "" : prima + ": ") + Espandi(voce.Riassunto, ctx);
            }

            // The item's own "dove" overrides the place text; the chosen string is expanded below.
            string dove = !string.IsNullOrEmpty(voce.Dove) ? voce.Dove : luogoVoce == null ? null : luogoVoce.Testo;
            string correzione = voce.Correzione;
            // Read once per failure. An empty name still goes through the process regex, so a
            // pattern that matches the empty string can still apply.
            string processo = NomeProcesso();
            foreach (var prodotto in voce.Prodotti)
            {
                // The first product whose process regex matches and whose fix is non-empty
                // replaces the generic fix. Products without a pattern have a null Processo and
                // are skipped.
                if (prodotto.Processo != null && Corrisponde(prodotto.Processo, processo) && !string.IsNullOrEmpty(prodotto.Correzione))
                {
                    correzione = prodotto.Correzione;
                    break;
                }
            }
            // Pieces come in this order: location with a colon, problem, "Ammesso: …", fix.
            // Expansions that return empty are dropped at the join.
            var pezzi = new List<string>();

            string d = Espandi(dove, ctx);
            if (!string.IsNullOrEmpty(d)) pezzi.Add(d + ":");

            pezzi.Add(Espandi(voce.Problema, ctx));

            if (!string.IsNullOrEmpty(voce.Ammesso))
                pezzi.Add("Ammesso: " + Espandi(voce.Ammesso, ctx));

            if (!string.IsNullOrEmpty(correzione)) pezzi.Add(Espandi(correzione, ctx));

            string testo = string.Join(" ", pezzi.Where(s => !string.IsNullOrEmpty(s)));
            if (ctx.HaSpazi) testo += " (" + SpazioVisibile + " = spazio)";

            // Every translated detail ends with the shortened code and the catalog entry id, for
            // example "[NotEmpty; voce V12]".
            return new Riga { Dettaglio = testo + " [" + Codice(e) + "; voce " + voce.Id + "]", Riassunto = riassunto };
        }

        /// <summary>
        /// Dettaglio is always printed; Riassunto only feeds the opening summary.
        /// </summary>
        private class Riga
        {
            internal string Dettaglio, Riassunto;
        }

        // ================================================================
        //  MESSAGGIO BASE (quando il catalogo non sa dire di più)
        // ================================================================

        /// <summary>
        /// Messaggio senza catalogo: luogo (o nome della proprietà), valore ricevuto,
        /// messaggio ufficiale, codice.
        /// </summary>
        private static string MessaggioBase(ValidationFailure e, string dove)
        {
            // Built without the invoice, so only the attempted value of the failure can be shown.
            var ctx = new Contesto(e, null);
            var sb = new StringBuilder();

            // With no place text and an empty property name, the prefix and the ": " below are
            // both left out.
            sb.Append(!string.IsNullOrEmpty(dove) ? dove : e.PropertyName);
            // A null attempted value on a named property prints "= (vuoto)". Non-primitive objects
            // are not printed.
            if (ctx.ValoreTestuale != null) sb.Append(" = ").Append(ctx.ValoreVisibile);
            if (sb.Length > 0) sb.Append(": ");
            sb.Append(e.ErrorMessage);
            // The place text may contain values made visible by Espandi, so it is checked for the
            // mark as well.
            if (ctx.HaSpazi || (dove ?? "").IndexOf(SpazioVisibile) >= 0) sb.Append(" (").Append(SpazioVisibile).Append(" = spazio)");
            if (!string.IsNullOrEmpty(e.ErrorCode)) sb.Append(" [").Append(Codice(e)).Append("]");

            return sb.ToString();
        }

        /// <summary>
        /// Codice dell'errore da mostrare, senza l'eventuale suffisso "Validator".
        /// </summary>
        private static string Codice(ValidationFailure e)
        {
            string c = e.ErrorCode ?? "";
            // The comparison is ordinal and case-sensitive: "NotEmptyValidator" becomes
            // "NotEmpty", while "notemptyvalidator" stays as it is.
            return c.EndsWith("Validator", StringComparison.Ordinal) ? c.Substring(0, c.Length - "Validator".Length) : c;
        }

        // ================================================================
        //  CONDIZIONI
        // ================================================================

        private static bool Corrisponde(VoceCaricata v, Contesto ctx)
        {
            // Every condition present must hold. A condition that is absent (empty codes, null
            // regex) does not filter anything.
            try
            {
                // A null code is compared as "", and the comparison ignores case.
                if (v.Codici.Count > 0 && !v.Codici.Contains(ctx.Errore.ErrorCode ?? "", StringComparer.OrdinalIgnoreCase))
                    return false;

                // IsMatch is not anchored unless the pattern anchors itself, so "Numero" also
                // matches "Body.Numero".
                if (v.Proprieta != null && !v.Proprieta.IsMatch(ctx.Errore.PropertyName ?? ""))
                    return false;

                // A value regex never matches when the value could not be read as text, for
                // example a complex object.
                if (v.Valore != null && (ctx.ValoreTestuale == null || !v.Valore.IsMatch(ctx.ValoreTestuale)))
                    return false;

                foreach (var cond in v.Quando)
                {
                    // With a null invoice, or a path that cannot be resolved, the condition is
                    // tested against "".
                    object val = LeggiPercorso(ctx.Fattura, cond.Campo);
                    if (!cond.Regex.IsMatch(val == null ? "" : Convert.ToString(val, CultureInfo.InvariantCulture)))
                        return false;
                }
                return true;
            }
            catch (Exception e)
            {
                // Exceptions such as a regex timeout make the entry count as not matching, and the
                // next entry is tried.
                Trace.WriteLine("TraduttoreErroriFE: voce '" + v.Id + "' saltata: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Used for the process name, where null becomes "".
        /// </summary>
        private static bool Corrisponde(Regex r, string testo)
        {
            return r.IsMatch(testo ?? "");
        }

        // ================================================================
        //  ESPANSIONE DEI SEGNAPOSTO {...}
        // ================================================================

        private static string Espandi(string testo, Contesto ctx)
        {
            if (string.IsNullOrEmpty(testo)) return testo;

            // The 100 ms timeout applies here too. A timeout exception is not caught inside the
            // lambda, so it reaches TraduciUno's caller and the failure falls back to the basic
            // message.
            return Regex.Replace(testo,
                PatternSegnaposto,
                m => {
                try
                {
                    string nome = m.Groups["nome"].Value;
                    string arg = m.Groups["arg"].Value;

                    switch (nome)
                    {
                        case "valore":
                            // A null attempted value on a named property shows "(vuoto)"; only
                            // unreadable values give "(non leggibile)".
                            return ctx.ValoreTestuale == null ? "(non leggibile)" : ctx.ValoreVisibile;

                        case "messaggio":
                            return ctx.Errore.ErrorMessage ?? "";

                        case "campo":
                            // The last segment without a trailing index: "Body.Righe[2].Aliquota"
                            // gives "Aliquota", and "Body.Righe[3]" gives "Righe".
                            return UltimoSegmento(ctx.Errore.PropertyName);

                        case "riga":
                        {
                            // 1 + l'ultimo indice trovato nel percorso
                            var idx = Regex.Matches(ctx.Errore.PropertyName ?? "", @"\[(\d+)\]");
                            // Uses the last index in the path: "Body.Linee[4].Prezzo" gives "5",
                            // and "A[1].B[2].C" gives "3". An index too large for int makes Parse
                            // throw, and the placeholder becomes "?".
                            return idx.Count == 0 ? "?" : (int.Parse(idx[idx.Count - 1].Groups[1].Value, CultureInfo.InvariantCulture) + 1).ToString(CultureInfo.InvariantCulture);
                        }

                        case "fattura":
                            // arg is a path from the invoice root. A missing arg or an unresolved
                            // path prints "(vuoto)".
                            return Visibile(LeggiPercorso(ctx.Fattura, arg), ctx);

                        case "elemento":
                        {
                            // Resolves relative to the parent of the failing property: for
                            // "Body.Righe[2].Prezzo" with arg "Quantita", it reads
                            // "Body.Righe[2].Quantita".
                            string genitore = Padre(ctx.Errore.PropertyName);
                            string percorso = string.IsNullOrEmpty(genitore) ? arg : genitore + "." + arg;
                            return Visibile(LeggiPercorso(ctx.Fattura, percorso), ctx);
                        }
                    }
                }
                catch { /* il segnaposto diventa "?" */ }

                // Reached only after an exception, since the pattern admits only the six names
                // handled above.
                return "?";
            }, RegexOptions.CultureInvariant, TimeoutRegex);
        }

        private static string Visibile(object valore, Contesto ctx)
        {
            if (valore == null) return "(vuoto)";
            string s = RendiVisibile(Convert.ToString(valore, CultureInfo.InvariantCulture));
            // Marks the context, so the translated text gets the "(· = spazio)" legend.
            if (s.IndexOf(SpazioVisibile) >= 0) ctx.HaSpazi = true;
            return s;
        }

        // ================================================================
        //  PERCORSI: "Fattura.DatiGenerali.DatiGeneraliDocumento[0].TipoDocumento"
        // ================================================================

        internal static object LeggiPercorso(object radice, string percorso)
        {
            if (radice == null || string.IsNullOrEmpty(percorso)) return null;

            object corrente = radice;
            // Each dot-separated segment is a name with at most one [n]. A segment such as
            // "a[0][1]", or the empty one between two dots, ends the walk with null.
            foreach (string spezzone in percorso.Split('.'))
            {
                if (corrente == null) return null;

                Match m = Regex.Match(spezzone, @"^(?<nome>[A-Za-z_][A-Za-z0-9_]*)(?:\[(?<i>\d+)\])?$");
                if (!m.Success) return null;

                // Only public instance properties, matched by exact case.
                PropertyInfo pi = corrente.GetType().GetProperty(m.Groups["nome"].Value, BindingFlags.Public | BindingFlags.Instance);
                // Indexed properties are refused, since GetValue is called with no index
                // arguments.
                if (pi == null || !pi.CanRead || pi.GetIndexParameters().Length > 0) return null;

                corrente = pi.GetValue(corrente, null);

                if (m.Groups["i"].Success)
                {
                    var lista = corrente as System.Collections.IList;
                    int i = int.Parse(m.Groups["i"].Value, CultureInfo.InvariantCulture);
                    // An index past the end, or a value that is not an IList, gives null instead
                    // of throwing.
                    corrente = lista != null && i < lista.Count ? lista[i] : null;
                }
            }
            return corrente;
        }

        // ================================================================
        //  FILE ESTERNO
        // ================================================================

        private static string NomeProcesso()
        {
            // Any failure to read the process name yields "", which only the process regex sees.
            try { return Process.GetCurrentProcess().ProcessName; }
            catch { return ""; }
        }

        internal static string PercorsoCatalogo()
        {
            // Location is empty for an assembly loaded from bytes. CodeBase is then used, but only
            // if it is a file URI; otherwise there is no catalog path.
            string dove = typeof(TraduttoreErroriFE).Assembly.Location;
            if (string.IsNullOrEmpty(dove))
            {
                Uri codeBase;
                string codice = typeof(TraduttoreErroriFE).Assembly.CodeBase;
                if (string.IsNullOrEmpty(codice) || !Uri.TryCreate(codice, UriKind.Absolute, out codeBase) || !codeBase.IsFile) return null;
                dove = codeBase.LocalPath;
            }
            return Path.Combine(Path.GetDirectoryName(dove), NomeCatalogo);
        }

        internal static CatalogoCaricato CaricaCatalogo(string percorso)
        {
            try
            {
                // A missing file is not a problem: the catalog is empty with Problema null, so no
                // note is added.
                if (string.IsNullOrEmpty(percorso) || !File.Exists(percorso))
                    return CatalogoCaricato.Vuoto(null);

                var fi = new FileInfo(percorso);
                lock (_lock)
                {
                    // A cache hit requires the same path, the same UTC last write time and the
                    // same length; a file rewritten with equal size and timestamp is not reread.
                    if (_cache != null && _cache.Percorso == percorso && _cache.Data == fi.LastWriteTimeUtc && _cache.Dimensione == fi.Length)
                        return _cache;
                }

                CatalogoCaricato c = Leggi(percorso);
                c.Percorso = percorso;
                c.Data = fi.LastWriteTimeUtc;
                c.Dimensione = fi.Length;
                lock (_lock) _cache = c;
                return c;
            }
            catch (Exception e)
            {
                // Only the exception type name is reported, e.g. SerializationException for
                // malformed JSON. Failed loads are not cached, so each call retries.
                return CatalogoCaricato.Vuoto("ErroriFE.json non leggibile (" + e.GetType().Name + ")");
            }
        }

        private static CatalogoCaricato Leggi(string percorso)
        {
            CatalogoDto dto;
            using (FileStream fs = File.OpenRead(percorso))
                dto = (CatalogoDto)new DataContractJsonSerializer(typeof(CatalogoDto)).ReadObject(fs);

            if (dto == null) return CatalogoCaricato.Vuoto("ErroriFE.json vuoto");
            // A missing "versioneSchema" deserializes as 0 and is rejected like any other
            // mismatch.
            if (dto.VersioneSchema != VersioneSchemaSupportata)
                return CatalogoCaricato.Vuoto("ErroriFE.json con versioneSchema " + dto.VersioneSchema + " non supportata");

            var c = new CatalogoCaricato { Versione = dto.VersioneCatalogo };

            foreach (var l in dto.Luoghi ?? new List<LuogoDto>())
            {
                try
                {
                    // A place needs both fields; its property regex is always compiled, so places
                    // never match every property by omission.
                    if (string.IsNullOrEmpty(l.Proprieta) || string.IsNullOrEmpty(l.Testo))
                        throw new InvalidDataException("proprieta e testo obbligatori");

                    c.Luoghi.Add(new VoceCaricata
                    {
                        Id = l.Id,
                        Proprieta = new Regex(l.Proprieta, RegexOptions.CultureInvariant, TimeoutRegex),
                        Quando = CompilaQuando(l.Quando),
                        Testo = l.Testo,
                        Breve = l.Breve,
                        Codici = new List<string>(),
                        Prodotti = new List<ProdottoCaricato>()
                    });
                }
                catch (Exception e)
                {
                    // Only the faulty entry is discarded, for example one with an invalid regex;
                    // the other entries are kept.
                    c.Scartate.Add("luogo " + l.Id + ": " + e.Message);
                }
            }

            foreach (var v in dto.Voci ?? new List<VoceDto>())
            {
                try
                {
                    if (string.IsNullOrEmpty(v.Problema))
                        throw new InvalidDataException("problema mancante");
                    // Una voce senza codici né proprietà corrisponderebbe a qualsiasi errore.
                    if ((v.Codici == null || v.Codici.Count == 0) && string.IsNullOrEmpty(v.Proprieta))
                        throw new InvalidDataException("serve almeno codici o proprieta");

                    // Codici may stay empty, meaning "any code", only because the check above then
                    // requires a property pattern.
                    c.Voci.Add(new VoceCaricata
                    {
                        Id = v.Id,
                        Codici = v.Codici ?? new List<string>(),
                        Proprieta = Compila(v.Proprieta),
                        Valore = Compila(v.Valore),
                        Quando = CompilaQuando(v.Quando),
                        Dove = v.Dove,
                        Problema = v.Problema,
                        Riassunto = v.Riassunto,
                        Ammesso = v.Ammesso,
                        Correzione = v.Correzione,
                        Prodotti = (v.Prodotti ?? new List<ProdottoDto>()).Select(p => new ProdottoCaricato
                        {
                            Processo = Compila(p.Processo),
                            Correzione = p.Correzione
                        }).ToList()
                    });
                }
                catch (Exception e)
                {
                    c.Scartate.Add("voce " + v.Id + ": " + e.Message);
                }
            }

            // I motivi degli scarti restano in Scartate e vanno anche nella traccia diagnostica.
            foreach (string problema in c.Scartate)
                Trace.WriteLine("TraduttoreErroriFE: scartata " + problema);
            // The discard reasons stay in Scartate on the returned catalog; Componi never prints
            // them.
            return c;
        }

        private static Regex Compila(string pattern)
        {
            // An empty pattern becomes null, which Corrisponde treats as a missing condition.
            return string.IsNullOrEmpty(pattern) ? null : new Regex(pattern, RegexOptions.CultureInvariant, TimeoutRegex);
        }

        private static List<CondizioneCaricata> CompilaQuando(List<CondizioneDto> quando)
        {
            return (quando ?? new List<CondizioneDto>()).Select(q =>
            {
                // Throwing here drops the whole enclosing place or item, not just the condition.
                if (string.IsNullOrEmpty(q.Campo) || string.IsNullOrEmpty(q.Regex))
                    throw new InvalidDataException("condizione 'quando' incompleta");
                return new CondizioneCaricata { Campo = q.Campo, Regex = Compila(q.Regex) };
            }).ToList();
        }

        /// <summary>
        /// Catalogo letto dal file, con le regex già compilate.
        /// </summary>
        internal class CatalogoCaricato
        {
            /// <summary>
            /// Percorso, Data and Dimensione together form the cache key checked by CaricaCatalogo.
            /// </summary>
            internal string Percorso;
            internal DateTime Data;
            internal long Dimensione;
            /// <summary>
            /// A non-null Problema appends "(suggerimenti non disponibili: …)" to the composed
            /// text.
            /// </summary>
            internal string Versione, Problema;
            internal readonly List<VoceCaricata> Luoghi = new List<VoceCaricata>();
            internal readonly List<VoceCaricata> Voci = new List<VoceCaricata>();
            internal readonly List<string> Scartate = new List<string>();

            /// <summary>
            /// Vuoto(null) is an absent catalog and adds no note; any other text explains why no
            /// suggestions were given.
            /// </summary>
            internal static CatalogoCaricato Vuoto(string problema)
            {
                return new CatalogoCaricato { Problema = problema };
            }
        }

        /// <summary>
        /// Shared by places and items. Places use Testo and Breve; items use the other texts. A
        /// null Proprieta or Valore means no condition.
        /// </summary>
        internal class VoceCaricata
        {
            internal string Id;
            internal List<string> Codici;
            internal Regex Proprieta, Valore;
            internal List<CondizioneCaricata> Quando;
            internal string Testo, Breve, Riassunto, Dove, Problema, Ammesso, Correzione;
            internal List<ProdottoCaricato> Prodotti;
        }

        internal class CondizioneCaricata
        {
            internal string Campo;
            internal Regex Regex;
        }

        /// <summary>
        /// The Correzione here replaces the item's own fix when Processo matches the current
        /// process name.
        /// </summary>
        internal class ProdottoCaricato
        {
            internal Regex Processo;
            internal string Correzione;
        }

        // ================================================================
        //  SCHEMA DEL FILE JSON (DataContractJsonSerializer tollera campi assenti)
        // ================================================================

        [System.Runtime.Serialization.DataContract]
        internal class CatalogoDto
        {
            /// <summary>
            /// An int member absent from the JSON keeps the default 0.
            /// </summary>
            [System.Runtime.Serialization.DataMember(Name = "versioneSchema")] public int VersioneSchema { get; set; }
            [System.Runtime.Serialization.DataMember(Name = "versioneCatalogo")] public string VersioneCatalogo { get; set; }
            [System.Runtime.Serialization.DataMember(Name = "luoghi")] public List<LuogoDto> Luoghi { get; set; }
            [System.Runtime.Serialization.DataMember(Name = "voci")] public List<VoceDto> Voci { get; set; }
        }

        [System.Runtime.Serialization.DataContract]
        internal class LuogoDto
        {
            [System.Runtime.Serialization.DataMember(Name = "id")] public string Id { get; set; }
            [System.Runtime.Serialization.DataMember(Name = "proprieta")] public string Proprieta { get; set; }
            [System.Runtime.Serialization.DataMember(Name = "quando")] public List<CondizioneDto> Quando { get; set; }
            [System.Runtime.Serialization.DataMember(Name = "testo")] public string Testo { get; set; }
            [System.Runtime.Serialization.DataMember(Name = "breve")] public string Breve { get; set; }
        }

        [System.Runtime.Serialization.DataContract]
        internal class VoceDto
        {
            [System.Runtime.Serialization.DataMember(Name = "id")] public string Id { get; set; }
            [System.Runtime.Serialization.DataMember(Name = "codici")] public List<string> Codici { get; set; }
            [System.Runtime.Serialization.DataMember(Name = "proprieta")] public string Proprieta { get; set; }
            [System.Runtime.Serialization.DataMember(Name = "valore")] public string Valore { get; set; }
            [System.Runtime.Serialization.DataMember(Name = "quando")] public List<CondizioneDto> Quando { get; set; }
            [System.Runtime.Serialization.DataMember(Name = "dove")] public string Dove { get; set; }
            [System.Runtime.Serialization.DataMember(Name = "problema")] public string Problema { get; set; }
            [System.Runtime.Serialization.DataMember(Name = "riassunto")] public string Riassunto { get; set; }
            [System.Runtime.Serialization.DataMember(Name = "ammesso")] public string Ammesso { get; set; }
            [System.Runtime.Serialization.DataMember(Name = "correzione")] public string Correzione { get; set; }
            [System.Runtime.Serialization.DataMember(Name = "prodotti")] public List<ProdottoDto> Prodotti { get; set; }
        }

        [System.Runtime.Serialization.DataContract]
        internal class CondizioneDto
        {
            [System.Runtime.Serialization.DataMember(Name = "campo")] public string Campo { get; set; }
            [System.Runtime.Serialization.DataMember(Name = "regex")] public string Regex { get; set; }
        }

        [System.Runtime.Serialization.DataContract]
        internal class ProdottoDto
        {
            [System.Runtime.Serialization.DataMember(Name = "processo")] public string Processo { get; set; }
            [System.Runtime.Serialization.DataMember(Name = "correzione")] public string Correzione { get; set; }
        }

        // ================================================================
        //  CONTESTO DI TRADUZIONE
        // ================================================================

        private class Contesto
        {
            internal readonly ValidationFailure Errore;
            internal readonly object Fattura;
            internal readonly string ValoreTestuale;
            internal readonly string ValoreVisibile;
            internal bool HaSpazi;

            /// <summary>
            /// Any value not covered below (a complex object) leaves ValoreTestuale null, which
            /// makes value regexes fail and prints "(non leggibile)".
            /// </summary>
            internal Contesto(ValidationFailure e, object fattura)
            {
                Errore = e;
                Fattura = fattura;

                object v = e.AttemptedValue;
                // A null value on a named property becomes "", so a value regex such as "^$" can
                // match missing data; without a property name it stays null.
                if (v == null)
                    ValoreTestuale = string.IsNullOrEmpty(e.PropertyName) ? null : "";
                else if (v is string || v.GetType().IsPrimitive || v is decimal || v is DateTime)
                    ValoreTestuale = Convert.ToString(v, CultureInfo.InvariantCulture);

                // A null attempted value is shown as "(vuoto)" rather than as empty quotes.
                ValoreVisibile = ValoreTestuale == null ? null : (v == null ? "(vuoto)" : RendiVisibile(ValoreTestuale));
                // Not readonly: Visibile may switch it on later, while placeholders are expanded.
                HaSpazi = ValoreVisibile != null && ValoreVisibile.IndexOf(SpazioVisibile) >= 0;
            }
        }

        private static TimeSpan TimeoutRegex
        {
            // Applies to every catalog regex and to the placeholder replacement.
            get { return TimeSpan.FromMilliseconds(100); }
        }

        private static string UltimoSegmento(string percorso)
        {
            if (string.IsNullOrEmpty(percorso)) return "";
            int i = percorso.LastIndexOf('.');
            // Drops only an index at the very end of the segment.
            return Regex.Replace(i < 0 ? percorso : percorso.Substring(i + 1), @"\[\d+\]$", "");
        }

        private static string Padre(string percorso)
        {
            if (string.IsNullOrEmpty(percorso)) return "";
            int i = percorso.LastIndexOf('.');
            // "Body.Righe[2].Prezzo" gives "Body.Righe[2]"; a path with no dot gives "", so
            // elemento resolves its arg from the invoice root.
            return i < 0 ? "" : percorso.Substring(0, i);
        }
    }
}
