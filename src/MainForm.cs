/*
 * Provides the main window for issuing Dominican e-CF documents from QuickBooks transactions. It
 * works in one of two modes: live reads through a QuickBooks session, or "file mode" over
 * transactions imported from exported QuickBooks reports into an ArchivoStore. Both modes load
 * rows into `filas`, ask EcfApi for their e-CF statuses and redraw the grid through Pintar. The
 * toolbar actions (issue, print, preview, PDF, email, copy) act on the selected row, and each one
 * calls Cargar or Pintar afterwards so the list reflects the new status. Slow work goes through
 * Ui.Run with a work delegate, a success callback and a failure callback. The `cargando` flag
 * keeps a timer refresh from overlapping a load that is already running.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.IO;

namespace EcfQuickBooks
{
    /// <summary>
    /// Holds the shared state: the loaded rows, the current Config, the imported-file store and the
    /// mode-dependent buttons, which AjustarModo shows or hides.
    /// </summary>
    public class MainForm : Form
    {
        private readonly DataGridView grid = new DataGridView();
        private readonly DateTimePicker desde = new DateTimePicker();
        private readonly DateTimePicker hasta = new DateTimePicker();
        private readonly TextBox buscar = new TextBox();
        private readonly Label empresa = new Label();
        private readonly ToolStripStatusLabel estado = new ToolStripStatusLabel();
        /// <summary>
        /// Shows a tray icon while the form is open. Double-clicking it restores the window, and it
        /// shows a balloon when an email is sent. FormClosed hides it.
        /// </summary>
        private readonly NotifyIcon tray = new NotifyIcon();
        /// <summary>
        /// Auto-refresh timer: 120000 ms, so one silent reload every two minutes, started once the
        /// form is first shown.
        /// </summary>
        private readonly System.Windows.Forms.Timer refresco = new System.Windows.Forms.Timer { Interval = 120000 };
        /// <summary>
        /// Replaced with a fresh Config.Load() after the settings dialog returns OK, so every later
        /// EcfApi is built from the saved settings.
        /// </summary>
        private Config cfg;
        /// <summary>
        /// The full set of rows from the last load, before the search filter is applied. Pintar
        /// filters and draws from it, and batch issuing and credit-memo matching select from it.
        /// </summary>
        private List<QbTxnRow> filas = new List<QbTxnRow>();
        /// <summary>
        /// True while a load is running. Cargar returns early when it is set, and every completion
        /// path of a load clears it again.
        /// </summary>
        private bool cargando;

        /// <summary>
        /// Status codes that count as not yet issued for "Emitir pendientes". The empty string is
        /// included because a row with no status shows as "Sin emitir" in EstadoTexto.
        /// </summary>
        private static readonly string[] Pendientes = new[] { "", "SIN_EMITIR", "PENDIENTE_REVISION", "ERROR_VALIDACION", "ERROR_COMUNICACION" };

        public MainForm()
        {
            cfg = Config.Load();
            Text = "e-CF para QuickBooks";
            Font = Ui.Fuente;
            BackColor = Color.White;
            ClientSize = new Size(1180, 640);
            MinimumSize = new Size(900, 480);
            StartPosition = FormStartPosition.CenterScreen;
            // Falls back to the default icon when the executable's icon can't be extracted. The
            // tray icon then uses SystemIcons.Application.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            var cabecera = new Panel { Dock = DockStyle.Top, Height = 58, BackColor = Ui.Azul };
            var titulo = new Label { Text = "e-CF para QuickBooks", ForeColor = Color.White, Font = Ui.Titulo, AutoSize = true, Left = 16, Top = 8 };
            empresa.ForeColor = Color.FromArgb(220, 220, 220);
            empresa.AutoSize = true; empresa.Left = 18; empresa.Top = 34;
            var franja = new Panel { Dock = DockStyle.Bottom, Height = 3, BackColor = Ui.Naranja };
            cabecera.Controls.AddRange(new Control[] { titulo, empresa, franja });

            // The toolbar wraps onto more rows when the window is narrow. AutoSize lets its height
            // follow the wrapping.
            var barra = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(8, 6, 8, 4), BackColor = Ui.Marfil, WrapContents = true };
            bImportar = Ui.Boton("Importar archivo…", true);
            bImportar.Click += (s, e) => Importar();
            bTodo = Ui.Boton("Emitir pendientes", false);
            bTodo.Click += (s, e) => EmitirPendientes();
            bCopiar = Ui.Boton("Copiar e-NCF", false);
            bCopiar.Click += (s, e) => CopiarEncf();
            bComo = Ui.Boton("Cómo exportar", false);
            bComo.Click += (s, e) => ComoExportar();
            var bEmitir = Ui.Boton("Emitir ahora", true);
            bEmitir.Click += (s, e) => Emitir();
            var bPrint = Ui.Boton("Imprimir carta", false);
            bPrint.Click += (s, e) => Imprimir("carta");
            var bTermico = Ui.Boton("Imprimir 80 mm", false);
            bTermico.Click += (s, e) => Imprimir("80mm");
            var bVista = Ui.Boton("Vista previa", false);
            bVista.Click += (s, e) => Vista();
            var bPdf = Ui.Boton("Guardar PDF", false);
            bPdf.Click += (s, e) => GuardarPdf();
            var bMail = Ui.Boton("Enviar por correo", false);
            bMail.Click += (s, e) => Correo();
            bAdapt = Ui.Boton("Adaptación DGII", false);
            // Opens the DGII adaptation dialog modally and disposes it when closed. This button is
            // only visible outside file mode.
            bAdapt.Click += (s, e) => { using (var f = new AdaptacionForm()) f.ShowDialog(this); };
            var bCfg = Ui.Boton("Configuración", false);
            bCfg.Click += (s, e) => Configurar();
            // The empty 16-pixel Label acts as a spacer that separates the issuing and printing
            // buttons from the setup buttons.
            barra.Controls.AddRange(new Control[] { bImportar, bTodo, bEmitir, bPrint, bTermico, bVista, bPdf, bMail, bCopiar, new Label { Width = 16 }, bAdapt, bComo, bCfg });

            var filtros = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40, Padding = new Padding(10, 8, 8, 0), WrapContents = false };
            desde.Format = DateTimePickerFormat.Short; hasta.Format = DateTimePickerFormat.Short;
            desde.Width = 110; hasta.Width = 110;
            // The default range is the last 30 days up to today. Importar widens it to cover
            // imported transactions but never narrows it.
            desde.Value = DateTime.Today.AddDays(-30); hasta.Value = DateTime.Today;
            buscar.Width = 260;
            var bBuscar = Ui.Boton("Actualizar", false);
            bBuscar.Click += (s, e) => Cargar();
            // Typing in the search box only refilters the rows already in `filas`. It never
            // reloads from QuickBooks or the store.
            buscar.TextChanged += (s, e) => Pintar();
            filtros.Controls.AddRange(new Control[] {
                new Label { Text = "Desde", AutoSize = true, Margin = new Padding(0, 6, 4, 0) }, desde,
                new Label { Text = "Hasta", AutoSize = true, Margin = new Padding(10, 6, 4, 0) }, hasta,
                bBuscar,
                new Label { Text = "Buscar", AutoSize = true, Margin = new Padding(18, 6, 4, 0) }, buscar
            });

            grid.Dock = DockStyle.Fill;
            grid.ReadOnly = true; grid.AllowUserToAddRows = false; grid.AllowUserToDeleteRows = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect; grid.MultiSelect = false;
            grid.RowHeadersVisible = false; grid.BackgroundColor = Color.White; grid.BorderStyle = BorderStyle.None;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI Semibold", 9F);
            grid.EnableHeadersVisualStyles = false;
            grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(240, 240, 240);
            // Each entry is "header|weight". The weights add up to 116 and share the width under
            // Fill mode, so Cliente gets about 18/116 of the grid and Detalle about 20/116.
            foreach (var col in new[] { "Tipo|9", "No.|6", "Fecha|8", "Cliente|18", "Total|8", "e-CF|5", "e-NCF|12", "Código|7", "Estado|11", "Correo|12", "Detalle|20" })
            { var p = col.Split('|'); grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = p[0], FillWeight = int.Parse(p[1]) }); }
            // Index 4 is the Total column, right-aligned so the amounts line up.
            grid.Columns[4].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            // Double-click previews rows that can already print and issues every other row.
            // A double-click on a header (row -1) does nothing.
            grid.CellDoubleClick += (s, e) => { if (e.RowIndex < 0) return; var r0 = Seleccionada(false); if (r0 == null) return; if (r0.Imprimible) Vista(); else Emitir(); };

            var barraEstado = new StatusStrip();
            barraEstado.Items.Add(estado);

            // Docking is resolved from the last control added inward. The status strip takes the
            // bottom first, then the header, toolbar and filters stack from the top, and the grid,
            // added first, fills what remains.
            Controls.Add(grid); Controls.Add(filtros); Controls.Add(barra); Controls.Add(cabecera); Controls.Add(barraEstado);

            tray.Text = "e-CF para QuickBooks";
            // `Icon` is null when extraction failed above, and SystemIcons.Application is used in
            // that case.
            tray.Icon = Icon ?? SystemIcons.Application;
            tray.Visible = true;
            tray.DoubleClick += (s, e) => { Show(); WindowState = FormWindowState.Normal; Activate(); };
            // Timer refreshes are skipped while the window is hidden, minimized or already
            // loading. They run with silencioso = true, so failures only reach the status bar and
            // never open a message box.
            refresco.Tick += (s, e) => { if (Visible && WindowState != FormWindowState.Minimized && !cargando) Cargar(true); };

            // Runs on first display, so any prompt and the settings dialog can use this form as
            // their owner.
            Shown += (s, e) =>
            {
                // Offers file mode when the QuickBooks SDK is not available and file mode is off.
                // Choosing Yes saves it to the config at once.
                if (!cfg.ModoArchivo && !Program.SdkDisponible())
                {
                    if (MessageBox.Show(this,
                        "No se encontró QuickBooks Desktop en esta PC.\n\nSi QuickBooks se usa en otro equipo (Escritorio remoto / RemoteApp), puede trabajar en MODO "
                        + "ARCHIVO: exporta las facturas de QuickBooks a un archivo .csv y el plugin las emite, imprime con QR y envía por correo.\n\n"
                        + "¿Activar el modo archivo?",
                        "e-CF para QuickBooks", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    { cfg.ModoArchivo = true; cfg.Save(); }
                }
                // Button visibility and the window title must match the mode before the first
                // load.
                AjustarModo();
                // An incomplete configuration opens the settings dialog instead of loading. Cargar
                // also refuses to run until cfg.Completa is true.
                if (!cfg.Completa) Configurar(); else { MostrarEmpresa(); Cargar(); }
                // The timer starts even when configuration is still incomplete. Cargar's own check
                // on cfg.Completa makes those ticks do nothing.
                refresco.Start();
            };
            FormClosed += (s, e) => { tray.Visible = false; };
        }

        /// <summary>
        /// Opens the settings dialog. On OK it reloads the config from storage, reapplies the mode,
        /// refreshes the company line and reloads the list. On cancel nothing changes.
        /// </summary>
        private void Configurar()
        {
            using (var f = new ConfigForm(cfg))
            if (f.ShowDialog(this) == DialogResult.OK) { cfg = Config.Load(); AjustarModo(); MostrarEmpresa(); Cargar(); }
        }
        private void AjustarModo()
        {
            bool modo = cfg.ModoArchivo;
            // File-mode-only buttons (import, batch issue, copy e-NCF, export help) are shown just
            // in file mode, and the DGII adaptation button just in live mode.
            bImportar.Visible = bCopiar.Visible = bComo.Visible = bTodo.Visible = modo;
            bAdapt.Visible = !modo;
            Text = modo ? "e-CF para QuickBooks — modo archivo" : "e-CF para QuickBooks";
        }
        /// <summary>
        /// Fills the header line with company, RNC and connection type taken from the e-CF
        /// service's Info dictionary. A failure shows the exception message in the same label.
        /// </summary>
        private void MostrarEmpresa()
        {
            var api = new EcfApi(cfg);
            // Inside the work delegate the label text is applied through BeginInvoke rather than
            // set directly.
            Ui.Run(this, () =>
            {
                var i = api.Info();
                // A "modo" of "sandbox" produces the test-connection text. Any other value shows
                // the fiscal connection together with the reported "ambiente".
                string t = string.Format("{0} · RNC {1} · {2}",
                    i["empresa"], i["rnc"],
                    Convert.ToString(i["modo"]) == "sandbox" ? "Conexión de PRUEBAS (simulación)" : "Conexión fiscal (" + i["ambiente"] + ")");
                BeginInvoke(new Action(() => empresa.Text = t));
            }, null, ex => empresa.Text = "Sin conexión con e-CF: " + ex.Message);
        }

        /// <summary>
        /// Reloads the list for the chosen date range. File mode goes to CargarArchivo. Otherwise
        /// it reads the transactions from QuickBooks, asks EcfApi.Estados to fill in their e-CF
        /// statuses, and replaces `filas` only after both steps succeed.
        /// </summary>
        private void Cargar(bool silencioso = false)
        {
            if (cargando || !cfg.Completa) return;
            if (cfg.ModoArchivo) { CargarArchivo(silencioso); return; }
            cargando = true;
            estado.Text = "Leyendo QuickBooks…";
            // Dates are passed as "yyyy-MM-dd" strings. File mode compares stored TxnDate strings
            // against the same format.
            string from = desde.Value.ToString("yyyy-MM-dd"), to = hasta.Value.ToString("yyyy-MM-dd");
            List<QbTxnRow> nuevas = null;
            Ui.Run(this, () =>
            {
                // The QuickBooks session is opened and disposed within this one load.
                using (var qb = new QuickBooksSession()) { qb.Open(); nuevas = QbQueries.ListTxns(qb, from, to); }
                new EcfApi(cfg).Estados(nuevas);
            }, () =>
            {
                // The success callback is what clears `cargando` and swaps in the new rows. A
                // failed load keeps the previous rows on screen.
                cargando = false; filas = nuevas; Pintar();
                estado.Text = string.Format("{0} transacciones · actualizado {1:t}", filas.Count, DateTime.Now);
            }, ex =>
            {
                cargando = false;
                // Only the first line of the error fits the status bar. The full text goes to the
                // message box unless the load is silent.
                estado.Text = ex.Message.Split('\n')[0];
                if (!silencioso) MessageBox.Show(this, ex.Message, "e-CF para QuickBooks", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            });
        }

        /// <summary>
        /// Maps e-CF status codes to the labels shown in the Estado column. Unknown codes are shown
        /// unchanged.
        /// </summary>
        private static string EstadoTexto(QbTxnRow r)
        {
            switch (r.Estado)
            {
                case "": case "SIN_EMITIR": return "Sin emitir";
                case "ACEPTADO": return "Aceptado";
                case "ACEPTADO_CONDICIONAL": return "Aceptado condicional";
                case "EN_PROCESO": case "FIRMADO": return "En proceso DGII";
                case "RECHAZADO": return "Rechazado DGII";
                case "PENDIENTE_REVISION": return "Revisar en QuickBooks";
                case "ERROR_VALIDACION": return "Datos rechazados";
                case "ERROR_COMUNICACION": return "Reintentando";
                case "EMITIENDO": return "Emitiendo…";
                case "REVISAR_ARCHIVO": return "Revisar archivo";
                default: return r.Estado;
            }
        }

        /// <summary>
        /// Rebuilds the grid from `filas`, keeping only rows whose reference, customer or e-NCF
        /// contains the search text, case-insensitively. For example, "e31" matches a row whose
        /// e-NCF starts with "E31". Each grid row's Tag holds its QbTxnRow, and Seleccionada reads
        /// it back.
        /// </summary>
        private void Pintar()
        {
            string q = buscar.Text.Trim().ToLowerInvariant();
            // The selection is read before Rows.Clear, because clearing loses it. It is restored
            // below by matching Type and TxnId.
            var sel = Seleccionada(false);
            grid.Rows.Clear();
            foreach (var r in filas)
            {
                if (q != string.Empty && !(r.RefNumber + " " + r.Customer + " " + r.Encf).ToLowerInvariant().Contains(q)) continue;
                int i = grid.Rows.Add(r.TypeLabel, r.RefNumber, r.TxnDate, r.Customer, r.Total.ToString("N2"),
                    r.EcfTipo > 0 ? "E" + r.EcfTipo : string.Empty, r.Encf, r.Codigo, EstadoTexto(r), r.Correo != string.Empty ? "Enviado a " + r.Correo : string.Empty, r.Error);
                grid.Rows[i].Tag = r;
                // Green for ACEPTADO and ACEPTADO_CONDICIONAL (both start with "ACEPTADO"), amber
                // for in-flight or retrying states, white for not issued, and pink for every other
                // status, such as RECHAZADO, ERROR_VALIDACION or REVISAR_ARCHIVO.
                Color fondo = r.Estado.StartsWith("ACEPTADO") ? Color.FromArgb(232, 246, 236)
                            : r.Estado == "EN_PROCESO" || r.Estado == "FIRMADO" || r.Estado == "EMITIENDO" || r.Estado == "ERROR_COMUNICACION" ? Color.FromArgb(255, 248, 225)
                            : r.Estado == "" || r.Estado == "SIN_EMITIR" ? Color.White : Color.FromArgb(253, 236, 234);
                grid.Rows[i].DefaultCellStyle.BackColor = fondo;
                if (sel != null && sel.Type == r.Type && sel.TxnId == r.TxnId) grid.Rows[i].Selected = true;
            }
        }

        /// <summary>
        /// Returns the selected row's QbTxnRow, or null when there is none. With avisar true it
        /// also tells the user to select a row. Pintar and the double-click handler pass false to
        /// stay quiet.
        /// </summary>
        private QbTxnRow Seleccionada(bool avisar = true)
        {
            var r = grid.SelectedRows.Count > 0 ? grid.SelectedRows[0].Tag as QbTxnRow : null;
            if (r == null && avisar) MessageBox.Show(this, "Seleccione una transacción de la lista.", "e-CF para QuickBooks");
            return r;
        }

        /// <summary>
        /// Issues the selected transaction. Rows that can already print are refused, and file mode
        /// goes to EmitirArchivo. Live mode reads the full transaction and its customer from
        /// QuickBooks, sends both to EcfApi.Emitir, applies the returned document to the row, and
        /// may write the resulting value back into the transaction's Other field.
        /// </summary>
        private void Emitir()
        {
            var r = Seleccionada(); if (r == null) return;
            if (r.Imprimible) { MessageBox.Show(this, "Esta transacción ya tiene su e-CF: " + r.Encf, "e-CF para QuickBooks"); return; }
            if (cfg.ModoArchivo) { EmitirArchivo(r); return; }
            Dictionary<string, object> res = null; string escrito = null;
            estado.Text = "Emitiendo " + r.TypeLabel + " " + r.RefNumber + "…";
            Ui.Run(this, () =>
            {
                using (var qb = new QuickBooksSession())
                {
                    qb.Open();
                    // A failed QuickBooks read throws, so nothing is sent to the e-CF service and
                    // the failure callback shows the message.
                    var full = QbQueries.FullTxn(qb, r.Type, r.TxnId);
                    if (!full.Ok) throw new QbException("QuickBooks: " + full.StatusMessage, null);
                    // Customer data is optional. Without a customer ListID, or when that lookup
                    // fails, clienteXml stays null and the e-CF service is called without it.
                    string clienteId = QbQueries.Text(full.Rs, r.Type + "Ret/CustomerRef/ListID");
                    string clienteXml = null;
                    if (clienteId != string.Empty) { var c = QbQueries.Customer(qb, clienteId); if (c.Ok) clienteXml = c.RawXml; }
                    res = new EcfApi(cfg).Emitir(r.Type, r.TxnId, full.RawXml, clienteXml);
                    var doc = res.ContainsKey("documento") ? res["documento"] as Dictionary<string, object> : null;
                    // EcfApi.Apply updates the row (e-NCF, status, ValorOther and similar) from
                    // the "documento" part of the response, when there is one.
                    if (doc != null) EcfApi.Apply(r, doc);
                    string actual = QbQueries.Text(full.Rs, r.Type + "Ret/Other");
                    // Writes back only when enabled, when there is a value to write, and when
                    // QuickBooks does not already hold it. This keeps repeated issuing or
                    // "already" responses from editing the transaction again.
                    if (cfg.EscribirEnQuickBooks && r.ValorOther != string.Empty && actual != r.ValorOther)
                    {
                        // The current EditSequence from the fetched transaction is passed to the
                        // modify request, which QuickBooks requires for modifying an existing
                        // transaction.
                        string ed = QbQueries.Text(full.Rs, r.Type + "Ret/EditSequence");
                        var w = QbQueries.WriteOther(qb, r.Type, r.TxnId, ed, r.ValorOther);
                        // The e-CF service is told the value was written only when the QuickBooks
                        // write succeeded. `escrito` then adds "escrito en QuickBooks" to the
                        // status line.
                        if (w.Ok) { new EcfApi(cfg).MarcarEscrito(r.Type, r.TxnId, r.ValorOther); escrito = r.ValorOther; }
                    }
                }
            }, () =>
            {
                // Pintar runs first so the row shows its new status and colors before any prompt
                // appears.
                Pintar();
                string resu = Convert.ToString(res["resultado"]);
                string detalle = res.ContainsKey("mensaje") ? Convert.ToString(res["mensaje"]) : string.Empty;
                // "emitted" and "already" both count as success, so re-issuing a transaction the
                // service already knows is not reported as an error.
                if (resu == "emitted" || resu == "already")
                {
                    estado.Text = r.TypeLabel + " " + r.RefNumber + " → " + r.Encf + " (" + EstadoTexto(r) + ")" + (escrito != null ? " · escrito en QuickBooks" : string.Empty);
                    // The print prompt appears only when the new e-CF can already print and the
                    // setting asks for it. It prints in the default format.
                    if (r.Imprimible && cfg.PreguntarImprimirAlEmitir && MessageBox.Show(this,
                        "e-CF emitido: " + r.Encf + "\n¿Desea imprimir la factura con QR ahora?", "e-CF para QuickBooks",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes) Imprimir(cfg.FormatoPredeterminado);
                }
                else MessageBox.Show(this, detalle == string.Empty ? "No se pudo emitir." : detalle, "e-CF para QuickBooks", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }, ex => { estado.Text = string.Empty; MessageBox.Show(this, ex.Message, "No se pudo emitir", MessageBoxButtons.OK, MessageBoxIcon.Warning); Cargar(true); });
        }

        /// <summary>
        /// Gate for print, preview, PDF and email. It returns true for printable rows. Otherwise it
        /// explains why: never issued, or issued but not yet accepted.
        /// </summary>
        private bool ListaParaImprimir(QbTxnRow r)
        {
            if (r.Imprimible) return true;
            MessageBox.Show(this, r.Estado == "" || r.Estado == "SIN_EMITIR"
                    ? "Esta transacción todavía no tiene e-CF. Use \"Emitir ahora\" o espere al Web Connector."
                    : "El e-CF todavía no está aceptado (" + EstadoTexto(r) + "). Pulse Actualizar en unos segundos.", "e-CF para QuickBooks");
            return false;
        }

        /// <summary>
        /// Prints the selected row directly. "80mm" uses the thermal printer setting and any other
        /// format uses the letter printer. An empty printer setting is reported as the default
        /// printer.
        /// </summary>
        private void Imprimir(string formato)
        {
            var r = Seleccionada(); if (r == null || !ListaParaImprimir(r)) return;
            string impresora = formato == "80mm" ? cfg.Impresora80mm : cfg.ImpresoraCarta;
            estado.Text = "Imprimiendo " + r.Encf + "…";
            Ui.Run(this, () => ImpresionFactura.Directo(new EcfApi(cfg).Impresion(r), formato, impresora),
                () => estado.Text = "Impreso: " + r.Encf + " (" + (formato == "80mm" ? "80 mm" : "carta") + ") en " + (impresora == string.Empty ? "la impresora predeterminada" : impresora), null);
        }

        /// <summary>
        /// Fetches the printable invoice from the service and opens a preview in the default format
        /// with that format's printer.
        /// </summary>
        private void Vista()
        {
            var r = Seleccionada(); if (r == null || !ListaParaImprimir(r)) return;
            FacturaImpresa f = null;
            Ui.Run(this, () => f = new EcfApi(cfg).Impresion(r), () => ImpresionFactura.Vista(this, f, cfg.FormatoPredeterminado, cfg.FormatoPredeterminado == "80mm" ? cfg.Impresora80mm : cfg.ImpresoraCarta), null);
        }

        /// <summary>
        /// Asks the service for a PDF and copies it to the user's documents folder under "Facturas
        /// e-CF", named from the e-NCF with "-80mm" appended for thermal format. An existing file
        /// with that name is overwritten.
        /// </summary>
        private void GuardarPdf()
        {
            var r = Seleccionada(); if (r == null || !ListaParaImprimir(r)) return;
            string path = null;
            Ui.Run(this, () =>
            {
                string origen = new EcfApi(cfg).Pdf(r, cfg.FormatoPredeterminado);
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Facturas e-CF");
                Directory.CreateDirectory(dir);
                path = Path.Combine(dir, "Factura-" + r.Encf + (cfg.FormatoPredeterminado == "80mm" ? "-80mm" : string.Empty) + ".pdf");
                // When the copy fails with an IOException, for example because the target is open
                // elsewhere, the service's own file is opened instead and its path is reported.
                try { File.Copy(origen, path, true); } catch (IOException) { path = origen; }
            }, () => { Impresion.Abrir(path); estado.Text = "PDF guardado: " + path; }, null);
        }

        /// <summary>
        /// Looks up a suggested address, asks the user to confirm or edit it, then sends the
        /// invoice through the e-CF service. After a successful send the row's Correo column shows
        /// the address.
        /// </summary>
        private void Correo()
        {
            var r = Seleccionada(); if (r == null || !ListaParaImprimir(r)) return;
            string email = string.Empty;
            Ui.Run(this, () =>
            {
                // Imported rows take the email from the imported customer list and never touch
                // QuickBooks.
                if (r.Arch != null) { var a = arch.Cliente(r.Arch.Customer); if (a != null) email = a.Correo; return; }
                if (r.CustomerListId == string.Empty) return;
                using (var qb = new QuickBooksSession())
                {
                    qb.Open();
                    var c = QbQueries.Customer(qb, r.CustomerListId);
                    if (c.Ok) email = QbQueries.Text(c.Rs, "CustomerRet/Email").Split(new[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? string.Empty;
                }
            }, () =>
            {
                // The address used for an earlier send takes priority over the looked-up one as
                // the suggestion. An empty or cancelled answer stops the send.
                string para = Ui.Pedir(this, "Enviar factura con QR", "Correo del cliente (" + r.Customer + "):", r.Correo != string.Empty ? r.Correo : email);
                if (string.IsNullOrEmpty(para)) return;
                estado.Text = "Enviando a " + para + "…";
                Ui.Run(this, () => new EcfApi(cfg).Correo(r, para), () =>
                {
                    r.Correo = para; Pintar();
                    estado.Text = "Factura " + r.Encf + " enviada a " + para;
                    tray.ShowBalloonTip(4000, "Factura enviada", r.Encf + " → " + para, ToolTipIcon.Info);
                }, null);
            }, null);
        }

        /// <summary>
        /// File-mode load. It reads the imported store from disk, keeps transactions within the
        /// date range, newest first, wraps each one as a QbTxnRow linked to its ArchTxn through
        /// Arch, and then asks the service for statuses.
        /// </summary>
        private void CargarArchivo(bool silencioso)
        {
            cargando = true;
            // A store that can't be read leaves the list as it was.
            try { arch = ArchivoStore.Load(); }
            catch (Exception ex)
            {
                cargando = false;
                estado.Text = "No se pudieron leer las transacciones importadas: " + ex.Message;
                if (!silencioso) MessageBox.Show(this, estado.Text, "e-CF para QuickBooks", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            string from = desde.Value.ToString("yyyy-MM-dd"), to = hasta.Value.ToString("yyyy-MM-dd");
            // TxnDate is compared as an ordinal string, which matches date order only for
            // "yyyy-MM-dd" text. Sorting on date plus reference puts the newest date first, and
            // higher references first within the same date.
            var nuevas = arch.Txns
                .Where(t => string.CompareOrdinal(t.TxnDate, from) >= 0 && string.CompareOrdinal(t.TxnDate, to) <= 0).OrderByDescending(t => t.TxnDate + t.RefNumber)
                .Select(t => new QbTxnRow { Type = t.Type, TxnId = t.TxnId, RefNumber = t.RefNumber, TxnDate = t.TxnDate, Customer = t.Customer, Total = t.Total, Arch = t, CustomerListId = string.Empty })
                .ToList();
            estado.Text = "Consultando estados en e-CF…";
            Ui.Run(this, () =>
            {
                // The service is skipped when no rows fall in the range.
                if (nuevas.Count > 0) new EcfApi(cfg).Estados(nuevas);
            }, () =>
            {
                cargando = false;
                // Rows the service has not issued but whose import flagged a problem are shown as
                // REVISAR_ARCHIVO, with the problem text in the Detalle column.
                foreach (var r in nuevas)
                    if ((r.Estado == string.Empty || r.Estado == "SIN_EMITIR") && r.Arch.Problema != string.Empty) { r.Estado = "REVISAR_ARCHIVO"; r.Error = r.Arch.Problema; }
                filas = nuevas; Pintar();
                estado.Text = arch.Txns.Count == 0
                    ? "Sin transacciones importadas. Pulse \"Importar archivo…\" (vea \"Cómo exportar\")."
                    : string.Format("{0} transacciones del archivo en estas fechas ({1} importadas en total) · actualizado {2:t}", filas.Count, arch.Txns.Count, DateTime.Now);
            }, ex =>
            {
                // Unlike the live load, a failed status query still shows the filtered rows, just
                // without statuses from the service.
                cargando = false; filas = nuevas; Pintar();
                estado.Text = ex.Message.Split('\n')[0];
                if (!silencioso) MessageBox.Show(this, ex.Message, "e-CF para QuickBooks", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            });
        }

        /// <summary>
        /// Imports one or more exported files. It parses each one, merges the transactions and
        /// customers into the stored set, saves it, summarizes problems, widens the date filter to
        /// cover the imported range, and reloads.
        /// </summary>
        private void Importar()
        {
            string[] nombres;
            using (var dlg = new OpenFileDialog
            {
                Title = "Archivos exportados de QuickBooks",
                Filter = "Exportaciones de QuickBooks (*.csv;*.xlsx;*.txt)|*.csv;*.xlsx;*.txt|Todos los archivos (*.*)|*.*",
                Multiselect = true
            })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                nombres = dlg.FileNames;
            }
            var txns = new List<ArchTxn>();
            var clientes = new List<ArchCliente>();
            var avisos = new List<string>();
            // Each file is parsed on its own. A file that throws adds its message to the warnings,
            // and the remaining files are still imported.
            foreach (string f in nombres)
            {
                try
                {
                    var r = ImportadorQb.Importar(f);
                    txns.AddRange(r.Txns); clientes.AddRange(r.Clientes); avisos.AddRange(r.Avisos);
                }
                catch (Exception ex) { avisos.Add(ex.Message); }
            }
            // The existing store must load before anything is merged. If it can't be read, the
            // import stops here without saving, so the stored data is not replaced with only this
            // import.
            ArchivoStore store;
            try { store = ArchivoStore.Load(); }
            catch (Exception ex)
            {
                MessageBox.Show(this, "No se importó nada: no se pudieron leer las transacciones ya importadas.\n\n" + ex.Message,
                    "Importación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The summary text below describes re-importing a period as creating no duplicates.
            store.Merge(txns, clientes);
            store.Save();
            arch = store;
            // Counts distinct customers of the imported transactions that have no RNC in the
            // merged store, so an RNC from an earlier customer-list import also counts. The
            // message says their invoices will go out as E32.
            int sinRnc = txns.Select(t => t.Customer).Distinct().Count(c =>
            {
                var k = store.Cliente(c);
                return k == null || k.Rnc == string.Empty;
            });
            int conProblema = txns.Count(t => t.Problema != string.Empty);
            string detalle = string.Format("Importadas: {0} transacciones y {1} clientes con RNC o correo.", txns.Count, clientes.Count);
            if (conProblema > 0) detalle += string.Format("\n\n{0} transacciones quedan en \"Revisar archivo\" (vea la columna Detalle).", conProblema);
            if (sinRnc > 0) detalle += string.Format("\n\n{0} clientes no tienen RNC: sus facturas saldrán como consumo (E32). Para crédito fiscal (E31) importe la lista de clientes con la columna RNC.", sinRnc);
            if (avisos.Count > 0) detalle += "\n\n" + string.Join("\n", avisos);
            // The range is only widened. For example, if the filter starts 30 days ago and the
            // file holds older invoices, Desde moves back to the oldest one, while Hasta stays put
            // unless the file goes past it.
            if (txns.Count > 0)
            {
                string desdeArchivo = txns.Min(t => t.TxnDate);
                string hastaArchivo = txns.Max(t => t.TxnDate);
                DateTime d0, d1;
                if (DateTime.TryParse(desdeArchivo, out d0) && d0 < desde.Value) desde.Value = d0;
                if (DateTime.TryParse(hastaArchivo, out d1) && d1 > hasta.Value) hasta.Value = d1;
            }
            MessageBox.Show(this, detalle, "Importación",
                MessageBoxButtons.OK, avisos.Count > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
            // Reloads from the just-saved store so the new rows appear with their statuses.
            Cargar();
        }

        /// <summary>
        /// Shows read-only step-by-step instructions for exporting the transaction report and
        /// customer list from QuickBooks in the format Importar expects.
        /// </summary>
        private void ComoExportar()
        {
            using (var f = new Form { Text = "Cómo exportar desde QuickBooks", StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(760, 560), Font = Ui.Fuente, MinimizeBox = false })
            {
                f.Controls.Add(new TextBox
                {
                    Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, BackColor = Color.White, Font = new Font("Segoe UI", 10F),
                    Text =
                        "CÓMO EXPORTAR DESDE QUICKBOOKS (por el Escritorio remoto)\r\n\r\n" +
                        "1. Reporte de transacciones (una vez, luego queda memorizado)\r\n" +
                        "   Informes → Informes personalizados → Detalle de transacciones\r\n" +
                        "   (Reports → Custom Reports → Transaction Detail).\r\n" +
                        "   • Pestaña Mostrar (Display): elija las fechas y marque las columnas\r\n" +
                        "     Tipo, Fecha, Núm, Nombre, Artículo, Descripción del artículo, Cant., Precio de venta,\r\n" +
                        "     Importe, Código de impuesto de venta, Términos y Fecha de vencimiento\r\n" +
                        "     (Type, Date, Num, Name, Item, Item Description, Qty, Sales Price, Amount, Sales Tax Code, Terms, Due Date).\r\n" +
                        "   • Pestaña Filtros (Filters): Tipo de transacción = Varios → Factura, Recibo de venta y Nota de crédito.\r\n" +
                        "     Nivel de detalle = Todo excepto el resumen (All except summary). No filtre por cuenta.\r\n" +
                        "   • Memorice el reporte como \"Transacciones e-CF\" para no repetir estos pasos.\r\n\r\n" +
                        "2. Exportar\r\n" +
                        "   Pulse Excel → Crear un archivo nuevo → \"Crear un archivo de valores separados por comas (.csv)\".\r\n" +
                        "   Al guardar, elija una carpeta de SU computadora (aparece como \"C en <nombre de su PC>\" o \\\\tsclient\\C).\r\n\r\n" +
                        "3. RNC y correo de los clientes (para crédito fiscal E31 y envío por correo)\r\n" +
                        "   Informes → Listas → Lista de contactos de clientes (Customer Contact List), con las columnas\r\n" +
                        "   Cliente, RNC (o Núm. de reventa / Resale Num) y Correo electrónico. Expórtela igual, como .csv.\r\n" +
                        "   Basta importarla de nuevo cuando agregue clientes.\r\n\r\n" +
                        "4. En este plugin: Importar archivo… → elija los dos archivos → Emitir pendientes.\r\n" +
                        "   Volver a importar el mismo período no duplica nada: cada factura se emite una sola vez.\r\n\r\n" +
                        "Si en el Escritorio remoto no aparece su computadora al guardar, el proveedor del servidor tiene\r\n" +
                        "desactivadas las unidades redirigidas: guarde el .csv en el servidor y envíeselo por correo."
                });
                f.ShowDialog(this);
            }
        }

        /// <summary>
        /// Copies the value meant for QuickBooks' Other field, preferring ValorOther over the plain
        /// e-NCF. In file mode this is how the value reaches QuickBooks by hand.
        /// </summary>
        private void CopiarEncf()
        {
            var r = Seleccionada(); if (r == null) return;
            if (r.Encf == string.Empty) { MessageBox.Show(this, "Esta transacción todavía no tiene e-NCF.", "e-CF para QuickBooks"); return; }
            string txt = r.ValorOther != string.Empty ? r.ValorOther : r.Encf;
            // When the copy fails, for instance because another program holds the clipboard, the
            // status bar says so.
            try { Clipboard.SetText(txt); }
            catch (Exception ex) { estado.Text = "No se pudo copiar " + txt + " al portapapeles: " + ex.Message; return; }
            estado.Text = "Copiado: " + txt + " — péguelo en el campo Other / Otro de la factura " + r.RefNumber + " en QuickBooks.";
        }

        /// <summary>
        /// Makes sure an imported credit memo names the invoice it modifies. The user either picks
        /// an imported invoice of the same customer that can already print, or types an e-NCF and
        /// its date. The choice is stored on the row's ArchTxn and in the saved store. Returns
        /// false when the user cancels.
        /// </summary>
        private bool ElegirFacturaModificada(QbTxnRow r)
        {
            var a = r.Arch;
            // Already linked, either to an imported invoice or to a typed e-NCF, so no dialog is
            // shown.
            if (a.LinkedTxnId != string.Empty || a.NcfModificado != string.Empty) return true;
            // Candidates are imported, non-credit-memo rows of the same customer (compared
            // case-insensitively) that have an e-NCF and can print. They come only from the rows
            // currently loaded, so invoices outside the date range are not offered.
            var cand = filas.Where(x =>
                x.Arch != null && x.Type != "CreditMemo" && x.Encf != string.Empty && x.Imprimible &&
                string.Equals(x.Customer, r.Customer, StringComparison.OrdinalIgnoreCase)).ToList();
            using (var f = new Form { Text = "Nota de crédito " + r.RefNumber + " — factura que modifica", StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(620, 360), Font = Ui.Fuente, MinimizeBox = false, MaximizeBox = false, FormBorderStyle = FormBorderStyle.FixedDialog })
            {
                var etiqueta = new Label { Text = "Elija la factura de " + r.Customer + " que corrige esta nota de crédito:", Dock = DockStyle.Top, Height = 34, Padding = new Padding(10, 10, 10, 0) };
                var lista = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
                // List entries are added in the same order as `cand`, so a selected index maps
                // straight to cand[index].
                foreach (var x in cand) lista.Items.Add(x.Encf + "   ·   " + x.TypeLabel + " " + x.RefNumber + "   ·   " + x.TxnDate + "   ·   " + x.Total.ToString("N2"));
                // With no candidates, a placeholder line is shown. The OK handler checks
                // cand.Count, so selecting the placeholder does nothing.
                if (lista.Items.Count == 0) lista.Items.Add("(No hay facturas importadas de este cliente con e-CF. Use \"Escribir e-NCF…\")");
                var pie = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 46, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(6) };
                var ok = Ui.Boton("Usar esta factura", true);
                var manual = Ui.Boton("Escribir e-NCF…", false);
                var no = Ui.Boton("Cancelar", false);
                // The dialog closes with OK only when a real candidate is selected. The link is
                // kept as that invoice's TxnId.
                ok.Click += (s, e) => { if (cand.Count > 0 && lista.SelectedIndex >= 0) { a.LinkedTxnId = cand[lista.SelectedIndex].TxnId; f.DialogResult = DialogResult.OK; } };
                manual.Click += (s, e) =>
                {
                    string nc = Ui.Pedir(f, "e-NCF modificado", "e-NCF de la factura que corrige (ej. E310000000012):", string.Empty);
                    if (string.IsNullOrEmpty(nc)) return;
                    string fe = Ui.Pedir(f, "Fecha del e-NCF", "Fecha de esa factura (dd/mm/aaaa):", string.Empty);
                    DateTime d;
                    // Accepts "d/M/yyyy", "dd/MM/yyyy" or "yyyy-MM-dd" in invariant culture. Any
                    // other text, or a cancelled prompt, shows "Fecha no válida." and keeps the
                    // dialog open.
                    if (fe == null || !DateTime.TryParseExact(fe, new[] { "d/M/yyyy", "dd/MM/yyyy", "yyyy-MM-dd" }, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out d))
                    { MessageBox.Show(f, "Fecha no válida.", "e-CF para QuickBooks"); return; }
                    // The typed e-NCF is stored trimmed and in upper case, and its date is
                    // normalized to "yyyy-MM-dd".
                    a.NcfModificado = nc.Trim().ToUpperInvariant();
                    a.FechaNcfModificado = d.ToString("yyyy-MM-dd");
                    f.DialogResult = DialogResult.OK;
                };
                no.Click += (s, e) => f.DialogResult = DialogResult.Cancel;
                pie.Controls.AddRange(new Control[] { ok, manual, no });
                f.Controls.Add(lista); f.Controls.Add(etiqueta); f.Controls.Add(pie);
                if (f.ShowDialog(this) != DialogResult.OK) return false;
                // guarda el e-NCF modificado también en el archivo importado
                var st = ArchivoStore.Load();
                var t = st.Txn(a.Type, a.TxnId);
                // The store is re-read from disk and the three link fields are copied onto the
                // matching stored transaction. It is saved only when that transaction is found.
                if (t != null) { t.LinkedTxnId = a.LinkedTxnId; t.NcfModificado = a.NcfModificado; t.FechaNcfModificado = a.FechaNcfModificado; st.Save(); }
            }
            return true;
        }

        /// <summary>
        /// Sends one imported transaction to the e-CF service, with XML built from the import and
        /// the matching imported customer, and applies any returned document to the row. Single and
        /// batch issuing both use it.
        /// </summary>
        private Dictionary<string, object> EnviarArchivo(QbTxnRow r)
        {
            var a = r.Arch;
            var res = new EcfApi(cfg).Emitir(r.Type, r.TxnId, ImportadorQb.TxnXml(a), ImportadorQb.CustomerXml(a, arch.Cliente(a.Customer)));
            var doc = res.ContainsKey("documento") ? res["documento"] as Dictionary<string, object> : null;
            if (doc != null) EcfApi.Apply(r, doc);
            return res;
        }

        /// <summary>
        /// Issues one imported row. Rows with import problems are refused, and credit memos must
        /// first be linked to the invoice they modify. The result handling matches Emitir, without
        /// any QuickBooks write-back.
        /// </summary>
        private void EmitirArchivo(QbTxnRow r)
        {
            if (r.Arch.Problema != string.Empty)
            {
                MessageBox.Show(this, r.Arch.Problema + "\n\nCorrija el reporte en QuickBooks, expórtelo de nuevo e impórtelo.",
                    "Revisar archivo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Cancelling the invoice choice cancels the issue.
            if (r.Type == "CreditMemo" && !ElegirFacturaModificada(r)) return;
            Dictionary<string, object> res = null;
            estado.Text = "Emitiendo " + r.TypeLabel + " " + r.RefNumber + "…";
            Ui.Run(this, () => res = EnviarArchivo(r), () =>
            {
                Pintar();
                string resu = Convert.ToString(res["resultado"]);
                string detalle = res.ContainsKey("mensaje") ? Convert.ToString(res["mensaje"]) : string.Empty;
                if (resu == "emitted" || resu == "already")
                {
                    estado.Text = r.TypeLabel + " " + r.RefNumber + " → " + r.Encf + " (" + EstadoTexto(r) + ")";
                    if (r.Imprimible && cfg.PreguntarImprimirAlEmitir && MessageBox.Show(this,
                        "e-CF emitido: " + r.Encf + "\n¿Desea imprimir la factura con QR ahora?", "e-CF para QuickBooks",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes) Imprimir(cfg.FormatoPredeterminado);
                }
                else MessageBox.Show(this, detalle == string.Empty ? "No se pudo emitir." : detalle, "e-CF para QuickBooks", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }, ex => { estado.Text = string.Empty; MessageBox.Show(this, ex.Message, "No se pudo emitir", MessageBoxButtons.OK, MessageBoxIcon.Warning); Cargar(true); });
        }

        /// <summary>
        /// Issues every pending imported row in the current list, oldest first, after one
        /// confirmation. Credit memos without a linked invoice or e-NCF are left out and reported,
        /// because each needs its own choice through "Emitir ahora".
        /// </summary>
        private void EmitirPendientes()
        {
            // A row qualifies when it is imported, has a pending status, has no import problem,
            // and is either not a credit memo or already linked. Sorting by date plus reference
            // issues in chronological order.
            var lote = filas.Where(
                r => r.Arch != null && Pendientes.Contains(r.Estado) && r.Arch.Problema == string.Empty &&
                     (r.Type != "CreditMemo" || r.Arch.LinkedTxnId != string.Empty || r.Arch.NcfModificado != string.Empty)).OrderBy(r => r.TxnDate + r.RefNumber).ToList();
            int notasSinFactura = filas.Count(r => r.Arch != null && r.Type == "CreditMemo" && Pendientes.Contains(r.Estado) && r.Arch.LinkedTxnId == string.Empty && r.Arch.NcfModificado == string.Empty);
            if (lote.Count == 0)
            {
                MessageBox.Show(this, "No hay transacciones pendientes de emitir en estas fechas." +
                    (notasSinFactura > 0 ? "\n\nHay " + notasSinFactura + " notas de crédito: emítalas una a una con \"Emitir ahora\" para elegir la factura que modifican." : string.Empty), "e-CF para QuickBooks");
                return;
            }
            // The confirmation shows the count, the summed totals and the configured user name.
            if (MessageBox.Show(this, string.Format("Se emitirán {0} transacciones ({1:N2} en total) en la conexión {2}.\n\n¿Continuar?",
                lote.Count, lote.Sum(r => r.Total), cfg.Usuario), "Emitir pendientes", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

            // Counters filled inside the work delegate and read in the success callback.
            int ok = 0, mal = 0; var errores = new List<string>();
            Ui.Run(this, () =>
            {
                for (int i = 0; i < lote.Count; i++)
                {
                    var r = lote[i];
                    int numero = i + 1;
                    // Progress is posted through BeginInvoke. `numero` is a per-iteration copy, so
                    // each message shows its own position, such as "3 de 10".
                    BeginInvoke(new Action(() => estado.Text = string.Format("Emitiendo {0} de {1}: {2} {3}…", numero, lote.Count, r.TypeLabel, r.RefNumber)));
                    try
                    {
                        // Each row has its own try/catch, so one failure is counted and recorded
                        // while the rest of the batch continues.
                        var res = EnviarArchivo(r);
                        string resu = Convert.ToString(res["resultado"]);
                        if (resu == "emitted" || resu == "already") ok++;
                        else { mal++; errores.Add(r.TypeLabel + " " + r.RefNumber + ": " + (res.ContainsKey("mensaje") ? Convert.ToString(res["mensaje"]) : resu)); }
                    }
                    catch (Exception e) { mal++; errores.Add(r.TypeLabel + " " + r.RefNumber + ": " + e.Message); }
                    System.Threading.Thread.Sleep(5);
                }
            }, () =>
            {
                // A silent reload fetches the final statuses from the service for the whole range.
                Cargar(true);
                string resumen = string.Format("Emitidas: {0}. Con problema: {1}.", ok, mal);
                if (notasSinFactura > 0) resumen += "\n\n" + notasSinFactura + " notas de crédito esperan que elija la factura que modifican (\"Emitir ahora\").";
                // At most 15 errors are listed. For example, 20 failures show the first 15
                // followed by "…".
                if (errores.Count > 0) resumen += "\n\n" + string.Join("\n", errores.Take(15)) + (errores.Count > 15 ? "\n…" : string.Empty);
                MessageBox.Show(this, resumen, "Emitir pendientes", MessageBoxButtons.OK, mal > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
            }, null);
        }

        /// <summary>
        /// Starts as an empty store and is replaced by each file-mode load and import. Correo and
        /// EnviarArchivo look up imported customers in it.
        /// </summary>
        private ArchivoStore arch = new ArchivoStore();
        /// <summary>
        /// Created in the constructor. AjustarModo toggles their visibility by mode.
        /// </summary>
        private Button bImportar, bTodo, bCopiar, bComo, bAdapt;
    }
}
