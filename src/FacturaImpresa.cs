/*
 * Renders an invoice held in a string-keyed dictionary onto paper, either as a single 80 mm
 * receipt whose page height is measured beforehand or, for any other format value, as pages sized
 * from the printer's paper with items split across as many pages as needed. The constructor keeps
 * the data and copies the item rows; S, Dinero and Cant turn stored values into trimmed, formatted
 * text for both layouts. Documento builds a PrintDocument whose PrintPage handlers switch the
 * Graphics to millimetre units through Milimetros and then call Ticket or Carta, both of which
 * draw the QR from the "qrSize" and "qrBits" fields. ImpresionFactura either sends that document
 * straight to a printer or shows it in a preview dialog.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Globalization;

namespace EcfQuickBooks
{
    // Factura de papel: 80 mm de ticket y carta, con el QR vectorial.
    public class FacturaImpresa
    {
        /// <summary>
        /// Invoice fields read by every S lookup; the caller's dictionary is held by reference, not
        /// copied.
        /// </summary>
        private readonly Dictionary<string, object> d;
        /// <summary>
        /// Item rows in their order in the "items" list; Carta's paging index counts positions in
        /// this list and Ticket walks it in full.
        /// </summary>
        public readonly List<Dictionary<string, object>> Items = new List<Dictionary<string, object>>();

        public FacturaImpresa(Dictionary<string, object> data)
        {
            d = data;
            // Only an ArrayList under "items" is read; any other type, or no such key, leaves
            // Items empty.
            var its = data.ContainsKey("items") ? data["items"] as ArrayList : null;
            if (its != null) foreach (var o in its)
            {
                // Entries that are not string-keyed dictionaries are skipped, so Items can be
                // shorter than the source list.
                var row = o as Dictionary<string, object>;
                if (row != null) Items.Add(row);
            }
        }

        /// <summary>
        /// A missing key or null value gives an empty string, which the layouts treat as "field
        /// absent"; other values are converted with invariant culture and trimmed, so a decimal
        /// 1234.5 becomes "1234.5" on any machine.
        /// </summary>
        public string S(string k) { return d.ContainsKey(k) && d[k] != null ? Convert.ToString(d[k], CultureInfo.InvariantCulture).Trim() : string.Empty; }
        /// <summary>
        /// Same rule as the instance overload, applied to one item row.
        /// </summary>
        public static string S(Dictionary<string, object> x, string k) { return x.ContainsKey(k) && x[k] != null ? Convert.ToString(x[k], CultureInfo.InvariantCulture).Trim() : string.Empty; }
        /// <summary>
        /// Only a stored boolean true counts; a string "true" or the number 1 leaves this false.
        /// </summary>
        public bool Simulado { get { return d.ContainsKey("simulado") && d["simulado"] is bool && (bool)d["simulado"]; } }

        public static string Dinero(string v)
        {
            // Parses with invariant culture and formats with two decimals and comma grouping, e.g.
            // "1234.5" becomes "1,234.50"; text that does not parse, including an empty string, is
            // returned unchanged.
            decimal x; return decimal.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out x) ? x.ToString("N2", CultureInfo.GetCultureInfo("en-US")) : v;
        }
        public static string Cant(string v)
        {
            // Keeps up to four decimals and drops trailing zeros, e.g. "2.50000" becomes "2.5" and
            // "3" stays "3"; unparseable text is returned unchanged.
            decimal x; return decimal.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out x) ? x.ToString("0.####", CultureInfo.InvariantCulture) : v;
        }

        // ---------------------------------------------------------- QR vectorial
        public void Qr(Graphics g, float x, float y, float size)
        {
            int n;
            // qrSize is the number of modules per side; if it is missing or not positive nothing
            // is drawn, not even the white square.
            if (!int.TryParse(S("qrSize"), out n) || n <= 0) return;
            string bits = S("qrBits");
            // qrBits is read row by row, n*n characters with '1' for a dark module; a shorter
            // string draws nothing and extra characters are ignored.
            if (bits.Length < n * n) return;
            const int margin = 2;
            // The square holds n modules plus two quiet-zone modules on each side, e.g. n = 25 in
            // 34 mm gives 34 / 29 ≈ 1.17 mm per module.
            float cell = size / (n + margin * 2f);
            g.FillRectangle(Brushes.White, x, y, size, size);
            var smoothing = g.SmoothingMode;
            // Smoothing is turned off so module edges stay sharp; the caller's mode is saved first
            // and put back at the end.
            g.SmoothingMode = SmoothingMode.None;
            // Each dark module is widened by 0.02 mm so neighbouring modules overlap slightly
            // instead of leaving hairline gaps.
            for (int r = 0; r < n; r++)
                for (int c = 0; c < n; c++)
                    if (bits[r * n + c] == '1')
                        g.FillRectangle(Brushes.Black, x + (c + margin) * cell, y + (r + margin) * cell, cell + 0.02f, cell + 0.02f);
            g.SmoothingMode = smoothing;
        }

        // -------------------------------------------------------------- motor
        public PrintDocument Documento(string formato, string impresora)
        {
            // The document name, shown in the print queue, carries the e-NCF.
            var doc = new PrintDocument { DocumentName = "Factura " + S("encf") };

            // StandardPrintController prints without the page-progress dialog. The preview dialog
            // renders through its own controller, and its print button prints through this one.
            doc.PrintController = new StandardPrintController();
            // An empty printer name leaves the system default printer in place.
            if (!string.IsNullOrEmpty(impresora)) doc.PrinterSettings.PrinterName = impresora;

            // Any format value other than "80mm" takes the paginated layout.
            if (formato == "80mm")
            {
                // Ticket with a null Graphics only measures and returns the content height in mm;
                // the paper is that plus 8 mm, converted to hundredths of an inch.
                float alto = Ticket(null, 0);
                doc.DefaultPageSettings.PaperSize = new PaperSize("e-CF 80mm", Mm100(80f), Mm100(alto + 8f));
                // No margins: Ticket places everything itself from the page origin.
                doc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
                doc.PrintPage += (s, e) =>
                {
                    Milimetros(e.Graphics);
                    // HardMarginX is in hundredths of an inch, e.g. 16 becomes 4.064 mm; Ticket
                    // subtracts it from its 4 mm left offset to offset the printer's unprintable
                    // strip at the origin.
                    Ticket(e.Graphics, e.PageSettings.HardMarginX * 25.4f / 100f);
                    // The receipt is always one page.
                    e.HasMorePages = false;
                };
            }
            else
            {
                // Captured by both handlers and shared across pages: index of the next item to
                // print and the current page number.
                int desde = 0;
                int pagina = 0;
                doc.DefaultPageSettings.Margins = new Margins(50, 50, 50, 50);
                // Resetting on every BeginPrint lets the same document print again, e.g. from the
                // preview after it has rendered, starting from the first item.
                doc.BeginPrint += (s, e) => { desde = 0; pagina = 0; };
                doc.PrintPage += (s, e) =>
                {
                    Milimetros(e.Graphics);
                    pagina++;
                    // Paper size is converted from hundredths of an inch to mm; Carta returns the
                    // index of the first item it could not fit.
                    desde = Carta(e.Graphics, e.PageSettings.PaperSize.Width * 25.4f / 100f, e.PageSettings.PaperSize.Height * 25.4f / 100f, desde, pagina);
                    // Pages continue while items remain; Carta returns Items.Count only after
                    // drawing the totals.
                    e.HasMorePages = desde < Items.Count;
                };
            }
            return doc;
        }

        /// <summary>
        /// Millimetres to hundredths of an inch, rounded up: 80 mm gives ceil(314.96) = 315.
        /// </summary>
        private static int Mm100(float mm) { return (int)Math.Ceiling(mm / 25.4f * 100f); }

        // Fuentes de 'puntos' puntos: el sistema de dibujo trabaja en milímetros,
        // así que el tamaño se convierte a milímetros.
        private static Font Pt(float puntos, FontStyle st = FontStyle.Regular) { return new Font("Arial", puntos * 25.4f / 72f, st, GraphicsUnit.World); }

        // Se descarta la transformación base del lienzo y se fija 1 unidad = 1 mm.
        public static void Milimetros(Graphics g)
        {
            g.PageUnit = GraphicsUnit.Pixel;
            g.ResetTransform();
            // At 600 dpi the scale is about 23.62 pixels per unit; fonts from Pt use World units
            // and follow this scale.
            g.ScaleTransform(g.DpiX / 25.4f, g.DpiY / 25.4f);
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        }

        // --------------------------------------------------------- carta (mm)
        internal int Carta(Graphics g, float W, float H, int desde, int pagina)
        {
            // 14 mm side margins and a 12 mm top margin, all in mm on the paper size passed in.
            float left = 14, right = W - 14, y = 12;
            // Both formats are disposed at each of the two return points.
            var R = new StringFormat { Alignment = StringAlignment.Far };
            var C = new StringFormat { Alignment = StringAlignment.Center };

            if (Simulado)
            {
                // The test banner pushes the whole page down by 7 mm.
                g.DrawString("DOCUMENTO DE PRUEBA — SIN VALIDEZ FISCAL", F10B, Brushes.Firebrick,
                    new RectangleF(left, y, right - left, 6), C);
                y += 7;
            }

            // Cabecera en dos columnas: emisor a la izquierda, e-NCF y fecha a la derecha
            float izq = y;
            // Trade name first, legal name as fallback.
            string nombre = S("nombreComercial") != string.Empty ? S("nombreComercial") : S("razonEmisor");
            g.DrawString(nombre, F14B, Brushes.Black, new RectangleF(left, izq, 105, 14));
            // The name wraps within 105 mm and its measured height moves the next line down.
            izq += Alto(g, nombre, F14B, 105);
            // The legal name is added below only when a trade name exists and differs from it.
            if (S("nombreComercial") != string.Empty && S("nombreComercial") != S("razonEmisor")) { g.DrawString(S("razonEmisor"), F9, Brushes.Black, left, izq); izq += 4.5f; }
            g.DrawString("RNC: " + S("rncEmisor"), F9, Brushes.Black, left, izq); izq += 4.5f;
            if (S("direccionEmisor") != string.Empty) { g.DrawString(S("direccionEmisor"), F9, Brushes.Black, new RectangleF(left, izq, 105, 9)); izq += Alto(g, S("direccionEmisor"), F9, 105); }
            if (S("sucursal") != string.Empty) { g.DrawString("Sucursal: " + S("sucursal"), F9, Brushes.Black, left, izq); izq += 4.5f; }

            // Right column: 78 mm wide, right-aligned, ending at the right margin.
            float der = right - 78;
            float dy = y;
            g.DrawString(S("tipoNombre"), F10B, Brushes.Black, new RectangleF(der, dy, 78, 10), R); dy += Alto(g, S("tipoNombre"), F10B, 78) + 1;
            g.DrawString("e-NCF: " + S("encf"), F11B, Brushes.Black, new RectangleF(der, dy, 78, 6), R); dy += 6;
            g.DrawString("Fecha de emisión: " + S("fechaEmision"), F9, Brushes.Black, new RectangleF(der, dy, 78, 5), R); dy += 4.5f;
            if (S("vencimientoSecuencia") != string.Empty) { g.DrawString("Válida hasta: " + S("vencimientoSecuencia"), F9, Brushes.Black, new RectangleF(der, dy, 78, 5), R); dy += 4.5f; }
            // The page number appears only from page 2 on.
            if (pagina > 1) { g.DrawString("Página " + pagina, F8, Brushes.Gray, new RectangleF(der, dy, 78, 5), R); dy += 4.5f; }

            // The body starts 3 mm below whichever header column ended lower.
            y = Math.Max(izq, dy) + 3;
            g.DrawLine(Linea, left, y, right, y); y += 2;

            // Datos del cliente
            g.DrawString("Cliente: " + (S("razonComprador") != string.Empty ? S("razonComprador") : "Consumidor final"), F9B, Brushes.Black, left, y); y += 4.8f;
            if (S("rncComprador") != string.Empty) { g.DrawString("RNC / Cédula: " + S("rncComprador"), F9, Brushes.Black, left, y); y += 4.8f; }
            if (S("ncfModificado") != string.Empty) { g.DrawString("NCF modificado: " + S("ncfModificado"), F9B, Brushes.Black, left, y); y += 4.8f; }

            // Detalle
            y += 2;
            // Description runs from left + 18 to 3 mm before the price column; price and amount
            // are right-aligned in 28 mm boxes ending at right − 30 and at the right margin.
            float cantL = left, descL = left + 18, precioR = right - 58, montoR = right - 28;
            using (var gris = new SolidBrush(Color.FromArgb(235, 235, 235))) g.FillRectangle(gris, left, y, right - left, 6);
            g.DrawString("Cant.", F9B, Brushes.Black, cantL + 1, y + 1);
            g.DrawString("Descripción", F9B, Brushes.Black, descL, y + 1);
            g.DrawString("Precio", F9B, Brushes.Black, new RectangleF(precioR, y + 1, 28, 5), R);
            g.DrawString("Monto", F9B, Brushes.Black, new RectangleF(montoR, y + 1, 28, 5), R);
            y += 7.5f;

            // Pie: totales, QR y datos fiscales
            float piePos = H - 72;
            // piePos, 72 mm above the bottom, is where the footer must start; only the last item
            // is held above it, others may run to 20 mm from the bottom.
            int i = desde;
            for (; i < Items.Count; i++)
            {
                var it = Items[i];
                string desc = S(it, "nombre") + (S(it, "unidad") != string.Empty ? " (" + S(it, "unidad") + ")" : string.Empty);
                // A row is at least 4.6 mm, taller when the description wraps.
                float h = Math.Max(4.6f, Alto(g, desc, F9, precioR - descL - 3));
                // On 279.4 mm paper the last item must end above 207.4 mm and others above 259.4
                // mm, so a last item that only fits the looser limit moves to the next page with
                // the totals.
                if (y + h > (i == Items.Count - 1 ? piePos : H - 20)) break;
                g.DrawString(Cant(S(it, "cantidad")), F9, Brushes.Black, cantL + 1, y);
                g.DrawString(desc, F9, Brushes.Black, new RectangleF(descL, y, precioR - descL - 3, h + 1));
                g.DrawString(Dinero(S(it, "precio")), F9, Brushes.Black, new RectangleF(precioR, y, 28, 5), R);
                g.DrawString(Dinero(S(it, "monto")), F9, Brushes.Black, new RectangleF(montoR, y, 28, 5), R);
                y += h + 0.8f;
            }
            // The footer is drawn only on the page that holds the last item; otherwise the index
            // of the first undrawn item is returned.
            if (i < Items.Count)
            {
                g.DrawString("Continúa en la página siguiente…", F8, Brushes.Gray, left, H - 18);
                R.Dispose(); C.Dispose();
                return i;
            }

            g.DrawLine(Linea, left, y, right, y); y += 2;

            // Totals block starts 85 mm left of the right margin; amounts are right-aligned in the
            // last 40 mm.
            float tx = right - 85;
            Action<string, string, Font> total = (label, val, f) =>
            {
                // Empty fields print no row, so only amounts present in the data appear, TOTAL
                // included.
                if (val == string.Empty) return;
                g.DrawString(label, f, Brushes.Black, tx, y);
                g.DrawString(Dinero(val), f, Brushes.Black, new RectangleF(right - 40, y, 40, 6), R);
                // The TOTAL font advances 6.5 mm, the smaller rows 4.8 mm.
                y += f == F11B ? 6.5f : 4.8f;
            };
            // The QR and security text sit left of the totals, aligned with the first totals row.
            float totalesTop = y;
            total("Monto gravado", S("montoGravado"), F9);
            total("Monto exento", S("montoExento"), F9);
            total("ITBIS", S("itbis"), F9);
            total("Propina legal (10 %)", S("propina"), F9);
            total("Otros impuestos", S("impuestosAdicionales"), F9);
            total("ITBIS retenido", S("itbisRetenido"), F9);
            total("ISR retenido", S("isrRetenido"), F9);
            g.DrawLine(Linea, tx, y, right, y); y += 1.5f;
            total("TOTAL", S("montoTotal"), F11B);

            // QR + seguridad
            float qrSize = 34;
            float qrY = totalesTop;
            Qr(g, left, qrY, qrSize);
            g.DrawString("Código de seguridad: " + S("codigoSeguridad"), F9B, Brushes.Black, left + qrSize + 3, qrY + 9);
            g.DrawString("Fecha de firma: " + S("fechaFirma"), F9, Brushes.Black, left + qrSize + 3, qrY + 14.5f);
            g.DrawString("Verifique este comprobante en la DGII\r\nescaneando el código QR.", F8, Brushes.DimGray, left + qrSize + 3, qrY + 20);
            R.Dispose(); C.Dispose();
            // Returning Items.Count tells Documento there are no more pages.
            return Items.Count;
        }

        private static readonly Pen Linea = new Pen(Color.Black, 0.3f);
        /// <summary>
        /// Sizes are in points, turned into mm by Pt; F fonts serve the page layout and T fonts the
        /// ticket, where T8 is 7.5 pt and T10B 9.5 pt.
        /// </summary>
        private static readonly Font F8 = Pt(8), F9 = Pt(9), F9B = Pt(9, FontStyle.Bold), F11B = Pt(11, FontStyle.Bold), F14B = Pt(14, FontStyle.Bold), F10B = Pt(10, FontStyle.Bold), T8 = Pt(7.5f), T8B = Pt(7.5f, FontStyle.Bold), T10B = Pt(9.5f, FontStyle.Bold);
        /// <summary>
        /// Wrapped text height within the given width, with up to 1000 mm allowed and 0.3 mm added
        /// as spacing; null measures as empty.
        /// </summary>
        private static float Alto(Graphics g, string text, Font f, float width) { return g.MeasureString(text ?? string.Empty, f, new SizeF(width, 1000)).Height + 0.3f; }

        // -------------------------------------------------- ticket 80 mm (mm)
        internal float Ticket(Graphics g, float hardMarginMm)
        {
            // With g null only heights are measured, on a 1×1 bitmap switched to mm; with g the
            // same steps draw, so both passes advance y alike.
            using (var bmp = new Bitmap(1, 1))
            using (var gm = Graphics.FromImage(bmp))
            using (var C = new StringFormat { Alignment = StringAlignment.Center })
            using (var R = new StringFormat { Alignment = StringAlignment.Far })
            {
                Milimetros(gm);
                Graphics gg = g ?? gm;
                // Content is 72 mm wide, starting 4 mm in, less the hard margin.
                float left = 4 - hardMarginMm, W = 72, y = 3;

                Action<string, Font, StringFormat> linea = (t, f, sf) =>
                {
                    // Empty text adds no height, so absent fields such as the address leave no
                    // gap.
                    if (t == string.Empty) return;
                    float h = Alto(gg, t, f, W);
                    if (g != null) g.DrawString(t, f, Brushes.Black, new RectangleF(left, y, W, h + 1), sf);
                    y += h;
                };
                Action guion = () =>
                {
                    if (g != null) using (var p = new Pen(Color.Black, 0.2f) { DashStyle = DashStyle.Dash }) g.DrawLine(p, left, y + 1, left + W, y + 1);
                    // Each dashed separator takes 2.5 mm.
                    y += 2.5f;
                };
                Action<string, string, Font> fila = (a, b, f) =>
                {
                    // The label wraps in W − 26 = 46 mm and sets the row height; the value is
                    // right-aligned in the last 26 mm.
                    float h = Alto(gg, a, f, W - 26);
                    if (g != null)
                    {
                        g.DrawString(a, f, Brushes.Black, new RectangleF(left, y, W - 26, h + 1));
                        g.DrawString(b, f, Brushes.Black, new RectangleF(left + W - 26, y, 26, h + 1), R);
                    }
                    y += h;
                };

                if (Simulado) linea("*** PRUEBA — SIN VALIDEZ FISCAL ***", T8B, C);
                linea(S("nombreComercial") != string.Empty ? S("nombreComercial") : S("razonEmisor"), T10B, C);
                if (S("nombreComercial") != string.Empty && S("nombreComercial") != S("razonEmisor")) linea(S("razonEmisor"), T8, C);
                linea("RNC: " + S("rncEmisor"), T8, C);
                linea(S("direccionEmisor"), T8, C);
                guion();
                linea(S("tipoNombre"), T8B, C);
                linea("e-NCF: " + S("encf"), T8B, C);
                linea("Fecha de emisión: " + S("fechaEmision"), T8, C);
                if (S("vencimientoSecuencia") != string.Empty) linea("Válida hasta: " + S("vencimientoSecuencia"), T8, C);
                guion();
                // A null format draws left-aligned.
                linea("Cliente: " + (S("razonComprador") != string.Empty ? S("razonComprador") : "Consumidor final"), T8, null);
                if (S("rncComprador") != string.Empty) linea("RNC / Cédula: " + S("rncComprador"), T8, null);
                if (S("ncfModificado") != string.Empty) linea("NCF modificado: " + S("ncfModificado"), T8B, null);
                guion();
                foreach (var it in Items)
                {
                    linea(S(it, "nombre"), T8, null);
                    // Gives rows such as "  2 x 1,250.00" with the amount at the right.
                    fila("  " + Cant(S(it, "cantidad")) + " x " + Dinero(S(it, "precio")), Dinero(S(it, "monto")), T8);
                }
                guion();
                if (S("montoGravado") != string.Empty) fila("Monto gravado", Dinero(S("montoGravado")), T8);
                if (S("montoExento") != string.Empty) fila("Monto exento", Dinero(S("montoExento")), T8);
                if (S("itbis") != string.Empty) fila("ITBIS", Dinero(S("itbis")), T8);
                if (S("propina") != string.Empty) fila("Propina legal", Dinero(S("propina")), T8);
                // TOTAL is always listed, with empty text if the field is absent.
                fila("TOTAL", Dinero(S("montoTotal")), T10B);
                guion();
                // A 38 mm QR centred in the 72 mm width, i.e. 17 mm from the left edge.
                float q = 38;
                if (g != null) Qr(g, left + (W - q) / 2f, y, q);
                // The QR height is added even when only measuring, so the paper length includes
                // it.
                y += q + 1;
                linea("Código de seguridad: " + S("codigoSeguridad"), T8B, C);
                linea("Fecha de firma: " + S("fechaFirma"), T8, C);
                linea("Verifique en la DGII escaneando el QR", T8, C);

                // 2 mm bottom padding; Documento adds 8 mm more to the paper.
                return y + 2;
            }
        }
    }

    public static class ImpresionFactura
    {
        /// <summary>
        /// Prints without a dialog; the StandardPrintController set in Documento also hides page
        /// progress.
        /// </summary>
        public static void Directo(FacturaImpresa f, string formato, string impresora)
        {
            using (var doc = f.Documento(formato, impresora))
            {
                // An unknown or unavailable printer name fails here, before anything is sent to
                // print.
                if (!doc.PrinterSettings.IsValid) throw new Exception("La impresora \"" + doc.PrinterSettings.PrinterName + "\" no está disponible. Elija otra en Configuración.");
                doc.Print();
            }
        }

        /// <summary>
        /// Shows a modal preview; its print button prints the same document, and the BeginPrint
        /// reset restarts paging.
        /// </summary>
        public static void Vista(System.Windows.Forms.IWin32Window owner, FacturaImpresa f, string formato, string impresora)
        {
            using (var doc = f.Documento(formato, impresora))
            {
                using (var dlg = new System.Windows.Forms.PrintPreviewDialog
                {
                    Document = doc, Width = 900, Height = 1000, UseAntiAlias = true,
                    StartPosition = System.Windows.Forms.FormStartPosition.CenterParent,
                    Text = "Factura " + f.S("encf")
                })
                    dlg.ShowDialog(owner);
            }
        }
    }
}
