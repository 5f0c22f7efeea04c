/*
 * Hands a downloaded build over to a helper process that swaps it in for the running executable
 * and restarts the app. LaunchAsync runs in the running app: it serialises an AppUpdateJob to
 * install.json beside the downloaded executable, starts that executable with --apply-update, and
 * waits for a ready file holding the job's nonce. ApplyAsync runs in the helper: it writes that
 * ready file, waits for the parent to exit, checks the target's hash, keeps a .previous copy and
 * overwrites the target. It then restarts the app and records the outcome in updates/result.json,
 * putting the previous build back if a step fails.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace DalviLia.ChestCounter;

internal sealed record AppUpdateJob(AppUpdateManifest Manifest, string Target, string DataDirectory, int ParentPid,
    long ParentStartedUtcTicks, string PreviousSha256, bool Minimized, string Nonce, bool DesktopCounter = false);

internal static class AppUpdateInstaller
{
    public static async Task LaunchAsync(PreparedAppUpdate update, string dataDirectory, bool minimized,
        bool desktopCounter, CancellationToken token)
    {
        var target = Environment.ProcessPath ?? throw new IOException("Application path is unavailable.");
        // Creating and deleting an uniquely named probe file fails early if the target's folder is
        // not writable, before any helper is started. CreateNew also refuses an existing file.
        var writeProbe = Path.Combine(Path.GetDirectoryName(target)!, ".chest-update-" + Guid.NewGuid().ToString("N"));
        using (new FileStream(writeProbe, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { }
        File.Delete(writeProbe);
        using var parent = Process.GetCurrentProcess();
        var previousHash = await HashAsync(target, token).ConfigureAwait(false);
        // The parent's start time is stored with its PID so the helper can tell whether a process
        // found under that PID is still this one.
        var job = new AppUpdateJob(update.Manifest, target, Path.GetFullPath(dataDirectory), parent.Id,
            parent.StartTime.ToUniversalTime().Ticks, previousHash, minimized, Guid.NewGuid().ToString("N"),
            desktopCounter);
        var path = Path.Combine(Path.GetDirectoryName(update.Executable)!, "install.json");
        await File.WriteAllTextAsync(path, JsonSerializer.Serialize(job, AppUpdateClient.JsonOptions), token)
            .ConfigureAwait(false);
        var startInfo = new ProcessStartInfo(update.Executable) { UseShellExecute = false, CreateNoWindow = true };
        startInfo.ArgumentList.Add("--apply-update"); startInfo.ArgumentList.Add(path);
        using var worker = Process.Start(startInfo) ?? throw new IOException("Could not start the update.");
        // Lowering the helper's priority is best effort. The InvalidOperationException is ignored
        // only when the helper has already exited.
        try { worker.PriorityClass = ProcessPriorityClass.BelowNormal; } catch (System.ComponentModel.Win32Exception) { } catch (InvalidOperationException) when (worker.HasExited) { }
        // The wait is bounded to 60 seconds and still follows the caller's token.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(60));
        try
        {
            var ready = Path.Combine(Path.GetDirectoryName(path)!, "ready");
            // Only the nonce of this job counts, so a ready file left by an earlier run keeps the
            // loop waiting.
            while (!File.Exists(ready) || await File.ReadAllTextAsync(ready, timeout.Token).ConfigureAwait(false) != job.Nonce)
            {
                if (worker.HasExited)
                    throw new IOException("The update could not be prepared.");
                await Task.Delay(100, timeout.Token).ConfigureAwait(false);
            }
        }
        catch
        {
            // On timeout, cancellation or helper exit, a helper that is still running is killed
            // before the exception is rethrown.
            if (!worker.HasExited) worker.Kill();
            throw;
        }
    }

    /// <summary>
    /// The helper's side of LaunchAsync, run from the downloaded executable as
    /// `--apply-update &lt;install.json&gt;`: once the parent has exited, that executable replaces
    /// the target, which is then restarted; on any failure the previous build is put back.
    /// </summary>
    public static async Task ApplyAsync(string jobPath, string executable)
    {
        var job = JsonSerializer.Deserialize<AppUpdateJob>(await File.ReadAllTextAsync(jobPath), AppUpdateClient.JsonOptions)
            ?? throw new InvalidDataException("The update job is empty.");
        // The updates folder must exist before WriteResultAsync writes result.json into it.
        Directory.CreateDirectory(Path.Combine(job.DataDirectory, "updates"));
        // Writing the nonce releases LaunchAsync in the parent, which lets the parent exit so the
        // wait below can end.
        await File.WriteAllTextAsync(Path.Combine(Path.GetDirectoryName(jobPath)!, "ready"), job.Nonce);
        try
        {
            using var parent = Process.GetProcessById(job.ParentPid);
            // If the start time differs, the PID now belongs to another process and is not waited
            // for.
            if (parent.StartTime.ToUniversalTime().Ticks == job.ParentStartedUtcTicks) await parent.WaitForExitAsync();
        }
        // The parent has already exited.
        catch (Exception error) when (error is ArgumentException or InvalidOperationException) { }
        var previous = job.Target + ".previous";
        var copied = false;
        try
        {
            // The target must still hash to what LaunchAsync measured, or it is not overwritten.
            if (await HashAsync(job.Target, CancellationToken.None) != job.PreviousSha256)
                throw new InvalidDataException("Application changed before the update.");
            File.Copy(job.Target, previous, true);
            // The flag makes the catch restore from .previous only once that copy exists.
            copied = true;
            File.Copy(executable, job.Target, true);
            await StartAppAsync(job, job.Manifest.Sha256);
            await WriteResultAsync(job, "installed");
        }
        catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException
            or System.ComponentModel.Win32Exception)
        {
            // Once the old build is restored, StartAppAsync checks it against PreviousSha256
            // before running it.
            if (copied) File.Copy(previous, job.Target, true);
            await WriteResultAsync(job, "failed");
            await StartAppAsync(job, job.PreviousSha256);
        }
    }

    /// <summary>
    /// The target is hashed again right before launch, so only a file matching the expected build
    /// is started.
    /// </summary>
    private static async Task StartAppAsync(AppUpdateJob job, string expectedSha256)
    {
        if (await HashAsync(job.Target, CancellationToken.None) != expectedSha256)
            throw new InvalidDataException("Application changed before restart.");
        var startInfo = new ProcessStartInfo(job.Target)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(job.Target)
        };
        // --skip-update-once is passed on every restart, after success or rollback.
        startInfo.ArgumentList.Add("--data-dir"); startInfo.ArgumentList.Add(job.DataDirectory); startInfo.ArgumentList.Add("--skip-update-once");
        if (job.Minimized) startInfo.ArgumentList.Add("--start-minimized");
        if (job.DesktopCounter) startInfo.ArgumentList.Add("--show-desktop");
        // The started app is not awaited. Only its Process handle is disposed.
        using var result = Process.Start(startInfo) ?? throw new IOException("Could not restart Chest Counter.");
    }

    /// <summary>
    /// Records the manifest version, the status and the current UTC time. Each write replaces the
    /// previous result.
    /// </summary>
    private static Task WriteResultAsync(AppUpdateJob job, string status) =>
        File.WriteAllTextAsync(Path.Combine(job.DataDirectory, "updates", "result.json"), JsonSerializer.Serialize(new
        { job.Manifest.Version, Status = status, At = DateTimeOffset.UtcNow }, AppUpdateClient.JsonOptions),
            CancellationToken.None);

    private static async Task<string> HashAsync(string path, CancellationToken token)
    {
        // Opens the file for asynchronous reads with a 64 KiB buffer while allowing other readers.
        // The lowercase hex digest is compared against the stored strings.
        await using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536,
            true);
        return Convert.ToHexStringLower(await System.Security.Cryptography.SHA256.HashDataAsync(input, token)
            .ConfigureAwait(false));
    }
}
