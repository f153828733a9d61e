using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using Xunit;

namespace LanraTec.Tests
{
    /// <summary>The small helpers: the collection returned to VBA, Util.Right and the assembly resolver.</summary>
    public class VariTests
    {
        [Fact]
        public void Vb6Collection_tiene_gli_elementi_per_chiave_e_li_enumera()
        {
            var c = new Vb6Collection();
            foreach (string k in new[] { "a", "b", "c" })
            {
                object item = k.ToUpper(), key = k, before = null, after = null;
                c.Add(ref item, ref key, ref before, ref after);
            }
            object b = "b", a = "a", x = "x";

            Assert.Equal(3, c.Count());
            Assert.Equal(new[] { "A", "B", "C" }, LavoriTests.Elementi<string>(c));
            Assert.Equal("B", c.Item(ref b));
            c.Remove(ref a);
            Assert.Equal(new[] { "B", "C" }, LavoriTests.Elementi<string>(c));
            Assert.Throws<KeyNotFoundException>(() => c.Item(ref x));
        }

        [Theory]
        [InlineData("12345", 3, "345")]
        [InlineData("ab", 3, "ab")]
        [InlineData(null, 2, "")]
        public void Right_da_gli_ultimi_caratteri(string testo, int n, string atteso) =>
            Assert.Equal(atteso, Util.Right(testo, n));

        private static Assembly Risolvi(string nome) =>
            (Assembly)typeof(Util).Assembly.GetType("LanraTec.AssemblyResolver")
                .GetMethod("OnAssemblyResolve", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { null, new ResolveEventArgs(nome) });

        /// <summary>Writes an empty assembly with that name into the folder.</summary>
        private static string Dll(string cartella, string nome)
        {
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

                Assert.Null(Risolvi("Prova.resources, Version=1.0.0.0, Culture=it, PublicKeyToken=null"));
                Assert.Null(Risolvi("VelroVel.Prova, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null"));
                Assert.Null(Risolvi("NonEsiste, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null"));
            }
            finally { foreach (string f in dll) File.Delete(f); }
        }
    }
}
