/*
 * Finds, downloads and starts a newer installer. GetAvailableUpdateAsync reads the release record
 * from the feed. It returns the record only when its version, parsed by TryParseVersion, is above
 * the running version once both are normalized to four parts. DownloadInstallerAsync streams the
 * installer named by that record into a per-version temp folder, reporting progress and enforcing
 * the announced byte count. It then checks the SHA-256 and returns the path that LaunchInstaller
 * starts. The feed address is the state both calls share, because the installer address is
 * resolved against it.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using TradeJournal.Models;

namespace TradeJournal.Services;

/// <summary>Bytes of the installer received so far, and the size the release feed announced.</summary>
public sealed record UpdateDownloadProgress(long BytesReceived, long TotalBytes)
{
    /// <summary>
    /// Capped at 100, and 0 when the total is zero or negative; 40,000 of 80,000 bytes gives 50.
    /// </summary>
    public double Percent => TotalBytes > 0 ? Math.Min(100, BytesReceived * 100.0 / TotalBytes) : 0;
}

/// <summary>
/// Checks the release feed named by the TRADEJOURNAL_UPDATE_FEED environment variable (the address
/// of a latest-release JSON document), downloads the installer it describes, verifies its size and
/// SHA-256, and launches it. Without a feed address there is no update.
/// </summary>
public sealed class AppUpdateService(string? feedUrl = null)
{
    public const string FeedVariable = "TRADEJOURNAL_UPDATE_FEED";

    /// <summary>
    /// A constructor argument takes priority over the environment variable; with neither,
    /// GetAvailableUpdateAsync returns null and no request is made.
    /// </summary>
    private readonly string? feedUrl = feedUrl ?? Environment.GetEnvironmentVariable(FeedVariable);
    private readonly HttpClient http = new() { Timeout = TimeSpan.FromMinutes(10) };

    public async Task<LatestReleaseInfo?> GetAvailableUpdateAsync(Version currentVersion)
    {
        if (string.IsNullOrWhiteSpace(feedUrl))
            return null;

        var release = await http.GetFromJsonAsync<LatestReleaseInfo>(feedUrl)
            ?? throw new InvalidDataException("The release feed returned no release.");
        if (!TryParseVersion(release.Version, out var latest))
            throw new InvalidDataException($"The release feed names an invalid version: {release.Version}");
        return latest > Normalize(currentVersion) ? release : null;
    }

    public async Task<string> DownloadInstallerAsync(LatestReleaseInfo release, IProgress<UpdateDownloadProgress> progress)
    {
        // A relative Url is resolved against the feed address, so it lands beside the feed
        // document; an absolute Url replaces the feed address entirely.
        var address = new Uri(new Uri(feedUrl!), release.Url);
        var folder = Path.Combine(Path.GetTempPath(), "TradeJournalUpdate", release.Version);
        Directory.CreateDirectory(folder);
        // The local file name is the last path segment of the resolved address.
        var path = Path.Combine(folder, Path.GetFileName(address.LocalPath));

        // ResponseHeadersRead returns as soon as the headers arrive, so the body is read in chunks
        // below rather than buffered whole.
        using var response = await http.GetAsync(address, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        await using (var input = await response.Content.ReadAsStreamAsync())
        await using (var output = File.Create(path))
        {
            var buffer = new byte[81920];
            long received = 0;
            int read;
            while ((read = await input.ReadAsync(buffer)) > 0)
            {
                // The size is checked before each write, so a body that overruns the announced
                // size stops without writing the excess chunk.
                if (received + read > release.SizeBytes)
                    throw new InvalidDataException("The installer is larger than the release feed announced.");
                await output.WriteAsync(buffer.AsMemory(0, read));
                received += read;
                progress.Report(new UpdateDownloadProgress(received, release.SizeBytes));
            }
            // A short body fails here; together with the check above, the file must hold exactly
            // SizeBytes bytes.
            if (received != release.SizeBytes)
                throw new InvalidDataException($"The installer is incomplete: {received} of {release.SizeBytes} bytes.");
        }

        await using (var check = File.OpenRead(path))
        {
            // The hash is computed by re-reading the written file after the download stream is
            // closed.
            var hash = Convert.ToHexString(await SHA256.HashDataAsync(check));
            if (!string.Equals(hash, release.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                // The handle is closed first so that the open file does not block File.Delete.
                check.Close();
                File.Delete(path);
                throw new InvalidDataException("The installer failed the SHA-256 checksum check.");
            }
        }

        // Outside Windows the file gets owner read, write and execute permission so that
        // Process.Start can run it directly.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }

    public void LaunchInstaller(string installerPath)
        => Process.Start(new ProcessStartInfo(installerPath) { UseShellExecute = OperatingSystem.IsWindows() });

    /// <summary>Accepts "1.2.3", "v1.2.3" and informational versions such as "1.2.3+abc" or "1.2.3-beta".</summary>
    public static bool TryParseVersion(string text, out Version? version)
    {
        // Tracing "v1.2.3-beta": the leading v is trimmed, the text is cut at '-', and "1.2.3"
        // remains. A bare "2" becomes "2.0" because Version.TryParse needs at least two parts.
        var core = text.Trim().TrimStart('v', 'V');
        var end = core.IndexOfAny(['+', '-', ' ']);
        if (end >= 0)
            core = core[..end];
        if (!core.Contains('.'))
            core += ".0";
        version = Version.TryParse(core, out var parsed) ? Normalize(parsed) : null;
        return version is not null;
    }

    /// <summary>
    /// Undefined build and revision parts (-1) become 0, so versions written with fewer parts
    /// compare by value.
    /// </summary>
    private static Version Normalize(Version version)
        => new(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));
}
