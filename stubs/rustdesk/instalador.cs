// Stand-in for the RustDesk installer, which can't be had here (see README). Run with
// --silent-install it leaves RustDesk present where RustDesk.Instalado looks on this machine:
// the key SOFTWARE\RustDesk with a Version value in Registry.LocalMachine (Mono keeps it in
// its own registry). servir.sh builds it and serves it from 127.0.0.1.
using System;
using Microsoft.Win32;

static class Instalador
{
    static int Main(string[] args)
    {
        if (Array.IndexOf(args, "--silent-install") < 0)
        {
            Console.Error.WriteLine("uso: instalador.exe --silent-install");
            return 2;
        }
        using (var k = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\RustDesk"))
            k.SetValue("Version", "1.0-sustituto");
        return 0;
    }
}
