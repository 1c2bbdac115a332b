/*
 * Shows a fixed-size dialog that edits a shared settings object: serial port and baud rate,
 * company code, HTTP port, remote-support installer options and start-with-Windows. The
 * constructor builds every control in Armar and only then fills them in Cargar, because Cargar
 * writes into those controls. Verificar looks up the typed company code at the central server for
 * immediate feedback. Guardar looks it up again, copies every value back into the settings,
 * applies autostart, persists, logs and closes with OK.
 */
using System;
using System.Drawing;
using System.IO.Ports;
using System.Windows.Forms;

namespace Evvodex.Balanza
{
    // Configuracion minima. La idea es que en planta solo haya que elegir el
    // puerto y listo - el resto vive aca, pero no hace falta tocarlo.
    class VentanaConfiguracion : Form
    {
        /// <summary>
        /// Settings object supplied by the caller. Guardar mutates it in place, so the caller sees
        /// the changes through the same reference.
        /// </summary>
        private readonly Ajustes _cfg;

        private ComboBox _cmbPuerto;
        private ComboBox _cmbBaudios;
        private TextBox _txtHttp;
        private TextBox _txtEmpresa;
        private Label _lblEmpresa;
        private CheckBox _chkRustDesk;
        private TextBox _txtUrl;
        private CheckBox _chkInicio;

        public VentanaConfiguracion(Ajustes cfg)
        {
            _cfg = cfg;
            Armar();
            Cargar();
        }

        private void Armar()
        {
            Text = "Configuracion  -  Balanza EVVODEX";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            BackColor = Color.FromArgb(250, 249, 246);
            Font = new Font("Segoe UI", 9f);
            ClientSize = new Size(470, 520);

            // Vertical cursor passed through Titulo and Etiqueta, each of which returns the next
            // y. Trace: it starts at 16, Titulo makes it 48, Etiqueta makes it 74, and the port
            // combo is placed at 71.
            int y = 16;

            y = Titulo("BALANZA", y);
            y = Etiqueta("Puerto", 20, y);
            _cmbPuerto = new ComboBox();
            _cmbPuerto.DropDownStyle = ComboBoxStyle.DropDownList;
            _cmbPuerto.Location = new Point(150, y - 3);
            _cmbPuerto.Size = new Size(280, 24);
            Controls.Add(_cmbPuerto);
            y += 32;

            y = Etiqueta("Baulidos", 20, y);
            _cmbBaudios = new ComboBox();
            _cmbBaudios.DropDownStyle = ComboBoxStyle.DropDownList;
            _cmbBaudios.Location = new Point(150, y - 3);
            _cmbBaudios.Size = new Size(120, 24);
            // Index 1 of this list is 9600, which Cargar uses as its fallback selection.
            foreach (int b in new[] { 4800, 9600, 19200, 38400, 57600, 115200 })
                _cmbBaudios.Items.Add(b.ToString());
            Controls.Add(_cmbBaudios);
            y += 36;

            y = Titulo("ESTE EQUIPO", y);
            y = Etiqueta("Empresa", 20, y);
            _txtEmpresa = new TextBox();
            _txtEmpresa.Location = new Point(150, y - 3);
            _txtEmpresa.Size = new Size(80, 24);
            Controls.Add(_txtEmpresa);

            // Verificar contra la central y mostrar el nombre en el acto, para que
            // quien atiende vea si escribio bien sin tener que guardar primero.
            var btn = new Button { Text = "Verificar", Location = new Point(238, y - 4), Size = new Size(80, 26) };
            btn.Click += delegate { Verificar(); };
            Controls.Add(btn);

            y += 30;
            _lblEmpresa = new Label
            {
                Text = "",
                AutoSize = false,
                Location = new Point(150, y),
                Size = new Size(290, 34),
                ForeColor = Color.FromArgb(90, 84, 74),
            };
            Controls.Add(_lblEmpresa);
            y += 40;

            y = Etiqueta("Puerto HTTP", 20, y);
            _txtHttp = new TextBox();
            _txtHttp.Location = new Point(150, y - 3);
            _txtHttp.Size = new Size(80, 24);
            Controls.Add(_txtHttp);
            y += 36;

            y = Titulo("SOPORTE REMOTO", y);

            _chkRustDesk = new CheckBox();
            _chkRustDesk.Text = "Instalar RustDesk si no esta";
            _chkRustDesk.Location = new Point(20, y);
            _chkRustDesk.Size = new Size(300, 22);
            Controls.Add(_chkRustDesk);
            y += 30;

            y = Etiqueta("Instalador", 20, y);
            _txtUrl = new TextBox();
            _txtUrl.Location = new Point(150, y - 3);
            _txtUrl.Size = new Size(280, 24);
            Controls.Add(_txtUrl);

            var lblAyuda = new Label
            {
                Text = "Vacio = se baja el oficial de RustDesk",
                AutoSize = false,
                Location = new Point(150, y + 22),
                Size = new Size(290, 18),
                ForeColor = Color.FromArgb(140, 132, 120),
                Font = new Font("Segoe UI", 7.5f),
            };
            Controls.Add(lblAyuda);
            y += 52;

            _chkInicio = new CheckBox();
            _chkInicio.Text = "Ejecutar al iniciar Windows";
            _chkInicio.Location = new Point(20, y);
            _chkInicio.Size = new Size(300, 22);
            Controls.Add(_chkInicio);
            y += 36;

            // The two bottom buttons use a fixed y of 478 rather than the cursor, so adding rows
            // above means checking ClientSize and these positions.
            var btnOk = new Button { Text = "Guardar", Location = new Point(230, 478), Size = new Size(100, 30) };
            btnOk.Click += delegate { Guardar(); };
            Controls.Add(btnOk);
            var btnCancel = new Button { Text = "Cancelar", Location = new Point(340, 478), Size = new Size(100, 30) };
            btnCancel.Click += delegate { Close(); };
            Controls.Add(btnCancel);

            // Enter triggers Guardar and Escape closes the dialog without saving.
            AcceptButton = btnOk;
            CancelButton = btnCancel;
        }

        private int Titulo(string texto, int y)
        {
            var l = new Label
            {
                Text = texto,
                AutoSize = false,
                Location = new Point(20, y),
                Size = new Size(400, 18),
                Font = new Font("Segoe UI", 7.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(150, 140, 125),
            };
            Controls.Add(l);

            var ln = new Panel
            {
                BackColor = Color.FromArgb(228, 220, 205),
                Location = new Point(20, y + 20),
                Size = new Size(430, 1),
            };
            Controls.Add(ln);
            // Returns y + 32, leaving room for the 18-px heading, the 1-px rule drawn 20 px below
            // it, and spacing.
            return y + 32;
        }

        private int Etiqueta(string texto, int x, int y)
        {
            var l = new Label
            {
                Text = texto,
                AutoSize = false,
                Location = new Point(x, y),
                Size = new Size(125, 20),
                TextAlign = ContentAlignment.MiddleLeft,
            };
            Controls.Add(l);
            // Advances by 26. The caller then places the input at the returned y minus 3.
            return y + 26;
        }

        private void Cargar()
        {
            _cmbPuerto.Items.Clear();
            // Index 0 is the placeholder for automatic detection. It stands for an empty Puerto,
            // and Guardar maps it back to empty because it starts with "(".
            _cmbPuerto.Items.Add("(detectar solo)");
            foreach (var p in Lector.Puertos())
                _cmbPuerto.Items.Add(p);
            // A saved port that is not currently listed is appended, so the stored choice stays
            // selectable instead of being lost.
            if (_cfg.Puerto != "" && !_cmbPuerto.Items.Contains(_cfg.Puerto))
                _cmbPuerto.Items.Add(_cfg.Puerto);
            _cmbPuerto.SelectedItem = _cfg.Puerto == "" ? "(detectar solo)" : _cfg.Puerto;
            if (_cmbPuerto.SelectedIndex < 0)
                _cmbPuerto.SelectedIndex = 0;

            // Baud rates are stored as strings in the list, so the int setting is converted before
            // matching. A rate not offered leaves no selection and falls back to index 1.
            _cmbBaudios.SelectedItem = _cfg.Baudios.ToString();
            if (_cmbBaudios.SelectedIndex < 0)
                _cmbBaudios.SelectedIndex = 1; // 9600

            _txtHttp.Text = _cfg.Http.ToString();
            _txtEmpresa.Text = _cfg.Empresa > 0 ? _cfg.Empresa.ToString() : "";
            _chkRustDesk.Checked = _cfg.InstalarRustDesk;
            _txtUrl.Text = _cfg.RustDeskUrl;
            // Autostart state is read from ArranqueAutomatico, not from the settings object.
            _chkInicio.Checked = ArranqueAutomatico.Esta();

            if (_cfg.Empresa > 0)
            {
                // Shows the stored company name without contacting the central server, so opening
                // the dialog needs no network.
                _lblEmpresa.Text = _cfg.EmpresaNombre;
            }
        }

        private void Verificar()
        {
            int codigo = 0;
            if (!int.TryParse(_txtEmpresa.Text.Trim(), out codigo) || codigo <= 0)
            {
                _lblEmpresa.Text = "Escriba el codigo de la empresa";
                _lblEmpresa.ForeColor = Color.FromArgb(180, 90, 75);
                return;
            }
            _lblEmpresa.Text = "Buscando...";
            _lblEmpresa.ForeColor = Color.FromArgb(90, 84, 74);
            // Lets the form paint "Buscando..." before the blocking lookup, which can hold the UI
            // for up to the request timeouts.
            Application.DoEvents();
            var nombre = ClienteEmpresa.Buscar(codigo);
            // Buscar returns empty both for an unknown code and for a failed request, so both
            // cases show the not-found message.
            if (nombre == "")
            {
                _lblEmpresa.Text = "No existe la empresa " + codigo;
                _lblEmpresa.ForeColor = Color.FromArgb(180, 90, 75);
                return;
            }
            _lblEmpresa.Text = nombre;
            _lblEmpresa.ForeColor = Color.FromArgb(34, 139, 87);
        }

        private void Guardar()
        {
            var sel = _cmbPuerto.SelectedItem as string;
            // A null selection, or any item starting with "(", is stored as an empty port, meaning
            // automatic detection.
            _cfg.Puerto = (sel == null || sel.StartsWith("(")) ? "" : sel;

            int b = 9600;
            int.TryParse(Convert.ToString(_cmbBaudios.SelectedItem), out b);
            _cfg.Baudios = b;

            int h = 17801;
            int.TryParse(_txtHttp.Text.Trim(), out h);
            // TryParse writes 0 when parsing fails, so the h > 0 test restores 17801. For example,
            // "abc" becomes 0 and "-5" becomes -5, and both save 17801.
            _cfg.Http = h > 0 ? h : 17801;

            int emp = 0;
            int.TryParse(_txtEmpresa.Text.Trim(), out emp);
            // A positive code must be confirmed by the central server before it is saved. Zero,
            // negative or unparsable input clears both company fields.
            if (emp > 0)
            {
                var nombre = ClienteEmpresa.Buscar(emp);
                if (nombre == "")
                {
                    MessageBox.Show(this,
                        "La empresa " + emp + " no existe en la central.",
                        "Balanza EVVODEX", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // Returns with the dialog still open and before _cfg.Guardar runs, so nothing
                    // is persisted.
                    return;
                }
                _cfg.Empresa = emp;
                _cfg.EmpresaNombre = nombre;
            }
            else
            {
                _cfg.Empresa = 0;
                _cfg.EmpresaNombre = "";
            }
            _cfg.InstalarRustDesk = _chkRustDesk.Checked;
            _cfg.RustDeskUrl = _txtUrl.Text.Trim();

            ArranqueAutomatico.Poner(_chkInicio.Checked);
            _cfg.Guardar();

            Bitacora.Anotar("configuracion guardada: puerto=" + (_cfg.Puerto == "" ? "auto" : _cfg.Puerto)
                + " empresa=" + (_cfg.Empresa > 0 ? _cfg.Empresa + " " + _cfg.EmpresaNombre : "sin asignar")
                + " http=" + _cfg.Http);

            // Setting DialogResult to OK before Close lets a ShowDialog caller tell a save apart
            // from any other close.
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
