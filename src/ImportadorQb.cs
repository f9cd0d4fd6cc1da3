/*
 * Turns a QuickBooks export into transactions or customers. Leer splits an .xlsx, tab-separated
 * .txt or comma-separated file into rows of strings. Importar looks for the first row whose
 * normalized cells match the transaction-report header or the customer-list header, and passes the
 * rows below it to Transacciones or Clientes. Transacciones groups consecutive rows into
 * transactions, and Armar builds each ArchTxn: date, lines, ITBIS, total, and any inconsistency
 * recorded in Problema. TxnXml and CustomerXml later render those objects as the XML elements a
 * live query returns, escaping values through QuickBooksSession.Esc.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ExcelDataReader;

namespace EcfQuickBooks
{
    /// <summary>Lo leído de un archivo: transacciones, clientes y avisos para el usuario.</summary>
    public class ResultadoImportacion
    {
        public List<ArchTxn> Txns = new List<ArchTxn>();
        public List<ArchCliente> Clientes = new List<ArchCliente>();
        /// <summary>
        /// Messages meant for the user. An import can succeed and still carry warnings, such as
        /// skipped rows or a report without sales documents.
        /// </summary>
        public List<string> Avisos = new List<string>();
    }

    /// <summary>
    /// Modo archivo: lee lo que se exporta de QuickBooks (reporte de transacciones y lista de
    /// contactos de clientes, en .csv, .txt o .xlsx) y arma el XML que QuickBooks daría en vivo.
    /// </summary>
    public static class ImportadorQb
    {
        // Columnas del reporte, con sus nombres en español e inglés.
        static readonly string[][] ColTxn =
        {
            new[] { "Tipo", "Type" }, new[] { "Fecha", "Date" }, new[] { "Núm", "Num" }, new[] { "Nombre", "Name" },
            new[] { "Artículo", "Item" }, new[] { "Descripción del artículo", "Item Description" }, new[] { "Cant.", "Qty" },
            new[] { "Precio de venta", "Sales Price" }, new[] { "Importe", "Amount" },
            new[] { "Código de impuesto de venta", "Sales Tax Code" }, new[] { "Términos", "Terms" },
            new[] { "Fecha de vencimiento", "Due Date" }, new[] { "Memo" }, new[] { "P. O. #" }
        };
        /// <summary>
        /// Positions in ColTxn and in the array Columnas returns for it. They must follow the order
        /// of ColTxn's entries.
        /// </summary>
        const int Tipo = 0, Fecha = 1, Num = 2, Nombre = 3, Art = 4, Desc = 5, Cant = 6, Precio = 7, Importe = 8,
            Codigo = 9, Terminos = 10, Vence = 11, Memo = 12, Po = 13;

        // Columnas de la lista de contactos de clientes.
        static readonly string[][] ColCli =
        {
            new[] { "Cliente", "Customer" }, new[] { "RNC", "Núm. de reventa", "Resale Num" }, new[] { "Correo electrónico", "Email" }
        };

        /// <summary>
        /// Matches numbers separated by slashes, with one- or two-digit parts and a two- or
        /// four-digit year. Only the first part is used, to detect day-first dates.
        /// </summary>
        static readonly Regex Barras = new Regex(@"^(\d{1,2})/(\d{1,2})/(\d{2}|\d{4})$");

        public static ResultadoImportacion Importar(string path)
        {
            string archivo = Path.GetFileName(path);
            List<string[]> filas;
            // Any read failure is rethrown with the file name in the message and the original
            // exception kept as the inner exception.
            try { filas = Leer(path); }
            catch (Exception e) { throw new Exception("No se pudo leer el archivo «" + archivo + "»: " + e.Message, e); }
            var res = new ResultadoImportacion();
            // El encabezado puede venir después de las filas de título.
            for (int i = 0; i < filas.Count; i++)
            {
                // Each row is normalized once and tried against both header tables. The
                // transaction header is tried first, so a row holding both sets of names counts as
                // a report header.
                var norm = filas[i].Select(Norm).ToArray();
                int[] c = Columnas(norm, ColTxn);
                // A report needs type, date, number, name and amount columns. Other columns may be
                // absent: Columnas gives them -1, and V reads them as empty text.
                if (c[Tipo] >= 0 && c[Fecha] >= 0 && c[Num] >= 0 && c[Nombre] >= 0 && c[Importe] >= 0)
                {
                    // Data starts on the row after the header. Title rows above the header are
                    // ignored.
                    Transacciones(filas, i + 1, c, archivo, res);
                    return res;
                }
                c = Columnas(norm, ColCli);
                // A customer list needs the customer column plus either the RNC or the email
                // column. If one of those two is missing, it reads as empty.
                if (c[0] >= 0 && (c[1] >= 0 || c[2] >= 0))
                {
                    Clientes(filas, i + 1, c, res);
                    return res;
                }
            }
            // Also reached for an empty file, since there is then no row to match.
            throw new Exception("El archivo «" + archivo + "» no es un reporte de transacciones ni una lista de contactos de clientes de QuickBooks: "
                + "no se encontraron sus encabezados (vea \"Cómo exportar\").");
        }

        static void Transacciones(List<string[]> filas, int desde, int[] c, string archivo, ResultadoImportacion res)
        {
            // dd/MM/yyyy solo cuando algún día mayor que 12 lo muestra; si no, MM/dd/yyyy como escribe QuickBooks.
            bool diaPrimero = false;
            // Every date and due-date cell is scanned before any date is parsed, so all
            // transactions use one order. If any cell has a first part of 25, then 3/4 reads as
            // day 3 of month 4. If no first part is above 12, it reads as day 4 of month 3.
            for (int i = desde; i < filas.Count; i++)
                foreach (int k in new[] { c[Fecha], c[Vence] })
                {
                    var m = Barras.Match(V(filas[i], k));
                    if (m.Success && int.Parse(m.Groups[1].Value) > 12) diaPrimero = true;
                }

            // Filas seguidas del mismo tipo, número, fecha y nombre: una transacción.
            var grupos = new List<List<string[]>>();
            var otros = new List<string>();
            int omitidas = 0;
            string previa = null;
            for (int i = desde; i < filas.Count; i++)
            {
                var f = filas[i];
                // The raw text decides whether the row is skipped. The mapped type decides whether
                // the row is kept.
                string texto = V(f, c[Tipo]), tipo = TipoQb(texto);
                // A blank type also breaks the current group. Two runs of rows with the same key,
                // separated by a total row, become two transactions.
                if (texto == "") { previa = null; continue; }   // totales y subtítulos
                if (tipo == null)
                {
                    // Rows of other types are counted, with each type text collected once for the
                    // warning. They also end the current group.
                    omitidas++; previa = null;
                    if (!otros.Contains(texto)) otros.Add(texto);
                    continue;
                }
                // Only consecutive rows are compared. A key that reappears after a different key
                // starts a new group instead of joining the earlier one.
                string clave = tipo + "\n" + V(f, c[Num]) + "\n" + V(f, c[Fecha]) + "\n" + V(f, c[Nombre]);
                if (clave != previa) grupos.Add(new List<string[]>());
                grupos[grupos.Count - 1].Add(f);
                previa = clave;
            }
            // Each group becomes exactly one ArchTxn, in file order.
            foreach (var g in grupos) res.Txns.Add(Armar(g, c, diaPrimero, archivo));

            if (omitidas > 0)
                res.Avisos.Add(string.Format("«{0}»: se omitieron {1} filas de otros tipos de transacción ({2}), que no llevan e-CF.",
                    archivo, omitidas, string.Join(", ", otros)));
            // A report with no rows, or only rows of other types, still returns normally, with
            // this warning as the only output.
            if (grupos.Count == 0)
                res.Avisos.Add("«" + archivo + "»: el reporte no tiene facturas, recibos de venta ni notas de crédito.");
        }

        static ArchTxn Armar(List<string[]> g, int[] c, bool diaPrimero, string archivo)
        {
            var f0 = g[0];
            // fecha is null when the text matches none of the formats. The raw text is then kept
            // as TxnDate and reported in Problema.
            string texto = V(f0, c[Fecha]), fecha = LeerFecha(texto, diaPrimero);
            // La fila sin artículo (la del total) trae los datos de la transacción.
            var cab = g.FirstOrDefault(f => V(f, c[Art]) == "") ?? f0;
            // Below, TxnId joins the number (or the customer name when there is no number) with
            // the date without dashes. Number 1001 with a parsed date yyyy-MM-dd gives
            // ARCH-1001-yyyyMMdd. An unparsed date keeps only its letters and digits.
            var t = new ArchTxn
            {
                Type = TipoQb(V(f0, c[Tipo])), RefNumber = V(f0, c[Num]), Customer = V(f0, c[Nombre]),
                TxnDate = fecha ?? texto, Terms = V(cab, c[Terminos]), DueDate = LeerFecha(V(cab, c[Vence]), diaPrimero) ?? "",
                Memo = V(cab, c[Memo]), PoNumber = V(cab, c[Po]), ArchivoOrigen = archivo
            };
            // Id estable: el mismo número y fecha dan el mismo TxnId al importar de nuevo.
            t.TxnId = "ARCH-" + (t.RefNumber != "" ? t.RefNumber : t.Customer) + "-"
                + (fecha != null ? fecha.Replace("-", "") : Regex.Replace(texto, "[^0-9A-Za-z]", ""));

            // Total comes from the first item-less row. If that row's amount does not parse, total
            // stays null, and the next item-less row may set it.
            decimal? total = null;
            foreach (var f in g)
            {
                // A row is a tax row when its item starts with ITBIS or its price ends in %. Its
                // amount is added to TaxTotal and no line is created. For example, price 18% with
                // amount 36.00 adds 36.00 to TaxTotal.
                string item = V(f, c[Art]), precio = V(f, c[Precio]);
                // LeerNum returns absolute values, so credit memo amounts and amounts in
                // parentheses are stored as positive. An unreadable amount counts as zero.
                decimal importe = LeerNum(V(f, c[Importe])) ?? 0m;
                if (item == "") { if (total == null) total = LeerNum(V(f, c[Importe])); }
                else if (item.StartsWith("ITBIS", StringComparison.OrdinalIgnoreCase) || precio.EndsWith("%")) t.TaxTotal += importe;
                else
                {
                    // A missing quantity means 1. When the price is missing or unreadable, the
                    // rate is the amount divided by the quantity, rounded to 5 decimals: 100 over
                    // 3 gives 33.33333. With zero quantity, the rate is the amount itself.
                    decimal cant = LeerNum(V(f, c[Cant])) ?? 1m;
                    decimal? tarifa = LeerNum(precio);
                    t.Lineas.Add(new ArchLinea
                    {
                        Item = item, Desc = V(f, c[Desc]), TaxCode = V(f, c[Codigo]), Qty = cant, Amount = importe,
                        Rate = tarifa ?? (cant != 0 ? Math.Round(importe / cant, 5) : importe)
                    });
                }
            }
            // The lines plus tax are checked against the total with a one-cent tolerance. When no
            // total row exists, Total is this same sum, so the check always passes.
            decimal suma = t.Lineas.Sum(l => l.Amount) + t.TaxTotal;
            t.Total = total ?? suma;

            // Problems do not stop the import. They are joined into one text on the transaction,
            // which is empty when there are none.
            var problemas = new List<string>();
            if (fecha == null) problemas.Add("No se pudo leer la fecha «" + texto + "».");
            if (t.Lineas.Count == 0) problemas.Add("La transacción no tiene líneas de artículos.");
            else if (Math.Abs(suma - t.Total) > 0.01m)
                problemas.Add(string.Format(CultureInfo.InvariantCulture, "Las líneas más el ITBIS suman {0:N2}, pero el total es {1:N2}.", suma, t.Total));
            t.Problema = string.Join(" ", problemas);
            return t;
        }

        static void Clientes(List<string[]> filas, int desde, int[] c, ResultadoImportacion res)
        {
            for (int i = desde; i < filas.Count; i++)
            {
                var f = filas[i];
                string nombre = V(f, c[0]);
                // Only the digits of the RNC are kept, so 12-34 becomes 1234, and a cell without
                // digits becomes empty.
                string rnc = new string(V(f, c[1]).Where(ch => ch >= '0' && ch <= '9').ToArray());
                // Del campo de correo, solo la primera dirección.
                string correo = V(f, c[2]).Split(new[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
                // Rows without a name, or with neither an RNC nor an email, are skipped. Duplicate
                // names are kept as they come.
                if (nombre != "" && (rnc != "" || correo != ""))
                    res.Clientes.Add(new ArchCliente { Nombre = nombre, Rnc = rnc, Correo = correo });
            }
        }

        /// <summary>La transacción como &lt;{Type}Ret&gt; de QuickBooks, para la pasarela.</summary>
        public static string TxnXml(ArchTxn a)
        {
            var sb = new StringBuilder();
            // Elements are written in a fixed order. E and Ref leave out empty values instead of
            // writing empty elements.
            sb.Append("<").Append(a.Type).Append("Ret>");
            E(sb, "TxnID", a.TxnId);
            E(sb, "TxnDate", a.TxnDate);
            E(sb, "RefNumber", a.RefNumber);
            Ref(sb, "CustomerRef", a.Customer);
            Ref(sb, "TermsRef", a.Terms);
            E(sb, "DueDate", a.DueDate);
            E(sb, "PONumber", a.PoNumber);
            E(sb, "Memo", a.Memo);
            // Only credit memos carry the linked transaction, the modified e-NCF and its date. For
            // other types these fields are not written.
            if (a.Type == "CreditMemo")
            {
                if (a.LinkedTxnId != "") sb.Append("<LinkedTxn>").Append(Elem("TxnID", a.LinkedTxnId)).Append("</LinkedTxn>");
                E(sb, "NcfModificado", a.NcfModificado);
                E(sb, "FechaNcfModificado", a.FechaNcfModificado);
            }
            foreach (var l in a.Lineas)
            {
                sb.Append("<").Append(a.Type).Append("LineRet>");
                Ref(sb, "ItemRef", l.Item);
                E(sb, "Desc", l.Desc);
                // Quantity and rate keep up to 5 decimals without trailing zeros, so 2.50000
                // prints as 2.5. Money fields always get two decimals through Dinero.
                E(sb, "Quantity", l.Qty.ToString("0.#####", CultureInfo.InvariantCulture));
                E(sb, "Rate", l.Rate.ToString("0.#####", CultureInfo.InvariantCulture));
                E(sb, "Amount", Dinero(l.Amount));
                Ref(sb, "SalesTaxCodeRef", l.TaxCode);
                sb.Append("</").Append(a.Type).Append("LineRet>");
            }
            E(sb, "SalesTaxTotal", Dinero(a.TaxTotal));
            E(sb, "TotalAmount", Dinero(a.Total));
            return sb.Append("</").Append(a.Type).Append("Ret>").ToString();
        }

        /// <summary>El cliente como &lt;CustomerRet&gt;, con el RNC en DataExtRet como lo da QuickBooks (OwnerID 0).</summary>
        public static string CustomerXml(ArchTxn a, ArchCliente c)
        {
            // Returns null instead of a customer element without RNC or email.
            if (c == null) return null;
            var sb = new StringBuilder("<CustomerRet>");
            // Name es la última parte de "Padre:Hijo"; FullName, el nombre completo.
            E(sb, "Name", a.Customer.Split(':').Last());
            E(sb, "FullName", a.Customer);
            E(sb, "Email", c.Correo);
            // Without an RNC, no DataExtRet is written at all.
            if (c.Rnc != "")
                sb.Append("<DataExtRet><OwnerID>0</OwnerID><DataExtName>RNC</DataExtName><DataExtType>STR255TYPE</DataExtType>")
                  .Append(Elem("DataExtValue", c.Rnc)).Append("</DataExtRet>");
            return sb.Append("</CustomerRet>").ToString();
        }

        // Los campos vacíos se omiten.
        static void E(StringBuilder sb, string nombre, string valor) { if (!string.IsNullOrEmpty(valor)) sb.Append(Elem(nombre, valor)); }

        static void Ref(StringBuilder sb, string nombre, string valor)
        {
            // Writes the value as <nombre><FullName>value</FullName></nombre>. An empty value
            // writes nothing.
            if (!string.IsNullOrEmpty(valor)) sb.Append("<").Append(nombre).Append(">").Append(Elem("FullName", valor)).Append("</").Append(nombre).Append(">");
        }

        /// <summary>
        /// Only the value is escaped. Element names are written as given.
        /// </summary>
        static string Elem(string nombre, string valor) { return "<" + nombre + ">" + QuickBooksSession.Esc(valor) + "</" + nombre + ">"; }

        static string Dinero(decimal d) { return d.ToString("0.00", CultureInfo.InvariantCulture); }

        static string TipoQb(string texto)
        {
            // Matching on normalized text accepts Spanish and English labels whatever their case,
            // accents or spaces: "Nota de crédito" and "Credit Memo" both give CreditMemo. Any
            // other text gives null, and Transacciones skips and counts that row.
            switch (Norm(texto))
            {
                case "factura": case "invoice": return "Invoice";
                case "recibodeventa": case "salesreceipt": return "SalesReceipt";
                case "notadecredito": case "creditmemo": return "CreditMemo";
                default: return null;
            }
        }

        // Posición de cada columna en la fila normalizada, o -1.
        static int[] Columnas(string[] norm, string[][] nombres)
        {
            // Each entry is the position of the first cell equal to any normalized name of that
            // column, or -1. Empty cells never match.
            var c = new int[nombres.Length];
            for (int k = 0; k < nombres.Length; k++)
                c[k] = Array.FindIndex(norm, n => n != "" && nombres[k].Any(x => Norm(x) == n));
            return c;
        }

        // Sin mayúsculas, acentos, espacios ni puntos: "Núm." y "num" son iguales.
        static string Norm(string s)
        {
            var sb = new StringBuilder();
            // FormD splits an accented letter into its base letter and a combining mark, and the
            // mark is dropped. For example, "Núm." becomes "num".
            foreach (char ch in (s ?? "").Normalize(NormalizationForm.FormD))
                if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark && !char.IsWhiteSpace(ch) && ch != '.')
                    sb.Append(char.ToLowerInvariant(ch));
            return sb.ToString();
        }

        /// <summary>
        /// An index of -1, an index past the row's end, and a null cell all read as empty text, so
        /// missing columns need no special handling.
        /// </summary>
        static string V(string[] f, int i) { return i >= 0 && i < f.Length && f[i] != null ? f[i].Trim() : ""; }

        // "1,234.56", "-1,234.56" o "(1,234.56)", en valor absoluto; null si no hay número.
        static decimal? LeerNum(string s)
        {
            decimal d;
            // Parentheses and a trailing % are removed before parsing with invariant culture.
            // "(1,234.56)" gives 1234.56 and "18%" gives 18. Math.Abs drops any minus sign.
            s = s.Replace("(", "").Replace(")", "").TrimEnd('%').Trim();
            if (!decimal.TryParse(s, NumberStyles.Number | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out d)) return null;
            return Math.Abs(d);
        }

        // Devuelve yyyy-MM-dd, o null si la fecha no se entiende.
        static string LeerFecha(string s, bool diaPrimero)
        {
            DateTime d;
            // yyyy-MM-dd is accepted in both orders, because LeerXlsx writes Excel dates in that
            // form.
            var formatos = diaPrimero ? new[] { "d/M/yyyy", "d/M/yy", "yyyy-MM-dd" } : new[] { "M/d/yyyy", "M/d/yy", "yyyy-MM-dd" };
            return DateTime.TryParseExact(s, formatos, CultureInfo.InvariantCulture, DateTimeStyles.None, out d)
                ? d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null;
        }

        static List<string[]> Leer(string path)
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            if (ext == ".xlsx") return LeerXlsx(path);
            // Any extension other than .xlsx is read as text. Only .txt uses tabs; every other
            // extension uses commas.
            return Separados(Texto(File.ReadAllBytes(path)), ext == ".txt" ? '\t' : ',');
        }

        // UTF-8 con o sin BOM; si no, Windows-1252.
        static string Texto(byte[] b)
        {
            // A UTF-8 BOM is skipped. Otherwise strict UTF-8 decoding throws on invalid bytes, and
            // the bytes are then decoded as Windows-1252.
            if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) return Encoding.UTF8.GetString(b, 3, b.Length - 3);
            try { return new UTF8Encoding(false, true).GetString(b); }
            catch (DecoderFallbackException) { return Encoding.GetEncoding(1252).GetString(b); }
        }

        // Campos separados por sep; entre comillas pueden llevar el separador, saltos de línea y "" por ".
        static List<string[]> Separados(string s, char sep)
        {
            var filas = new List<string[]>();
            var fila = new List<string>();
            var campo = new StringBuilder();
            // dentro means the parser is inside quotes. citado means the current field began with
            // a quote, so a later quote outside the quotes is kept as text, and an empty quoted
            // last field still counts.
            bool dentro = false, citado = false;
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                // A quote opens a quoted section only as the first character of a field. A quote
                // in the middle of a field is kept as an ordinary character.
                if (dentro)
                {
                    if (ch != '"') campo.Append(ch);
                    else if (i + 1 < s.Length && s[i + 1] == '"') { campo.Append('"'); i++; }
                    else dentro = false;
                }
                else if (ch == '"' && campo.Length == 0 && !citado) dentro = citado = true;
                else if (ch == sep) { fila.Add(campo.ToString()); campo.Clear(); citado = false; }
                else if (ch == '\r' || ch == '\n')
                {
                    // CRLF counts as one line break, and a lone CR or LF also ends the row. A
                    // blank line becomes a row with one empty field.
                    if (ch == '\r' && i + 1 < s.Length && s[i + 1] == '\n') i++;
                    fila.Add(campo.ToString()); campo.Clear(); citado = false;
                    filas.Add(fila.ToArray()); fila.Clear();
                }
                else campo.Append(ch);
            }
            // The last row is added only if it has text, an earlier field or a quote. A trailing
            // newline therefore does not produce an extra empty row.
            if (campo.Length > 0 || fila.Count > 0 || citado) { fila.Add(campo.ToString()); filas.Add(fila.ToArray()); }
            return filas;
        }

        // Primera hoja del libro; fechas como yyyy-MM-dd y números en cultura invariante.
        static List<string[]> LeerXlsx(string path)
        {
            var filas = new List<string[]>();
            using (var s = File.OpenRead(path))
            using (var r = ExcelReaderFactory.CreateOpenXmlReader(s))
                while (r.Read())
                {
                    // Each row is as wide as FieldCount, so columns keep the same positions that
                    // text files give.
                    var fila = new string[r.FieldCount];
                    for (int i = 0; i < fila.Length; i++)
                    {
                        object v = r.GetValue(i);
                        // Dates become yyyy-MM-dd, which LeerFecha accepts whichever day order was
                        // detected.
                        if (v is DateTime) fila[i] = ((DateTime)v).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                        else if (v is double)
                        {
                            // Un porcentaje (0.18 con formato 0.0%) se lee como lo muestra Excel: 18%.
                            string formato = r.GetNumberFormatString(i);
                            double d = (double)v;
                            // A value formatted with % is multiplied by 100 and gets a % suffix,
                            // as Excel shows it. Armar then treats a price like this as a tax row.
                            fila[i] = formato != null && formato.Contains("%")
                                ? (d * 100).ToString(CultureInfo.InvariantCulture) + "%" : d.ToString(CultureInfo.InvariantCulture);
                        }
                        else fila[i] = Convert.ToString(v, CultureInfo.InvariantCulture);
                    }
                    filas.Add(fila);
                }
            return filas;
        }
    }
}
