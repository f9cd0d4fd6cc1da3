/*
 * Builds QBXML requests and reads their responses. ListTxns queries invoices, sales receipts and
 * credit memos in a date range and turns each result into a QbTxnRow, sorted newest first. FullTxn
 * fetches one transaction with its lines, links and custom fields of OwnerID 0, and Customer
 * fetches one customer the same way. WriteOther sets the Other field of a transaction. Text and
 * Num read node values, giving empty text or zero when a node is missing or a number does not
 * parse.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace EcfQuickBooks
{
    /// <summary>Una fila de la lista: transacción de QuickBooks (o del archivo) y su estado e-CF.</summary>
    public class QbTxnRow
    {
        // Nombre QBXML: "Invoice", "SalesReceipt" o "CreditMemo".
        public string Type = "", TxnId = "", RefNumber = "", TxnDate = "", Customer = "", CustomerListId = "";
        /// <summary>
        /// Filled by ListTxns. For invoices it is the subtotal plus the sales tax.
        /// </summary>
        public decimal Total;
        // Datos de la pasarela.
        public string Estado = "", Encf = "", Codigo = "", Error = "", ValorOther = "", Correo = "";
        public bool Imprimible, Escrito;
        public int EcfTipo;
        // La transacción importada, en modo archivo.
        public ArchTxn Arch;

        public string TypeLabel
        {
            // Unknown types are shown under their QBXML name.
            get { return Type == "Invoice" ? "Factura" : Type == "SalesReceipt" ? "Recibo de venta" : Type == "CreditMemo" ? "Nota de crédito" : Type; }
        }
    }

    /// <summary>Consultas QBXML que usa el add-in.</summary>
    public static class QbQueries
    {
        static readonly string[] Tipos = { "Invoice", "SalesReceipt", "CreditMemo" };

        public static List<QbTxnRow> ListTxns(QuickBooksSession qb, string from, string to)
        {
            var rows = new List<QbTxnRow>();
            foreach (string t in Tipos)
            {
                var r = qb.Request("<" + t + "QueryRq><TxnDateRangeFilter><FromTxnDate>" + from + "</FromTxnDate><ToTxnDate>" + to +
                    "</ToTxnDate></TxnDateRangeFilter></" + t + "QueryRq>");
                // 1: ninguna transacción en el rango.
                if (r.StatusCode == 1) continue;
                // Any other failure stops the whole listing, and rows already read for earlier
                // types are discarded.
                if (!r.Ok) throw new QbException("QuickBooks: " + r.StatusMessage, null);
                foreach (XmlNode n in r.Rs.SelectNodes(t + "Ret"))
                    rows.Add(new QbTxnRow
                    {
                        Type = t, TxnId = Text(n, "TxnID"), RefNumber = Text(n, "RefNumber"), TxnDate = Text(n, "TxnDate"),
                        Customer = Text(n, "CustomerRef/FullName"), CustomerListId = Text(n, "CustomerRef/ListID"),
                        // La factura no trae TotalAmount: subtotal más impuesto.
                        Total = t == "Invoice" ? Num(Text(n, "Subtotal")) + Num(Text(n, "SalesTaxTotal")) : Num(Text(n, "TotalAmount")),
                    });
            }
            // Sorting on date text plus number works because TxnDate is yyyy-MM-dd. Within one
            // date, numbers compare as text, so 9 sorts ahead of 10.
            return rows.OrderByDescending(x => x.TxnDate + x.RefNumber).ToList();
        }

        public static QbResult FullTxn(QuickBooksSession qb, string type, string txnId)
        {
            // Requests line items, linked transactions and custom fields with OwnerID 0, so the
            // reply carries the lines, links and the RNC extension.
            return qb.Request("<" + type + "QueryRq><TxnID>" + QuickBooksSession.Esc(txnId) + "</TxnID><IncludeLineItems>true</IncludeLineItems>" +
                "<IncludeLinkedTxns>true</IncludeLinkedTxns><OwnerID>0</OwnerID></" + type + "QueryRq>");
        }

        public static QbResult Customer(QuickBooksSession qb, string listId)
        {
            return qb.Request("<CustomerQueryRq><ListID>" + QuickBooksSession.Esc(listId) + "</ListID><OwnerID>0</OwnerID></CustomerQueryRq>");
        }

        public static QbResult WriteOther(QuickBooksSession qb, string type, string txnId, string editSequence, string valor)
        {
            // editSequence must be the current one from a previous query, because QuickBooks
            // rejects a Mod with a stale sequence. Only Other is sent, so the transaction's other
            // fields stay unchanged.
            return qb.Request("<" + type + "ModRq><" + type + "Mod><TxnID>" + QuickBooksSession.Esc(txnId) + "</TxnID><EditSequence>" +
                QuickBooksSession.Esc(editSequence) + "</EditSequence><Other>" + QuickBooksSession.Esc(valor) + "</Other></" + type + "Mod></" + type + "ModRq>");
        }

        public static string Text(XmlNode node, string path)
        {
            // A null node or a path that is not found both give empty text.
            var n = node == null ? null : node.SelectSingleNode(path);
            return n != null ? n.InnerText : "";
        }

        static decimal Num(string s)
        {
            decimal d;
            // A missing or unreadable value gives zero, so an invoice without SalesTaxTotal gets
            // its subtotal as the total.
            return decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out d) ? d : 0m;
        }
    }
}
