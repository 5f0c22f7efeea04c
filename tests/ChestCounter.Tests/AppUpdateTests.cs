/*
 * Runs the update path end to end against a local web server: AppUpdateClient checks a manifest
 * and downloads bytes it verifies, and AppUpdateInstaller.ApplyAsync applies a prepared install
 * job. ServeAsync must come before CheckAsync, because it points the client at the new server
 * through the feed environment variable. Prepare lays out a target, a new executable and
 * install.json the way an install job expects them, and Status reads back the outcome the
 * installer records.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace DalviLia.ChestCounter.Tests;

public sealed class AppUpdateTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary directory, and every file the tests write lives
    /// under it, so Dispose can remove all of it in one recursive delete.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("chest-update-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    private static string Sha256(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    /// <summary>The update feed's two routes, as stubs/UpdateServer serves them.</summary>
    private static async Task<WebApplication> ServeAsync(string version, byte[] executable, string sha256)
    {
        var app = WebApplication.CreateSlimBuilder().Build();
        app.Urls.Add("http://127.0.0.1:0");
        // The download address is built from the request's Host, so it carries whatever port was
        // bound at start.
        app.MapGet("/manifest.json", (HttpRequest request) => Results.Json(new
        {
            version, download = $"http://{request.Host}/ChestCounter.exe", sha256
        }));
        app.MapGet("/ChestCounter.exe", () => Results.Bytes(executable));
        await app.StartAsync();
        // The variable is process-wide and read on each CheckAsync, so the client always asks the
        // server started most recently.
        Environment.SetEnvironmentVariable("CHEST_COUNTER_UPDATE_FEED", app.Urls.Single() + "/manifest.json");
        return app;
    }

    [Fact]
    public async Task ClientOffersOnlyANewerVersionAndKeepsOnlyVerifiedBytes()
    {
        var executable = "new build"u8.ToArray();
        var current = AppUpdateClient.CurrentVersion;
        var newer = new Version(current.Major, current.Minor, current.Build + 1).ToString();
        using var client = new AppUpdateClient();

        await using (await ServeAsync(current.ToString(3), executable, Sha256(executable)))
            Assert.Null(await client.CheckAsync(CancellationToken.None));

        await using (await ServeAsync(newer, executable, Sha256(executable)))
        {
            var manifest = await client.CheckAsync(CancellationToken.None);
            Assert.Equal(newer, manifest!.Version);
            var prepared = await client.DownloadAsync(manifest, _root, CancellationToken.None);
            // The download lands in updates/<version> under the data directory passed in.
            Assert.Equal(Path.Combine(_root, "updates", newer), Path.GetDirectoryName(prepared.Executable));
            Assert.Equal(executable, File.ReadAllBytes(prepared.Executable));
        }

        // The manifest's hash belongs to other bytes, so the download must be refused.
        await using (await ServeAsync(newer, executable, Sha256("other build"u8.ToArray())))
        {
            var manifest = await client.CheckAsync(CancellationToken.None);
            await Assert.ThrowsAsync<CryptographicException>(() => client.DownloadAsync(manifest!, Path.Combine(_root, "other"), CancellationToken.None));
            // The hash is checked before any directory is created, so a refused download leaves
            // nothing on disk.
            Assert.False(Directory.Exists(Path.Combine(_root, "other")));
        }
    }

    /// <summary>
    /// A target, a new executable (a small script that marks its start) and install.json, as
    /// LaunchAsync leaves them, with a parent that has already exited.
    /// </summary>
    private (string Job, string Target, string Executable, string Data) Prepare(byte[] target, string previousSha256)
    {
        var data = Directory.CreateDirectory(Path.Combine(_root, "data")).FullName;
        var targetPath = Path.Combine(_root, "ChestCounter.exe");
        File.WriteAllBytes(targetPath, target);
        var update = Directory.CreateDirectory(Path.Combine(data, "updates", "9.9.9")).FullName;
        var executable = Path.Combine(update, "ChestCounter.exe");
        // A shell script that writes the arguments it gets to "started" in the directory named by
        // its second argument; the installer passes the data directory there.
        File.WriteAllText(executable, "#!/bin/sh\necho \"$@\" > \"$2/started\"\n");
        // The script needs the execute bit to be started as a process; SetUnixFileMode is not
        // supported on Windows, so this test needs a Unix-like system.
        File.SetUnixFileMode(executable, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // A real short-lived process supplies an id and a start time; its start time is read while
        // it still runs, and it is waited out so the job's parent has already exited.
        using var parent = Process.Start("sleep", "0.2")!;
        var parentStarted = parent.StartTime.ToUniversalTime().Ticks;
        parent.WaitForExit();
        // The manifest hash is taken from the script on disk, so it matches the executable the job
        // points at.
        var manifest = new AppUpdateManifest("9.9.9", new Uri("http://127.0.0.1/ChestCounter.exe"), Sha256(File.ReadAllBytes(executable)));
        var job = new AppUpdateJob(manifest, targetPath, data, parent.Id, parentStarted,
            previousSha256, Minimized: true, Nonce: "nonce-1");
        var jobPath = Path.Combine(update, "install.json");
        File.WriteAllText(jobPath, JsonSerializer.Serialize(job, AppUpdateClient.JsonOptions));
        return (jobPath, targetPath, executable, data);
    }

    private static string Status(string data) =>
        JsonDocument.Parse(File.ReadAllText(Path.Combine(data, "updates", "result.json"))).RootElement.GetProperty("status").GetString()!;

    [Fact]
    public async Task HelperReplacesTheTargetAndRestartsIt()
    {
        var old = "old build"u8.ToArray();
        var (job, target, executable, data) = Prepare(old, Sha256(old));
        await AppUpdateInstaller.ApplyAsync(job, executable);
        Assert.Equal("nonce-1", File.ReadAllText(Path.Combine(Path.GetDirectoryName(job)!, "ready")));
        Assert.Equal(File.ReadAllBytes(executable), File.ReadAllBytes(target));
        Assert.Equal("installed", Status(data));
        var started = Path.Combine(data, "started");
        // The restarted script runs on its own, so the test polls up to 100 times at 50 ms, about
        // five seconds, for its marker file.
        for (var i = 0; i < 100 && !File.Exists(started); i++) await Task.Delay(50);
        // --start-minimized appears because the job was prepared with Minimized: true.
        Assert.Equal($"--data-dir {data} --skip-update-once --start-minimized", File.ReadAllText(started).Trim());
    }

    [Fact]
    public async Task HelperLeavesAChangedTargetAndReportsFailure()
    {
        // The target's bytes no longer match previousSha256, so ApplyAsync must throw, leave the
        // target as it is and record "failed".
        var (job, target, executable, data) = Prepare("changed build"u8.ToArray(), Sha256("old build"u8.ToArray()));
        await Assert.ThrowsAsync<InvalidDataException>(() => AppUpdateInstaller.ApplyAsync(job, executable));
        Assert.Equal("changed build", File.ReadAllText(target));
        Assert.Equal("failed", Status(data));
    }
}
