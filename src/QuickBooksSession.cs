using System;
using System.Xml;
using QBXMLRP2Lib;

namespace EcfQuickBooks
{
    public class QbException : Exception
    {
        public QbException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>Respuesta de QuickBooks a una solicitud: su elemento ...Rs y su estado.</summary>
    public class QbResult
    {
        public XmlElement Rs;
        public int StatusCode;
        public string StatusMessage = "";
        public bool Ok { get { return StatusCode == 0; } }
        // 3100: el nombre ya está en uso en la lista.
        public bool AlreadyExists { get { return StatusCode == 3100; } }
        // Los elementos ...Ret de la respuesta, tal como se envían a la pasarela.
        public string RawXml { get { return Rs.InnerXml; } }
    }

    /// <summary>Sesión QBXML con la compañía abierta en QuickBooks, por el procesador del SDK.</summary>
    public class QuickBooksSession : IDisposable
    {
        RequestProcessor2 rp;
        string ticket;

        public void Open()
        {
            try
            {
                rp = new RequestProcessor2();
                rp.OpenConnection2("", "e-CF para QuickBooks", QBXMLRPConnectionType.localQBD);
                ticket = rp.BeginSession("", QBFileMode.qbFileOpenDoNotCare);
            }
            catch (Exception e)
            {
                Dispose();
                throw new QbException("No se pudo conectar con QuickBooks: " + e.Message, e);
            }
        }

        /// <summary>Envía un elemento de solicitud (p. ej. &lt;PreferencesQueryRq/&gt;) y devuelve su respuesta.</summary>
        public QbResult Request(string rq)
        {
            string xml = "<?xml version=\"1.0\" encoding=\"utf-8\"?><?qbxml version=\"13.0\"?><QBXML><QBXMLMsgsRq onError=\"continueOnError\">"
                + rq + "</QBXMLMsgsRq></QBXML>";
            var doc = new XmlDocument();
            try { doc.LoadXml(rp.ProcessRequest(ticket, xml)); }
            catch (Exception e) { throw new QbException("QuickBooks: " + e.Message, e); }
            var rs = (XmlElement)doc.SelectSingleNode("QBXML/QBXMLMsgsRs/*");
            int code;
            int.TryParse(rs.GetAttribute("statusCode"), out code);
            return new QbResult { Rs = rs, StatusCode = code, StatusMessage = rs.GetAttribute("statusMessage") };
        }

        public void Dispose()
        {
            if (rp == null) return;
            try
            {
                if (ticket != null) rp.EndSession(ticket);
                rp.CloseConnection();
            }
            catch { /* QuickBooks ya cerró la sesión */ }
            rp = null; ticket = null;
        }

        public static string Esc(string s)
        {
            return (s ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;");
        }
    }
}
