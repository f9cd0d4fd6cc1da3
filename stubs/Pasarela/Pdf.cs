// Stand-in de la pasarela e-CF: PDF de la factura (carta u 80 mm) con PdfPig y sus fuentes estándar.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace Pasarela
{
    static class Pdf
    {
        /// <summary>PDF de los datos de impresión (los de GET impresion): carta, o ticket de 80 mm tan alto como haga falta.</summary>
        public static byte[] Crear(Dictionary<string, object> f, bool ticket)
        {
            using (var doc = new PdfDocumentBuilder())
            {
                // El ticket se mide antes en una hoja sin documento.
                if (ticket) Dibujar(new Hoja(doc, 226.8, Dibujar(new Hoja(null, 226.8, 0), f, false)), f, false);
                else Dibujar(new Hoja(doc, 612, 792), f, true);
                return doc.Build();
            }
        }

        static string S(Dictionary<string, object> d, string k)
        {
            return d.ContainsKey(k) && d[k] != null ? Convert.ToString(d[k], CultureInfo.InvariantCulture) : "";
        }

        static string Dinero(object v) { return Convert.ToDecimal(v, CultureInfo.InvariantCulture).ToString("N2", CultureInfo.GetCultureInfo("en-US")); }

        /// <summary>Una columna que fluye hacia abajo; en carta pasa a otra página al llenarse. Devuelve el alto usado.</summary>
        static double Dibujar(Hoja h, Dictionary<string, object> f, bool carta)
        {
            double m = carta ? 40 : 10, L = m, W = h.Ancho - 2 * m, R = L + W, t = carta ? 9 : 7.5, y = m;
            double limite = carta ? h.Alto - m : double.MaxValue;
            Action<double> espacio = alto => { if (y + alto > limite) { h.Nueva(); y = m; } };
            Action<string, double, bool, int> linea = (s, tam, negrita, alin) =>
            {
                if (s == "") return;
                foreach (string r in Hoja.Partir(s, W, tam)) { espacio(tam * 1.3); h.Texto(r, L, W, y, tam, negrita, alin); y += tam * 1.3; }
            };
            Action raya = () => { espacio(10); h.Raya(L, y + 3, R); y += 8; };

            linea("DOCUMENTO DE PRUEBA - SIN VALIDEZ FISCAL", t, true, 1);
            linea(S(f, "nombreComercial"), t + 4, true, 1);
            foreach (string s in new[] { S(f, "razonEmisor"), "RNC: " + S(f, "rncEmisor"), S(f, "direccionEmisor"), "Sucursal: " + S(f, "sucursal") }) linea(s, t, false, 1);
            raya();
            linea(S(f, "tipoNombre"), t + 1, true, 1);
            linea("e-NCF: " + S(f, "encf"), t + 1, true, 1);
            linea("Fecha de emisión: " + S(f, "fechaEmision"), t, false, 1);
            if (S(f, "vencimientoSecuencia") != "") linea("Válida hasta: " + S(f, "vencimientoSecuencia"), t, false, 1);
            raya();
            linea("Cliente: " + (S(f, "razonComprador") != "" ? S(f, "razonComprador") : "Consumidor final"), t, true, 0);
            if (S(f, "rncComprador") != "") linea("RNC / Cédula: " + S(f, "rncComprador"), t, false, 0);
            if (S(f, "ncfModificado") != "") linea("NCF modificado: " + S(f, "ncfModificado"), t, true, 0);
            raya();

            // Detalle: cantidad, descripción, precio y monto.
            double dx = L + W * 0.1, dw = W * 0.46, px = L + W * 0.56, pw = W * 0.22, mx = L + W * 0.78, mw = W * 0.22;
            h.Texto("Cant.", L, W, y, t, true, 0); h.Texto("Descripción", dx, dw, y, t, true, 0);
            h.Texto("Precio", px, pw, y, t, true, 2); h.Texto("Monto", mx, mw, y, t, true, 2);
            y += t * 1.6;
            foreach (var o in (IEnumerable)f["items"])
            {
                var it = (Dictionary<string, object>)o;
                var rs = Hoja.Partir(S(it, "nombre") + (S(it, "unidad") != "" ? " (" + S(it, "unidad") + ")" : ""), dw, t);
                espacio(rs.Count * t * 1.3);
                h.Texto(Convert.ToDecimal(it["cantidad"]).ToString("0.####", CultureInfo.InvariantCulture), L, W, y, t, false, 0);
                h.Texto(Dinero(it["precio"]), px, pw, y, t, false, 2);
                h.Texto(Dinero(it["monto"]), mx, mw, y, t, false, 2);
                foreach (string r in rs) { h.Texto(r, dx, dw, y, t, false, 0); y += t * 1.3; }
                y += 2;
            }
            // Totales, QR y datos de seguridad van juntos.
            espacio(t * 7 + 180);
            raya();
            foreach (string s in new[] { "Monto gravado|montoGravado", "Monto exento|montoExento", "ITBIS|itbis", "TOTAL|montoTotal" })
            {
                string[] a = s.Split('|');
                bool tot = a[0] == "TOTAL";
                h.Texto(a[0], L + W * 0.45, W * 0.3, y, tot ? t + 2 : t, tot, 0);
                h.Texto(Dinero(f[a[1]]), L + W * 0.75, W * 0.25, y, tot ? t + 2 : t, tot, 2);
                y += t * 1.4;
            }
            raya();
            h.Qr(S(f, "qrBits"), (int)f["qrSize"], L + (W - 108) / 2, y, 108);
            y += 112;
            linea("Código de seguridad: " + S(f, "codigoSeguridad"), t, true, 1);
            linea("Fecha de firma: " + S(f, "fechaFirma"), t, false, 1);
            linea("Verifique este comprobante en la DGII escaneando el código QR.", t - 1, false, 1);
            return y + m;
        }
    }

    /// <summary>Página con el origen arriba a la izquierda (y crece hacia abajo). Sin documento solo mide.</summary>
    class Hoja
    {
        readonly PdfDocumentBuilder doc;
        readonly PdfDocumentBuilder.AddedFont normal, negrita;
        public readonly double Ancho, Alto;
        PdfPageBuilder p;

        public Hoja(PdfDocumentBuilder doc, double ancho, double alto)
        {
            this.doc = doc; Ancho = ancho; Alto = alto;
            if (doc == null) return;
            normal = doc.AddStandard14Font(Standard14Font.Helvetica);
            negrita = doc.AddStandard14Font(Standard14Font.HelveticaBold);
            Nueva();
        }

        public void Nueva() { if (doc != null) p = doc.AddPage(Ancho, Alto); }

        /// <summary>
        /// alin: 0 izquierda, 1 centro, 2 derecha dentro de [x, x + w]. PdfPig escribe las fuentes
        /// estándar sin letras acentuadas, así que el texto va sin acentos.
        /// </summary>
        public void Texto(string t, double x, double w, double y, double tam, bool bold, int alin)
        {
            if (p == null || t == "") return;
            var fuente = bold ? negrita : normal;
            t = Plano(t);
            double largo = Largo(t, tam, fuente);
            double px = alin == 0 ? x : alin == 1 ? x + (w - largo) / 2 : x + w - largo;
            p.AddText(t, tam, new PdfPoint(px, Alto - y - tam * 0.8), fuente);
        }

        double Largo(string t, double tam, PdfDocumentBuilder.AddedFont fuente)
        {
            var l = p.MeasureText(t, tam, new PdfPoint(0, 0), fuente);
            return l.Count == 0 ? 0 : l[l.Count - 1].EndBaseLine.X;
        }

        /// <summary>Letras sin acento y sin caracteres que la fuente no tiene.</summary>
        static string Plano(string t)
        {
            var sb = new StringBuilder(t.Length);
            foreach (char c in t.Normalize(NormalizationForm.FormD))
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
                else if (c == '\u2014' || c == '\u2013' || c == '\u00B7') sb.Append('-');
                else if (c == '\u2026') sb.Append("...");
                else if (c >= 32 && c <= 126 || "\u00A1\u00BF\u00AA\u00BA\u00AB\u00BB".IndexOf(c) >= 0) sb.Append(c);
                else sb.Append('?');
            }
            return sb.ToString();
        }

        public void Caja(double x, double y, double w, double h) { if (p != null) p.DrawRectangle(new PdfPoint(x, Alto - y - h), w, h, 0, true); }

        public void Raya(double x1, double y, double x2) { if (p != null) p.DrawLine(new PdfPoint(x1, Alto - y), new PdfPoint(x2, Alto - y), 0.5); }

        /// <summary>QR de 'n'×'n' módulos en un cuadrado de 'lado'; cada tramo oscuro de una fila es un rectángulo.</summary>
        public void Qr(string bits, int n, double x, double y, double lado)
        {
            if (p == null || n <= 0 || bits.Length < n * n) return;
            double m = lado / n;
            for (int r = 0; r < n; r++)
                for (int c = 0; c < n; c++)
                {
                    if (bits[r * n + c] != '1') continue;
                    int c0 = c;
                    while (c + 1 < n && bits[r * n + c + 1] == '1') c++;
                    Caja(x + c0 * m, y + r * m, (c - c0 + 1) * m, m);
                }
        }

        /// <summary>Parte el texto en renglones de 'w' puntos (ancho medio de Helvetica: 0.5 del tamaño).</summary>
        public static List<string> Partir(string t, double w, double tam)
        {
            int max = Math.Max(8, (int)(w / (tam * 0.5)));
            var res = new List<string>();
            var sb = new StringBuilder();
            foreach (string pal in t.Split(' '))
            {
                if (sb.Length > 0 && sb.Length + 1 + pal.Length > max) { res.Add(sb.ToString()); sb.Clear(); }
                if (sb.Length > 0) sb.Append(' ');
                sb.Append(pal);
            }
            if (sb.Length > 0 || res.Count == 0) res.Add(sb.ToString());
            return res;
        }
    }
}
