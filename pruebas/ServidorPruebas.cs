/*
 * Runs a Servidor over a Lector on a free local port and checks the HTTP routes: greeting, weight,
 * the configuration page and /guardar, including its credential check in network mode and its
 * refusal of requests from another page. The save tests write the shared balanza.json on disk.
 */
using System;
using System.IO;
using Xunit;

namespace Evvodex.Balanza.Pruebas
{
    public class ServidorPruebas
    {
        // Como lo arma Bandeja: el servidor sobre el lector, los dos con los mismos ajustes.
        static void ConServicio(Ajustes cfg, Action<Lector> prueba)
        {
            var lector = new Lector(cfg);
            var srv = new Servidor(cfg.Http, lector, cfg);
            srv.Arrancar();
            lector.Arrancar();
            // Both are stopped in finally, so a failed assertion still frees the port and ends
            // reading.
            try { prueba(lector); }
            finally { srv.Parar(); lector.Parar(); }
        }

        [Fact]
        public void ContestaHolaPesoDePruebaYRutaDesconocida()
        {
            // Simulated mode needs no serial device.
            var cfg = new Ajustes { Simulado = true, Http = Ayuda.PuertoLibre() };
            ConServicio(cfg, lector =>
            {
                Assert.StartsWith("{\"ok\":true,", Ayuda.Pedir(cfg.Http, "/hola"));
                // The first simulated reading takes a moment, so /peso is requested only once one
                // exists.
                Ayuda.Esperar(() => lector.HayPeso);
                string peso = Ayuda.Pedir(cfg.Http, "/peso");
                Assert.Contains("\"hayPeso\":true", peso);
                Assert.Contains("\"puerto\":\"SIMULADO\"", peso);
                Assert.Equal("{\"ok\":false,\"error\":\"ruta desconocida\"}", Ayuda.Pedir(cfg.Http, "/nada"));
            });
        }

        [Fact]
        public void LaPaginaLlenaTodoYMarcaElPuertoGuardado()
        {
            var cfg = new Ajustes { Puerto = "/dev/ttyBAL", Http = Ayuda.PuertoLibre() };
            ConServicio(cfg, lector =>
            {
                string html = Ayuda.Pedir(cfg.Http, "/");
                // A leftover __NAME__ marker would mean a page placeholder was never filled in.
                Assert.DoesNotMatch("__[A-Z_]+__", html);
                Assert.Contains("<option value=\"/dev/ttyBAL\" selected>", html);
            });
        }

        [Fact]
        public void ParaTodaLaRedGuardarPideLaClave()
        {
            var cfg = new Ajustes { Red = true, Puerto = "/dev/ttyBAL", Http = Ayuda.PuertoLibre() };
            cfg.Guardar();
            // Snapshot of the saved file; the rejected save must leave it byte for byte the same.
            string antes = File.ReadAllText(Ajustes.Ruta());
            ConServicio(cfg, lector =>
            {
                Assert.Equal("{\"ok\":false,\"error\":\"usuario o clave incorrectos\"}",
                    Ayuda.Pedir(cfg.Http, "/guardar?puerto=COM9&red=0&usuario=admin&clave=otra"));
                Assert.Equal(antes, File.ReadAllText(Ajustes.Ruta()));
            });
        }

        // Desde la pagina: pasa a modo prueba y vuelve; al volver no deben seguir llegando pesos inventados.
        // Otra pagina abierta en el navegador no puede cambiar nada; lo que no se manda queda como estaba.
        [Fact]
        public void GuardarEntraYSaleDelModoPrueba()
        {
            // A backslash in Clave and quotes in Patron check that fields not sent to /guardar
            // survive the rewrite of balanza.json.
            var cfg = new Ajustes { Puerto = "/dev/ttyBAL", Http = Ayuda.PuertoLibre(), Clave = "se\\creta", Patron = "\"([0-9.]+)\"" };
            ConServicio(cfg, lector =>
            {
                // same-site is refused; cfg.Red staying false shows nothing reached the shared
                // settings object.
                Assert.Equal("{\"ok\":false,\"error\":\"pedido desde otra pagina\"}",
                    Ayuda.Pedir(cfg.Http, "/guardar?puerto=COM9&red=1", "same-site"));
                Assert.False(cfg.Red);
                Assert.StartsWith("{\"ok\":true", Ayuda.Pedir(cfg.Http, "/guardar?puerto=%2Fdev%2FttyBAL&simulado=1", "same-origin"));
                Ayuda.Esperar(() => lector.HayPeso);
                Assert.Contains("\"simulado\":true", Ayuda.Pedir(cfg.Http, "/estado"));
                Assert.Equal("se\\creta", Ajustes.Leer().Clave);
                Assert.Equal(cfg.Patron, Ajustes.Leer().Patron);

                // Sent with no Sec-Fetch-Site header, as a non-browser client would send it; the
                // reply is not checked.
                Ayuda.Pedir(cfg.Http, "/guardar?simulado=0");
                long cuando = lector.Cuando;
                System.Threading.Thread.Sleep(2500);
                // An unchanged Cuando after 2.5 s means the invented readings stopped, and
                // /dev/ttyBAL supplies none.
                Assert.Equal(cuando, lector.Cuando);
                Assert.Contains("\"puerto\":\"/dev/ttyBAL\"", Ayuda.Pedir(cfg.Http, "/estado"));
            });
        }
    }
}
