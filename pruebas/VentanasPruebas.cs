/*
 * Opens real WinForms windows: the login form with a wrong password, and the tray icon, whose
 * startup must show the port error and log the RustDesk state, and whose Configuracion window must
 * write balanza.json on Guardar.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Evvodex.Balanza.Pruebas
{
    // Abren ventanas de verdad: necesitan DISPLAY (Xvfb).
    public class VentanasPruebas
    {
        /// <summary>
        /// Searches direct children only; First fails the test if nothing matches.
        /// </summary>
        static T Control<T>(Control padre, System.Func<T, bool> cual) where T : Control
        {
            return padre.Controls.OfType<T>().First(cual);
        }

        [Fact]
        public void LoginConClaveMalaAvisaYVaciaLaClave()
        {
            using (var f = new VentanaLogin())
            {
                f.Show();
                var clave = Control<TextBox>(f, t => t.UseSystemPasswordChar);
                clave.Text = "clave-mala";
                Control<Button>(f, b => b.Text == "Entrar").PerformClick();
                Assert.Contains(f.Controls.OfType<Label>(), l => l.Text == "Usuario o clave incorrectos");
                Assert.Equal("", clave.Text);
                Assert.True(f.Visible);
            }
        }

        // Desde el menu de la bandeja: abre la configuracion y "Guardar" escribe balanza.json.
        [Fact]
        public void ElMenuAbreLaConfiguracionYGuardar()
        {
            // The saved settings name a port that cannot be opened and turn off the RustDesk
            // install, so startup has a known error and a known RustDesk result.
            new Ajustes { Puerto = "/dev/ttyBAL", Http = Ayuda.PuertoLibre(), InstalarRustDesk = false }.Guardar();
            // Log length at this point, so that only lines written afterwards are searched.
            long largo = File.Exists(Bitacora.Archivo()) ? new FileInfo(Bitacora.Archivo()).Length : 0;
            var bandeja = new Bandeja();
            // The menu is reached by reflection through the private _icono field.
            var menu = ((NotifyIcon)typeof(Bandeja).GetField("_icono", BindingFlags.NonPublic | BindingFlags.Instance)
                .GetValue(bandeja)).ContextMenu.MenuItems.Cast<MenuItem>();
            // The waits call Application.DoEvents to pump UI messages that no running loop would
            // otherwise handle; finally clicks Salir so the tray closes even on failure.
            try
            {
                // Un error largo tambien se ve en el menu (el texto del icono no pasa de 63)
                Ayuda.Esperar(() => { Application.DoEvents(); return menu.First().Text.StartsWith("No se pudo abrir /dev/ttyBAL"); });
                // El mantenimiento del arranque anota como quedo RustDesk.
                Ayuda.Esperar(() => File.Exists(Bitacora.Archivo()) && System.Text.RegularExpressions.Regex.IsMatch(
                    File.ReadAllText(Bitacora.Archivo()).Substring((int)largo), "rustdesk: (ya estaba|falta \\(instalacion desactivada\\))  version="));

                // With the file deleted, the check at the end proves that Guardar wrote it again.
                File.Delete(Ajustes.Ruta());
                bool abierta = false;
                // This WinForms timer ticks on the UI thread and presses Guardar once the window
                // is open; abierta is checked right after the menu click, so the test relies on
                // that click returning only after the window closes.
                var reloj = new Timer { Interval = 300 };
                reloj.Tick += delegate
                {
                    var v = Application.OpenForms.OfType<VentanaConfiguracion>().FirstOrDefault();
                    if (v == null) return;
                    reloj.Stop();
                    abierta = true;
                    Control<Button>(v, b => b.Text == "Guardar").PerformClick();
                };
                reloj.Start();
                menu.First(m => m.Text == "Configuracion...").PerformClick();
                Assert.True(abierta);
                Assert.Contains("\"puerto\": \"/dev/ttyBAL\"", File.ReadAllText(Ajustes.Ruta()));
            }
            finally { menu.First(m => m.Text == "Salir").PerformClick(); }
        }
    }
}
