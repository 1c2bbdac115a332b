using System;
using System.IO;
using System.Net;
using System.Text;

namespace Evvodex.Balanza
{
    // Pedimos el nombre de la empresa a la central por un JSON publico y chico,
    // con HttpWebRequest a pelo. Si la red no ayuda, la balanza sigue atendiendo
    // igual - el nombre es de apoyo.
    static class ClienteEmpresa
    {
        // BALANZA_CENTRAL_URL la apunta a otra central (p. ej. la de prueba en esta maquina).
        public static string Url { get { return Environment.GetEnvironmentVariable("BALANZA_CENTRAL_URL") ?? "https://central.example/caja/api/empresa.php"; } }

        // Devuelve el nombre o "" si no se pudo - nunca exige que ande.
        public static string Buscar(int codigo)
        {
            if (codigo <= 0) return "";
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                string pedir = Url + "?empresa=" + codigo;
                var req = (HttpWebRequest)WebRequest.Create(pedir);
                req.Method = "GET";
                req.Timeout = 10000;
                req.ReadWriteTimeout = 10000;
                req.UserAgent = "EVVODEX-Balanza/1.0";

                string cuerpo = "";
                using (var resp = req.GetResponse())
                using (var st = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    cuerpo = st.ReadToEnd();

                if (cuerpo.IndexOf("\"ok\":true") < 0) return "";

                string nombre = Campo(cuerpo, "nombre");
                string rsocial = Campo(cuerpo, "rsocial");
                string rut = Campo(cuerpo, "rut");
                if (nombre == "") nombre = rsocial;
                string texto = nombre;
                if (rut != "") texto = texto + "   -   " + rut;
                return texto;
            }
            catch
            {
                return "";
            }
        }

        // Sacador minimo de campos de un JSON plano tipo {"ok":true,"nombre":"X"}.
        private static string Campo(string json, string clave)
        {
            try
            {
                int i = json.IndexOf("\"" + clave + "\"");
                if (i < 0) return "";
                int dosPuntos = json.IndexOf(':', i);
                if (dosPuntos < 0) return "";
                int ini = json.IndexOf('"', dosPuntos + 1);
                if (ini < 0) return "";
                int fin = json.IndexOf('"', ini + 1);
                if (fin < 0) return "";
                return json.Substring(ini + 1, fin - ini - 1);
            }
            catch
            {
                return "";
            }
        }
    }
}
