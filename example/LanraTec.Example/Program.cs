// Example host: creates LanraTec.ComInterface, as the host application does through COM, and
// calls the method named by the first argument with the other arguments converted to the
// method's parameter types. Prints the result, the out/ref values and each item of a
// returned collection.
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace LanraTec.Example
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // The jobs' messages hold accented letters; without a UTF-8 locale Mono would write them as '?'.
            Console.OutputEncoding = new System.Text.UTF8Encoding(false);
            // Exit code 2 marks a usage error: no method name, an unknown method or a missing
            // argument. Code 0 follows a call that returned.
            if (args.Length == 0)
            {
                Console.Error.WriteLine("uso: LanraTec.Example <metodo> [argomenti...]");
                return 2;
            }
            var com = new ComInterface();
            // Names match case-insensitively, and only methods that ComInterface itself declares
            // count, which leaves out inherited ones such as ToString. With overloads, the first
            // one returned by GetMethods is used.
            MethodInfo metodo = typeof(ComInterface).GetMethods()
                .FirstOrDefault(m => m.Name.Equals(args[0], StringComparison.OrdinalIgnoreCase) && m.DeclaringType == typeof(ComInterface));
            if (metodo == null)
            {
                Console.Error.WriteLine("metodo sconosciuto: " + args[0]);
                return 2;
            }

            ParameterInfo[] parametri = metodo.GetParameters();
            object[] valori = new object[parametri.Length];
            // Index of the next unread entry in args; entry 0 is the method name.
            int prossimo = 1;
            for (int i = 0; i < parametri.Length; i++)
            {
                Type t = parametri[i].ParameterType.IsByRef ? parametri[i].ParameterType.GetElementType() : parametri[i].ParameterType;
                // Out parameters never consume an argument. Once args run out, a ref parameter
                // still gets a default value, while a plain parameter stops the program with an
                // error.
                if (parametri[i].IsOut || prossimo >= args.Length)
                {
                    if (!parametri[i].IsOut && !parametri[i].ParameterType.IsByRef)
                    {
                        Console.Error.WriteLine("manca l'argomento " + parametri[i].Name);
                        return 2;
                    }
                    // The default is an empty string for strings, the zero value for other value
                    // types and null otherwise. For example, an out int starts as 0.
                    valori[i] = t == typeof(string) ? "" : (t.IsValueType ? Activator.CreateInstance(t) : null);
                    continue;
                }
                // Text that does not parse makes Converti throw, and nothing here catches it.
                valori[i] = Converti(args[prossimo++], t);
            }

            // Invoke writes out and ref results back into valori, so the loop below prints them
            // from that array.
            object risultato = metodo.Invoke(com, valori);
            if (metodo.ReturnType != typeof(void))
                Console.WriteLine("risultato: " + Testo(risultato));
            for (int i = 0; i < parametri.Length; i++)
            {
                if (parametri[i].ParameterType.IsByRef)
                    Console.WriteLine(parametri[i].Name + ": " + Testo(valori[i]));
            }
            return 0;
        }

        private static object Converti(string testo, Type t)
        {
            // Numbers and dates parse with the current culture, so under an Italian culture "1,5"
            // gives 1.5 for a decimal parameter.
            if (t == typeof(string)) return testo;
            if (t == typeof(DateTime)) return DateTime.Parse(testo, CultureInfo.CurrentCulture);
            return Convert.ChangeType(testo, t, CultureInfo.CurrentCulture);
        }

        private static string Testo(object valore)
        {
            if (valore == null) return "(null)";
            if (valore is string || valore.GetType().IsPrimitive) return Convert.ToString(valore, CultureInfo.CurrentCulture);
            // Strings were handled above, so this branch only sees other collections. The output
            // starts with the count, then each item on its own indented line, numbered from 1, as
            // in "2 elementi" followed by "  [1] ..." and "  [2] ...".
            if (valore is IEnumerable elenco)
            {
                var righe = new System.Text.StringBuilder();
                int n = 0;
                foreach (object elemento in elenco)
                    righe.AppendLine().Append("  [" + (++n) + "] " + Proprieta(elemento));
                return n + " elementi" + righe;
            }
            return Proprieta(valore);
        }

        private static string Proprieta(object valore)
        {
            var props = valore.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
            // An object with no public instance properties prints through ToString; any other
            // prints as Name=value pairs joined by commas.
            if (props.Length == 0) return Convert.ToString(valore, CultureInfo.CurrentCulture);
            return string.Join(", ", props.Select(p => p.Name + "=" + Convert.ToString(p.GetValue(valore, null), CultureInfo.CurrentCulture)));
        }
    }
}
