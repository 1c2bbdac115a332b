/*
 * Runs the login window as the main form; closing that window ends the program.
 */
using System;
using System.Windows.Forms;

namespace Evvodex.Balanza
{
    static class Programa
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new VentanaLogin());
        }
    }
}
