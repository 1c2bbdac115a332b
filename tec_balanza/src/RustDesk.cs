/*
 * Detects whether RustDesk is present and, when settings allow, downloads its installer and runs
 * it silently. Instalado returns true on the first hit among the two fixed paths, the per-user
 * path, the Windows service and two HKLM keys. Version reads the registry first and the
 * executable's file version second. Asegurar checks, downloads to a temp file, runs the installer,
 * waits, checks again, and reports the outcome as text instead of throwing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.ServiceProcess;

namespace Evvodex.Balanza
{
    static class RustDesk
    {
        // Instalador oficial.
        public const string URL_FABRICA =
            "https://github.com/rustdesk/rustdesk/releases/download/1.3.9/rustdesk-1.3.9-x86_64.exe";

        public static bool Instalado()
        {
            foreach (var ruta in Rutas)
            {
                try { if (File.Exists(ruta)) return true; }
                catch { }
            }

            // instalado para el usuario, no para la maquina
            try
            {
                string ruta = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Programs\\RustDesk\\rustdesk.exe");
                if (File.Exists(ruta)) return true;
            }
            catch { }

            try
            {
                using (var svc = new ServiceController("RustDesk"))
                {
                    // Reading Status throws when no service by that name exists, so reaching the
                    // return means the service is registered. The value itself is unused.
                    var estado = svc.Status;
                    return true;
                }
            }
            catch { }

            // Both the native and the 32-bit registry views are tried. Any existing key counts as
            // installed, even an empty one.
            foreach (var clave in new[] { "SOFTWARE\\RustDesk", "SOFTWARE\\WOW6432Node\\RustDesk" })
            {
                try
                {
                    using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(clave))
                        if (k != null) return true;
                }
                catch { }
            }
            return false;
        }

        // Version instalada, o "" si no se pudo saber.
        public static string Version()
        {
            foreach (var clave in new[] { "SOFTWARE\\RustDesk", "SOFTWARE\\WOW6432Node\\RustDesk" })
            {
                try
                {
                    using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(clave))
                    {
                        if (k == null) continue;
                        var v = k.GetValue("Version") ?? k.GetValue("version");
                        if (v != null) return v.ToString();
                    }
                }
                catch { }
            }
            // Si el registro no lo dice, se mira la version del exe.
            try
            {
                // Defaults to the first fixed path, so the File.Exists check below fails cleanly
                // when neither path exists. The per-user location is not consulted here.
                string ruta = Rutas[0];
                foreach (var r in Rutas)
                    if (File.Exists(r)) { ruta = r; break; }
                if (File.Exists(ruta))
                {
                    var info = FileVersionInfo.GetVersionInfo(ruta);
                    if (info.FileVersion != null) return info.FileVersion.Trim();
                }
            }
            catch { }
            return "";
        }

        // Deja RustDesk presente.
        public static string Asegurar(Ajustes cfg)
        {
            // These early returns come before the try, so the finally cleanup applies only to runs
            // that reach the download.
            if (Instalado()) return "ya estaba";
            if (!cfg.InstalarRustDesk) return "falta (instalacion desactivada)";

            // An empty or null RustDeskUrl in settings selects the built-in installer address.
            string url = string.IsNullOrEmpty(cfg.RustDeskUrl) ? URL_FABRICA : cfg.RustDeskUrl;
            string destino = Path.Combine(Path.GetTempPath(), "evvodex-rustdesk.exe");

            try
            {
                Bitacora.Anotar("rustdesk: bajando de " + url);
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                using (var wc = new WebClient())
                {
                    wc.Headers.Add("User-Agent", "EVVODEX-Balanza/1.0");
                    wc.DownloadFile(url, destino);
                }

                // A file under 1,000,000 bytes is rejected before it is ever run, so an empty or
                // truncated download is reported instead of executed.
                if (!File.Exists(destino) || new FileInfo(destino).Length < 1000 * 1000)
                {
                    return "no se pudo: la descarga vino vacia o corta";
                }
                Bitacora.Anotar("rustdesk: bajado, " + new FileInfo(destino).Length + " B. Instalando...");

                var psi = new ProcessStartInfo();
                psi.FileName = destino;
                psi.Arguments = "--silent-install";
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                var p = Process.Start(psi);
                // Waits up to 180000 ms (3 minutes). On timeout the installer process is killed
                // and a failure text is returned.
                if (!p.WaitForExit(180000))
                {
                    try { p.Kill(); } catch { }
                    return "no se pudo: el instalador no termino en 3 minutos";
                }
                Bitacora.Anotar("rustdesk: instalador termino con codigo " + p.ExitCode);

                // dejar que el servicio se asiente antes de mirar
                System.Threading.Thread.Sleep(4000);
                // The result comes from running Instalado again, not from the installer's exit
                // code, which is only logged.
                return Instalado() ? "instalado" : "no se pudo: sigue sin aparecer";
            }
            catch (Exception ex)
            {
                return "no se pudo: " + ex.Message;
            }
            finally
            {
                // Deletes the downloaded installer on success, failure and exception alike.
                try { if (File.Exists(destino)) File.Delete(destino); } catch { }
            }
        }

        private static readonly string[] Rutas = new[]
        {
            "C:\\Program Files\\RustDesk\\rustdesk.exe",
            "C:\\Program Files (x86)\\RustDesk\\rustdesk.exe",
        };
    }
}
