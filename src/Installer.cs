using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Calletor
{
    // Self-contained installer: one .exe, double-click → installed to the user's
    // profile (no admin rights needed), shortcuts + uninstall entry registered.
    // The same exe also runs as the app and as an uninstaller (--uninstall).
    internal static class Installer
    {
        public const string AppName = "Cerebra by IXLETRA";
        public const string Publisher = "Calletor · Northgate Labs";
        /// <summary>
        /// Written to the uninstall entry as DisplayVersion.
        /// </summary>
        public const string Version = "1.5.1";

        private static readonly string Local =
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        private static readonly string Dir = Path.Combine(Local, "Programs", "NorneVex");
        /// <summary>
        /// IsInstalledCopy and Handle compare the running path against this one,
        /// case-insensitively, after full-path normalisation.
        /// </summary>
        private static readonly string Exe = Path.Combine(Dir, "NorneVex.exe");
        private static readonly string Ico = Path.Combine(Dir, "cerebra.ico");
        private static string Desktop => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Cerebra by IXLETRA.lnk");
        private static string StartMenu => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Cerebra by IXLETRA.lnk");
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\NorneVex";

        // Previous name, so an upgrade can clean it up.
        private static string[] OldLinks => new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "CALLETOR.lnk"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "CALLETOR.lnk"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "NorneVex.lnk"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "NorneVex.lnk"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Oracle by IXLETRA.lnk"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Oracle by IXLETRA.lnk")
        };
        /// <summary>
        /// Deleted on upgrade. Its existence also counts as a prior install, so the setup prompt is
        /// skipped.
        /// </summary>
        private static readonly string OldDir = Path.Combine(Local, "Programs", "Calletor");
        private const string OldKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Calletor";

        // True when running as the installed copy (not the installer download).
        public static bool IsInstalledCopy =>
            string.Equals(Path.GetFullPath(Application.ExecutablePath),
                          Path.GetFullPath(Exe), StringComparison.OrdinalIgnoreCase);

        // Returns true when this process handled the install/uninstall and should exit.
        public static bool Handle(string[] args)
        {
            // The WinForms executable path names this exe; the process path would name the Mono
            // runtime when the exe runs under Mono.
            string self = Application.ExecutablePath;

            // Checked before anything else, so the uninstall entry works when it runs the
            // installed copy.
            if (Array.Exists(args, a => a == "--uninstall")) { Uninstall(); return true; }

            // Already the installed copy -> just run the app (and keep it updated).
            if (string.Equals(Path.GetFullPath(self), Path.GetFullPath(Exe), StringComparison.OrdinalIgnoreCase))
                return false;

            // --portable: skip install entirely, run from wherever this exe is (USB, etc.).
            if (Array.Exists(args, a => a == "--portable")) return false;

            // Downloaded copy -> run the installer wizard, then exit (installer relaunches
            // the installed copy when it's done).
            return Install(self, Array.Exists(args, a => a == "--silent"));
        }

        private static bool Install(string self, bool silent)
        {
            // Any existing install, under the new or old folder, counts as an upgrade. No prompt
            // is shown, and the files are just replaced.
            bool firstInstall = !(File.Exists(Exe) || Directory.Exists(OldDir));
            if (firstInstall && !silent)
            {
                var answer = MessageBox.Show(
                    "Install Cerebra by IXLETRA on this computer?\n\n" +
                    "On PC, the CALLETOR course plays only in this app: screen recorders and screenshots can't capture it.\n\n" +
                    "No admin rights needed. You can uninstall it any time from Windows Settings → Apps.",
                    "Cerebra by IXLETRA Setup", MessageBoxButtons.OKCancel, MessageBoxIcon.Information);
                // Cancelling still returns true, so the downloaded copy exits without running the
                // app.
                if (answer != DialogResult.OK) return true;
            }

            // Any failure below shows one error box. The method still returns true either way, so
            // the downloaded copy never runs as the app.
            try
            {
                // Close the app so its files can be replaced (also the old name).
                foreach (var n in new[] { "Calletor", "NorneVex" })
                    foreach (var p in Process.GetProcessesByName(n))
                        if (p.Id != Environment.ProcessId) { try { p.Kill(); p.WaitForExit(3000); } catch { } }

                RemoveOldVersion();
                Directory.CreateDirectory(Dir);
                File.Copy(self, Exe, overwrite: true);
                WriteIcon();

                // Existing shortcuts are deleted first, so each one is rebuilt from scratch
                // instead of being updated in place.
                foreach (var lnk in new[] { Desktop, StartMenu })
                {
                    try { File.Delete(lnk); } catch { }
                }
                Shortcut(Desktop);
                Shortcut(StartMenu);
                RefreshIcons();

                using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey))
                {
                    key.SetValue("DisplayName", AppName);
                    key.SetValue("DisplayVersion", Version);
                    key.SetValue("Publisher", Publisher);
                    // Falls back to the exe when the embedded icon could not be written.
                    key.SetValue("DisplayIcon", File.Exists(Ico) ? Ico : Exe);
                    key.SetValue("InstallLocation", Dir);
                    key.SetValue("UninstallString", "\"" + Exe + "\" --uninstall");
                    key.SetValue("URLInfoAbout", "https://joincalletor.com");
                    key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                    // EstimatedSize is in kilobytes. Example: a 2,048,000-byte exe is stored as
                    // 2000.
                    key.SetValue("EstimatedSize", (int)(new FileInfo(Exe).Length / 1024), RegistryValueKind.DWord);
                }

                // Started through the shell as a separate process. This process exits once true is
                // returned.
                Process.Start(new ProcessStartInfo(Exe) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Setup couldn't finish:\n" + ex.Message, "Cerebra by IXLETRA Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return true;
        }

        // Removes an earlier install (old shortcuts, uninstall entry and folder).
        // The course keeps its WebView2 profile, so you stay logged in.
        private static void RemoveOldVersion()
        {
            foreach (var lnk in OldLinks) { try { File.Delete(lnk); } catch { } }
            // A missing key or folder is not treated as an error.
            try { Registry.CurrentUser.DeleteSubKeyTree(OldKey, throwOnMissingSubKey: false); } catch { }
            try { if (Directory.Exists(OldDir)) Directory.Delete(OldDir, true); } catch { }
        }

        private static void Uninstall()
        {
            // Declining leaves shortcuts, registry entry and files untouched.
            if (MessageBox.Show($"Remove {AppName} from this computer?",
                AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

            foreach (var lnk in new[] { Desktop, StartMenu })
            {
                try { File.Delete(lnk); } catch { }
            }
            try { Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false); } catch { }

            // Can't delete a running exe: spawn a delayed cmd to remove the folder + itself.
            string webview = Path.Combine(Local, "Calletor");
            // cmd waits about 2 seconds so this process can exit and release its exe before rmdir.
            // It also removes the WebView2 profile, so unlike an upgrade, logins are lost.
            var psi = new ProcessStartInfo("cmd.exe",
                $"/c timeout /t 2 >nul & rmdir /s /q \"{Dir}\" & rmdir /s /q \"{webview}\"")
            { CreateNoWindow = true, UseShellExecute = false };
            Process.Start(psi);
            MessageBox.Show($"{AppName} was removed.", AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private static void WriteIcon()
        {
            try
            {
                // The resource name must match exactly. If it is absent, no icon file is written,
                // and callers fall back to the exe's own icon.
                using (var src = typeof(Installer).Assembly.GetManifestResourceStream("cerebra.ico"))
                {
                    if (src == null) return;
                    using (var dst = File.Create(Ico)) src.CopyTo(dst);
                }
            }
            catch { }
        }

        // Tell the shell to refresh its icon cache so the shortcuts
        // show the new Cerebra icon right away.
        private static void RefreshIcons()
        {
            try { Process.Start(new ProcessStartInfo("ie4uinit.exe", "-show") { CreateNoWindow = true, UseShellExecute = false }); } catch { }
        }

        // Create a .lnk via WScript.Shell late-bound (no COM interop references needed).
        private static void Shortcut(string lnk)
        {
            Type shellType;
            // Mono has no COM activation and throws; the class named like the ProgID stands in.
            try { shellType = Type.GetTypeFromProgID("WScript.Shell"); }
            catch (NotImplementedException) { shellType = Type.GetType("WScript.Shell, WScript"); }
            // Without WScript.Shell the shortcut is skipped silently. Other COM errors propagate
            // to Install's catch.
            if (shellType == null) return;
            dynamic shell = Activator.CreateInstance(shellType);
            dynamic s = shell.CreateShortcut(lnk);
            s.TargetPath = Exe;
            s.WorkingDirectory = Dir;
            // ",0" selects the first icon in the file.
            s.IconLocation = (File.Exists(Ico) ? Ico : Exe) + ",0";
            s.Description = $"{AppName} · protected CALLETOR course";
            s.Save();
        }
    }
}
