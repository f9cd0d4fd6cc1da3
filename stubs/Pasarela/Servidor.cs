// Stand-in de la pasarela e-CF (modo sandbox): HTTP en 127.0.0.1 y documentos en memoria.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Pasarela
{
    public class Servidor : IDisposable
    {
        const string Ruta = "/api/public/quickbooks/plugin/";
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 50 * 1024 * 1024 };
        readonly int puerto;
        readonly string usuario, clave;
        readonly HttpListener http = new HttpListener();
        // Documentos por "txnType|txnId", y el último número de cada tipo de e-CF.
        readonly Dictionary<string, Documento> docs = new Dictionary<string, Documento>();
        readonly Dictionary<int, long> secuencias = new Dictionary<int, long>();

        public Servidor(int puerto, string usuario, string clave) { this.puerto = puerto; this.usuario = usuario; this.clave = clave; }

        string Direccion { get { return "http://127.0.0.1:" + puerto + "/"; } }

        public void Iniciar()
        {
            http.Prefixes.Add(Direccion);
            http.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext c;
                    try { c = http.GetContext(); }
                    catch { return; }   // detenido
                    ThreadPool.QueueUserWorkItem(o => Atender(c));
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            try { http.Close(); } catch (ObjectDisposedException) { }
        }

        static void Main(string[] args)
        {
            if (args.Length < 3) { Console.WriteLine("Uso: Pasarela.exe <puerto> <usuario> <clave>"); Environment.Exit(2); }
            var s = new Servidor(int.Parse(args[0]), args[1], args[2]);
            s.Iniciar();
            Console.WriteLine("Pasarela e-CF de pruebas en " + s.Direccion);
            Thread.Sleep(Timeout.Infinite);
        }

        void Atender(HttpListenerContext c)
        {
            var q = c.Request;
            string accion = q.Url.AbsolutePath, nota = "";
            object json = null;
            byte[] pdf = null;
            int codigo = 200;
            try
            {
                if (accion.StartsWith(Ruta)) accion = accion.Substring(Ruta.Length);
                string h = q.Headers["Authorization"] ?? "", cred = null;
                try { if (h.StartsWith("Basic ")) cred = Encoding.UTF8.GetString(Convert.FromBase64String(h.Substring(6).Trim())); }
                catch (FormatException) { }
                if (cred != usuario + ":" + clave) throw new Fallo(401, "Usuario o clave de la pasarela incorrectos.");
                Dictionary<string, object> b = null;
                if (q.HttpMethod == "POST")
                {
                    try { using (var r = new StreamReader(q.InputStream, Encoding.UTF8)) b = Json.Deserialize<Dictionary<string, object>>(r.ReadToEnd()); }
                    catch (ArgumentException) { }
                    if (b == null) throw new Fallo(400, "El cuerpo no es un objeto JSON.");
                }
                lock (docs) json = Despachar(q.HttpMethod + " " + accion, q.QueryString, b, out pdf, out nota);
            }
            catch (Fallo f) { codigo = f.Codigo; json = Err(f.Message); nota = f.Message; }
            catch (Exception e) { codigo = 500; json = Err(e.Message); nota = e.ToString(); }
            try
            {
                byte[] datos = pdf ?? Encoding.UTF8.GetBytes(Json.Serialize(json));
                c.Response.StatusCode = codigo;
                c.Response.ContentType = pdf != null ? "application/pdf" : "application/json; charset=utf-8";
                c.Response.ContentLength64 = datos.Length;
                c.Response.OutputStream.Write(datos, 0, datos.Length);
                c.Response.Close();
            }
            catch (Exception e) { nota += " (sin respuesta: " + e.Message + ")"; }
            Console.WriteLine("{0:HH:mm:ss} {1} {2} {3} {4}", DateTime.Now, q.HttpMethod, accion, codigo, nota);
        }

        static Dictionary<string, object> Err(string m) { return new Dictionary<string, object> { { "error", m } }; }

        static string Txt(Dictionary<string, object> d, string k)
        {
            return d.ContainsKey(k) && d[k] != null ? Convert.ToString(d[k], System.Globalization.CultureInfo.InvariantCulture) : "";
        }

        object Despachar(string ruta, NameValueCollection q, Dictionary<string, object> b, out byte[] pdf, out string nota)
        {
            pdf = null; nota = "";
            Documento d;
            switch (ruta)
            {
                case "GET info":
                    return new Dictionary<string, object> { { "empresa", Documento.Razon }, { "rnc", Documento.Rnc }, { "modo", "sandbox" }, { "ambiente", "TesteCF" } };
                case "POST estado":
                    var items = new List<object>();
                    var pedidos = b.ContainsKey("items") ? b["items"] as ArrayList : null;
                    if (pedidos == null) throw new Fallo(400, "Falta la lista items.");
                    foreach (var o in pedidos)
                    {
                        var p = o as Dictionary<string, object>;
                        items.Add(p != null && docs.TryGetValue(Txt(p, "txnType") + "|" + Txt(p, "txnId"), out d) ? d.Campos()
                            : new Dictionary<string, object> { { "estado", "SIN_EMITIR" } });
                    }
                    nota = items.Count + " transacciones";
                    return new Dictionary<string, object> { { "items", items } };
                case "POST emitir":
                    return Emitir(Txt(b, "txnType"), Txt(b, "txnId"), b, out nota);
                case "POST escrito":
                    d = Buscar(Txt(b, "txnType"), Txt(b, "txnId"), false);
                    d.Escrito = true;
                    nota = d.Encf + " escrito en QuickBooks: " + Txt(b, "valor");
                    return new Dictionary<string, object> { { "ok", true }, { "documento", d.Campos() } };
                case "GET impresion":
                    d = Buscar(q["txnType"], q["txnId"], true);
                    nota = d.Encf;
                    return d.Impresion();
                case "GET pdf":
                    d = Buscar(q["txnType"], q["txnId"], true);
                    pdf = Pdf.Crear(d.Impresion(), q["formato"] == "80mm");
                    nota = d.Encf + " " + (q["formato"] == "80mm" ? "80mm" : "carta") + ", " + pdf.Length + " bytes";
                    return null;
                case "POST correo":
                    string para = Txt(b, "para").Trim();
                    if (para.IndexOf('@') <= 0) throw new Fallo(400, "Dirección de correo no válida: \"" + para + "\".");
                    d = Buscar(Txt(b, "txnType"), Txt(b, "txnId"), true);
                    d.Correo = para;
                    nota = d.Encf + " enviado a " + para + " (simulado: no sale correo)";
                    return new Dictionary<string, object> { { "ok", true }, { "documento", d.Campos() } };
            }
            throw new Fallo(404, "Ruta desconocida: " + ruta);
        }

        object Emitir(string type, string id, Dictionary<string, object> b, out string nota)
        {
            if (type != "Invoice" && type != "SalesReceipt" && type != "CreditMemo") throw new Fallo(400, "txnType no válido: \"" + type + "\".");
            if (id == "") throw new Fallo(400, "Falta txnId.");
            Documento d;
            string error, resultado = "already";
            nota = type + " " + id + " ";
            if (docs.TryGetValue(type + "|" + id, out d) && d.Aceptado) nota += "ya emitido ";
            else
            {
                // Nuevo, o rechazado antes: se evalúa otra vez.
                d = new Documento(type, id, Txt(b, "txnXml"), Txt(b, "customerXml"), Emitido, out error);
                docs[type + "|" + id] = d;
                resultado = error == null ? "emitted" : "rejected";
                if (error == null)
                {
                    long n;
                    secuencias.TryGetValue(d.Tipo, out n);
                    d.Aceptar(secuencias[d.Tipo] = n + 1);
                }
            }
            nota += d.Aceptado ? d.Encf + " " + d.Codigo : "rechazado: " + d.Error;
            return new Dictionary<string, object> { { "resultado", resultado },
                { "mensaje", d.Aceptado ? "e-CF aceptado: " + d.Encf : d.Error }, { "documento", d.Campos() } };
        }

        // El documento aceptado de un TxnID, de cualquier tipo.
        Documento Emitido(string txnId)
        {
            foreach (var d in docs.Values) if (d.TxnId == txnId && d.Aceptado) return d;
            return null;
        }

        Documento Buscar(string type, string id, bool aceptado)
        {
            Documento d;
            if (!docs.TryGetValue(type + "|" + id, out d)) throw new Fallo(404, "La pasarela no conoce la transacción " + type + " " + id + ".");
            if (aceptado && !d.Aceptado) throw new Fallo(409, "La transacción " + type + " " + id + " no tiene e-CF aceptado (" + d.Estado + ").");
            return d;
        }
    }
}
