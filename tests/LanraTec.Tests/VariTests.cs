/*
 * Checks LanraTec's assembly resolver by calling its private static OnAssemblyResolve through
 * reflection with a synthetic ResolveEventArgs. Before the calls, empty assemblies are written
 * beside the loaded LanraTec.dll, and they are deleted afterwards.
 */
using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using Xunit;

namespace LanraTec.Tests
{
    /// <summary>The assembly resolver.</summary>
    public class VariTests
    {
        private static Assembly Risolvi(string nome) =>
            (Assembly)typeof(Util).Assembly.GetType("LanraTec.AssemblyResolver")
                .GetMethod("OnAssemblyResolve", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { null, new ResolveEventArgs(nome) });

        /// <summary>Writes an empty assembly with that name into the folder.</summary>
        private static string Dll(string cartella, string nome)
        {
            // AssemblyBuilderAccess.Save lets the empty dynamic assembly be written to disk in the
            // given folder under its simple name.
            var ab = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName(nome), AssemblyBuilderAccess.Save, cartella);
            ab.DefineDynamicModule(nome, nome + ".dll");
            ab.Save(nome + ".dll");
            return Path.Combine(cartella, nome + ".dll");
        }

        [Fact]
        public void AssemblyResolver_carica_per_nome_la_dll_accanto_a_LanraTec()
        {
            // The folder of LanraTec.dll as loaded (the test runner may shadow-copy it).
            string cartella = Path.GetDirectoryName(typeof(Util).Assembly.Location);
            var dll = new[] { Dll(cartella, "ProvaRisolta"), Dll(cartella, "Prova.resources"), Dll(cartella, "VelroVel.Prova") };
            try
            {
                var trovato = Risolvi("ProvaRisolta, Version=9.9.9.9, Culture=neutral, PublicKeyToken=null");
                Assert.Equal("ProvaRisolta", trovato.GetName().Name);
                Assert.Equal(dll[0], trovato.Location);

                // A .resources name, the VelroVel.Prova name and a missing name all resolve to
                // null, even though the first two files exist.
                Assert.Null(Risolvi("Prova.resources, Version=1.0.0.0, Culture=it, PublicKeyToken=null"));
                Assert.Null(Risolvi("VelroVel.Prova, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null"));
                Assert.Null(Risolvi("NonEsiste, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null"));
            }
            finally { foreach (string f in dll) File.Delete(f); }
        }
    }
}
