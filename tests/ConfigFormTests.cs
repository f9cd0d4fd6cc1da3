/*
 * Checks that the settings dialog saves what is typed and refuses to save when the password is
 * empty. Each test fills the form through its named controls and clicks the save button. It then
 * reads the stored settings back through Config.Load, in the fresh folder that Entorno gives every
 * test.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using EcfQuickBooks;
using Xunit;

namespace EcfQuickBooks.Tests
{
    public class ConfigFormTests : Entorno
    {
        /// <summary>
        /// Searches the whole control tree, nested children included, because of the true argument;
        /// indexing [0] throws when no control has that name, so a renamed control fails the test
        /// at once.
        /// </summary>
        static T Campo<T>(Form f, string nombre) where T : Control { return (T)f.Controls.Find(nombre, true)[0]; }

        static ConfigForm Llenar(string clave)
        {
            var f = new ConfigForm(Config.Load());
            // Showing the form puts it in Application.OpenForms, which is the list
            // SinClaveNoGuarda filters to find the warning and close it.
            f.Show();
            Campo<TextBox>(f, "Servidor").Text = "http://127.0.0.1:9";
            Campo<TextBox>(f, "Usuario").Text = "ana";
            Campo<TextBox>(f, "Clave").Text = clave;
            Campo<CheckBox>(f, "ModoArchivo").Checked = true;
            Campo<ComboBox>(f, "ImpresoraCarta").SelectedItem = "PDF";
            Campo<ComboBox>(f, "FormatoPredeterminado").SelectedItem = "80mm";
            Campo<CheckBox>(f, "EscribirEnQuickBooks").Checked = false;
            return f;
        }

        [Fact]
        public void GuardaYSeLeeIgual()
        {
            using (var f = Llenar("secreta"))
            {
                Campo<Button>(f, "Guardar").PerformClick();
                Assert.Equal(DialogResult.OK, f.DialogResult);
            }
            var c = Config.Load();
            Assert.Equal("http://127.0.0.1:9", c.Servidor);
            Assert.Equal("ana", c.Usuario);
            Assert.Equal("secreta", c.Clave);
            // The password must come back intact through Load, yet must not appear as plain text
            // anywhere in config.xml.
            Assert.DoesNotContain("secreta", File.ReadAllText(Path.Combine(Config.Folder, "config.xml")));
            Assert.True(c.ModoArchivo);
            Assert.Equal("PDF", c.ImpresoraCarta);
            // Impresora80mm is never set in Llenar, so it is saved and read back as the empty
            // string, not null.
            Assert.Equal("", c.Impresora80mm);
            Assert.Equal("80mm", c.FormatoPredeterminado);
            Assert.False(c.EscribirEnQuickBooks);
            // The form never touches PreguntarImprimirAlEmitir, so this checks that saving keeps
            // the value the fresh Config.Load gave it.
            Assert.True(c.PreguntarImprimirAlEmitir);
            // A new form built from the loaded settings must put the password back into its field.
            using (var f = new ConfigForm(c))
                Assert.Equal("secreta", Campo<TextBox>(f, "Clave").Text);
        }

        [Fact]
        public void SinClaveNoGuarda()
        {
            using (var f = Llenar(""))
            using (var t = new Timer { Interval = 500 })
            {
                // Cierra el aviso que muestra el diálogo.
                t.Tick += (s, e) => { foreach (var x in Application.OpenForms.Cast<Form>().Where(x => x != f).ToList()) x.Close(); };
                // Every 500 ms the timer closes every open form except the settings form, so the
                // modal warning shown by Guardar cannot block the click forever.
                t.Start();
                Campo<Button>(f, "Guardar").PerformClick();
                Assert.NotEqual(DialogResult.OK, f.DialogResult);
            }
            // The folder starts empty for each test, so the missing config.xml proves that nothing
            // was written.
            Assert.False(File.Exists(Path.Combine(Config.Folder, "config.xml")));
        }
    }
}
