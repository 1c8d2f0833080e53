/*
 * Exercises Updater against a local HTTPS feed that FeedServer serves from a temp folder: version
 * comparison, resumable DownloadAsync, CheckAsync's download and verification, and ApplyPending.
 * As a class fixture, FeedServer is created once and shared by every test in UpdaterTests. Each
 * test instance writes the same 300,000 seeded bytes as the feed's setup.exe, so the payload and
 * its hash never change. It then calls Updater.Clean so that every test starts with no pending
 * update.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Security.Cryptography;
using Calletor;

// Serves a folder as the update host with stubs/feed/server.py; stubs/feed/setup.sh must have
// pointed joincalletor.example at this machine.
public sealed class FeedServer : IDisposable
{
    public readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
    private readonly Process server;

    public FeedServer()
    {
        // The script sits four folders above the test output folder.
        string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/feed/server.py");
        server = Process.Start(new ProcessStartInfo("python3", $"\"{script}\" \"{Folder}\"") { UseShellExecute = false });
        // Waits, for up to five seconds, until port 443 on loopback accepts a connection.
        Assert.True(Helpers.WaitUntil(() =>
        {
            try { using var c = new TcpClient("127.0.0.1", 443); return true; } catch { return false; }
        }));
    }

    public void Dispose() => server.Kill();
}

public class UpdaterTests : IClassFixture<FeedServer>
{
    private readonly FeedServer feed;
    private readonly byte[] setup = new byte[300000];
    private readonly string sha;
    private static readonly string Folder = Helpers.Field<string>(typeof(Updater), null, "Folder");
    private static readonly string Pending = Path.Combine(Folder, "NorneVex-Setup.exe");

    public UpdaterTests(FeedServer feed)
    {
        this.feed = feed;
        new Random(1).NextBytes(setup);
        File.WriteAllBytes(Path.Combine(feed.Folder, "setup.exe"), setup);
        sha = Sha(setup);
        Updater.Clean();
    }

    private static bool Download(string path, string tmp)
    {
        using var http = new HttpClient();
        // The path prefix picks how the server behaves: "drop/" cuts the transfer part way, and
        // "norange/" ignores Range headers.
        return ((Task<bool>)Helpers.Call(typeof(Updater), null, "DownloadAsync", http, new Uri("https://joincalletor.example/" + path), tmp)).Result;
    }

    private static void WritePending(string version, string sha256)
    {
        Directory.CreateDirectory(Folder);
        File.Delete(Pending); // the one started before may still run
        File.Copy("/bin/true", Pending);
        // A pending record with an empty url; only the version and hash are set.
        File.WriteAllText(Path.Combine(Folder, "pending.json"), $"{{\"version\":\"{version}\",\"url\":\"\",\"sha256\":\"{sha256}\"}}");
    }

    /// <summary>
    /// Uppercase hex without dashes.
    /// </summary>
    private static string Sha(byte[] data) => BitConverter.ToString(SHA256.Create().ComputeHash(data)).Replace("-", "");

    [Fact]
    public void OnlyAParsableVersionAboveThisBuildIsNewer()
    {
        // Only a version strictly above 1.5.1 counts as newer, and "next" fails to parse, so it
        // counts as not newer.
        foreach (var (version, newer) in new[] { ("1.6.0", true), ("1.5.2", true), ("1.5.1", false), ("1.4.9", false), ("next", false) })
            Assert.Equal(newer, (bool)Helpers.Call(typeof(Updater), null, "Newer", version));
    }

    [Fact]
    public void DownloadResumesAfterADropRestartsWhenRangeIsIgnoredAndTakes416AsComplete()
    {
        // Deleting the temp file makes the first download start from nothing.
        string tmp = Path.GetTempFileName();
        File.Delete(tmp);
        Assert.True(Download("drop/setup.exe", tmp));
        Assert.Equal(setup, File.ReadAllBytes(tmp));

        // The file is already complete, so the range request asks past its end, and the resulting
        // 416 must count as success.
        Assert.True(Download("setup.exe", tmp));
        Assert.Equal(setup, File.ReadAllBytes(tmp));

        // A 1000-byte partial file: because the server ignores Range, the download must restart
        // rather than append, or the result would be 301,000 bytes.
        File.WriteAllBytes(tmp, new byte[1000]);
        Assert.True(Download("norange/setup.exe", tmp));
        Assert.Equal(setup, File.ReadAllBytes(tmp));
    }

    private int Check(string version, string sha256)
    {
        Directory.CreateDirectory(Path.Combine(feed.Folder, "download"));
        File.WriteAllText(Path.Combine(feed.Folder, "download", "player.json"),
            $"{{\"version\":\"{version}\",\"url\":\"https://joincalletor.example/setup.exe\",\"sha256\":\"{sha256}\"}}");
        // The owner's handle is forced so that CheckAsync can post to its thread. Running
        // CheckAsync through Task.Run keeps it off that thread, and DoEvents then shows the posted
        // prompt.
        using var owner = new Form();
        Assert.NotEqual(IntPtr.Zero, owner.Handle);
        using var dialogs = new Dialogs(DialogResult.No);
        Task.Run(() => Updater.CheckAsync(owner)).Wait();
        Application.DoEvents(); // runs what CheckAsync handed to the owner's thread
        return dialogs.Shown;
    }

    [Fact]
    public void CheckKeepsOnlyAVerifiedNewerUpdateAndAsksToRestart()
    {
        // The same version leaves nothing behind and creates no folder; a wrong hash shows no box
        // and leaves the folder empty.
        Assert.Equal(0, Check("1.5.1", sha));
        Assert.False(Directory.Exists(Folder));

        Assert.Equal(0, Check("1.6.0", "00"));
        Assert.Empty(Directory.GetFiles(Folder));

        // A newer, verified update shows one restart prompt, answered No, and keeps the installer
        // and its record.
        Assert.Equal(1, Check("1.6.0", sha));
        Assert.Equal(setup, File.ReadAllBytes(Pending));
        Assert.Contains("1.6.0", File.ReadAllText(Path.Combine(Folder, "pending.json")));
    }

    [Fact]
    public void ApplyPendingStartsOnlyANewerMatchingInstallerAndCleansTheRest()
    {
        // The hash matches the copied /bin/true, so it is started and the call returns true. A
        // version that is not newer, or a mismatched hash, returns false and removes the folder.
        WritePending("1.6.0", Sha(File.ReadAllBytes("/bin/true")));
        Assert.True(Updater.ApplyPending());

        WritePending("1.5.1", Sha(File.ReadAllBytes("/bin/true")));
        Assert.False(Updater.ApplyPending());
        Assert.False(Directory.Exists(Folder));

        WritePending("1.6.0", "00");
        Assert.False(Updater.ApplyPending());
        Assert.False(Directory.Exists(Folder));
    }
}
