/*
 * Appends timestamped lines to one program log, creating its folder on each lookup and using the
 * system temp folder when that throws. Every write goes through Anotar, which takes a process-wide
 * lock, rotates an oversized file, then appends. Any failure is swallowed, so logging cannot stop
 * the caller. Arranque writes a marker line before its detail, and QuienSoy builds a machine, user
 * and version stamp, each part falling back to "?".
 */
using System;
using System.IO;

namespace Evvodex.Balanza
{
    // Bitacora propia del programa. Aca se anota todo, incluido el arranque.
    static class Bitacora
    {
        /// <summary>
        /// Serializes rotation and append across this process's threads, so one thread cannot move
        /// the file while another is appending to it.
        /// </summary>
        private static readonly object Candado = new object();

        public static string Carpeta()
        {
            try
            {
                string carpeta = @"C:\ProgramData\EVVODEX\balanza\logs";
                if (!Directory.Exists(carpeta)) Directory.CreateDirectory(carpeta);
                return carpeta;
            }
            catch
            {
                return Path.GetTempPath();
            }
        }

        public static string Archivo()
        {
            return Path.Combine(Carpeta(), "arranques.log");
        }

        public static void Arranque(string detalle)
        {
            Anotar("=== ARRANQUE ===");
            Anotar(detalle);
        }

        public static void Anotar(string texto)
        {
            try
            {
                lock (Candado)
                {
                    string ruta = Archivo();
                    Rotar(ruta);
                    string renglon = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + texto + "\r\n";
                    // UTF8Encoding(false) writes no byte-order mark, so repeated appends never
                    // place one mid-file.
                    File.AppendAllText(ruta, renglon, new System.Text.UTF8Encoding(false));
                }
            }
            catch
            {
                // la bitacora nunca debe tumbar el programa
            }
        }

        private static void Rotar(string ruta)
        {
            try
            {
                if (!File.Exists(ruta)) return;
                // The threshold is 2 * 1024 * 1024 = 2,097,152 bytes. The current file becomes
                // ".1", replacing any earlier one, so at most two log files exist.
                if (new FileInfo(ruta).Length < 2 * 1024 * 1024) return;
                string vieja = ruta + ".1";
                if (File.Exists(vieja)) File.Delete(vieja);
                File.Move(ruta, vieja);
            }
            catch { }
        }

        // Estampa del equipo, de quien lo corria y de la version del programa.
        public static string QuienSoy()
        {
            string equipo = "?";
            string usuario = "?";
            try { equipo = Environment.MachineName; } catch { }
            try { usuario = Environment.UserName; } catch { }
            string version = "?";
            try { version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(); }
            catch { }
            return "equipo=" + equipo + "  usuario=" + usuario + "  version=" + version;
        }
    }
}
