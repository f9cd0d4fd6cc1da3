// Stand-in (esqueleto) del procesador de solicitudes QBXMLRP2 del SDK de QuickBooks.
using System;
using System.Runtime.InteropServices;

namespace QBXMLRP2Lib
{
    public enum QBXMLRPConnectionType { localQBD = 1 }
    public enum QBFileMode { qbFileOpenDoNotCare = 2 }

    public class RequestProcessor2
    {
        public RequestProcessor2() { throw new COMException("Clase no registrada", unchecked((int)0x80040154)); }
        public void OpenConnection2(string appID, string appName, QBXMLRPConnectionType connType) { }
        public string BeginSession(string qbFileName, QBFileMode reqFileMode) { return ""; }
        public string ProcessRequest(string ticket, string inputRequest) { return ""; }
        public void EndSession(string ticket) { }
        public void CloseConnection() { }
    }
}
