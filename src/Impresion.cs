using System;
using System.Diagnostics;

namespace EcfQuickBooks
{
    // Impresion del PDF con el visor asociado: "printto" cuando se nombra una
    // impresora y "print" para la predeterminada.
    public static class Impresion
    {
        public static void Imprimir(string pdf, string impresora)
        {
            try
            {
                // Starting the file through the shell lets its associated viewer handle the print
                // verbs.
                var psi = new ProcessStartInfo(pdf)
                {
                    UseShellExecute = true,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                // "printto" takes the printer name as its argument.
                if (!string.IsNullOrEmpty(impresora))
                {
                    // Las comillas del nombre delimitan un campo que puede
                    // contener espacios; si el nombre trajera una comilla
                    // interna se escapa con barra invertida.
                    psi.Verb = "printto";
                    psi.Arguments = "\"" + impresora.Replace("\"", "\\\"") + "\"";
                }
                else psi.Verb = "print";

                Process.Start(psi);
            }
            catch
            {
                // Si no se puede imprimir, se abre el PDF con su programa
                // habitual.
                Process.Start(new ProcessStartInfo(pdf) { UseShellExecute = true });
            }
        }

        // Abre el PDF mediante el explorador de Windows.
        public static void Abrir(string pdf)
        {
            // Quoted so a path with spaces reaches explorer as one argument.
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + pdf + "\"") { UseShellExecute = true });
        }
    }
}
