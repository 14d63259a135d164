/*
 * Tests the update service against a real HTTP feed on loopback. LocalFeed serves an announcement
 * for a given version along with the installer bytes, and can alter the announcement so its size
 * or checksum no longer matches. The tests cover which versions are offered, how version strings
 * parse, and whether a download checks size and checksum and reports its progress.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using TradeJournal.Models;
using TradeJournal.Services;

namespace TradeJournal.Tests;

/// <summary>A release feed on 127.0.0.1 that serves latest.json and the installer bytes, as the stub does.</summary>
public sealed class LocalFeed : IDisposable
{
    private readonly HttpListener listener = new();
    private readonly byte[] installer;
    private readonly LatestReleaseInfo release;

    public LocalFeed(string version, byte[] installer, Func<LatestReleaseInfo, LatestReleaseInfo>? announce = null)
    {
        // Binding port 0 lets the OS choose a free port, which is then released and handed to the
        // HttpListener; each feed gets its own port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Address = $"http://127.0.0.1:{port}/latest.json";
        this.installer = installer;
        release = new LatestReleaseInfo
        {
            Version = version, Published = "2026-12-01", Url = "installer/setup.sh",
            Sha256 = Convert.ToHexString(SHA256.HashData(installer)), SizeBytes = installer.Length
        };
        // The announce callback, when given, replaces the announcement; without it the matching
        // one is used.
        release = announce?.Invoke(release) ?? release;
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public string Address { get; }

    private async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            // Once Dispose closes the listener, the pending wait throws and the serving loop ends.
            try { context = await listener.GetContextAsync(); }
            catch (Exception) { return; }
            // Any path other than the announcement returns the installer bytes, so the relative
            // installer URL works when resolved against the feed address.
            var body = context.Request.Url!.AbsolutePath == "/latest.json" ? JsonSerializer.SerializeToUtf8Bytes(release) : installer;
            context.Response.ContentLength64 = body.Length;
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    public void Dispose() => listener.Close();
}

public class UpdateTests
{
    /// <summary>
    /// 200,000 bytes with a repeating pattern; this size gives the download more than one progress
    /// report, which the download test checks.
    /// </summary>
    private static readonly byte[] Installer = Enumerable.Range(0, 200_000).Select(i => (byte)i).ToArray();

    /// <summary>
    /// Stores each report at once and in order, unlike Progress&lt;T&gt;, which posts reports to a
    /// captured context.
    /// </summary>
    private sealed class Recorder : IProgress<UpdateDownloadProgress>
    {
        public List<UpdateDownloadProgress> Reports { get; } = [];
        public void Report(UpdateDownloadProgress value) => Reports.Add(value);
    }

    [Fact]
    public async Task OnlyANewerReleaseIsOfferedAndWithoutAFeedThereIsNoCheck()
    {
        // An empty feed address gives no update at all.
        Assert.Null(await new AppUpdateService("").GetAvailableUpdateAsync(new Version(1, 0)));
        // Against 1.2.3, only the strictly newer 1.2.4 is offered; an equal version and an older
        // v-prefixed one are not.
        foreach (var (announced, offered) in new[] { ("1.2.4", true), ("1.2.3", false), ("v1.1.0", false) })
        {
            using var feed = new LocalFeed(announced, Installer);
            var update = await new AppUpdateService(feed.Address).GetAvailableUpdateAsync(new Version(1, 2, 3));
            Assert.Equal(offered, update is not null);
        }
    }

    [Fact]
    public void InformationalVersionsParse()
    {
        // Build metadata after "+" and a pre-release suffix after "-" are dropped, a leading "v"
        // is accepted, and missing parts become 0, so "3" reads as 3.0.0.0.
        Assert.True(AppUpdateService.TryParseVersion("1.2.3+abc123", out var informational));
        Assert.Equal(new Version(1, 2, 3, 0), informational);
        Assert.True(AppUpdateService.TryParseVersion("v2.0.1-beta.1", out var tagged));
        Assert.Equal(new Version(2, 0, 1, 0), tagged);
        Assert.True(AppUpdateService.TryParseVersion("3", out var major));
        Assert.Equal(new Version(3, 0, 0, 0), major);
        Assert.False(AppUpdateService.TryParseVersion("latest", out _));
    }

    [Fact]
    public async Task DownloadVerifiesTheInstallerAndReportsProgress()
    {
        using var feed = new LocalFeed("9.0.0", Installer);
        var service = new AppUpdateService(feed.Address);
        var release = (await service.GetAvailableUpdateAsync(new Version(1, 0)))!;
        var progress = new Recorder();
        var path = await service.DownloadInstallerAsync(release, progress);
        Assert.Equal(Installer, await File.ReadAllBytesAsync(path));
        Assert.True(progress.Reports.Count > 1);
        // The last report covers every byte at 100 percent.
        Assert.Equal(Installer.Length, progress.Reports[^1].BytesReceived);
        Assert.Equal(100, progress.Reports[^1].Percent);
    }

    [Fact]
    public async Task DownloadRefusesAWrongSizeOrChecksum()
    {
        // Announcing one byte fewer than is sent fails as "larger" and one byte more as
        // "incomplete". A hash that does not match the bytes fails as "checksum", and each case
        // throws InvalidDataException.
        foreach (var (announce, message) in new (Func<LatestReleaseInfo, LatestReleaseInfo>, string)[]
                 {
                     (r => new LatestReleaseInfo { Version = r.Version, Url = r.Url, Sha256 = r.Sha256, SizeBytes = r.SizeBytes - 1 }, "larger"),
                     (r => new LatestReleaseInfo { Version = r.Version, Url = r.Url, Sha256 = r.Sha256, SizeBytes = r.SizeBytes + 1 }, "incomplete"),
                     (r => new LatestReleaseInfo { Version = r.Version, Url = r.Url, Sha256 = new string('0', 64), SizeBytes = r.SizeBytes }, "checksum")
                 })
        {
            using var feed = new LocalFeed("9.0.0", Installer, announce);
            var service = new AppUpdateService(feed.Address);
            var release = (await service.GetAvailableUpdateAsync(new Version(1, 0)))!;
            var error = await Assert.ThrowsAsync<InvalidDataException>(() => service.DownloadInstallerAsync(release, new Recorder()));
            Assert.Contains(message, error.Message);
        }
    }
}
