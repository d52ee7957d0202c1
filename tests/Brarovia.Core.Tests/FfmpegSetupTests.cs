/*
 * Checks locating and installing FFmpeg without a real download. The locator test uses the linked
 * folder from TestFiles. The installer test builds a zip in memory, serves it through a fake HTTP
 * handler, and installs it once with a matching SHA-256 and once with a wrong one.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using Brarovia.Core.Jobs;
using Brarovia.Core.Media.Ffmpeg;
using static Brarovia.Core.Tests.TestFiles;

namespace Brarovia.Core.Tests;

public class FfmpegSetupTests
{
    [Fact]
    public void Locator_finds_the_configured_folder_and_skips_a_blank_one()
    {
        var paths = FfmpegLocator.Find(FfmpegFolder.Value);

        // The configured folder yields both tool paths under their .exe names.
        Assert.Equal(new FfmpegPaths(Path.Combine(FfmpegFolder.Value, "ffmpeg.exe"), Path.Combine(FfmpegFolder.Value, "ffprobe.exe")), paths);
        // No other candidate on Linux holds ffmpeg.exe.
        Assert.Null(FfmpegLocator.Find("  "));
    }

    [Fact]
    public async Task Installer_installs_a_verified_package_and_discards_a_bad_one()
    {
        // Each entry's text is its own path, so a file read back shows which archive entry it came
        // from.
        byte[] zip;
        using (var stream = new MemoryStream())
        {
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
                foreach (var name in new[] { "build/bin/ffmpeg.exe", "build/bin/ffprobe.exe", "build/LICENSE", "build/doc/readme.txt" })
                    using (var writer = new StreamWriter(archive.CreateEntry(name).Open()))
                        writer.Write(name);
            zip = stream.ToArray();
        }
        // Size and lowercase hex SHA-256 are computed from this very zip, so the package verifies.
        var package = new FfmpegPackage("9.0", "http://localhost/ffmpeg.zip", zip.Length, Convert.ToHexStringLower(SHA256.HashData(zip)));
        using var http = new HttpClient(new Serve(zip));
        var parent = NewFolder();

        var paths = await FfmpegInstaller.InstallAsync(package, Path.Combine(parent, "ffmpeg"), http, null, CancellationToken.None);

        // Only LICENSE and the two tools from build/bin land, flat, in the folder; the readme
        // under doc is left out.
        Assert.Equal(["LICENSE", "ffmpeg.exe", "ffprobe.exe"], Names(Path.Combine(parent, "ffmpeg")));
        Assert.Equal("build/bin/ffprobe.exe", File.ReadAllText(paths.Ffprobe));
        // Nothing else remains in the parent, such as a downloaded archive or staging folder.
        Assert.Equal([Path.Combine(parent, "ffmpeg")], Directory.GetFileSystemEntries(parent));

        var other = NewFolder();
        // A hash that differs from the zip's makes the install throw and leaves the parent folder
        // empty.
        await Assert.ThrowsAsync<UserFacingException>(() => FfmpegInstaller.InstallAsync(
            package with { Sha256 = new string('0', 64) }, Path.Combine(other, "ffmpeg"), http, null, CancellationToken.None));
        Assert.Empty(Directory.GetFileSystemEntries(other));
    }

    /// <summary>
    /// Answers every request with the zip bytes, whatever the URL.
    /// </summary>
    sealed class Serve(byte[] body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) });
    }
}
