using System;
using Microsoft.Win32;
using Xunit;

namespace Evvodex.Balanza.Pruebas
{
    // Lo que sale de la maquina (la central, el instalador de RustDesk), contra servidores de la prueba en 127.0.0.1.
    public class ClientesPruebas
    {
        [Fact]
        public void BuscarEmpresaLeeLaRespuestaDeLaCentral()
        {
            int p = Ayuda.PuertoLibre();
            // Only /api/empresa.php answers: company 12 has a name and RUT, company 7 has both
            // empty, and any other query gets ok:false.
            using (Ayuda.Escuchar(p, u => u.AbsolutePath != "/api/empresa.php" ? "" :
                u.Query == "?empresa=12" ? "{\"ok\":true,\"nombre\":\"La Espiga\",\"rsocial\":\"La Espiga SA\",\"rut\":\"21.345.678-9\"}" :
                u.Query == "?empresa=7" ? "{\"ok\":true,\"nombre\":\"\",\"rsocial\":\"Ferreteria Sur Ltda\",\"rut\":\"\"}" :
                "{\"ok\":false}"))
            {
                Environment.SetEnvironmentVariable("BALANZA_CENTRAL_URL", "http://127.0.0.1:" + p + "/api/empresa.php");
                // Name and RUT are joined by three spaces, a dash and three spaces; company 7,
                // with both empty, gives the business name instead, and ok:false gives an empty
                // string.
                Assert.Equal("La Espiga   -   21.345.678-9", ClienteEmpresa.Buscar(12));
                Assert.Equal("Ferreteria Sur Ltda", ClienteEmpresa.Buscar(7));
                Assert.Equal("", ClienteEmpresa.Buscar(99));
            }
        }

        [Fact]
        public void AsegurarRustDeskNoInstalaSiNoSeDebeONoSePuede()
        {
            // Clears any RustDesk key left from an earlier run; false means an absent key is not
            // an error.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\RustDesk", false);
            Assert.Equal("falta (instalacion desactivada)", RustDesk.Asegurar(new Ajustes { InstalarRustDesk = false }));

            int p = Ayuda.PuertoLibre();
            // Every URL gets the few bytes "MZ corto", which Asegurar must reject as too short,
            // leaving RustDesk not installed.
            using (Ayuda.Escuchar(p, u => "MZ corto"))
                Assert.Equal("no se pudo: la descarga vino vacia o corta",
                    RustDesk.Asegurar(new Ajustes { RustDeskUrl = "http://127.0.0.1:" + p + "/rustdesk.exe" }));
            Assert.False(RustDesk.Instalado());
        }
    }
}
