/*
 * Shows each adaptation step as a check box with its description underneath, and runs the ticked
 * steps in list order when Ejecutar is clicked. The check boxes and the click handler share the
 * same step objects, so ticking a box changes what the next run executes. All ticked steps run
 * inside one QuickBooks session, handed to Ui.Run together with a completion callback and an error
 * callback. Each step's title goes to the output box, followed by the lines the step returns,
 * indented. If anything throws, the lines gathered so far are shown with the error message
 * appended.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace EcfQuickBooks
{
    // Diálogo de Adaptación DGII: ejecuta en QuickBooks los pasos marcados de Adaptacion.Pasos().
    public class AdaptacionForm : Form
    {
        /// <summary>
        /// Loaded once per dialog. The check boxes write Marcado straight into these objects, and
        /// the Ejecutar handler filters on it.
        /// </summary>
        private readonly List<PasoAdaptacion> pasos = Adaptacion.Pasos();
        private readonly TextBox salida = new TextBox
        {
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, BackColor = Color.White
        };

        public AdaptacionForm()
        {
            Text = "Adaptación DGII";
            Font = Ui.Fuente;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(760, 620);
            MinimizeBox = false;

            var lista = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(10) };
            foreach (var p in pasos)
            {
                var paso = p;
                var cb = new CheckBox { Text = paso.Titulo, Checked = paso.Marcado, AutoSize = true, Font = new Font(Ui.Fuente, FontStyle.Bold) };
                cb.CheckedChanged += (s, e) => paso.Marcado = cb.Checked;
                lista.Controls.Add(cb);
                lista.Controls.Add(new Label { Text = paso.Descripcion, MaximumSize = new Size(720, 0), AutoSize = true, ForeColor = Color.DimGray, Margin = new Padding(20, 0, 3, 8) });
            }

            var pie = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(6) };
            var ejecutar = Ui.Boton("Ejecutar", true);
            var cerrar = Ui.Boton("Cerrar", false);
            cerrar.DialogResult = DialogResult.Cancel;
            ejecutar.Click += (s, e) =>
            {
                // The ticked steps are captured when the button is clicked, so toggling a box
                // during a run does not change which steps execute.
                var marcados = pasos.Where(x => x.Marcado).ToList();
                var lineas = new List<string>();
                // Both callbacks re-enable the button, so a second session cannot be started while
                // one is in progress.
                ejecutar.Enabled = false;
                salida.Text = "Ejecutando en QuickBooks…";
                // Una sola sesión de QuickBooks para todos los pasos marcados.
                Ui.Run(this, () =>
                {
                    // The using block disposes the session even when Open or a step throws, and
                    // the exception then reaches the error callback.
                    using (var qb = new QuickBooksSession())
                    {
                        qb.Open();
                        foreach (var paso in marcados)
                        {
                            lineas.Add(paso.Titulo);
                            // Each step's returned lines are indented three spaces under its
                            // title. For example, a step returning two lines adds three lines to
                            // the box.
                            lineas.AddRange(paso.Ejecutar(qb).Select(l => "   " + l));
                        }
                    }
                }, () => { salida.Lines = lineas.ToArray(); ejecutar.Enabled = true; },
                ex => { lineas.Add("✖ " + ex.Message); salida.Lines = lineas.ToArray(); ejecutar.Enabled = true; });
            };
            pie.Controls.AddRange(new Control[] { cerrar, ejecutar });
            // The fill-docked output box is added first because docking is laid out from the last
            // control added. The top list and bottom footer claim their space first, and the box
            // takes what remains.
            Controls.Add(salida); Controls.Add(lista); Controls.Add(pie);
            CancelButton = cerrar;
        }
    }
}
