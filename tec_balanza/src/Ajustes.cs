using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace Evvodex.Balanza
{
    /// <summary>Lo que el usuario configura: el puerto, los baudios y los permisos.</summary>
    internal class Ajustes
    {
        public string Puerto = "";      // vacio = buscar solo
        public int Baudios = 9600;
        public int Http = 30000;        // puerto local con que responde a las consultas
        public bool Red = false;        // false = solo esta compu ; true = toda la red
        public string Usuario = "admin";
        public string Clave = "admin";
        public bool Simulado = false;   // true = no busca el equipo, genera pesos de prueba

        // ---- Con que se arranca ----
        public bool Automatico = true;            // se arranca con Windows
        public string Patron = @"([-+]?[0-9]+[.,][0-9]+)"; // sacar el numero bueno de la linea
        public bool InstalarRustDesk = true;      // instalar el apoyo remoto (RustDesk)
        public string RustDeskUrl = "";           // vacio = el de siempre

        // ---- A que empresa pertenece esta maquina ----
        public int Empresa = 0;                   // id en evvodex.empresa ; 0 = sin asignar
        public string EmpresaNombre = "";         // de panol, por si hay que mirarlo

        public static string Ruta()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "balanza.json");
        }

        public static Ajustes Leer()
        {
            var c = new Ajustes();
            try
            {
                var r = Ruta();
                if (!File.Exists(r)) return c;
                var s = new JavaScriptSerializer();
                var d = s.DeserializeObject(File.ReadAllText(r)) as Dictionary<string, object>;
                if (d == null) return c;
                object v;
                if (d.TryGetValue("puerto", out v) && v != null) c.Puerto = v.ToString().Trim();
                if (d.TryGetValue("baudios", out v) && v != null) c.Baudios = Convert.ToInt32(v);
                if (d.TryGetValue("http", out v) && v != null) c.Http = Convert.ToInt32(v);
                if (d.TryGetValue("automatico", out v) && v != null) c.Automatico = Convert.ToBoolean(v);
                if (d.TryGetValue("patron", out v) && v != null) c.Patron = v.ToString();
                if (d.TryGetValue("instalarRustDesk", out v) && v != null) c.InstalarRustDesk = Convert.ToBoolean(v);
                if (d.TryGetValue("rustdeskUrl", out v) && v != null) c.RustDeskUrl = v.ToString();
                if (d.TryGetValue("empresa", out v) && v != null) c.Empresa = Convert.ToInt32(v);
                if (d.TryGetValue("empresaNombre", out v) && v != null) c.EmpresaNombre = v.ToString();
                if (d.TryGetValue("red", out v) && v != null) c.Red = Convert.ToBoolean(v);
                if (d.TryGetValue("usuario", out v) && v != null && v.ToString().Trim() != "") c.Usuario = v.ToString().Trim();
                if (d.TryGetValue("clave", out v) && v != null && v.ToString() != "") c.Clave = v.ToString();
            }
            catch { }
            return c;
        }

        public void Guardar()
        {
            try
            {
                var t = "{\n"
                    + "  \"puerto\": \"" + Escapar(Puerto ?? "") + "\",\n"
                    + "  \"baudios\": " + Baudios + ",\n"
                    + "  \"http\": " + Http + ",\n"
                    + "  \"automatico\": " + (Automatico ? "true" : "false") + ",\n"
                    + "  \"patron\": \"" + Escapar(Patron ?? "") + "\",\n"
                    + "  \"instalarRustDesk\": " + (InstalarRustDesk ? "true" : "false") + ",\n"
                    + "  \"rustdeskUrl\": \"" + Escapar(RustDeskUrl ?? "") + "\",\n"
                    + "  \"empresa\": " + Empresa + ",\n"
                    + "  \"empresaNombre\": \"" + (EmpresaNombre ?? "").Replace("\\", "\\\\").Replace("\"", "'") + "\",\n"
                    + "  \"red\": " + (Red ? "true" : "false") + ",\n"
                    + "  \"usuario\": \"" + Escapar(Usuario ?? "admin") + "\",\n"
                    + "  \"clave\": \"" + Escapar(Clave ?? "admin") + "\"\n"
                    + "}\n";
                File.WriteAllText(Ruta(), t, new UTF8Encoding(false));
            }
            catch { }
        }

        // Un texto dentro de las comillas del JSON: la barra y la comilla van escapadas.
        private static string Escapar(string s)
        {
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }
    }
}
