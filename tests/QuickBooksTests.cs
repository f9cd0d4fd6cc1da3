/*
 * Checks the QuickBooks layer against the sample company file named by QBXMLRP2_COMPANY. It covers
 * SDK availability, listing transactions with their gateway state, writing the e-NCF into Other,
 * edit-sequence conflicts and the company setup steps in Adaptacion. Each test opens a
 * QuickBooksSession and works through QbQueries or Adaptacion. Several tests then reload the
 * company XML to see what was written.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using EcfQuickBooks;
using Xunit;

namespace EcfQuickBooks.Tests
{
    public class QuickBooksTests : Entorno
    {
        [Fact]
        public void SdkDisponibleSoloConLaCompania()
        {
            Assert.True(Program.SdkDisponible());
            // Pointing the variable at a missing file must make the SDK unavailable; Dispose
            // clears the variable afterwards.
            Environment.SetEnvironmentVariable("QBXMLRP2_COMPANY", Path.Combine(Carpeta, "no-existe.xml"));
            Assert.False(Program.SdkDisponible());
        }

        [Fact]
        public void ListaEnVivoConEstados()
        {
            using (var qb = new QuickBooksSession())
            {
                qb.Open();
                var filas = QbQueries.ListTxns(qb, "2026-11-01", "2026-12-31");
                new EcfApi(Cfg).Estados(filas);
                // Types are sorted before they are compared, so list order does not matter here;
                // the next line checks that order separately, newest date first.
                Assert.Equal(new[] { "CreditMemo", "Invoice", "Invoice", "Invoice", "SalesReceipt" }, filas.Select(f => f.Type).OrderBy(t => t));
                Assert.Equal(filas.OrderByDescending(f => f.TxnDate).Select(f => f.TxnId), filas.Select(f => f.TxnId));
                // Factura: subtotal más ITBIS, sin TotalAmount.
                var f1001 = filas.Single(f => f.RefNumber == "1001");
                Assert.Equal(10187.80m, f1001.Total);
                Assert.Equal("Factura", f1001.TypeLabel);
                Assert.NotEqual("", f1001.CustomerListId);
                // Nothing has been emitted yet, so Estados gives every row the state SIN_EMITIR.
                Assert.All(filas, f => Assert.Equal("SIN_EMITIR", f.Estado));
                // A range with no transactions gives an empty list rather than null or an
                // exception.
                Assert.Empty(QbQueries.ListTxns(qb, "2020-01-01", "2020-01-31"));
            }
        }

        [Fact]
        public void EmitirEnVivoEscribeElEncfEnOther()
        {
            var r = EmitirEnVivo("1001");
            Assert.StartsWith("E31", r.Encf);
            Assert.True(r.Imprimible);
            var doc = new XmlDocument();
            doc.Load(Compania);
            // The saved company file must hold the e-NCF in the Other field of exactly that
            // invoice.
            Assert.Equal(r.Encf, doc.SelectSingleNode("//InvoiceRet[TxnID='" + r.TxnId + "']/Other").InnerText);
            var otra = new QbTxnRow { Type = r.Type, TxnId = r.TxnId };
            new EcfApi(Cfg).Estados(new[] { otra }.ToList());
            // Escrito comes back true from the gateway because EmitirEnVivo called MarcarEscrito.
            Assert.True(otra.Escrito);
        }

        [Fact]
        public void WriteOtherConEditSequenceViejoFalla()
        {
            using (var qb = new QuickBooksSession())
            {
                qb.Open();
                var full = QbQueries.FullTxn(qb, "Invoice", QbQueries.ListTxns(qb, "2026-11-01", "2026-12-31").First(f => f.Type == "Invoice").TxnId);
                string id = QbQueries.Text(full.Rs, "InvoiceRet/TxnID"), ed = QbQueries.Text(full.Rs, "InvoiceRet/EditSequence");
                Assert.True(QbQueries.WriteOther(qb, "Invoice", id, ed, "E310000000001").Ok);
                // The first write succeeded and changed the transaction, so reusing the old
                // EditSequence must fail with a non-empty message.
                var w = QbQueries.WriteOther(qb, "Invoice", id, ed, "E310000000002");
                Assert.False(w.Ok);
                Assert.NotEqual("", w.StatusMessage);
            }
        }

        [Fact]
        public void AdaptacionCreaYLuegoYaExistia()
        {
            // The setup runs twice in separate sessions. On the first pass all 21 result lines
            // report a creation; on the second, all 21 report that the item already existed.
            // Informational lines starting with ℹ are left out of the count.
            for (int vez = 0; vez < 2; vez++)
                using (var qb = new QuickBooksSession())
                {
                    qb.Open();
                    var lineas = Adaptacion.Pasos().SelectMany(p => p.Ejecutar(qb)).Where(l => !l.StartsWith("ℹ", StringComparison.Ordinal)).ToList();
                    Assert.Equal(21, lineas.Count);
                    Assert.All(lineas, l => Assert.StartsWith(vez == 0 ? "✔ Creado" : "• Ya existía", l));
                }
            var doc = new XmlDocument();
            doc.Load(Compania);
            Assert.NotNull(doc.SelectSingleNode("//DataExtDefRet[DataExtName='RNC']"));
            Assert.NotNull(doc.SelectSingleNode("//SalesTaxCodeRet[Name='E']"));
        }

        [Fact]
        public void AdaptacionSinImpuestoDeVentas()
        {
            var doc = new XmlDocument();
            doc.Load(Compania);
            var st = doc.SelectSingleNode("//PreferencesRet/SalesTaxPreferences");
            // Without SalesTaxPreferences, step 1 must return just one line saying that sales tax
            // is off, and create neither the vendor nor the tax item checked below.
            st.ParentNode.RemoveChild(st);
            doc.Save(Compania);
            using (var qb = new QuickBooksSession())
            {
                qb.Open();
                var lineas = Adaptacion.Pasos()[1].Ejecutar(qb);
                Assert.Single(lineas);
                Assert.Contains("El impuesto de ventas está desactivado", lineas[0]);
            }
            doc.Load(Compania);
            Assert.Null(doc.SelectSingleNode("//VendorRet[Name='DGII']"));
            Assert.Null(doc.SelectSingleNode("//ItemSalesTaxRet[Name='ITBIS 18%']"));
        }
    }
}
