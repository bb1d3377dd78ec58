/*
 * Runs an HTTP listener on a free loopback port that serves the current version text and small
 * archives, then drives BriletiaStarter through its two calls against it. The static constructor
 * starts the server once for all tests, and the static currentVersion and requests list are shared
 * between the serving loop and the tests. Each test instance gets its own temporary
 * XDG_CONFIG_HOME, and the tests assert on the version folders, Info text and requested paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace BrileTia.Starter.Tests;

// Drives BriletiaStarter as MainWindow.Start does, against an update server run here on 127.0.0.1.
// The served BrileTia.exe has no run bit, so the start fails and leaves its message in Info
// instead of ending the test host.
public class StarterTests : IDisposable
{
    static readonly HttpListener server = new HttpListener();
    static readonly List<string> requests = new List<string>();
    static string currentVersion = "";

    static StarterTests()
    {
        // Binding to port 0 lets the OS pick a free port, which is read back and released so
        // HttpListener can claim it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        // The tests expect the starter to fetch from this address, since they assert on the paths
        // this server records.
        Environment.SetEnvironmentVariable("BRILETIA_UPDATE_URL", $"http://127.0.0.1:{port}");
        // The serving loop is discarded and runs for the rest of the test process.
        _ = Task.Run(Serve);
    }

    static async Task Serve()
    {
        while (true)
        {
            var context = await server.GetContextAsync();
            // A request for "/versioninfo.txt" is recorded as "versioninfo.txt".
            var path = context.Request.Url!.AbsolutePath.TrimStart('/');
            // The lock is needed because this loop runs on a pool thread while the tests clear and
            // read the list.
            lock (requests) requests.Add(path);
            byte[]? body = null;
            if (path == "versioninfo.txt")
                body = System.Text.Encoding.UTF8.GetBytes(currentVersion);
            else if (path == "2.0.0.zip")
                body = Zip(1);
            else if (path == "2.2.0.zip")
                body = Zip(2); // the second BrileTia.exe makes the extraction fail partway
            // Any other path, such as "3.0.0.zip", gets a 404, which ServerFailureReachesTheCaller
            // expects to surface as HttpRequestException.
            context.Response.StatusCode = body == null ? 404 : 200;
            if (body != null)
                await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    /// <summary>
    /// Every entry is named BrileTia.exe, so copies = 2 yields an archive with a duplicate entry.
    /// </summary>
    static byte[] Zip(int copies)
    {
        using var stream = new MemoryStream();
        // The archive is disposed before ToArray so that its closing records are in the returned
        // bytes.
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
            for (var i = 0; i < copies; i++)
                using (var writer = new StreamWriter(archive.CreateEntry("BrileTia.exe").Open()))
                    writer.Write("not runnable");
        return stream.ToArray();
    }

    /// <summary>
    /// xUnit makes a new instance per test, so each test gets a fresh temporary folder.
    /// </summary>
    readonly string appData = Directory.CreateTempSubdirectory().FullName;
    readonly string mainPath;

    public StarterTests()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appData);
        mainPath = Path.Combine(appData, "BrileTia");
        // Clearing the list leaves only this test's requests for the assertions.
        lock (requests) requests.Clear();
    }

    public void Dispose() => Directory.Delete(appData, true);

    static async Task<BriletiaStarter> Start(string version)
    {
        // currentVersion must be set before FindVersion, because the server reads it when
        // answering versioninfo.txt.
        currentVersion = version;
        var starter = new BriletiaStarter();
        var found = await starter.FindVersion();
        await starter.CheckIfVersionExistsAndDownload(found);
        return starter;
    }

    [Fact]
    public async Task NewVersionIsDownloadedExtractedAndStartedAndOldOnesRemoved()
    {
        Directory.CreateDirectory(Path.Combine(mainPath, "1.0.0"));

        var starter = await Start("2.0.0");

        var exe = Path.Combine(mainPath, "2.0.0", "BrileTia.exe");
        Assert.Equal("not runnable", File.ReadAllText(exe));
        Assert.False(Directory.Exists(Path.Combine(mainPath, "1.0.0")));
        Assert.False(File.Exists(Path.Combine(mainPath, "temp.zip")));
        Assert.Contains(exe, starter.Info);
    }

    [Fact]
    public async Task FailedExtractionLeavesNoVersionFolderToStart()
    {
        // The duplicate entry in 2.2.0.zip must raise IOException without leaving a partial 2.2.0
        // folder.
        await Assert.ThrowsAsync<IOException>(() => Start("2.2.0"));

        Assert.False(Directory.Exists(Path.Combine(mainPath, "2.2.0")));
    }

    [Fact]
    public async Task VersionAlreadyThereIsStartedWithoutDownload()
    {
        Directory.CreateDirectory(Path.Combine(mainPath, "2.1.0"));

        var starter = await Start("2.1.0");

        // Only the version text is requested, so no archive is downloaded.
        Assert.Equal(new[] { "versioninfo.txt" }, requests);
        Assert.Contains(Path.Combine(mainPath, "2.1.0", "BrileTia.exe"), starter.Info);
    }

    [Fact]
    public async Task VersionLeadingOutOfTheStarterFolderIsRefused()
    {
        var starter = await Start("../x");

        Assert.Equal("Invalid version ../x", starter.Info);
        Assert.Equal(new[] { "versioninfo.txt" }, requests);
        // Nothing may be created beside or inside the starter folder.
        Assert.Equal(new[] { mainPath }, Directory.GetFileSystemEntries(appData));
        Assert.Empty(Directory.GetFileSystemEntries(mainPath));
    }

    [Fact]
    public async Task ServerFailureReachesTheCaller()
    {
        await Assert.ThrowsAsync<HttpRequestException>(() => Start("3.0.0"));
    }
}
