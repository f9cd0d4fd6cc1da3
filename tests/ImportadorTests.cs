/*
 * Checks the import of QuickBooks report exports: a comma-separated transaction detail report and
 * a tab-separated customer list. Files are written into the per-test folder, parsed by
 * ImportadorQb.Importar and merged into an ArchivoStore. Some tests save the store and reload it;
 * others turn the imported rows into XML for EcfApi.Emitir. The tests also cover dates in both day
 * orders, lines that do not add up to the total, unknown headers and a damaged store file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EcfQuickBooks;
using Xunit;

namespace EcfQuickBooks.Tests
{
    public class ImportadorTests : Entorno
    {
        /// <summary>
        /// The leading empty column matches the blank first field that every data row has.
        /// </summary>
        const string Cab = ",Tipo,Fecha,Núm,Nombre,Artículo,Descripción del artículo,Cant.,Precio de venta,Importe,Código de impuesto de venta,Términos,Fecha de vencimiento\n";

        string Escribir(string nombre, string texto)
        {
            string p = Path.Combine(Carpeta, nombre);
            File.WriteAllText(p, texto);
            return p;
        }

        // Factura con su total, dos líneas y el ITBIS; nota de crédito sin fila de total; un pago.
        string Reporte()
        {
            // The invoice total 1,534.00 equals its lines, 1,000.00 and 300.00, plus the tax row
            // 234.00; amounts in parentheses carry the opposite sign. The credit note has no total
            // row, so its total of 118 must come from 100.00 plus 18.00.
            return Escribir("transacciones.csv", "Detalle de transacciones,,,\n" + Cab +
                ",Factura,01/15/2024,1001,Acme SRL,,,,,\"1,534.00\",,Neto 30,02/14/2024\n" +
                ",Factura,01/15/2024,1001,Acme SRL,Servicio,Consultoría,2,500.00,\"(1,000.00)\",ITBIS,,\n" +
                ",Factura,01/15/2024,1001,Acme SRL,Soporte,Soporte mensual,,,(300.00),ITBIS,,\n" +
                ",Factura,01/15/2024,1001,Acme SRL,ITBIS 18%,ITBIS,,18.0%,(234.00),,,\n" +
                ",Pago,01/16/2024,,Acme SRL,,,,,500.00,,,\n" +
                ",Nota de crédito,01/20/2024,NC-1,Acme SRL,Servicio,Devolución,1,100.00,100.00,ITBIS,,\n" +
                ",Nota de crédito,01/20/2024,NC-1,Acme SRL,ITBIS 18%,ITBIS,,18.0%,18.00,,,\n" +
                "TOTAL,,,,,,,,,\"2,052.00\",,,\n");
        }

        string ListaClientes()
        {
            // The first line is a title, the second is the header, and the last customer has no
            // resale number and no email.
            return Escribir("clientes.txt", "Customer Contact List\n\tCustomer\tResale Num\tEmail\n\tAcme SRL\t1-01-12345-6\tventas@acme.do; otro@acme.do\n\tSin Datos\t\t\n");
        }

        [Fact]
        public void ImportaReporteYClientesAlAlmacen()
        {
            var rep = ImportadorQb.Importar(Reporte());
            var cli = ImportadorQb.Importar(ListaClientes());
            Assert.Single(rep.Avisos);
            var st0 = ArchivoStore.Load();
            // Merge, then Save, then a fresh Load checks that everything survives a round trip
            // through the store's file.
            st0.Merge(rep.Txns, cli.Clientes);
            st0.Save();
            var st = ArchivoStore.Load();

            // Only two transactions come out of the report: the payment row becomes none, and the
            // order follows the file.
            Assert.Equal(new[] { "Invoice", "CreditMemo" }, st.Txns.Select(t => t.Type));
            var f = st.Txns[0];
            // 01/15/2024 is read month first and stored as 2024-01-15.
            Assert.Equal("2024-01-15", f.TxnDate);
            Assert.Equal("2024-02-14", f.DueDate);
            Assert.Equal(1534m, f.Total);
            Assert.Equal(234m, f.TaxTotal);
            // The ITBIS row goes into TaxTotal rather than into Lineas, which leaves two lines.
            Assert.Equal(2, f.Lineas.Count);
            // The support line has no quantity or price, so its rate, 300, comes from its amount.
            Assert.Equal(300m, f.Lineas[1].Rate);
            Assert.Equal("", f.Problema);
            Assert.Equal(118m, st.Txns[1].Total);
            Assert.Equal("transacciones.csv", f.ArchivoOrigen);

            // A lowercase name still finds the customer.
            var c = st.Cliente("acme srl");
            // 1-01-12345-6 is stored as digits only, and only the first of the two
            // semicolon-separated emails is kept.
            Assert.Equal("101123456", c.Rnc);
            Assert.Equal("ventas@acme.do", c.Correo);
            // The list has two customer rows, yet only one ends up in the store.
            Assert.Single(st.Clientes);

            // Un almacén dañado no se toma por vacío: la próxima importación no lo reemplaza.
            string ruta = Path.Combine(Config.Folder, "archivo-quickbooks.xml");
            // Cutting the file to 300 characters leaves malformed XML, and Load must throw instead
            // of returning an empty store.
            File.WriteAllText(ruta, File.ReadAllText(ruta).Substring(0, 300));
            Assert.ThrowsAny<Exception>(() => ArchivoStore.Load());
        }

        [Fact]
        public void LineasQueNoSumanElTotalDanProblema()
        {
            // Día 25: el archivo usa dd/MM/yyyy.
            string p = Escribir("descuadre.csv", Cab +
                ",Recibo de venta,25/01/2024,77,Juan,,,,,200.00,,,\n" +
                ",Recibo de venta,25/01/2024,77,Juan,Servicio,,1,150.00,150.00,ITBIS,,\n");
            // Single also checks that the total row and the line row merge into one transaction.
            var t = ImportadorQb.Importar(p).Txns.Single();
            Assert.Equal("SalesReceipt", t.Type);
            Assert.Equal("2024-01-25", t.TxnDate);
            // The single line gives 150.00 against a total of 200.00, so Problema must be set.
            Assert.NotEqual("", t.Problema);
        }

        [Fact]
        public void EncabezadoDesconocidoLanzaConElNombreDelArchivo()
        {
            string p = Escribir("otra-cosa.csv", "a,b,c\n1,2,3\n");
            var e = Assert.ThrowsAny<Exception>(() => ImportadorQb.Importar(p));
            Assert.Contains("otra-cosa.csv", e.Message);
        }

        [Fact]
        public void EmiteFacturaYNotaDeCreditoEnlazada()
        {
            var st = new ArchivoStore();
            st.Merge(ImportadorQb.Importar(Reporte()).Txns, ImportadorQb.Importar(ListaClientes()).Clientes);
            var fac = st.Txns.First(t => t.Type == "Invoice");
            var nc = st.Txns.First(t => t.Type == "CreditMemo");
            // The credit note is linked to the invoice by hand, and the invoice is emitted first,
            // so the gateway already holds it when the note arrives.
            nc.LinkedTxnId = fac.TxnId;
            var api = new EcfApi(Cfg);
            QbTxnRow fila = null;
            foreach (var a in new[] { fac, nc })
            {
                var res = api.Emitir(a.Type, a.TxnId, ImportadorQb.TxnXml(a), ImportadorQb.CustomerXml(a, st.Cliente(a.Customer)));
                Assert.Equal("emitted", res["resultado"]);
                fila = new QbTxnRow { Type = a.Type, TxnId = a.TxnId, Arch = a };
                EcfApi.Apply(fila, (Dictionary<string, object>)res["documento"]);
            }
            // After the loop, fila holds the credit note, so this checks the e-CF type that Apply
            // took from its document.
            Assert.Equal(34, fila.EcfTipo);
        }
    }
}
