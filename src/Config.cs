/*
 * Holds the add-in settings and reads and writes them as config.xml in the user's roaming
 * application data folder. The gateway password reaches disk only in protected form. Clave
 * protects or unprotects through ProtectedData for the current Windows user and is excluded from
 * the XML, so only ClaveProtegida is stored. Load falls back to defaults on any error, and
 * Completa tells whether a user and a readable password are both present.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;

namespace EcfQuickBooks
{
    /// <summary>
    /// Configuración del add-in, guardada como XML en la carpeta del usuario.
    /// La clave se guarda protegida con DPAPI para el usuario actual.
    /// </summary>
    public class Config
    {
        public bool ModoArchivo;
        public string Servidor = "https://pasarela.example";
        public string Usuario = "";
        public string ClaveProtegida = "";
        public string ImpresoraCarta = "";
        public string Impresora80mm = "";
        public string FormatoPredeterminado = "carta";
        public bool EscribirEnQuickBooks = true;
        public bool PreguntarImprimirAlEmitir = true;

        /// <summary>
        /// Not serialized. It reads and writes ClaveProtegida as base64 of DPAPI-protected UTF-8
        /// bytes.
        /// </summary>
        [XmlIgnore]
        public string Clave
        {
            get
            {
                if (string.IsNullOrEmpty(ClaveProtegida)) return "";
                // Any failure, such as bad base64 or data protected under another Windows user,
                // yields an empty password instead of an exception.
                try
                {
                    byte[] b = ProtectedData.Unprotect(Convert.FromBase64String(ClaveProtegida), null, DataProtectionScope.CurrentUser);
                    return Encoding.UTF8.GetString(b);
                }
                catch { return ""; }
            }
            set
            {
                // An empty value clears the stored form instead of protecting an empty string.
                ClaveProtegida = string.IsNullOrEmpty(value)
                    ? ""
                    : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser));
            }
        }

        public static string Folder
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "eCF-QuickBooks");
            }
        }

        static string FilePath { get { return Path.Combine(Folder, "config.xml"); } }

        /// <summary>
        /// Any error, whether a missing or an unreadable file, gives default settings. A later Save
        /// then overwrites the file.
        /// </summary>
        public static Config Load()
        {
            try
            {
                using (var f = File.OpenRead(FilePath))
                    return (Config)new XmlSerializer(typeof(Config)).Deserialize(f);
            }
            catch { return new Config(); }
        }

        public void Save()
        {
            Directory.CreateDirectory(Folder);
            // Writes straight over config.xml without a temporary copy.
            using (var f = File.Create(FilePath))
                new XmlSerializer(typeof(Config)).Serialize(f, this);
        }

        /// <summary>
        /// Uses the unprotected Clave, so settings whose password cannot be unprotected for this
        /// user count as incomplete.
        /// </summary>
        public bool Completa { get { return Usuario != "" && Clave != ""; } }
    }
}
