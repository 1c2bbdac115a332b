/*
 * Serves a small HTTP interface on the configured port. One background thread accepts connections,
 * and each connection gets its own thread. That thread reads one chunk of the request, takes the
 * path from the first line, answers with status 200 and a JSON or HTML body, then closes. The
 * status routes return the reader's EstadoJson. The root serves the configuration page built from
 * config.html with its placeholders filled in. /guardar writes the port, baud rate, network and
 * test-mode choices into the shared Ajustes, saves them and restarts the reader.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Evvodex.Balanza
{
    /// Pequeño servidor HTTP. Responde pedidos chicos, cada uno en su hilo.
    /// No hace falta otra cosa: lo que atiende el navegador es cortito.
    internal class Servidor
    {
        private readonly int _puerto;
        private readonly Lector _lector;
        private readonly Ajustes _cfg;
        private TcpListener _tcp;
        /// <summary>
        /// Cleared by Parar, so the accept loop can tell a deliberate stop from a passing error.
        /// </summary>
        private volatile bool _vivo;

        public Servidor(int puerto, Lector lector, Ajustes cfg)
        {
            _puerto = puerto;
            _lector = lector;
            _cfg = cfg;
        }

        public void Arrancar()
        {
            _vivo = true;
            var h = new Thread(Bucle);
            h.IsBackground = true;
            h.Start();
        }

        public void Parar()
        {
            _vivo = false;
            // Stopping the listener makes the blocked AcceptTcpClient throw, which wakes the
            // accept loop.
            try { if (_tcp != null) _tcp.Stop(); } catch { }
        }

        private void Bucle()
        {
            try
            {
                // Ajustes.Red is read only here, when the listener starts. Changing it through
                // /guardar does not rebind a listener that is already open.
                _tcp = new TcpListener(_cfg.Red ? IPAddress.Any : IPAddress.Loopback, _puerto);
                _tcp.Start();
            }
            catch (Exception e) { Bitacora.Anotar("servidor: no se pudo escuchar en el puerto " + _puerto + ": " + e.Message); return; }

            while (_vivo)
            {
                try
                {
                    var c = _tcp.AcceptTcpClient();
                    var hilo = new Thread(() => Atender(c));
                    hilo.IsBackground = true;
                    hilo.Start();
                }
                catch
                {
                    // After Parar the exception is expected, so the loop ends. Any other error
                    // waits 200 ms and keeps accepting.
                    if (!_vivo) return;
                    Thread.Sleep(200);
                }
            }
        }

        private void Atender(TcpClient c)
        {
            try
            {
                using (c)
                using (var st = c.GetStream())
                {
                    // With this timeout, a client that connects and sends nothing makes Read throw
                    // after 3 s, which drops the connection.
                    c.ReceiveTimeout = 3000;
                    // Only the first Read is used, up to 2048 bytes. Anything beyond that, or
                    // anything arriving in a later packet, is never seen.
                    var buf = new byte[2048];
                    int n;
                    try { n = st.Read(buf, 0, buf.Length); }
                    catch { return; }
                    if (n <= 0) return;

                    string pedido = Encoding.UTF8.GetString(buf, 0, n);
                    // Me quedo con la primera linea:  GET /peso HTTP/1.1
                    int fin = pedido.IndexOf('\n');
                    // For "GET /peso?x=1 HTTP/1.1" the second space-separated part is "/peso?x=1".
                    // If that part is missing, the root is assumed.
                    string primera = fin > 0 ? pedido.Substring(0, fin) : pedido;
                    string[] partes = primera.Split(' ');
                    string ruta = partes.Length > 1 ? partes[1] : "/";
                    // corto la consulta ?algo=1 y me quedo con la ruta
                    string consulta = "";
                    int q = ruta.IndexOf('?');
                    if (q > 0) { consulta = ruta.Substring(q + 1); ruta = ruta.Substring(0, q); }
                    // Trimming the trailing slash turns "/" into "" and "/PESO/" into "/peso", so
                    // the root and both spellings match below.
                    ruta = ruta.TrimEnd('/').ToLowerInvariant();

                    string html;
                    string tipo = "application/json; charset=utf-8";

                    // The empty path and /configuracion both serve the HTML page. Every other
                    // route answers in JSON.
                    if (ruta == "" || ruta == "/configuracion")
                    {
                        html = PaginaHtml();
                        tipo = "text/html; charset=utf-8";
                    }
                    else if (ruta == "/config")
                        html = _lector.EstadoJson();
                    else if (ruta == "/peso")
                        html = _lector.EstadoJson();
                    else if (ruta == "/estado")
                        html = _lector.EstadoJson();
                    else if (ruta == "/guardar")   // lo que manda el navegador desde otra pagina (Sec-Fetch-Site) no cambia nada
                        html = System.Text.RegularExpressions.Regex.IsMatch(pedido, @"\nSec-Fetch-Site: *(same-site|cross-site)", System.Text.RegularExpressions.RegexOptions.IgnoreCase)
                            ? "{\"ok\":false,\"error\":\"pedido desde otra pagina\"}" : GuardarDesdeUrl(consulta);
                    else if (ruta == "/hola")
                        html = "{\"ok\":true,\"app\":\"ixvavan\",\"version\":\"1.0\"}";
                    else
                        html = "{\"ok\":false,\"error\":\"ruta desconocida\"}";

                    // Content-Length counts UTF-8 bytes, not characters, so accented text in the
                    // page is measured correctly.
                    byte[] cuerpo = Encoding.UTF8.GetBytes(html);
                    // Errors also go out as 200 and are signalled by "ok":false in the body.
                    // Connection: close matches closing the socket after a single reply.
                    string cab = "HTTP/1.1 200 OK\r\n"
                               + "Content-Type: " + tipo + "\r\n"
                               + "Content-Length: " + cuerpo.Length + "\r\n"
                               + "Cache-Control: no-store\r\n"
                               + "Access-Control-Allow-Origin: *\r\n"
                               + "Connection: close\r\n\r\n";
                    byte[] ch = Encoding.ASCII.GetBytes(cab);
                    st.Write(ch, 0, ch.Length);
                    st.Write(cuerpo, 0, cuerpo.Length);
                    st.Flush();
                }
            }
            catch { }
        }

        /// <summary>
        /// /guardar?puerto=COM5&amp;baudios=9600
        /// Lo que llama el formulario web: elige el puerto y guarda sin tocar nada mas.
        /// </summary>
        private string GuardarDesdeUrl(string consulta)
        {
            try
            {
                // The current values are the defaults, so a request that omits a key leaves that
                // setting as it was.
                string puerto = _cfg.Puerto;
                int baudios = _cfg.Baudios;
                string usuario = "";
                string clave = "";
                // The same -1/0/1 scheme is used for simulado.
                int red = -1;       // -1 = no me lo pidieron ; 0/1 = si
                int simulado = -1;
                if (!string.IsNullOrEmpty(consulta))
                {
                    foreach (var par in consulta.Split('&'))
                    {
                        int igual = par.IndexOf('=');
                        // Pairs without "=", or with an empty key, are skipped.
                        if (igual <= 0) continue;
                        string k = par.Substring(0, igual).ToLowerInvariant();
                        // UnescapeDataString decodes percent escapes but leaves "+" as a literal
                        // plus.
                        string v = Uri.UnescapeDataString(par.Substring(igual + 1));
                        // Keys are compared in lower case. A baudios value that does not parse
                        // leaves 0, because TryParse writes 0 when it fails.
                        if (k == "puerto") puerto = v.Trim();
                        else if (k == "baudios") int.TryParse(v, out baudios);
                        else if (k == "usuario") usuario = v.Trim();
                        else if (k == "clave") clave = v;
                        else if (k == "red") red = (v == "1" || v.ToLowerInvariant() == "true") ? 1 : 0;
                        else if (k == "simulado") simulado = (v == "1" || v.ToLowerInvariant() == "true") ? 1 : 0;
                    }
                }

                // Si es para toda la red, hay que poner usuario y clave.
                // Si es solo para esta compu, no hace falta.
                if (_cfg.Red)
                {
                    // Credentials that are not sent compare as empty strings. The check uses the
                    // stored Red value, before this request changes it.
                    if (usuario != _cfg.Usuario || clave != _cfg.Clave)
                    {
                        return "{\"ok\":false,\"error\":\"usuario o clave incorrectos\"}";
                    }
                }

                _cfg.Puerto = puerto;
                _cfg.Baudios = baudios;
                if (red >= 0) _cfg.Red = (red == 1);
                if (simulado >= 0) _cfg.Simulado = (simulado == 1);
                // Saved before the restart, so the new reader loop reads the updated port and baud
                // rate.
                _cfg.Guardar();

                // reengancho con lo nuevo
                _lector.Parar();
                // Parar, a pause and then Arrancar, because Arrancar joins the previous loop
                // thread.
                Thread.Sleep(400);
                _lector.Arrancar();

                // The reply echoes the values that were stored, including a port left unchanged.
                return "{\"ok\":true,\"puerto\":\"" + puerto + "\",\"baudios\":" + baudios + "}";
            }
            catch (Exception e)
            {
                return "{\"ok\":false,\"error\":\"" + e.Message.Replace("\"", "'") + "\"}";
            }
        }

        /// <summary>
        /// La pagina de configuracion. Es un archivo aparte (config.html) para
        /// poder cambiarle el diseño sin tocar el programa. Si no se encuentra,
        /// sale una pagina minima para no quedarse sin nada.
        /// </summary>
        private string PaginaHtml()
        {
            try
            {
                string arch = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.html");
                // Any failure to read the file falls through to the minimal page in the catch
                // block.
                string html = File.ReadAllText(arch, Encoding.UTF8);

                // Los puertos que ve Windows, para no andar escribiendolos a mano
                string[] puertos = Lector.Puertos();
                // The empty value stands for automatic detection, the same meaning an empty Puerto
                // has in the reader.
                string opciones = "<option value=\"\">Automatico (buscar solo)</option>";
                foreach (string p in puertos)
                {
                    // The comparison is exact, case included.
                    string sel = (p == _cfg.Puerto) ? " selected" : "";
                    opciones += "<option value=\"" + p + "\"" + sel + ">" + p + "</option>";
                }
                // si el que estaba guardado no aparece, se muestra igual
                if (!string.IsNullOrEmpty(_cfg.Puerto) && Array.IndexOf(puertos, _cfg.Puerto) < 0)
                    opciones += "<option value=\"" + _cfg.Puerto + "\" selected>" + _cfg.Puerto + " (no aparece)</option>";

                html = html.Replace("__OPCIONES__", opciones);
                html = html.Replace("__BAUDIOS__", _cfg.Baudios.ToString());
                // __PUERTO__ receives the HTTP port, not the serial port.
                html = html.Replace("__PUERTO__", _cfg.Http.ToString());
                html = html.Replace("__RED__", _cfg.Red ? "checked" : "");
                html = html.Replace("__USUARIO__", _cfg.Usuario);

                // La IP de la maquina, para anotar en el panol que balanza es cual
                string ip = "127.0.0.1";
                try
                {
                    string otra = "";
                    foreach (var d in System.Net.Dns.GetHostAddresses(System.Net.Dns.GetHostName()))
                    {
                        if (d.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) continue;
                        string t = d.ToString();
                        if (t.StartsWith("127.")) continue;
                        if (t.StartsWith("192.168.") || t.StartsWith("10.") || t.StartsWith("172.16.") || t.StartsWith("172.17.")
                            || t.StartsWith("172.18.") || t.StartsWith("172.19.") || (t.StartsWith("172.2") && t[6] == '.') || t.StartsWith("172.30.") || t.StartsWith("172.31."))
                        {
                            ip = t; break;
                        }
                        if (otra == "") otra = t;
                    }
                    if (ip == "127.0.0.1" && otra != "") ip = otra;
                }
                catch { }
                html = html.Replace("__IP__", ip);

                html = html.Replace("__SIMULADO__", _cfg.Simulado ? "checked" : "");
                html = html.Replace("__AVISO_SIMULADO__", _cfg.Simulado ? "block" : "none");

                return html;
            }
            catch
            {
                // Returned when config.html is missing or unreadable, so the root route always
                // gives back a page with a link to /peso.
                return "<html><body style=\"font:15px system-ui;background:#0f172a;color:#f8fafc;padding:40px\"><h2>Balanza EVVODEX</h2>"
                     + "<p style=\"color:#94a3b8\">Falta el archivo <b>config.html</b> al lado del programa.</p>"
                     + "<p><a style=\"color:#60a5fa\" href=\"/peso\">ver el peso</a></p></body></html>";
            }
        }
    }
}
