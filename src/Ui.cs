/*
 * Holds the application's shared colours and fonts and builds buttons and a text prompt in that
 * style. Run does work on a background STA thread while the owner shows a wait cursor, then posts
 * back to the owner's UI thread to restore the cursor and call done, the error handler or a
 * warning box. Pedir shows a modal one-field form and returns its trimmed text or null.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace EcfQuickBooks
{
    // Colores y fuentes de la aplicación.
    internal static class Ui
    {
        public static readonly Color Azul = Color.FromArgb(0x17, 0x26, 0x3A);
        public static readonly Color Naranja = Color.FromArgb(0xF1, 0x68, 0x3B);
        public static readonly Color Marfil = Color.FromArgb(0xF7, 0xF4, 0xEF);
        public static readonly Font Fuente = new Font("Segoe UI", 9.5f);
        public static readonly Font Titulo = new Font("Segoe UI Semibold", 13f);

        // Ejecuta 'work' en un hilo STA y llama a 'done' en la interfaz.
        public static void Run(Control owner, Action work, Action done, Action<Exception> error)
        {
            // Set on the calling thread before the worker starts; only the posted callback
            // restores it.
            owner.Cursor = Cursors.WaitCursor;
            var th = new System.Threading.Thread(() =>
            {
                Exception err = null;
                // The exception is kept instead of thrown so it can be reported on the UI thread.
                try { work(); } catch (Exception x) { err = x; }
                try
                {
                    // If the owner has no window handle any more, BeginInvoke throws and the
                    // outcome is dropped by the catch below.
                    owner.BeginInvoke((Action)(() =>
                    {
                        owner.Cursor = Cursors.Default;
                        // With no error handler the message appears in a warning box.
                        if (err == null) { if (done != null) done(); }
                        else if (error != null) error(err);
                        else MessageBox.Show(owner, err.Message, "e-CF para QuickBooks", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }));
                }
                catch { /* la interfaz ya no existe */ }
            });
            th.SetApartmentState(System.Threading.ApartmentState.STA);
            // A background thread does not keep the process alive after the last window closes.
            th.IsBackground = true;
            th.Start();
        }

        public static Button Boton(string texto, bool principal = false)
        {
            var b = new Button
            {
                Text = texto,
                AutoSize = true,
                Padding = new Padding(8, 3, 8, 3),
                FlatStyle = FlatStyle.Flat,
                Font = Fuente,
                Margin = new Padding(3)
            };
            // Main buttons are filled orange with white text; others keep their colours with a
            // light grey border.
            b.FlatAppearance.BorderColor = principal ? Naranja : Color.FromArgb(200, 200, 200);
            if (principal) { b.BackColor = Naranja; b.ForeColor = Color.White; }
            return b;
        }

        // Pide un texto en un cuadro de diálogo. Devuelve null si el usuario cancela.
        public static string Pedir(IWin32Window owner, string titulo, string etiqueta, string valor)
        {
            using (var f = new Form
            {
                Text = titulo, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false, MaximizeBox = false, ClientSize = new Size(460, 130), Font = Fuente
            })
            {
                var l = new Label { Text = etiqueta, Left = 14, Top = 14, Width = 430 };
                var t = new TextBox { Text = valor ?? string.Empty, Left = 14, Top = 40, Width = 430 };
                var ok = new Button { Text = "Aceptar", DialogResult = DialogResult.OK, Left = 268, Top = 84, Width = 85 };
                var no = new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel, Left = 359, Top = 84, Width = 85 };
                f.Controls.AddRange(new Control[] { l, t, ok, no });
                f.AcceptButton = ok;
                f.CancelButton = no;
                // Enter triggers Aceptar and Esc Cancelar; only OK returns text, trimmed, and an
                // accepted empty box returns an empty string rather than null.
                return f.ShowDialog(owner) == DialogResult.OK ? t.Text.Trim() : null;
            }
        }
    }
}
