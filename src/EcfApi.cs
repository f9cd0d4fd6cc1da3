/*
 * Talks to the e-CF gateway over HTTP with Basic authentication, sending and reading JSON through
 * one shared serializer. Every call goes through Send, which builds the request with Make, writes
 * an optional JSON body and turns HTTP failures into ApiException with the server's status and
 * message. The public methods wrap the actions of one plugin endpoint: batched status lookups,
 * issuing a transaction from QuickBooks XML, marking it as written, downloading a PDF, fetching
 * print data and sending by email. Apply copies one status reply onto a QbTxnRow.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace EcfQuickBooks
{
    public class ApiException : Exception
    {
        /// <summary>
        /// HTTP status of the failed call, or 0 when no response arrived.
        /// </summary>
        public int Status;
        public ApiException(string m, int status) : base(m) { Status = status; }
    }

    /// <summary>
    /// Cliente de la pasarela e-CF: envía las transacciones leídas de QuickBooks
    /// y trae estado, e-NCF, PDF, impresión y envío por correo.
    /// </summary>
    public class EcfApi
    {
        /// <summary>
        /// Raises the serializer's length limit to 50 × 1024 × 1024 = 52,428,800 characters.
        /// </summary>
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 50 * 1024 * 1024 };
        readonly Config cfg;

        public EcfApi(Config cfg) { this.cfg = cfg; }

        /// <summary>
        /// Trims trailing slashes from Servidor, so a configured value ending in "/" does not give
        /// a double slash before the fixed plugin path.
        /// </summary>
        string Url(string action) { return cfg.Servidor.TrimEnd('/') + "/api/public/quickbooks/plugin/" + action; }

        HttpWebRequest Make(string method, string url)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = method;
            // Both the overall and the read/write timeouts are 90,000 ms, that is 90 seconds.
            req.Timeout = 90000;
            req.ReadWriteTimeout = 90000;
            req.UserAgent = "eCF-QuickBooks-Plugin/1.0";
            // Credentials go out on every request as a preset Basic header built from
            // Usuario:Clave in UTF-8, without waiting for a challenge.
            req.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(cfg.Usuario + ":" + cfg.Clave));
            return req;
        }

        /// <summary>
        /// Returns the raw response bytes and reports the response content type. A null body means
        /// no request body is written, as in every GET here.
        /// </summary>
        byte[] Send(string method, string action, object body, out string contentType)
        {
            var req = Make(method, Url(action));
            try
            {
                if (body != null)
                {
                    byte[] data = Encoding.UTF8.GetBytes(Json.Serialize(body));
                    req.ContentType = "application/json; charset=utf-8";
                    req.ContentLength = data.Length;
                    using (var s = req.GetRequestStream()) s.Write(data, 0, data.Length);
                }
                using (var resp = (HttpWebResponse)req.GetResponse())
                {
                    contentType = resp.ContentType;
                    return ReadAll(resp.GetResponseStream());
                }
            }
            catch (WebException e)
            {
                var resp = e.Response as HttpWebResponse;
                // A failure with no HTTP response, such as a timeout or an unreachable host,
                // becomes status 0 with the connection message.
                if (resp == null) throw new ApiException("Sin conexión con " + cfg.Servidor + ": " + e.Message, 0);
                string msg;
                int status = (int)resp.StatusCode;
                try
                {
                    // The message is the JSON "error" value when the body is an object with that
                    // key. It is the raw body when the object lacks that key, and the
                    // WebException's own message when the body cannot be read or parsed as a JSON
                    // object.
                    string text = Encoding.UTF8.GetString(ReadAll(resp.GetResponseStream()));
                    var d = Json.Deserialize<Dictionary<string, object>>(text);
                    msg = d != null && d.ContainsKey("error") ? Convert.ToString(d["error"]) : text;
                }
                catch { msg = e.Message; }
                // Closing the error response gives its connection back to the pool.
                finally { resp.Close(); }
                throw new ApiException(msg, status);
            }
        }

        static byte[] ReadAll(Stream s) { using (var o = new MemoryStream()) { s.CopyTo(o); return o.ToArray(); } }

        /// <summary>
        /// Both JSON helpers decode the reply as UTF-8 and ignore its content type.
        /// </summary>
        public Dictionary<string, object> GetJson(string action)
        {
            string ct;
            return Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(Send("GET", action, null, out ct)));
        }

        public Dictionary<string, object> PostJson(string action, object body)
        {
            string ct;
            return Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(Send("POST", action, body, out ct)));
        }

        public Dictionary<string, object> Info() { return GetJson("info"); }

        /// <summary>Actualiza el estado de las transacciones del lote, por bloques de 300.</summary>
        public void Estados(List<QbTxnRow> rows)
        {
            // Sends at most 300 rows per request: 650 rows go out as 300, 300 and 50.
            for (int off = 0; off < rows.Count; off += 300)
            {
                var chunk = rows.GetRange(off, Math.Min(300, rows.Count - off));
                var items = new List<object>();
                foreach (var r in chunk)
                    items.Add(new Dictionary<string, object> { { "txnType", r.Type }, { "txnId", r.TxnId } });
                var resp = PostJson("estado", new Dictionary<string, object> { { "items", items } });
                var arr = resp.ContainsKey("items") ? resp["items"] as ArrayList : null;
                // Replies are matched to rows by position. Rows beyond the returned count keep
                // their previous values, and so does a whole chunk when "items" is missing.
                for (int i = 0; i < chunk.Count && arr != null && i < arr.Count; i++)
                    Apply(chunk[i], arr[i] as Dictionary<string, object>);
            }
        }

        /// <summary>
        /// Overwrites every status field, so keys missing from the reply reset them to empty, false
        /// or 0.
        /// </summary>
        public static void Apply(QbTxnRow row, Dictionary<string, object> d)
        {
            if (d == null) return;
            row.Estado = S(d, "estado");
            row.Encf = S(d, "encf");
            row.Codigo = S(d, "codigoSeguridad");
            row.Error = S(d, "error");
            row.ValorOther = S(d, "valorOther");
            // Only a real JSON true counts; a string "true" gives false.
            row.Imprimible = d.ContainsKey("imprimible") && d["imprimible"] is bool && (bool)d["imprimible"];
            row.Escrito = d.ContainsKey("escritoEnQuickBooks") && d["escritoEnQuickBooks"] is bool && (bool)d["escritoEnQuickBooks"];
            int t;
            // A missing or non-numeric ecfTipo leaves t at 0.
            int.TryParse(S(d, "ecfTipo"), out t);
            row.EcfTipo = t;
            // The email recipient comes from key "a" of the correoEnviado object and is empty when
            // that object is absent.
            var c = d.ContainsKey("correoEnviado") ? d["correoEnviado"] as Dictionary<string, object> : null;
            row.Correo = c != null ? S(c, "a") : "";
        }

        static string S(Dictionary<string, object> d, string k)
        {
            // Formats with the invariant culture, so a number such as 1.5 becomes "1.5" on any
            // machine. A missing or null key gives an empty string.
            return d.ContainsKey(k) && d[k] != null ? Convert.ToString(d[k], CultureInfo.InvariantCulture) : "";
        }

        public Dictionary<string, object> Emitir(string type, string txnId, string txnXml, string customerXml)
        {
            var body = new Dictionary<string, object> { { "txnType", type }, { "txnId", txnId }, { "txnXml", txnXml } };
            // customerXml is left out of the body when null.
            if (customerXml != null) body["customerXml"] = customerXml;
            return PostJson("emitir", body);
        }

        /// <summary>Registra en la pasarela que la factura quedó escrita en QuickBooks.</summary>
        public void MarcarEscrito(string type, string txnId, string valor)
        {
            PostJson("escrito", new Dictionary<string, object> { { "txnType", type }, { "txnId", txnId }, { "valor", valor } });
        }

        public string Pdf(QbTxnRow row, string formato)
        {
            string ct;
            byte[] bytes = Send("GET", "pdf?txnType=" + Uri.EscapeDataString(row.Type) + "&txnId=" + Uri.EscapeDataString(row.TxnId) +
                "&formato=" + formato, null, out ct);
            string dir = Path.Combine(Path.GetTempPath(), "eCF-QuickBooks");
            Directory.CreateDirectory(dir);
            // Deletes PDFs in this temp folder created more than a day ago. Files that cannot be
            // checked or removed, such as one still open, are skipped silently.
            foreach (string vieja in Directory.GetFiles(dir, "*.pdf"))       // limpieza de PDFs viejos
                try { if (File.GetCreationTime(vieja) < DateTime.Now.AddDays(-1)) File.Delete(vieja); } catch { }
            // Names the file after the e-NCF, or after the TxnId when Encf is empty, with ":" and
            // "/" replaced by "_". TxnId "12:34" with format carta at 14:05:09 gives
            // "12_34-carta-140509.pdf", so a second download of the same row and format within
            // that second overwrites the file.
            string nombre = (row.Encf != "" ? row.Encf : row.TxnId).Replace(":", "_").Replace("/", "_") + "-" + formato + "-" + DateTime.Now.ToString("HHmmss") + ".pdf";
            string path = Path.Combine(dir, nombre);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        public FacturaImpresa Impresion(QbTxnRow row)
        {
            return new FacturaImpresa(GetJson("impresion?txnType=" + Uri.EscapeDataString(row.Type) + "&txnId=" + Uri.EscapeDataString(row.TxnId)));
        }

        public void Correo(QbTxnRow row, string para)
        {
            // The recipient is passed unchanged as "para".
            PostJson("correo", new Dictionary<string, object> { { "txnType", row.Type }, { "txnId", row.TxnId }, { "para", para } });
        }
    }
}
