/*
 * Keeps transactions and customers imported from files in one XML store under the configuration
 * folder, loaded and saved whole with XmlSerializer. Load returns an empty store only when the
 * file or its folder is missing. Merge folds a new import into the loaded lists, and Save writes
 * the result back through a temporary file. Cliente and Txn look up a customer by name and a
 * transaction by type and id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace EcfQuickBooks
{
    /// <summary>
    /// Transacciones y clientes importados desde archivo, guardados en el
    /// almacén local del add-in.
    /// </summary>
    public class ArchLinea
    {
        public decimal Qty, Rate, Amount;
        public string Item = "", Desc = "", TaxCode = "";
    }

    public class ArchTxn
    {
        public decimal Total, TaxTotal;
        public string Type = "", TxnId = "", RefNumber = "", TxnDate = "", Customer = "",
            Terms = "", DueDate = "", Memo = "", PoNumber = "", ArchivoOrigen = "", Problema = "";
        // Referencia para notas: la transacción a la que remite, o el NCF modificado y su fecha.
        public string LinkedTxnId = "", NcfModificado = "", FechaNcfModificado = "";
        /// <summary>
        /// Starts as an empty list rather than null.
        /// </summary>
        public List<ArchLinea> Lineas = new List<ArchLinea>();
    }

    public class ArchCliente
    {
        public string Nombre = "", Rnc = "", Correo = "";
    }

    public class ArchivoStore
    {
        public List<ArchTxn> Txns = new List<ArchTxn>();
        public List<ArchCliente> Clientes = new List<ArchCliente>();

        /// <summary>
        /// The store sits next to config.xml in Config.Folder.
        /// </summary>
        static string FilePath { get { return Path.Combine(Config.Folder, "archivo-quickbooks.xml"); } }

        public static ArchivoStore Load()
        {
            try
            {
                using (var f = File.OpenRead(FilePath))
                    return (ArchivoStore)new XmlSerializer(typeof(ArchivoStore)).Deserialize(f);
            }
            // Only a missing store is empty. One that can't be read or parsed throws, so that no
            // Save replaces it.
            catch (FileNotFoundException) { return new ArchivoStore(); }
            catch (DirectoryNotFoundException) { return new ArchivoStore(); }
        }

        /// <summary>
        /// Serializes the whole store into a .tmp file before touching the live one, so an
        /// exception during serialization leaves the previous store in place. File.Create
        /// overwrites any .tmp left from an earlier run.
        /// </summary>
        public void Save()
        {
            Directory.CreateDirectory(Config.Folder);
            string tmp = FilePath + ".tmp";
            using (var f = File.Create(tmp))
                new XmlSerializer(typeof(ArchivoStore)).Serialize(f, this);
            // File.Move throws when the target exists, so the old store is deleted just before the
            // move.
            if (File.Exists(FilePath)) File.Delete(FilePath);
            File.Move(tmp, FilePath);
        }

        public ArchCliente Cliente(string nombre)
        {
            // A null or empty name finds nothing.
            if (String.IsNullOrEmpty(nombre)) return null;
            var c = Clientes.FirstOrDefault(x => String.Equals(x.Nombre, nombre, StringComparison.OrdinalIgnoreCase));
            // Matching ignores case. When the full name is not stored, only the part before the
            // first colon is tried, and only once: "A:B:C" falls back to "A", whose lookup has no
            // colon and ends there.
            if (c == null && nombre.Contains(":"))
                return Cliente(nombre.Split(':')[0]);   // "Padre:Hijo" → se busca el padre
            return c;
        }

        public ArchTxn Txn(string type, string txnId)
        {
            // Type and TxnId must both match exactly, case included, and the first such entry is
            // returned.
            return Txns.FirstOrDefault(t => t.Type == type && t.TxnId == txnId);
        }

        /// <summary>Mezcla lo importado (gana lo nuevo; conserva enlaces y referencias ya escritos).</summary>
        public void Merge(List<ArchTxn> txns, List<ArchCliente> clientes)
        {
            foreach (var t in txns)
            {
                // A transaction repeated within the same import replaces the copy added for it a
                // moment earlier.
                var prev = Txn(t.Type, t.TxnId);
                if (prev != null)
                {
                    if (t.LinkedTxnId == "") t.LinkedTxnId = prev.LinkedTxnId;
                    // The modified NCF and its date move together. An import with NcfModificado
                    // empty takes both from the earlier copy, even if it carried its own date.
                    if (t.NcfModificado == "") { t.NcfModificado = prev.NcfModificado; t.FechaNcfModificado = prev.FechaNcfModificado; }
                    Txns.Remove(prev);
                }
                // Replaced transactions are appended, so an updated one moves to the end of the
                // list.
                Txns.Add(t);
            }
            foreach (var c in clientes)
            {
                // Customers match by name, ignoring case. An existing one keeps its name and only
                // takes non-empty RNC and email values, so an import cannot blank them. A name
                // repeated within one import merges into the copy added first.
                var prev = Clientes.FirstOrDefault(x => String.Equals(x.Nombre, c.Nombre, StringComparison.OrdinalIgnoreCase));
                if (prev == null) Clientes.Add(c);
                else
                {
                    if (c.Rnc != "") prev.Rnc = c.Rnc;
                    if (c.Correo != "") prev.Correo = c.Correo;
                }
            }
        }
    }
}
