/*
 * Process-wide environment variables point the configuration folder and the QuickBooks company
 * file at per-test paths. Because the variables are shared by the whole process, the assembly
 * attribute turns off parallel test runs. xUnit builds a new instance for every test, so the
 * constructor runs before each test and Dispose runs after it. EmitirEnVivo chains the steps of a
 * live emission in the order they depend on each other: QuickBooks queries, the gateway call, the
 * write-back into QuickBooks and the final mark at the gateway.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using EcfQuickBooks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EcfQuickBooks.Tests
{
    /// <summary>
    /// Cada prueba: su carpeta de configuración, una copia de la compañía de ejemplo
    /// (QBXMLRP2_COMPANY) y una pasarela de pruebas nueva en 127.0.0.1.
    /// </summary>
    public abstract class Entorno : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits without dashes, so each instance gets its own folder
        /// name.
        /// </summary>
        protected readonly string Carpeta = Path.Combine(Path.GetTempPath(), "ecf-test-" + Guid.NewGuid().ToString("N"));
        protected readonly string Compania;
        protected readonly Config Cfg;
        readonly Pasarela.Servidor pasarela;

        protected Entorno()
        {
            Directory.CreateDirectory(Carpeta);
            // Dispose never clears this variable; each test's constructor sets it again.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Carpeta);
            Compania = Path.Combine(Carpeta, "company.xml");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "company.xml"), Compania);
            Environment.SetEnvironmentVariable("QBXMLRP2_COMPANY", Compania);
            // Binding to port 0 lets the system pick a free loopback port, and the listener is
            // stopped so that the gateway can bind that same port.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int puerto = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            pasarela = new Pasarela.Servidor(puerto, "demo", "clave-demo");
            pasarela.Iniciar();
            // Cfg uses the same user and password the gateway was started with, so tests that need
            // a rejected login build their own Config.
            Cfg = new Config { Servidor = "http://127.0.0.1:" + puerto, Usuario = "demo", Clave = "clave-demo" };
        }

        /// <summary>Emite en vivo la transacción con ese número, como MainForm.Emitir.</summary>
        protected QbTxnRow EmitirEnVivo(string refNumber)
        {
            using (var qb = new QuickBooksSession())
            {
                qb.Open();
                // Single throws unless exactly one transaction in this range has that number.
                var r = QbQueries.ListTxns(qb, "2026-01-01", "2026-12-31").Single(x => x.RefNumber == refNumber);
                var full = QbQueries.FullTxn(qb, r.Type, r.TxnId);
                // The customer ListID is read from the full transaction at
                // "<Type>Ret/CustomerRef/ListID". When that lookup is not Ok, Emitir receives null
                // instead of the customer XML.
                var c = QbQueries.Customer(qb, QbQueries.Text(full.Rs, r.Type + "Ret/CustomerRef/ListID"));
                var api = new EcfApi(Cfg);
                var res = api.Emitir(r.Type, r.TxnId, full.RawXml, c.Ok ? c.RawXml : null);
                Assert.Equal("emitted", res["resultado"]);
                EcfApi.Apply(r, (Dictionary<string, object>)res["documento"]);
                // Apply has just filled ValorOther from the gateway's document. It is written into
                // QuickBooks with the EditSequence read above, and the gateway is marked only
                // after that write succeeds.
                var w = QbQueries.WriteOther(qb, r.Type, r.TxnId, QbQueries.Text(full.Rs, r.Type + "Ret/EditSequence"), r.ValorOther);
                Assert.True(w.Ok);
                api.MarcarEscrito(r.Type, r.TxnId, r.ValorOther);
                return r;
            }
        }

        public void Dispose()
        {
            pasarela.Dispose();
            Environment.SetEnvironmentVariable("QBXMLRP2_COMPANY", null);
            // A file still held open can make the delete fail; the IOException is swallowed so
            // that cleanup never fails a test.
            try { Directory.Delete(Carpeta, true); } catch (IOException) { }
        }
    }
}
