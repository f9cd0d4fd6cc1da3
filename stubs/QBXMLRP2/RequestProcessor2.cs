// Stand-in for the QBXMLRP2 COM request processor of the QuickBooks SDK (Interop.QBXMLRP2).
// It answers QBXML requests from a company XML file named by the QBXMLRP2_COMPANY variable:
// queries (*QueryRq), adds (*AddRq) and modifies (*ModRq) of the Ret elements it holds.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;

namespace QBXMLRP2Lib
{
    public enum QBXMLRPConnectionType { localQBD = 1 }
    public enum QBFileMode { qbFileOpenDoNotCare = 2 }

    public class RequestProcessor2
    {
        const int Fail = unchecked((int)0x80004005);
        static readonly string[] TxnTypes = { "Invoice", "SalesReceipt", "CreditMemo" };

        readonly string path;
        bool connected;
        string ticket;

        public RequestProcessor2()
        {
            path = Environment.GetEnvironmentVariable("QBXMLRP2_COMPANY");
            // Without a company file the class behaves as if the SDK were not installed.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                throw new COMException("Class not registered (no QBXMLRP2_COMPANY file)", unchecked((int)0x80040154));
        }

        /// <summary>
        /// Only a flag is set here, and appID, appName and connType are ignored. The SDK's
        /// OpenConnection2 actually connects to QuickBooks and throws when it cannot reach it.
        /// </summary>
        public void OpenConnection2(string appID, string appName, QBXMLRPConnectionType connType) { connected = true; }

        /// <summary>
        /// Both qbFileName and reqFileMode are ignored, and the session always uses the file named
        /// by QBXMLRP2_COMPANY. The SDK instead opens the company file that is named, or the one
        /// already open in QuickBooks when the name is empty.
        /// </summary>
        public string BeginSession(string qbFileName, QBFileMode reqFileMode)
        {
            if (!connected) throw new COMException("The connection has not been opened.", Fail);
            if (!File.Exists(path)) throw new COMException("Could not open the company file " + path, Fail);
            ticket = Guid.NewGuid().ToString("B");
            return ticket;
        }

        public void EndSession(string ticket) { if (ticket == this.ticket) this.ticket = null; }

        public void CloseConnection() { connected = false; ticket = null; }

        public string ProcessRequest(string ticket, string inputRequest)
        {
            if (!connected || this.ticket == null || ticket != this.ticket)
                throw new COMException("Invalid ticket or no open session.", Fail);
            var rq = new XmlDocument();
            try { rq.LoadXml(inputRequest); }
            catch (XmlException e) { throw new COMException("Error parsing the provided XML text stream: " + e.Message, Fail); }
            var msgs = rq.SelectSingleNode("QBXML/QBXMLMsgsRq") as XmlElement;
            if (msgs == null) throw new COMException("The request has no QBXML/QBXMLMsgsRq element.", Fail);

            // The company is read for every request, so edits to the file show at once.
            var co = new XmlDocument();
            co.Load(path);
            var outDoc = new XmlDocument();
            var rsRoot = outDoc.AppendChild(outDoc.CreateElement("QBXML")).AppendChild(outDoc.CreateElement("QBXMLMsgsRs"));
            bool changed = false;
            // Every request element is processed whatever the onError attribute of QBXMLMsgsRq
            // says. QuickBooks stops at the first failing request when that attribute is
            // stopOnError.
            foreach (XmlElement r in msgs.ChildNodes.OfType<XmlElement>())
            {
                var rs = outDoc.CreateElement(r.Name.EndsWith("Rq") ? r.Name.Substring(0, r.Name.Length - 2) + "Rs" : r.Name + "Rs");
                rsRoot.AppendChild(rs);
                if (r.Name.EndsWith("QueryRq")) Query(co, r, rs);
                else if (r.Name.EndsWith("AddRq")) changed |= Add(co, r, rs);
                else if (r.Name.EndsWith("ModRq")) changed |= Mod(co, r, rs);
                else Status(rs, 3, "Error", "The request " + r.Name + " is not supported.");
            }
            if (changed) Save(co);
            return "<?xml version=\"1.0\" ?>" + outDoc.DocumentElement.OuterXml;
        }

        // --- Requests ---

        static void Query(XmlDocument co, XmlElement rq, XmlElement rs)
        {
            string type = rq.Name.Substring(0, rq.Name.Length - "QueryRq".Length);
            var txnIds = Values(rq, "TxnID");
            var listIds = Values(rq, "ListID");
            // Only TxnID, ListID, the TxnDate range, IncludeLineItems, IncludeLinkedTxns and
            // OwnerID are read from a query. Other filters that QuickBooks applies, such as
            // MaxReturned, entity or modified-date filters and iterators, are ignored here, so a
            // query can return more records than QuickBooks would.
            string from = Value(rq, "TxnDateRangeFilter/FromTxnDate"), to = Value(rq, "TxnDateRangeFilter/ToTxnDate");
            bool lines = Value(rq, "IncludeLineItems") == "true", linked = Value(rq, "IncludeLinkedTxns") == "true";
            var owners = Values(rq, "OwnerID");
            int n = 0;
            foreach (XmlElement ret in Rets(co, type))
            {
                if (txnIds.Count > 0 && !txnIds.Contains(Value(ret, "TxnID"))) continue;
                if (listIds.Count > 0 && !listIds.Contains(Value(ret, "ListID"))) continue;
                string date = Value(ret, "TxnDate");
                if (from != null && string.CompareOrdinal(date ?? "", from) < 0) continue;
                if (to != null && string.CompareOrdinal(date ?? "", to) > 0) continue;
                var copy = (XmlElement)rs.OwnerDocument.ImportNode(ret, true);
                foreach (var c in copy.ChildNodes.OfType<XmlElement>().ToList())
                {
                    bool keep = c.Name.EndsWith("LineRet") ? lines
                        : c.Name == "LinkedTxn" ? linked
                        : c.Name == "DataExtRet" ? owners.Contains(Value(c, "OwnerID") ?? "") : true;
                    if (!keep) copy.RemoveChild(c);
                }
                rs.AppendChild(copy);
                n++;
            }
            if (n == 0) Status(rs, 1, "Info", "A query request did not find a matching object in QuickBooks");
            else Status(rs, 0, "Info", "Status OK");
        }

        static bool Add(XmlDocument co, XmlElement rq, XmlElement rs)
        {
            string type = rq.Name.Substring(0, rq.Name.Length - "AddRq".Length);
            var add = rq[type + "Add"];
            if (add == null) { Status(rs, 3, "Error", "The request has no " + type + "Add element."); return false; }
            // Names are unique within a list, without regard to case (DataExtDef: per DataExtName).
            string key = type == "DataExtDef" ? "DataExtName" : "Name";
            string name = Value(add, key);
            if (name != null && Rets(co, type).Any(x => string.Equals(Value(x, key), name, StringComparison.OrdinalIgnoreCase)))
            {
                Status(rs, 3100, "Error", "The name \"" + name + "\" of the list element is already in use.");
                return false;
            }
            var ret = co.CreateElement(type + "Ret");
            if (type == "DataExtDef") Child(ret, "DataExtID", (Rets(co, type).Count() + 1).ToString());
            else
            {
                bool txn = TxnTypes.Contains(type);
                Child(ret, txn ? "TxnID" : "ListID", NewId(co, txn ? "TxnID" : "ListID", txn ? 1 : 0x80000001L));
                Child(ret, "EditSequence", NextSequence(null));
            }
            foreach (XmlElement c in add.ChildNodes.OfType<XmlElement>()) ret.AppendChild(co.ImportNode(c, true));
            var last = Rets(co, type).LastOrDefault();
            if (last != null) co.DocumentElement.InsertAfter(ret, last);
            else co.DocumentElement.AppendChild(ret);
            rs.AppendChild(rs.OwnerDocument.ImportNode(ret, true));
            Status(rs, 0, "Info", "Status OK");
            return true;
        }

        static bool Mod(XmlDocument co, XmlElement rq, XmlElement rs)
        {
            string type = rq.Name.Substring(0, rq.Name.Length - "ModRq".Length);
            var mod = rq[type + "Mod"];
            if (mod == null) { Status(rs, 3, "Error", "The request has no " + type + "Mod element."); return false; }
            string idName = mod["TxnID"] != null ? "TxnID" : "ListID";
            string id = Value(mod, idName);
            var ret = Rets(co, type).FirstOrDefault(x => id != null && Value(x, idName) == id);
            if (ret == null)
            {
                Status(rs, 3120, "Error", "Object \"" + id + "\" specified in the request cannot be found.");
                return false;
            }
            string seq = Value(mod, "EditSequence");
            if (seq != Value(ret, "EditSequence"))
            {
                Status(rs, 3200, "Error", "The provided edit sequence \"" + seq + "\" is out-of-date.");
                return false;
            }
            var sets = mod.ChildNodes.OfType<XmlElement>().Where(c => c.Name != idName && c.Name != "EditSequence").ToList();
            foreach (XmlElement c in sets)
            {
                var copy = co.ImportNode(c, true);
                // A field of the Mod element is matched only by its element name, and only the
                // first child with that name is replaced. Line-modify elements are therefore
                // stored as sent, next to the existing LineRet elements, rather than being merged
                // into those lines the way QuickBooks updates them.
                var old = ret[c.Name];
                if (old != null) { ret.ReplaceChild(copy, old); continue; }
                // New fields go before the links, lines and custom fields, as in QuickBooks.
                var tail = ret.ChildNodes.OfType<XmlElement>().FirstOrDefault(x =>
                    x.Name == "LinkedTxn" || x.Name.EndsWith("LineRet") || x.Name == "DataExtRet");
                if (tail != null) ret.InsertBefore(copy, tail);
                else ret.AppendChild(copy);
            }
            Set(ret, "EditSequence", NextSequence(seq));
            rs.AppendChild(rs.OwnerDocument.ImportNode(ret, true));
            Status(rs, 0, "Info", "Status OK");
            return true;
        }

        // --- Helpers ---

        static IEnumerable<XmlElement> Rets(XmlDocument co, string type)
        {
            return co.DocumentElement.ChildNodes.OfType<XmlElement>().Where(x => x.Name == type + "Ret");
        }

        static string Value(XmlNode n, string xpath)
        {
            var v = n.SelectSingleNode(xpath);
            return v == null ? null : v.InnerText.Trim();
        }

        static List<string> Values(XmlElement n, string name)
        {
            return n.ChildNodes.OfType<XmlElement>().Where(x => x.Name == name).Select(x => x.InnerText.Trim()).ToList();
        }

        static void Status(XmlElement rs, int code, string severity, string message)
        {
            rs.SetAttribute("statusCode", code.ToString());
            rs.SetAttribute("statusSeverity", severity);
            rs.SetAttribute("statusMessage", message);
        }

        static void Child(XmlElement parent, string name, string text)
        {
            parent.AppendChild(parent.OwnerDocument.CreateElement(name)).InnerText = text;
        }

        static void Set(XmlElement parent, string name, string text)
        {
            if (parent[name] != null) parent[name].InnerText = text;
            else Child(parent, name, text);
        }

        // IDs look like QuickBooks ones: a hex counter, a dash and the creation time.
        static string NewId(XmlDocument co, string element, long min)
        {
            long max = min - 1;
            foreach (XmlNode n in co.GetElementsByTagName(element))
            {
                long v;
                string head = n.InnerText.Split('-')[0];
                if (long.TryParse(head, System.Globalization.NumberStyles.HexNumber, null, out v) && v > max) max = v;
            }
            return (max + 1).ToString("X") + "-" + UnixNow();
        }

        // The edit sequence is the time of the change, always greater than the previous one.
        static string NextSequence(string old)
        {
            long prev;
            long now = UnixNow();
            if (old != null && long.TryParse(old, out prev) && prev >= now) now = prev + 1;
            return now.ToString();
        }

        static long UnixNow()
        {
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        void Save(XmlDocument co)
        {
            var s = new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) };
            using (var w = XmlWriter.Create(path, s)) co.Save(w);
        }
    }
}
