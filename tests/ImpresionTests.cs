/*
 * Checks printing of invoices after a live emission through Entorno.EmitirEnVivo. Print data comes
 * from EcfApi.Impresion or EcfApi.Pdf. It is then sent to a real print queue, paginated on a
 * letter-size page, or saved as a PDF named after the e-NCF.
 */
using System;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using EcfQuickBooks;
using Xunit;

namespace EcfQuickBooks.Tests
{
    public class ImpresionTests : Entorno
    {
        // La cola PDF de CUPS (cups-pdf) deja cada trabajo en ~/PDF.
        static readonly string Salida = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "PDF");

        /// <summary>
        /// Checks up to 60 times, 500 ms apart (about 30 seconds), for any PDF in the output folder
        /// written at or after desde; returns false if none appears.
        /// </summary>
        static bool NuevoPdf(DateTime desde)
        {
            for (int i = 0; i < 60; i++, Thread.Sleep(500))
                if (Directory.Exists(Salida) && new DirectoryInfo(Salida).GetFiles("*.pdf").Any(f => f.LastWriteTimeUtc >= desde)) return true;
            return false;
        }

        [Fact]
        public void ImprimeCartaY80mmEnLaCola()
        {
            var f = new EcfApi(Cfg).Impresion(EmitirEnVivo("1001"));
            Assert.True(f.Simulado);
            foreach (var formato in new[] { "carta", "80mm" })
            {
                // One second is subtracted so that a file stamped slightly before this clock
                // reading still counts.
                var antes = DateTime.UtcNow.AddSeconds(-1);
                ImpresionFactura.Directo(f, formato, "PDF");
                Assert.True(NuevoPdf(antes), "sin PDF para " + formato);
            }
        }

        [Fact]
        public void CartaConMuchosArticulosOcupaVariasPaginas()
        {
            // La factura 1002 con 59 líneas más.
            var doc = new XmlDocument();
            doc.Load(Compania);
            var fac = doc.SelectSingleNode("//InvoiceRet[RefNumber='1002']");
            var linea = fac.SelectSingleNode("InvoiceLineRet");
            // Every clone goes right after the original line, so the original and 59 copies give
            // at least 60 items.
            for (int i = 0; i < 59; i++) fac.InsertAfter(linea.CloneNode(true), linea);
            doc.Save(Compania);
            var f = new EcfApi(Cfg).Impresion(EmitirEnVivo("1002"));
            int n = f.Items.Count;
            Assert.True(n >= 60);
            using (var d = f.Documento("carta", ""))
            {
                // The preview controller renders pages in memory instead of on a printer, which
                // lets the page count be read afterwards.
                var vista = new PreviewPrintController();
                d.PrintController = vista;
                d.Print();
                Assert.True(vista.GetPreviewPageInfo().Length > 1);
            }
            // Cada página devuelve dónde sigue; los totales solo van en la que termina los artículos.
            using (var bmp = new System.Drawing.Bitmap(1, 1))
            using (var g = System.Drawing.Graphics.FromImage(bmp))
            {
                // Milimetros sets the units to millimetres, to match 215.9 by 279.4, which is
                // letter size in millimetres.
                FacturaImpresa.Milimetros(g);
                // Starting at item 0 on page 1, Carta returns the index of the first item not
                // drawn; with 60 items or more, it must stop before the end.
                int sig = f.Carta(g, 215.9f, 279.4f, 0, 1);
                Assert.InRange(sig, 1, n - 1);
                while (sig < n) sig = f.Carta(g, 215.9f, 279.4f, sig, 2);
                // The loop stops once the returned index reaches n, and it must land exactly on n,
                // never past it.
                Assert.Equal(n, sig);
            }
        }

        [Fact]
        public void PdfConElEncfYElFormato()
        {
            var r = EmitirEnVivo("1001");
            string p = new EcfApi(Cfg).Pdf(r, "80mm");
            Assert.StartsWith(r.Encf + "-80mm-", Path.GetFileName(p));
            // The first four characters of the file must be the PDF signature.
            Assert.Equal("%PDF", new string(File.ReadAllText(p).Take(4).ToArray()));
        }
    }
}
