/*
 * Loads assemblies the runtime cannot find by looking for a same-named .dll in the folder of the
 * assembly that holds this class, once EnsureHooked has attached the handler to the current
 * AppDomain. Each successful load is cached by simple name, ignoring case, so repeat requests
 * return the same Assembly. Failures are caught and kept as at most five distinct messages, which
 * ErroriRisoluzione joins.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace LanraTec
{
    /// <summary>
    /// Risolve le dipendenze non trovate dal runtime caricandole, per nome, dalla cartella
    /// in cui si trova questa DLL.
    /// </summary>
    internal static class AssemblyResolver
    {
        /// <summary>
        /// One lock guards the cache, the error list and the hook flag's write.
        /// </summary>
        private static readonly object _lock = new object();
        private static readonly Dictionary<string, System.Reflection.Assembly> _risolti =
            new Dictionary<string, System.Reflection.Assembly>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Un eventuale ERRORE di resolve verrebbe ingoiato dal runtime. Lo memorizzo qui così il
        /// messaggio dell'eccezione transitiva lo mostra.
        /// </summary>
        private static readonly List<string> _erroriRisoluzione = new List<string>();

        /// <summary>
        /// Elenco degli errori di resolve memorizzati, oppure null se non ce ne sono.
        /// </summary>
        internal static string ErroriRisoluzione()
        {
            lock (_lock)
                return _erroriRisoluzione.Count == 0 ? null : string.Join(" | ", _erroriRisoluzione.ToArray());
        }

        internal static void EnsureHooked()
        {
            // The unlocked check skips locking on repeat calls, and the second check under the
            // lock stops two racing callers from subscribing the handler twice.
            if (_hooked) return;
            lock (_lock)
            {
                if (_hooked) return;
                AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
                _hooked = true;
            }
        }

        private static bool _hooked;

        private static System.Reflection.Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            try
            {
                var nome = new System.Reflection.AssemblyName(args.Name).Name;
                if (string.IsNullOrEmpty(nome)) return null;
                // Satellite resource requests are left unresolved.
                if (nome.EndsWith(".resources", StringComparison.OrdinalIgnoreCase)) return null;
                // Gli assembly VelroVel.* non vengono risolti da qui.
                if (nome.StartsWith("VelroVel.", StringComparison.OrdinalIgnoreCase)) return null;

                lock (_lock)
                {
                    if (_risolti.TryGetValue(nome, out var cached)) return cached;
                }

                var dir = CartellaDellaDll();
                if (string.IsNullOrEmpty(dir)) return null;

                var candidato = Path.Combine(dir, nome + ".dll");
                if (!File.Exists(candidato)) return null;

                // Loading runs outside the lock, which is held only around cache reads and writes.
                var trovato = System.Reflection.Assembly.UnsafeLoadFrom(candidato);
                lock (_lock)
                {
                    _risolti[nome] = trovato;
                }
                return trovato;
            }
            catch (Exception ex)
            {
                // After recording, returning null leaves the runtime to report its own load
                // failure.
                Memorizza(args.Name, ex);
                return null;
            }
        }

        private static void Memorizza(string nomeRichiesto, Exception ex)
        {
            // Recording swallows its own exceptions, so the handler never throws from here.
            try
            {
                // Walks to the innermost exception so the message shows the root cause.
                var e = ex;
                while (e.InnerException != null) e = e.InnerException;
                var msg = "caricamento di '" + nomeRichiesto + "' fallito: " + e.Message;
                lock (_lock)
                {
                    if (_erroriRisoluzione.Count < 5 && !_erroriRisoluzione.Contains(msg))
                        _erroriRisoluzione.Add(msg);
                }
            }
            catch { }
        }

        private static string CartellaDellaDll()
        {
            var asm = typeof(AssemblyResolver).Assembly;
            // Location is empty for an assembly loaded from bytes, so CodeBase is tried next as a
            // file URI.
            var loc = asm.Location;
            if (!string.IsNullOrEmpty(loc))
                return Path.GetDirectoryName(loc);

            var codebase = asm.CodeBase;
            if (string.IsNullOrEmpty(codebase)) return null;
            // A CodeBase that is not an absolute file URI gives null, and the handler then
            // resolves nothing.
            if (!Uri.TryCreate(codebase, UriKind.Absolute, out var uri) || !uri.IsFile) return null;
            return Path.GetDirectoryName(uri.LocalPath);
        }
    }
}
