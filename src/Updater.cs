/*
 * Keeps a downloaded installer and a JSON record of its version, URL and SHA-256 in a per-user
 * local data folder, and uses them in two phases. CheckAsync reads the feed, downloads into a
 * version-tagged .part file through DownloadAsync, verifies the hash, moves the file into place,
 * writes the record and then asks the user. ApplyPending runs at startup or after a Yes. It
 * rechecks the version and hash before starting the installer, and Clean wipes the folder when the
 * check fails.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace Calletor;

// Self-update. Startup: if a verified update is pending, launch its installer
// silently. Background: while running we check for a new version, download it
// resumably, verify SHA-256, and offer to restart now or later (the update
// installs the next time you open the app).
internal static class Updater
{
    private const string Feed = "https://joincalletor.example/download/player.json";

    private static readonly string Folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Calletor", "update");
    private static readonly string Pending = Path.Combine(Folder, "NorneVex-Setup.exe");
    private static readonly string PendingInfo = Path.Combine(Folder, "pending.json");

    /// <summary>
    /// Parameter names are lowercase, so the feed and pending.json must use the keys version, url
    /// and sha256, because System.Text.Json matches names case-sensitively by default.
    /// </summary>
    private record Info(string version, string url, string sha256);

    /// <summary>If a verified update is pending, launch the installer silently. True = exit now.</summary>
    public static bool ApplyPending()
    {
        try
        {
            if (!File.Exists(Pending) || !File.Exists(PendingInfo)) return false;
            var info = JsonSerializer.Deserialize<Info>(File.ReadAllText(PendingInfo));
            // Both checks run again here, so an installer for a version that is no longer newer,
            // or a file whose bytes changed since download, is deleted instead of run.
            if (info == null || !Newer(info.version) || !HashOk(Pending, info.sha256))
            {
                Clean();
                return false;
            }
            Process.Start(new ProcessStartInfo(Pending, "--silent") { UseShellExecute = false });
            return true;
        }
        catch { Clean(); return false; }
    }

    public static async Task CheckAsync(Form owner)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("NorneVex/" + Installer.Version);
            // The tick count makes each request URL unique, so a cache cannot return an old feed.
            var json = await http.GetStringAsync(Feed + "?t=" + DateTime.UtcNow.Ticks);
            var info = JsonSerializer.Deserialize<Info>(json);
            // Without an expected hash the download could not be verified, so the check stops.
            if (info == null || !Newer(info.version) || string.IsNullOrWhiteSpace(info.sha256)) return;

            // Only https downloads from the one fixed host are accepted; any other URL silently
            // ends the check.
            if (!Uri.TryCreate(info.url, UriKind.Absolute, out var url)
                || url.Scheme != "https" || url.Host != "joincalletor.example") return;

            Directory.CreateDirectory(Folder);
            // Drop partial files from another version.
            foreach (var f in Directory.GetFiles(Folder, "*.part"))
                if (!f.EndsWith(info.version + ".part")) File.Delete(f);

            // The version is part of the name, e.g. version 2.1.0 ends in .2.1.0.part, which
            // matches the cleanup filter above, so a partial download of the same version survives
            // and resumes.
            var tmp = Pending + "." + info.version + ".part";
            if (!await DownloadAsync(http, url, tmp)) return;      // keep partial, retry next time
            // A bad hash deletes the partial file so the next check starts over instead of
            // resuming corrupt bytes.
            if (!HashOk(tmp, info.sha256)) { File.Delete(tmp); return; }

            File.Move(tmp, Pending, true);
            File.WriteAllText(PendingInfo, JsonSerializer.Serialize(info));

            owner.BeginInvoke(new Action(() =>
            {
                if (MessageBox.Show(owner,
                        "A new version of Cerebra by IXLETRA is ready (" + info.version + ").\n\n" +
                        "Restart now to update? You stay logged in.\n" +
                        "If you choose No, it updates the next time you open the app.",
                        "Cerebra by IXLETRA", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                {
                    // Exit so the silent install can replace the exe.
                    if (ApplyPending()) Application.Exit();
                }
            }));
        }
        catch { /* no network - try again next start */ }
    }

    private static async Task<bool> DownloadAsync(HttpClient http, Uri url, string tmp)
    {
        // There are up to 60 attempts, waiting 2+attempt seconds capped at 30, so waits grow from
        // 2 s to 30 s and then stay at 30 s.
        for (int attempt = 0; attempt < 60; attempt++)
        {
            try
            {
                // The size already on disk is the resume offset, and the Range header asks only
                // for the bytes after it.
                long have = File.Exists(tmp) ? new FileInfo(tmp).Length : 0;
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                if (have > 0) req.Headers.Range = new RangeHeaderValue(have, null);
                using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead);
                // A 416 is taken as done, because a range starting at the full file size cannot be
                // served; the later hash check catches a wrong file.
                if (resp.StatusCode == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable) return true;
                resp.EnsureSuccessStatusCode();
                // A 200 reply means the server ignored the range and is sending the whole body, so
                // the partial file is dropped and rewritten from the start.
                if (have > 0 && resp.StatusCode != System.Net.HttpStatusCode.PartialContent)
                { File.Delete(tmp); have = 0; }

                // A 206 reply gives the full size in Content-Range; otherwise it is have plus
                // Content-Length, so a fresh 5,000,000-byte response gives 5,000,000.
                long total = resp.Content.Headers.ContentRange?.Length
                             ?? have + (resp.Content.Headers.ContentLength ?? 0);
                using (var f = new FileStream(tmp, have > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write))
                {
                    // Errors while copying are swallowed so the bytes already written stay on disk
                    // for the next attempt to resume.
                    try { await (await resp.Content.ReadAsStreamAsync()).CopyToAsync(f); }
                    catch { /* connection dropped - resume on the next attempt */ }
                }
                if (total > 0 && new FileInfo(tmp).Length >= total) return true;
            }
            catch { }
            await Task.Delay(TimeSpan.FromSeconds(Math.Min(30, 2 + attempt)));
        }
        return false;
    }

    /// <summary>
    /// System.Version compares parts numerically, so 1.10.0 beats 1.9.0; if either string fails to
    /// parse, the result is false and no update happens.
    /// </summary>
    private static bool Newer(string v) =>
        Version.TryParse(v, out var nv) && Version.TryParse(Installer.Version, out var cv) && nv > cv;

    private static bool HashOk(string file, string sha)
    {
        using var fs = File.OpenRead(file);
        // The computed hex is uppercase, so it is compared ignoring case against the trimmed
        // expected hash.
        return Convert.ToHexString(SHA256.HashData(fs)).Equals(sha.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    public static void Clean()
    {
        // Deletes the whole folder, partial downloads included, and ignores any error.
        try { if (Directory.Exists(Folder)) Directory.Delete(Folder, true); } catch { }
    }
}
