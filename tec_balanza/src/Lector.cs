using System;
using System.IO.Ports;
using System.Text.RegularExpressions;
using System.Threading;

namespace Evvodex.Balanza
{
    /// Abre el puerto, lee lo que tira la balanza y se queda con el ultimo peso.
    /// Si el cable se cae o la balanza se apaga, sigue buscando solo
    /// hasta que vuelva, sin que haya que tocar nada.
    internal class Lector
    {
        private readonly Ajustes _cfg;
        private SerialPort _sp;
        private Thread _hilo;
        private volatile bool _vivo;
        private Regex _patron;

        // ---- el dato que se lee ----
        public decimal Peso;          // el ultimo peso cargado
        public bool HayPeso;          // si ya llego alguno alguna vez
        public long Cuando;           // cuando llego (en segundos, Unix)
        public bool Conectado;        // si esta abierto y recibiendo
        public string Puerto = "";    // por cual puerto anda ahora
        public string Error = "";     // que paso si no anda
        private string _buffer = "";  // la ultima linea recibida

        public event Action Cambio;   // avisa cuando cambia, para la bandita

        public Lector(Ajustes cfg)
        {
            _cfg = cfg;
            try { _patron = new Regex(_cfg.Patron); } catch { _patron = new Regex(@"([-+]?[0-9]+[.,][0-9]+)"); }
        }

        public void Arrancar()
        {
            if (_hilo != null) _hilo.Join();   // que no queden dos bucles leyendo
            _vivo = true;
            _hilo = new Thread(Bucle);
            _hilo.IsBackground = true;
            _hilo.Start();
        }

        public void Parar()
        {
            _vivo = false;
            try { if (_sp != null && _sp.IsOpen) _sp.Close(); } catch { }
        }

        public bool Activo { get { return _vivo; } }

        /// <summary>Los puertos que ve Windows ahora mismo.</summary>
        public static string[] Puertos()
        {
            try { return SerialPort.GetPortNames(); }
            catch { return new string[0]; }
        }

        private void Bucle()
        {
            // Modo prueba: no busca el equipo, va generando pesos para probar todo.
            if (_cfg.Simulado)
            {
                var r = new Random();
                Conectado = true; Puerto = "SIMULADO"; Error = "";
                Avisar();
                while (_vivo)
                {
                    try
                    {
                        if (r.Next(0, 10) < 4) Peso = 0m;                      // a veces, balanza vacia
                        else
                        {
                            double kg = 0.050 + r.NextDouble() * 2.950;         // entre 50 g y 3 kg
                            Peso = Math.Round((decimal)kg, 3);
                        }
                        HayPeso = true; Cuando = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                        Avisar();
                    }
                    catch { }
                    Thread.Sleep(1000);
                }
                Conectado = false;
                return;
            }

            while (_vivo)
            {
                try
                {
                    if (!Abrir()) { Thread.Sleep(3000); continue; }
                    while (_vivo && _sp != null && _sp.IsOpen)
                    {
                        string linea = _sp.ReadLine();
                        Procesar(linea);
                    }
                }
                catch (Exception e)
                {
                    Conectado = false;
                    Error = e.Message;
                    Avisar();
                }
                finally
                {
                    try { if (_sp != null) { _sp.Close(); _sp.Dispose(); } } catch { }
                    _sp = null;
                    Conectado = false;
                }
                if (_vivo) Thread.Sleep(3000);
            }
        }

        private bool Abrir()
        {
            string puerto = _cfg.Puerto;
            if (string.IsNullOrEmpty(puerto))
            {
                // sin puerto elegido : se queda con el primero que exista
                var todos = Puertos();
                if (todos.Length == 0) { Error = "No hay ningun puerto serial"; Conectado = false; Avisar(); return false; }
                puerto = todos[0];
            }
            try
            {
                _sp = new SerialPort(puerto, _cfg.Baudios, Parity.None, 8, StopBits.One);
                _sp.NewLine = "\r\n";        // cada lectura termina en enter
                _sp.ReadTimeout = 3000;
                _sp.WriteTimeout = 3000;
                _sp.Open();
                _buffer = "";
                Puerto = puerto;
                Conectado = true;
                Error = "";
                Avisar();
                return true;
            }
            catch (Exception e)
            {
                _sp = null;
                Conectado = false;
                Puerto = puerto;
                Error = "No se pudo abrir " + puerto + ": " + e.Message;
                Avisar();
                return false;
            }
        }

        private void Procesar(string linea)
        {
            if (linea == null) return;
            _buffer = linea.Trim();
            if (_buffer == "") return;

            var m = _patron.Match(_buffer);
            if (!m.Success) return;

            // Pasa la coma a punto: en Windows en espanol el punto no lo lee
            var txt = m.Groups[1].Value.Replace(',', '.');
            decimal v;
            if (!decimal.TryParse(txt, System.Globalization.NumberStyles.Number,
                                  System.Globalization.CultureInfo.InvariantCulture, out v)) return;

            Peso = v;
            HayPeso = true;
            Cuando = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            Avisar();
        }

        private void Avisar()
        {
            try { var f = Cambio; if (f != null) f(); } catch { }
        }

        /// <summary>Lo que devuelve /config, /peso y /estado.</summary>
        public string EstadoJson()
        {
            return "{\"ok\":" + (Conectado ? "true" : "false")
                 + ",\"peso\":" + (HayPeso ? Peso.ToString(System.Globalization.CultureInfo.InvariantCulture) : "0")
                 + ",\"hayPeso\":" + (HayPeso ? "true" : "false")
                 + ",\"cuando\":" + Cuando
                 + ",\"puerto\":\"" + (Puerto ?? "").Replace("\\", "\\\\") + "\""
                 + ",\"conectado\":" + (Conectado ? "true" : "false")
                 + ",\"simulado\":" + (_cfg.Simulado ? "true" : "false")
                 + ",\"error\":\"" + (Error ?? "").Replace("\"", "'") + "\"}";
        }
    }
}
