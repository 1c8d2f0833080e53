/*
 * Runs the installer or uninstaller when Installer.Handle asks for it, lets the installed copy
 * apply a pending update and exit, and otherwise opens Form1.
 */
using System;
using System.Windows.Forms;

namespace Calletor
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            ApplicationConfiguration.Initialize();
            if (Installer.Handle(args)) return; // installer / uninstaller mode
            if (Installer.IsInstalledCopy && Updater.ApplyPending()) return;
            Application.Run(new Form1());
        }
    }
}
