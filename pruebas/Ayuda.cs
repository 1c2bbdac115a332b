using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// Las pruebas comparten balanza.json junto al exe: una a la vez.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Evvodex.Balanza.Pruebas
{
    static class Ayuda
    {
        public static int PuertoLibre()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        /// <summary>GET a 127.0.0.1; reintenta mientras el servidor recien arrancado no escucha.
        /// 'sitio': el Sec-Fetch-Site que pone el navegador (null = no lo pide un navegador).</summary>
        public static string Pedir(int puerto, string ruta, string sitio = null)
        {
            for (int i = 0; ; i++)
            {
                try
                {
                    using (var wc = new WebClient { Encoding = Encoding.UTF8 })
                    {
                        if (sitio != null) wc.Headers["Sec-Fetch-Site"] = sitio;
                        return wc.DownloadString("http://127.0.0.1:" + puerto + ruta);
                    }
                }
                catch (WebException) when (i < 20) { Thread.Sleep(100); }
            }
        }

        public static void Esperar(Func<bool> hecho, int ms = 5000)
        {
            var reloj = Stopwatch.StartNew();
            while (!hecho())
            {
                Assert.True(reloj.ElapsedMilliseconds < ms, "no llego a tiempo");
                Thread.Sleep(50);
            }
        }

        /// <summary>Un servidor HTTP de la prueba en 127.0.0.1: contesta cada pedido con lo que da 'responder'.</summary>
        public static HttpListener Escuchar(int puerto, Func<Uri, string> responder)
        {
            var l = new HttpListener();
            l.Prefixes.Add("http://127.0.0.1:" + puerto + "/");
            l.Start();
            new Thread(() =>
            {
                try
                {
                    while (l.IsListening)
                    {
                        var c = l.GetContext();
                        byte[] b = Encoding.UTF8.GetBytes(responder(c.Request.Url));
                        c.Response.OutputStream.Write(b, 0, b.Length);
                        c.Response.Close();
                    }
                }
                catch { }
            }) { IsBackground = true }.Start();
            return l;
        }

        /// <summary>La carpeta del proyecto (la que tiene stubs/).</summary>
        public static string Raiz()
        {
            var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(d.FullName, "stubs"))) d = d.Parent;
            return d.FullName;
        }
    }
}
