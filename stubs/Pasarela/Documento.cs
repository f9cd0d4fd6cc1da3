// Stand-in de la pasarela e-CF: un documento, leído del XML de QuickBooks que envía el plugin.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using QRCoder;

namespace Pasarela
{
    /// <summary>Error de la solicitud: se responde con su código HTTP y {"error": mensaje}.</summary>
    class Fallo : Exception
    {
        public int Codigo;
        public Fallo(int codigo, string m) : base(m) { Codigo = codigo; }
    }

    class Documento
    {
        // Emisor de la pasarela de pruebas.
        public const string Razon = "Comercial de Pruebas, SRL", Rnc = "131000001";
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public string TxnType, TxnId, Estado = "ERROR_VALIDACION", Error = "", Encf = "", Codigo = "", FechaFirma = "", Correo = "";
        public string FechaEmision, Comprador, RncComprador, NcfModificado = "";
        public int Tipo;
        public bool Escrito;
        public decimal Gravado, Exento, Itbis, Total;
        readonly List<Dictionary<string, object>> items = new List<Dictionary<string, object>>();

        public bool Aceptado { get { return Estado == "ACEPTADO"; } }

        /// <summary>
        /// Lee la transacción; 'error' queda en null si es válida. 'emitido' da el documento aceptado
        /// de un TxnID, de cualquier tipo (la factura que modifica una nota de crédito).
        /// </summary>
        public Documento(string type, string txnId, string txnXml, string customerXml, Func<string, Documento> emitido, out string error)
        {
            var t = Nodo(txnXml, type + "Ret");
            if (t == null) throw new Fallo(400, "txnXml no contiene el elemento " + type + "Ret.");
            var c = string.IsNullOrEmpty(customerXml) ? null : Nodo(customerXml, "CustomerRet");
            TxnType = type; TxnId = txnId;
            Comprador = Texto(c, "Name") != "" ? Texto(c, "Name") : Texto(t, "CustomerRef/FullName");
            string rnc = "";
            if (c != null)
                foreach (XmlNode x in c.SelectNodes("DataExtRet"))
                    if (Texto(x, "DataExtName").Trim().ToUpperInvariant() == "RNC") rnc = Texto(x, "DataExtValue").Trim();
            var dig = new StringBuilder();
            foreach (char ch in rnc) if (char.IsDigit(ch)) dig.Append(ch);
            RncComprador = dig.ToString();
            Tipo = type == "CreditMemo" ? 34 : rnc != "" ? 31 : 32;
            FechaEmision = Fecha(Texto(t, "TxnDate"));
            if (FechaEmision == "") FechaEmision = DateTime.Today.ToString("dd-MM-yyyy", Inv);

            // Las líneas sin artículo ni monto (solo descripción) no cuentan.
            foreach (XmlNode n in t.SelectNodes(".//" + type + "LineRet"))
            {
                string item = Texto(n, "ItemRef/FullName"), monto = Texto(n, "Amount"), imp = Texto(n, "SalesTaxCodeRef/FullName").Trim().ToUpperInvariant();
                if (item == "" && monto == "") continue;
                decimal cant = Texto(n, "Quantity") != "" ? Num(Texto(n, "Quantity")) : 1;
                decimal precio = Texto(n, "Rate") != "" ? Num(Texto(n, "Rate")) : cant != 0 ? Num(monto) / cant : Num(monto);
                decimal m = monto != "" ? Num(monto) : Math.Round(cant * precio, 2);
                if (imp == "E" || imp == "NON") Exento += m; else Gravado += m;
                items.Add(new Dictionary<string, object> { { "nombre", Texto(n, "Desc") != "" ? Texto(n, "Desc") : item },
                    { "unidad", Texto(n, "UnitOfMeasure") }, { "cantidad", cant }, { "precio", precio }, { "monto", m } });
            }
            Itbis = Num(Texto(t, "SalesTaxTotal"));
            Total = Gravado + Exento + Itbis;

            error = null;
            if (rnc != "" && RncComprador.Length != 9 && RncComprador.Length != 11)
                error = "RNC o cédula del cliente no válido (" + rnc + "): debe tener 9 u 11 dígitos.";
            else if (items.Count == 0)
                error = "La transacción no tiene líneas.";
            else if (Tipo == 34)
            {
                // La factura modificada: una transacción vinculada ya emitida, o el e-NCF escrito.
                string vinculada = "";
                foreach (XmlNode n in t.SelectNodes("LinkedTxn/TxnID"))
                {
                    var o = emitido(vinculada = n.InnerText);
                    if (o != null) { NcfModificado = o.Encf; break; }
                }
                if (NcfModificado == "") NcfModificado = Texto(t, "NcfModificado").Trim().ToUpperInvariant();
                if (NcfModificado == "")
                    error = vinculada != "" ? "La factura vinculada (TxnID " + vinculada + ") no tiene e-CF emitido: emítala antes que la nota de crédito."
                        : "La nota de crédito no indica la factura que modifica (e-NCF modificado).";
            }
            Error = error ?? "";
        }

        /// <summary>Acepta el documento con el número de su secuencia; el código de seguridad sale de un hash.</summary>
        public void Aceptar(long secuencia)
        {
            Encf = "E" + Tipo + secuencia.ToString("D10", Inv);
            FechaFirma = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss", Inv);
            string huella = string.Join("|", TxnType, TxnId, Encf, Rnc, RncComprador, FechaEmision, Total.ToString("0.00", Inv), FechaFirma);
            using (var sha = SHA256.Create())
                Codigo = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(huella))).Replace("-", "").Substring(0, 6);
            Estado = "ACEPTADO";
        }

        /// <summary>Campos de estado: cada item de "estado" y el "documento" de emitir.</summary>
        public Dictionary<string, object> Campos()
        {
            var c = new Dictionary<string, object>
            {
                { "estado", Estado }, { "encf", Encf }, { "codigoSeguridad", Codigo },
                { "error", Error }, { "valorOther", Aceptado ? Encf : "" }, { "imprimible", Aceptado },
                { "escritoEnQuickBooks", Escrito }, { "ecfTipo", Tipo }
            };
            if (Correo != "") c["correoEnviado"] = new Dictionary<string, object> { { "a", Correo } };
            return c;
        }

        /// <summary>Datos de la factura impresa, con el QR de la consulta en la DGII.</summary>
        public Dictionary<string, object> Impresion()
        {
            string url = "https://ecf.dgii.gov.do/testecf/ConsultaTimbre?RncEmisor=" + Rnc + "&RncComprador=" + RncComprador +
                "&ENCF=" + Encf + "&FechaEmision=" + FechaEmision + "&MontoTotal=" + Total.ToString("0.00", Inv) +
                "&FechaFirma=" + Uri.EscapeDataString(FechaFirma) + "&CodigoSeguridad=" + Codigo;
            var d = new Dictionary<string, object>
            {
                { "simulado", true }, { "nombreComercial", "Comercial de Pruebas" }, { "razonEmisor", Razon }, { "rncEmisor", Rnc },
                { "direccionEmisor", "Av. 27 de Febrero 100, Santo Domingo" }, { "sucursal", "Principal" },
                { "tipoNombre", Tipo == 31 ? "Factura de Crédito Fiscal Electrónica" : Tipo == 34 ? "Nota de Crédito Electrónica" : "Factura de Consumo Electrónica" },
                { "encf", Encf }, { "fechaEmision", FechaEmision },
                { "vencimientoSecuencia", Tipo == 31 ? "31-12-" + (DateTime.Today.Year + 1) : "" },
                { "razonComprador", Comprador }, { "rncComprador", RncComprador }, { "ncfModificado", NcfModificado },
                { "montoGravado", Gravado }, { "montoExento", Exento }, { "itbis", Itbis },
                { "montoTotal", Total }, { "codigoSeguridad", Codigo }, { "fechaFirma", FechaFirma }, { "items", items }
            };
            // Módulos del QR fila por fila ('1' oscuro), sin la zona de silencio.
            using (var gen = new QRCodeGenerator())
            using (var qr = gen.CreateQrCode(url, QRCodeGenerator.ECCLevel.M))
            {
                int n = 17 + 4 * qr.Version, borde = (qr.ModuleMatrix.Count - n) / 2;
                var sb = new StringBuilder(n * n);
                for (int r = 0; r < n; r++)
                    for (int c = 0; c < n; c++) sb.Append(qr.ModuleMatrix[r + borde][c + borde] ? '1' : '0');
                d["qrSize"] = n;
                d["qrBits"] = sb.ToString();
            }
            return d;
        }

        /// <summary>Primer elemento con ese nombre en el fragmento, que puede traer otros elementos.</summary>
        static XmlNode Nodo(string xml, string nombre)
        {
            var doc = new XmlDocument();
            try { doc.LoadXml("<r>" + xml + "</r>"); }
            catch (XmlException e) { throw new Fallo(400, "XML no válido: " + e.Message); }
            return doc.SelectSingleNode("//" + nombre);
        }

        static string Texto(XmlNode n, string ruta)
        {
            var x = n == null ? null : n.SelectSingleNode(ruta);
            return x != null ? x.InnerText : "";
        }

        static decimal Num(string s)
        {
            decimal d;
            return decimal.TryParse(s, NumberStyles.Number, Inv, out d) ? d : 0m;
        }

        // yyyy-MM-dd (QuickBooks) a dd-MM-yyyy; otro texto queda igual.
        static string Fecha(string s)
        {
            DateTime f;
            return DateTime.TryParseExact(s, "yyyy-MM-dd", Inv, DateTimeStyles.None, out f) ? f.ToString("dd-MM-yyyy", Inv) : s;
        }
    }
}
