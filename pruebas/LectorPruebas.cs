/*
 * Drives a Lector against the shell scale simulator: the test writes scale lines to the script's
 * stdin and checks the weight and state the reader reports.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Evvodex.Balanza.Pruebas
{
    // Contra la balanza de stubs/balanza: corre con LD_PRELOAD=stubs/balanza/pty.so (ver README).
    public class LectorPruebas
    {
        [Fact]
        public void LeeElPesoDeLaBalanzaYSeQuedaConElUltimoBueno()
        {
            // Device path unique to this process; balanza.sh creates it, and the reader is started
            // only after it appears.
            string puerto = Path.Combine(Path.GetTempPath(), "balanza-prueba-" + Process.GetCurrentProcess().Id);
            var psi = new ProcessStartInfo("bash", Path.Combine(Ayuda.Raiz(), "stubs", "balanza", "balanza.sh") + " " + puerto)
                { UseShellExecute = false, RedirectStandardInput = true };
            using (var balanza = Process.Start(psi))
            {
                var lector = new Lector(new Ajustes { Puerto = puerto });
                try
                {
                    // "+  1,234 kg" must come out as 1.234, with the comma read as the decimal
                    // separator.
                    balanza.StandardInput.WriteLine("ST,GS,+  1,234 kg");
                    balanza.StandardInput.Flush();
                    Ayuda.Esperar(() => File.Exists(puerto));
                    lector.Arrancar();
                    Ayuda.Esperar(() => lector.HayPeso);
                    Assert.Equal(1.234m, lector.Peso);
                    Assert.True(lector.Conectado);
                    Assert.Equal(puerto, lector.Puerto);

                    // An overload line carries no number: the last good weight must stay and the
                    // reader must stay connected, with Error shown if it is not.
                    balanza.StandardInput.WriteLine("ST,GS,SOBRECARGA");
                    balanza.StandardInput.Flush();
                    // Fixed pause, since with a correct reader nothing observable changes.
                    Thread.Sleep(1500);
                    Assert.Equal(1.234m, lector.Peso);
                    Assert.True(lector.Conectado, lector.Error);
                }
                finally
                {
                    // The reader is stopped before the script that owns the device is killed.
                    lector.Parar();
                    Process.Start("kill", balanza.Id.ToString()).WaitForExit();   // el script cierra socat al salir
                    balanza.WaitForExit();
                }
            }
        }
    }
}
