/*
 * Drives Installer's private Install and Uninstall by reflection and answers its message boxes
 * through Dialogs, so a test can count the boxes shown. The tests then check the install folder,
 * the desktop shortcut (saved as text by the WScript.Shell stub) and the per-user uninstall key.
 * The install folder, desktop and registry persist across tests in the same profile. For that
 * reason the first test deletes Dir so that it begins as a fresh install.
 */
using Calletor;
using Microsoft.Win32;

// Runs in the test process's profile: the test command points HOME at a temporary folder.
public class InstallerTests
{
    private const string Key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\NorneVex";
    private const string OldKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Calletor";
    /// <summary>
    /// Read from the installer's own private field, so the tests follow wherever it installs.
    /// </summary>
    private static readonly string Dir = Helpers.Field<string>(typeof(Installer), null, "Dir");
    private static readonly string Exe = Path.Combine(Dir, "NorneVex.exe");
    private static readonly string Desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
    private static readonly string Link = Path.Combine(Desktop, "Cerebra by IXLETRA.lnk");
    private readonly string log = Helpers.NewLog();

    public InstallerTests()
    {
        Directory.SetCurrentDirectory(Environment.GetEnvironmentVariable("HOME"));
    }

    // A harmless stand-in for the downloaded exe: the installer starts the copy it makes.
    private static string Download()
    {
        string self = Path.Combine(Path.GetTempPath(), "NorneVex-Setup.exe");
        // Overwritten on each call, and the installer starts the copy it makes, which exits at
        // once.
        File.Copy("/bin/true", self, true);
        return self;
    }

    private static int Install(DialogResult answer, bool silent = false)
    {
        using var dialogs = new Dialogs(answer);
        // Install returns true even when the prompt is cancelled. The number of boxes shown is
        // what tells the cases apart.
        Assert.True((bool)Helpers.Call(typeof(Installer), null, "Install", Download(), silent));
        return dialogs.Shown;
    }

    private static int Uninstall(DialogResult answer)
    {
        using var dialogs = new Dialogs(answer);
        Helpers.Call(typeof(Installer), null, "Uninstall");
        return dialogs.Shown;
    }

    [Fact]
    public void FirstInstallAsksAndAnUpgradeReplacesTheOldVersionWithoutAsking()
    {
        // With no earlier install present, one confirmation box appears, and Cancel leaves no
        // executable.
        if (Directory.Exists(Dir)) Directory.Delete(Dir, true);
        Assert.Equal(1, Install(DialogResult.Cancel));
        Assert.False(File.Exists(Exe));

        // An old-name folder, desktop shortcut and uninstall key make this look like an upgrade.
        // Install then shows no box, goes ahead even though Cancel is the answer, and removes all
        // three.
        string oldDir = Dir.Replace("NorneVex", "Calletor");
        Directory.CreateDirectory(oldDir);
        Directory.CreateDirectory(Desktop);
        File.WriteAllText(Path.Combine(Desktop, "CALLETOR.lnk"), "");
        Registry.CurrentUser.CreateSubKey(OldKey).Close();

        Assert.Equal(0, Install(DialogResult.Cancel));
        Assert.Equal(File.ReadAllBytes("/bin/true"), File.ReadAllBytes(Exe));
        Assert.True(File.Exists(Path.Combine(Dir, "cerebra.ico")));
        Assert.Contains("TargetPath=" + Exe, File.ReadAllText(Link));
        Assert.False(Directory.Exists(oldDir));
        Assert.False(File.Exists(Path.Combine(Desktop, "CALLETOR.lnk")));
        Assert.Null(Registry.CurrentUser.OpenSubKey(OldKey));
        using var key = Registry.CurrentUser.OpenSubKey(Key);
        Assert.Equal("1.5.1", key.GetValue("DisplayVersion"));
        Assert.Equal(Dir, key.GetValue("InstallLocation"));
        Assert.Equal("\"" + Exe + "\" --uninstall", key.GetValue("UninstallString"));
        // Size is stored in whole KiB by integer division. For example, a 30,000-byte exe gives
        // 29.
        Assert.Equal((int)(new FileInfo(Exe).Length / 1024), key.GetValue("EstimatedSize"));
        // The log must record ie4uinit.exe being run with -show after the shortcut is written.
        Assert.Contains("ie4uinit.exe: -show", File.ReadAllText(log));
    }

    [Fact]
    public void PortableRunsWhereItIsWithoutInstalling()
    {
        using var dialogs = new Dialogs(DialogResult.Cancel);
        // Handle returns false for --portable and shows no box, so the program goes on from where
        // it is.
        Assert.False(Installer.Handle(new[] { "--portable" }));
        Assert.Equal(0, dialogs.Shown);
    }

    [Fact]
    public void UninstallRemovesEverythingOnlyWhenConfirmed()
    {
        // A silent install shows no box at all.
        Assert.Equal(0, Install(DialogResult.Cancel, silent: true));
        // A browser profile folder under the old product name, two levels above Dir, which a
        // confirmed uninstall must also remove.
        string profile = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(Dir)), "Calletor", "WebView2");
        Directory.CreateDirectory(profile);

        // Answering No shows one box and leaves the shortcut and key in place.
        Assert.Equal(1, Uninstall(DialogResult.No));
        Assert.True(File.Exists(Link));
        Assert.NotNull(Registry.CurrentUser.OpenSubKey(Key));

        // Answering Yes shows two boxes and removes the shortcut and key at once. The folders are
        // removed afterwards by a child process, so the test polls for up to five seconds.
        Assert.Equal(2, Uninstall(DialogResult.Yes));
        Assert.False(File.Exists(Link));
        Assert.Null(Registry.CurrentUser.OpenSubKey(Key));
        Assert.True(Helpers.WaitUntil(() => !Directory.Exists(Dir) && !Directory.Exists(profile)));
    }
}
