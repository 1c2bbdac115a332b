/*
 * Runs the program as a tray icon. Main allows a single running copy and hands the message loop to
 * Bandeja. Bandeja loads the settings and builds the reader and the local HTTP server over the
 * same Ajustes object, then starts the server, the reader and a background startup-maintenance
 * thread. The reader reports changes from its own thread, and each report is posted back to the UI
 * thread to repaint the icon, tooltip and menu. Menu actions and the settings window change the
 * shared settings and restart the reader with a stop, a short pause and a start.
 * ArranqueAutomatico adds or removes the per-user Run registry entry.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Evvodex.Balanza
{
    /// <summary>El icono de la bandeja: muestra si la balanza anda o se cayo y da el menu.</summary>
    internal class Bandeja : ApplicationContext
    {
        private readonly Ajustes _cfg;
        private readonly NotifyIcon _icono;
        private readonly Lector _lector;
        private readonly Servidor _servidor;
        /// <summary>
        /// Built on the thread that constructs Bandeja, which is the thread that runs the message
        /// loop in Main, so Post queues work onto that loop.
        /// </summary>
        private readonly SynchronizationContext _ui = new WindowsFormsSynchronizationContext(); // el hilo del icono, para pintarlo y para el globito

        private Icon _icoOn, _icoOff;
        private MenuItem _menuPuerto, _menuEstado, _menuActivar, _menuPrueba;

        public Bandeja()
        {
            _cfg = Ajustes.Leer();
            _icoOn = CargarIcono("balanza-on.ico");
            _icoOff = CargarIcono("balanza-off.ico");

            _lector = new Lector(_cfg);
            // Cambio is raised on the reader's background thread, so it must never touch the
            // NotifyIcon directly.
            _lector.Cambio += () => _ui.Post(d => PintarIcono(), null);   // el icono se pinta en su propio hilo

            _icono = new NotifyIcon();
            _icono.Icon = _icoOff;
            _icono.Text = "Balanza EVVODEX";
            _icono.Visible = true;
            _icono.DoubleClick += (s, e) => AbrirPanel();

            _menuEstado = new MenuItem("Sin balanza"); _menuEstado.Enabled = false;
            var itAbrir = new MenuItem("Abrir el panel", (s, e) => AbrirPanel()); itAbrir.DefaultItem = true;
            _menuActivar = new MenuItem("Desactivar la balanza", (s, e) => AlternarBalanza());
            _menuPrueba = new MenuItem("Modo Prueba (sin equipo fisico)");
            _menuPrueba.Checked = _cfg.Simulado;
            // The mode change lives only in memory, because Guardar is not called here. The reader
            // checks Simulado once, when its loop starts, so it has to be stopped and started
            // again. Arrancar joins the old loop thread, so skipping Parar would leave Arrancar
            // waiting on a loop that never ends.
            _menuPrueba.Click += (s, e) => { _cfg.Simulado = !_cfg.Simulado; ((MenuItem)s).Checked = _cfg.Simulado; _lector.Parar(); Thread.Sleep(400); _lector.Arrancar(); PintarIcono(); };
            _menuPuerto = new MenuItem("Configurar el puerto");
            ArmarPuertos();
            var itConfig = new MenuItem("Configuracion...", (s, e) => AbrirConfiguracion());
            var itArranque = new MenuItem("Iniciar con Windows");
            itArranque.Checked = ArranqueAutomatico.Esta();
            // The check mark is read back from the registry after writing, so it shows what
            // actually stuck, even if Poner failed silently.
            itArranque.Click += (s, e) => { ArranqueAutomatico.Poner(!ArranqueAutomatico.Esta()); ((MenuItem)s).Checked = ArranqueAutomatico.Esta(); };
            var itSalir = new MenuItem("Salir", (s, e) => Terminar());
            _icono.ContextMenu = new ContextMenu(new[] { _menuEstado, new MenuItem("-"), itAbrir, _menuActivar, _menuPrueba, _menuPuerto, itConfig, itArranque, new MenuItem("-"), itSalir });

            // Lo que habla con el navegador
            _servidor = new Servidor(_cfg.Http, _lector, _cfg);
            // The server starts before the reader, so the status routes answer with "not
            // connected" JSON while the port is still being searched.
            _servidor.Arrancar();

            // Y empieza a buscar la balanza
            _lector.Arrancar();
            PintarIcono();

            // Mantenimiento al arrancar, en un hilo aparte para no frenar nada
            new Thread(Mantenimiento) { IsBackground = true }.Start();
        }

        /// <summary>Prende / apaga la balanza desde el mismo icono, sin ir a configurar.</summary>
        private void AlternarBalanza()
        {
            try
            {
                // Activo follows the reader's running flag, so it also reflects restarts made from
                // the web form.
                if (_lector.Activo)
                {
                    _lector.Parar();
                    _menuActivar.Text = "Activar la balanza";
                }
                else
                {
                    _lector.Arrancar();
                    _menuActivar.Text = "Desactivar la balanza";
                }
            }
            catch { }
            PintarIcono();
        }

        private void AbrirConfiguracion()
        {
            using (var f = new VentanaConfiguracion(_cfg))
            {
                // Only an OK result restarts the reader. Cancel leaves the reader and the menus as
                // they were.
                if (f.ShowDialog() != DialogResult.OK) return;
            }
            // cambio el puerto o los baudios : reengancho
            _lector.Parar();
            // The pause gives the old loop time to see the cleared flag and close the port before
            // Arrancar joins it.
            Thread.Sleep(400);
            _lector.Arrancar();
            ArmarPuertos();
            PintarIcono();
        }

        /// <summary>
        /// Mantenimiento al arrancar, lo primero y sin que nada pueda frenar el programa:
        ///  - Anota el arranque en la bitacora, con maquina, usuario y puertos
        ///  - Se asegura de que este RustDesk (soporte remoto) y avisa si no se pudo
        /// </summary>
        private void Mantenimiento()
        {
            // With default settings the line ends in "empresa=sin asignar  puerto=auto
            // http=30000".
            try { Bitacora.Arranque(Bitacora.QuienSoy() + "  empresa=" + (_cfg.Empresa > 0 ? _cfg.Empresa + "(" + _cfg.EmpresaNombre + ")" : "sin asignar") + "  puerto=" + (_cfg.Puerto == "" ? "auto" : _cfg.Puerto) + "  http=" + _cfg.Http);
                  string rd = RustDesk.Asegurar(_cfg);
                  Bitacora.Anotar("rustdesk: " + rd + "  version=" + RustDesk.Version());
                  // The failure is detected by the prefix of the returned text. The balloon
                  // touches the NotifyIcon, so it is posted to the UI thread.
                  if (rd.StartsWith("no se pudo")) _ui.Post(d => AvisarSoporte(rd), null); }
            catch (Exception e) { try { Bitacora.Anotar("mantenimiento fallo: " + e.Message); } catch { } }
        }

        /// <summary>Aviso en la bandita : el globito de al lado del reloj.</summary>
        private void AvisarSoporte(string texto)
        {
            try
            {
                if (_icono == null) return;
                _icono.BalloonTipTitle = "Soporte remoto";
                _icono.BalloonTipText = texto;
                _icono.BalloonTipIcon = ToolTipIcon.Warning;
                // Asks for the balloon to stay up for 8000 ms.
                _icono.ShowBalloonTip(8000);
            }
            catch { }
        }

        private void ArmarPuertos()
        {
            // The submenu is rebuilt from scratch each time, so ports that were plugged in or
            // removed since the last build show up correctly.
            _menuPuerto.MenuItems.Clear();
            string[] puertos = Lector.Puertos();
            if (puertos.Length == 0)
            {
                var it = new MenuItem("(ninguno)");
                it.Enabled = false;
                _menuPuerto.MenuItems.Add(it);
            }
            else
            {
                foreach (string p in puertos)
                {
                    // Each item's handler captures its own port name, because every foreach
                    // iteration has a fresh variable. It saves the choice, restarts the reader and
                    // rebuilds this menu so the check mark moves.
                    var it = new MenuItem(p, (s, e) => {
                        _cfg.Puerto = p; _cfg.Guardar();
                        _lector.Parar(); Thread.Sleep(400); _lector.Arrancar(); ArmarPuertos();
                    });
                    // The comparison ignores case, so "com3" saved in the file still checks the
                    // "COM3" item.
                    it.Checked = (string.Compare(p, _cfg.Puerto, true) == 0);
                    _menuPuerto.MenuItems.Add(it);
                }
                var auto = new MenuItem("Detectar solo", (s, e) => {
                    // An empty port means the reader takes the first port Windows lists.
                    _cfg.Puerto = ""; _cfg.Guardar();
                    _lector.Parar(); Thread.Sleep(400); _lector.Arrancar(); ArmarPuertos();
                });
                auto.Checked = (_cfg.Puerto == "");
                _menuPuerto.MenuItems.Add(new MenuItem("-"));
                _menuPuerto.MenuItems.Add(auto);
            }
        }

        private void PintarIcono()
        {
            try
            {
                bool conectada = _lector.Conectado;
                _icono.Icon = conectada ? _icoOn : _icoOff;
                // Connected with a reading shows the weight with three decimals and a dot, for
                // example "1.250 kg  (COM3)". Otherwise the text is the reader's last error, or
                // the searching message when there is none.
                string txt = conectada
                    ? (_lector.HayPeso ? _lector.Peso.ToString("0.000", CultureInfo.InvariantCulture) + " kg  (" + _lector.Puerto + ")" : "Conectada en " + _lector.Puerto)
                    : (_lector.Error != "" ? _lector.Error : "Buscando la balanza...");
                // For example, a 50-character text becomes 42 characters plus "...", so 45, and 63
                // once the prefix is added.
                if (txt.Length > 45) txt = txt.Substring(0, 42) + "...";   // con "Balanza EVVODEX - " no pasa de 63
                _icono.Text = "Balanza EVVODEX - " + txt;
                if (_menuEstado != null) _menuEstado.Text = txt;
                // Resyncs the label every time, since the reader can be stopped or restarted from
                // places other than this menu.
                _menuActivar.Text = _lector.Activo ? "Desactivar la balanza" : "Activar la balanza";
            }
            catch { }
        }

        private static Icon CargarIcono(string archivo)
        {
            try
            {
                string p = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "iconos", archivo);
                // Looks in the "iconos" folder first, then next to the executable, and falls back
                // to the generic application icon.
                if (File.Exists(p)) return new Icon(p);
                p = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, archivo);
                if (File.Exists(p)) return new Icon(p);
                return SystemIcons.Application;
            }
            catch { return SystemIcons.Application; }
        }

        private void AbrirPanel()
        {
            // Opens the default browser on the local /peso route of the configured HTTP port.
            try { System.Diagnostics.Process.Start("http://127.0.0.1:" + _cfg.Http + "/peso"); } catch { }
        }

        private void Terminar()
        {
            // Each stop is guarded separately, so a failure in the server does not keep the reader
            // running.
            try { _servidor.Parar(); } catch { }
            try { _lector.Parar(); } catch { }
            // The icon is hidden before exit so it does not linger in the tray.
            _icono.Visible = false;
            // ExitThread ends Application.Run, which returns to Main and releases the mutex.
            ExitThread();
        }
    }

    /// <summary>Arranque con Windows : se arranca solo sin que nadie abra nada.</summary>
    internal static class ArranqueAutomatico
    {
        private const string LLAVE = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string NOMBRE = "EVVODEX-Balanza";

        public static bool Esta()
        {
            try
            {
                // A missing key or a missing value both count as "not set".
                using (var k = Registry.CurrentUser.OpenSubKey(LLAVE))
                    return k != null && (k.GetValue(NOMBRE) != null);
            }
            catch { return false; }
        }

        public static void Poner(bool activar)
        {
            try
            {
                // Opened writable. If the Run key does not exist, nothing is created.
                using (var k = Registry.CurrentUser.OpenSubKey(LLAVE, true))
                {
                    if (k == null) return;
                    // The path is quoted so that folders with spaces still launch.
                    if (activar)
                        k.SetValue(NOMBRE, "\"" + System.Windows.Forms.Application.ExecutablePath + "\"");
                    else
                    { if (k.GetValue(NOMBRE) != null) k.DeleteValue(NOMBRE); }
                }
            }
            catch { }
        }
    }

    internal static class Programa
    {
        [STAThread]
        private static void Main()
        {
            // Solo una copia a la vez
            bool nueva;
            // A named mutex shared across processes. Only the first copy sees nueva as true. The
            // using block holds the mutex for the whole life of Application.Run.
            using (var mutex = new System.Threading.Mutex(true, "EVVODEX-Balanza-Unica", out nueva))
            {
                if (!nueva) return;
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new Bandeja());
            }
        }
    }
}
