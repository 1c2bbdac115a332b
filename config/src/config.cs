/*
 * Reads a user, password and port from a JSON file beside the executable, keeping a built-in
 * default for each field that is missing or unusable. A login window is built from these values
 * and compares what is typed against them. On a match it asks the local service for a probe path
 * over HTTP. If that answers with a non-empty body, it opens the service's root page in the
 * default browser; otherwise it shows a warning. The window closes after either outcome.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Evvodex.Balanza
{
    // ----------------------------------------------------------------------
    // Lee balanza.json junto al exe (SOLO LECTURA).
    // Si falta un campo se usa el valor por defecto.
    // ----------------------------------------------------------------------
    class Config
    {
        /// <summary>
        /// Defaults stay in effect unless Leer finds a usable value for the field in the file.
        /// </summary>
        public string Usuario     = "admin";
        public string Clave       = "admin";
        public int    Http        = 30000;

        public static string Ruta()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "balanza.json");
        }

        public static Config Leer()
        {
            Config c = new Config();
            try
            {
                string ruta = Ruta();
                // A missing file is not an error: all three defaults are returned.
                if (!File.Exists(ruta)) return c;
                JavaScriptSerializer js = new JavaScriptSerializer();
                // If the top-level JSON is not an object, such as an array, the cast gives null
                // and the defaults are kept.
                Dictionary<string, object> d = js.DeserializeObject(File.ReadAllText(ruta))
                    as Dictionary<string, object>;
                if (d == null) return c;
                object v;
                // The user is trimmed here, and Entrar trims the typed user too, so surrounding
                // spaces on either side never matter; a blank or whitespace-only value keeps the
                // default.
                if (d.TryGetValue("usuario", out v) && v != null && v.ToString().Trim() != "") c.Usuario = v.ToString().Trim();
                // The password is not trimmed, so spaces are part of it; only an empty string
                // keeps the default.
                if (d.TryGetValue("clave",   out v) && v != null && v.ToString() != "")        c.Clave   = v.ToString();
                // A value that does not convert, such as "abc", throws and falls into the catch,
                // but Usuario and Clave already read from the file stay set; only Http keeps its
                // default.
                if (d.TryGetValue("http",    out v) && v != null)                              c.Http    = Convert.ToInt32(v);
            }
            catch { }                                  // si el json esta dañado: defaults
            return c;
        }
    }

    // Pequeña ventana de login + acceso al panel de configuracion (HTTP).
    class VentanaLogin : Form
    {
        readonly Config _cfg;
        TextBox _usuario, _clave;
        Label _error;

        public VentanaLogin()
        {
            // The file is read once, here, so edits made while the window is open have no effect
            // until the next run.
            _cfg = Config.Leer();
            Text = "Balanza - configuracion";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false; MinimizeBox = false;
            ClientSize = new Size(360, 260);
            BackColor = Color.FromArgb(15, 23, 42);
            ForeColor = Color.FromArgb(248, 250, 252);
            Font = new Font("Segoe UI", 9.5f);
            // A missing or invalid icon file is ignored, and the default form icon is shown.
            try { Icon = new Icon(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "balanza-on.ico")); } catch { }

            Label titulo = new Label();
            titulo.Text = "Balanza"; titulo.Font = new Font("Segoe UI", 14f, FontStyle.Bold);
            titulo.ForeColor = Color.FromArgb(248, 250, 252);
            titulo.SetBounds(24, 20, 300, 30); Controls.Add(titulo);

            Label sub = new Label();
            sub.Text = "Entre para configurar el puerto"; sub.ForeColor = Color.FromArgb(148, 163, 184);
            sub.SetBounds(24, 50, 300, 20); Controls.Add(sub);

            Label lU = new Label(); lU.Text = "Usuario"; lU.ForeColor = Color.FromArgb(148, 163, 184);
            lU.SetBounds(24, 84, 300, 18); Controls.Add(lU);
            _usuario = new TextBox(); _usuario.SetBounds(24, 104, 312, 26);
            _usuario.BackColor = Color.FromArgb(11, 18, 32); _usuario.ForeColor = Color.FromArgb(248, 250, 252);
            _usuario.BorderStyle = BorderStyle.FixedSingle; _usuario.Text = _cfg.Usuario;
            Controls.Add(_usuario);

            Label lC = new Label(); lC.Text = "Clave"; lC.ForeColor = Color.FromArgb(148, 163, 184);
            lC.SetBounds(24, 138, 300, 18); Controls.Add(lC);
            _clave = new TextBox(); _clave.SetBounds(24, 158, 312, 26);
            _clave.BackColor = Color.FromArgb(11, 18, 32); _clave.ForeColor = Color.FromArgb(248, 250, 252);
            _clave.BorderStyle = BorderStyle.FixedSingle; _clave.UseSystemPasswordChar = true;
            Controls.Add(_clave);

            _error = new Label(); _error.Text = ""; _error.ForeColor = Color.FromArgb(252, 165, 165);
            _error.SetBounds(24, 188, 312, 18); Controls.Add(_error);

            Button entrar = new Button();
            entrar.Text = "Entrar"; entrar.SetBounds(24, 210, 312, 34);
            entrar.BackColor = Color.FromArgb(37, 99, 235); entrar.ForeColor = Color.White;
            entrar.FlatStyle = FlatStyle.Flat; entrar.FlatAppearance.BorderSize = 0;
            entrar.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            entrar.Click += delegate { Entrar(); };
            Controls.Add(entrar);

            // Pressing Enter in either text box runs the same path as clicking the button.
            AcceptButton = entrar;
        }

        void Entrar()
        {
            if (_usuario.Text.Trim() != _cfg.Usuario || _clave.Text != _cfg.Clave)
            {
                _error.Text = "Usuario o clave incorrectos";
                // On a failed login the form stays open, and the password box is emptied for a new
                // try.
                _clave.Clear(); _clave.Focus();
                return;
            }
            // AbrirPagina shows its message boxes modally, so they appear before Close; the window
            // closes whether or not the page opened.
            AbrirPagina();
            Close();
        }

        void AbrirPagina()
        {
            string url = "http://127.0.0.1:" + _cfg.Http + "/";
            try
            {
                WebClient wc = new WebClient(); wc.Encoding = Encoding.UTF8;
                string r = wc.DownloadString("http://127.0.0.1:" + _cfg.Http + "/hola");
                if (String.IsNullOrEmpty(r)) { Avisar(); return; }
            }
            catch { Avisar(); return; }
            // Starting a URL on .NET Framework goes through the shell, which hands it to the
            // default browser.
            try { Process.Start(url); }
            catch (Exception e)
            {
                MessageBox.Show("No se pudo abrir el navegador:\n" + e.Message, "Balanza");
            }
        }

        void Avisar()
        {
            MessageBox.Show("El servicio de la balanza no responde en el puerto " + _cfg.Http +
                ".\n\nAbra tec_balanza.exe (el icono de la bandeja) y vuelva a intentar.",
                "Balanza", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
