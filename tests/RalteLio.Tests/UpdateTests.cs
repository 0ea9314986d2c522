/*
 * Each test starts serve.py with python3 to serve _feedFolder, reads the port from the script's
 * first output line, and sets RALTELIO_UPDATE_FEED to that server's release.json before any
 * SoftwareUpdate is built. Publish writes an installer and release.json, then checks the feed with
 * a new SoftwareUpdate. Dispose stops the server if it still runs, clears the variable and deletes
 * both folders.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using RalteLio.Core;

namespace RalteLio.Tests;

/// <summary>Update check and download, each test against its own stubs/update-feed/serve.py on a free loopback port.</summary>
public sealed class UpdateTests : IDisposable
{
    private readonly string _feedFolder = Directory.CreateTempSubdirectory("raltelio-feed-").FullName;
    private readonly string _downloads = Directory.CreateTempSubdirectory("raltelio-updates-").FullName;
    private readonly Process _feed;

    public UpdateTests()
    {
        // Walks up from the test binary folder until the stub script is found, and throws once the
        // root is passed.
        var stub = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(stub, "stubs/update-feed/serve.py")))
            stub = Path.GetDirectoryName(stub) ?? throw new FileNotFoundException("stubs/update-feed/serve.py");
        _feed = Process.Start(new ProcessStartInfo("python3") { ArgumentList = { Path.Combine(stub, "stubs/update-feed/serve.py"), _feedFolder }, RedirectStandardOutput = true })!;
        // ReadLine waits until the script prints its port, which must be its first line.
        Environment.SetEnvironmentVariable("RALTELIO_UPDATE_FEED", $"http://127.0.0.1:{int.Parse(_feed.StandardOutput.ReadLine()!)}/release.json");
    }

    private UpdateRelease Publish(string version, byte[] installer, byte[]? hashed = null)
    {
        File.WriteAllBytes(Path.Combine(_feedFolder, $"RalteLio-{version}-setup.exe"), installer);
        // When hashed is given, its hash is published instead of the installer's, so the download
        // check can be made to fail.
        File.WriteAllText(Path.Combine(_feedFolder, "release.json"), JsonSerializer.Serialize(new { version, notes = "修复若干问题", installer = $"RalteLio-{version}-setup.exe", sha256 = Convert.ToHexString(SHA256.HashData(hashed ?? installer)) }));
        using var update = new SoftwareUpdate();
        // Publish is synchronous, so it blocks on the check.
        return update.CheckAsync(CancellationToken.None).GetAwaiter().GetResult();
    }

    [Fact]
    public void CurrentVersionIsTheNewest()
    {
        var release = Publish("1.4.0", [1]);
        Assert.Equal(0, SoftwareUpdate.CompareVersions(release.Version, "1.4.0"));
        // 1.4.0 is older than 1.10.0, so the parts compare as numbers and not as text.
        Assert.True(SoftwareUpdate.CompareVersions(release.Version, "1.10.0") < 0);
        Assert.Equal(0, SoftwareUpdate.CompareVersions("1.4", "1.4.0"));
        // A missing part counts as zero, and a prerelease sorts before its release.
        Assert.True(SoftwareUpdate.CompareVersions("1.4.0-beta", "1.4.0") < 0);
    }

    [Fact]
    public async Task NewerVersionIsFoundDownloadedAndVerified()
    {
        byte[] installer = RandomNumberGenerator.GetBytes(300_000);
        var release = Publish("2.0.0", installer);
        Assert.True(SoftwareUpdate.CompareVersions(release.Version, "1.4.0") > 0);
        Assert.Equal("修复若干问题", release.Notes);
        using var update = new SoftwareUpdate();
        var path = await update.DownloadAsync(release, _downloads, new Progress<int>(), CancellationToken.None);
        // The 300,000 downloaded bytes match the published installer.
        Assert.Equal(installer, File.ReadAllBytes(path));
    }

    [Fact]
    public async Task DownloadWhoseHashDiffersIsRefusedAndDeleted()
    {
        var release = Publish("2.0.0", [1, 2, 3], hashed: [3, 2, 1]);
        using var update = new SoftwareUpdate();
        // The hash mismatch throws IOException and leaves nothing in the downloads folder.
        await Assert.ThrowsAsync<IOException>(() => update.DownloadAsync(release, _downloads, new Progress<int>(), CancellationToken.None));
        Assert.Empty(Directory.GetFiles(_downloads));
    }

    [Fact]
    public async Task FeedThatCannotBeReachedOrReadFails()
    {
        using var update = new SoftwareUpdate();
        await Assert.ThrowsAsync<HttpRequestException>(() => update.CheckAsync(CancellationToken.None)); // no release.json yet: 404
        File.WriteAllText(Path.Combine(_feedFolder, "release.json"), """{"version":"2.0.0","notes":""}""");
        // The feed now lacks installer and sha256 entries, so reading it fails with JsonException.
        await Assert.ThrowsAsync<JsonException>(() => update.CheckAsync(CancellationToken.None));
        _feed.Kill();
        _feed.WaitForExit();
        // Once the server is gone, the check fails with HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => update.CheckAsync(CancellationToken.None));
    }

    public void Dispose()
    {
        // One test kills the server itself, so it is killed here only if still running.
        if (!_feed.HasExited) { _feed.Kill(); _feed.WaitForExit(); }
        _feed.Dispose();
        Environment.SetEnvironmentVariable("RALTELIO_UPDATE_FEED", null);
        Directory.Delete(_feedFolder, true);
        Directory.Delete(_downloads, true);
    }
}
