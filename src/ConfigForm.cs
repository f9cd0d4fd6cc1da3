/*
 * Edits a Config object in place. The constructor copies its values into the controls. Guardar
 * writes them back and calls Save, but only when server, user and password are filled in, and then
 * closes the dialog with OK. Both printer lists start with a placeholder at index 0 that stands
 * for the default printer, followed by the installed printers. Index 0 is stored as an empty
 * string, and an empty stored value selects index 0 again. Cancel closes the dialog without
 * touching the Config.
 */
using System;
using System.Drawing.Printing;
using System.Windows.Forms;

namespace EcfQuickBooks
{
    // Diálogo de Configuración: conexión con la pasarela, modo, impresoras y preferencias.
    public class ConfigForm : Form
    {
        /// <summary>
        /// This is the caller's instance. Guardar assigns its fields directly, so the caller sees
        /// the new values through the same reference.
        /// </summary>
        private readonly Config cfg;
        private readonly TextBox servidor = new TextBox { Name = "Servidor", Width = 330 };
        private readonly TextBox usuario = new TextBox { Name = "Usuario", Width = 330 };
        private readonly TextBox clave = new TextBox { Name = "Clave", Width = 330, UseSystemPasswordChar = true };
        private readonly CheckBox modoArchivo = new CheckBox { Name = "ModoArchivo", AutoSize = true, Text = "Modo archivo (importar exportaciones de QuickBooks)" };
        private readonly ComboBox impresoraCarta = new ComboBox { Name = "ImpresoraCarta", Width = 330, DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly ComboBox impresora80mm = new ComboBox { Name = "Impresora80mm", Width = 330, DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly ComboBox formato = new ComboBox { Name = "FormatoPredeterminado", Width = 120, DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly CheckBox escribir = new CheckBox { Name = "EscribirEnQuickBooks", AutoSize = true, Text = "Escribir el e-NCF en QuickBooks (campo Other)" };
        private readonly CheckBox preguntar = new CheckBox { Name = "PreguntarImprimirAlEmitir", AutoSize = true, Text = "Preguntar si imprimir al emitir" };
        /// <summary>
        /// Display text of the entry at index 0. It is never saved, because Guardar maps index 0 to
        /// an empty string.
        /// </summary>
        private const string Predeterminada = "(Impresora predeterminada)";

        public ConfigForm(Config cfg)
        {
            this.cfg = cfg;
            Text = "Configuración";
            Font = Ui.Fuente;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false; MaximizeBox = false;
            AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;

            var tabla = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 2, Padding = new Padding(12) };
            // With two columns the table fills left to right, so each label and control pair
            // occupies one row. An empty label keeps check boxes aligned in the second column.
            Action<string, Control> fila = (etiqueta, c) =>
            {
                tabla.Controls.Add(new Label { Text = etiqueta, AutoSize = true, Margin = new Padding(3, 7, 10, 3) });
                tabla.Controls.Add(c);
            };
            fila("Servidor", servidor);
            fila("Usuario", usuario);
            fila("Clave", clave);
            fila("", modoArchivo);
            fila("Impresora carta", impresoraCarta);
            fila("Impresora 80 mm", impresora80mm);
            fila("Formato predeterminado", formato);
            fila("", escribir);
            fila("", preguntar);

            // Las impresoras instaladas, más la opción vacía de la predeterminada.
            foreach (var c in new[] { impresoraCarta, impresora80mm })
            {
                // The placeholder must be added first. Elegir and Guardar both rely on the default
                // printer being at index 0.
                c.Items.Add(Predeterminada);
                foreach (string p in PrinterSettings.InstalledPrinters) c.Items.Add(p);
            }
            formato.Items.AddRange(new object[] { "carta", "80mm" });

            servidor.Text = cfg.Servidor; usuario.Text = cfg.Usuario; clave.Text = cfg.Clave;
            modoArchivo.Checked = cfg.ModoArchivo;
            Elegir(impresoraCarta, cfg.ImpresoraCarta);
            Elegir(impresora80mm, cfg.Impresora80mm);
            // Any stored value other than 80mm, including empty or unknown text, shows as carta.
            // This way the list always has a selection and the cast in Guardar never gets null.
            formato.SelectedItem = cfg.FormatoPredeterminado == "80mm" ? "80mm" : "carta";
            escribir.Checked = cfg.EscribirEnQuickBooks;
            preguntar.Checked = cfg.PreguntarImprimirAlEmitir;

            var pie = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
            var guardar = Ui.Boton("Guardar", true);
            guardar.Name = "Guardar";
            var cancelar = Ui.Boton("Cancelar", false);
            cancelar.DialogResult = DialogResult.Cancel;
            guardar.Click += (s, e) => Guardar();
            pie.Controls.AddRange(new Control[] { guardar, cancelar });
            Controls.Add(tabla); Controls.Add(pie);
            AcceptButton = guardar; CancelButton = cancelar;
        }

        // Una impresora guardada que ya no está instalada se conserva en la lista.
        private static void Elegir(ComboBox c, string impresora)
        {
            // A null or empty value means the default printer, which is always at index 0.
            if (string.IsNullOrEmpty(impresora)) { c.SelectedIndex = 0; return; }
            // A saved printer that is no longer installed is added first, so it can be selected.
            // Otherwise the list would have no selection, and Guardar would store an empty string,
            // switching to the default printer.
            if (!c.Items.Contains(impresora)) c.Items.Add(impresora);
            c.SelectedItem = impresora;
        }

        private void Guardar()
        {
            // Config.Completa necesita usuario y clave; sin servidor no hay conexión.
            if (servidor.Text.Trim() == "" || usuario.Text.Trim() == "" || clave.Text == "")
            {
                MessageBox.Show(this, "Complete el servidor, el usuario y la clave.", "Configuración", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Server and user are stored trimmed, but the password is stored exactly as typed. The
            // check above likewise rejects only an empty password, not one made of spaces.
            cfg.Servidor = servidor.Text.Trim();
            cfg.Usuario = usuario.Text.Trim();
            cfg.Clave = clave.Text;
            cfg.ModoArchivo = modoArchivo.Checked;
            // Index 0 (the placeholder) is stored as an empty string, which Elegir turns back into
            // index 0. Any other index stores the printer name itself.
            cfg.ImpresoraCarta = impresoraCarta.SelectedIndex > 0 ? (string)impresoraCarta.SelectedItem : "";
            cfg.Impresora80mm = impresora80mm.SelectedIndex > 0 ? (string)impresora80mm.SelectedItem : "";
            // Always carta or 80mm, because the constructor selects one of the two items.
            cfg.FormatoPredeterminado = (string)formato.SelectedItem;
            cfg.EscribirEnQuickBooks = escribir.Checked;
            cfg.PreguntarImprimirAlEmitir = preguntar.Checked;
            cfg.Save();
            // Setting DialogResult closes the modal form and returns OK to ShowDialog. When the
            // check above fails, the form stays open.
            DialogResult = DialogResult.OK;
        }
    }
}
