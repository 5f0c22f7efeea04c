/*
 * Supplies folders holding helper programs: a replay engine from an embedded zip, a HUD capture
 * executable, and a downloaded decoder package. Each goes under the data folder's `engine`
 * directory and is checked against a SHA-256 manifest on every request. `Install` extracts into a
 * temporary sibling folder, verifies it, then moves it into place. `MatchesManifest` accepts a
 * folder only when it holds exactly the listed files with matching hashes and no reparse points.
 * Each helper has its own lock, and the decoder uses a semaphore because its download is awaited.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace DalviLia.ChestCounter;

/// Extracts the bundled helpers once, then verifies every file on each use.
internal sealed class EngineFiles
{
    private readonly object _gate = new();
    private readonly object _hudGate = new();
    private readonly SemaphoreSlim _decoderGate = new(1);
    private string? _directory, _hudPath, _decoderDirectory;
    private DateTimeOffset _decoderRetryAfter;
    private Dictionary<string, string>? _replayHashes;
    private string _dataDirectory;

    public EngineFiles(string dataDirectory)
    {
        _dataDirectory = dataDirectory;
    }

    public string GetReplayDirectory()
    {
        lock (_gate)
        {
            // The manifest is read once. The folder name uses the first 16 hex characters of the
            // manifest's own hash, so a different manifest installs into a different folder.
            if (_replayHashes is null)
            {
                using var manifest = Resource("ReplayEngineHashes.json");
                var version = Convert.ToHexStringLower(SHA256.HashData(manifest));
                manifest.Position = 0;
                _replayHashes = JsonSerializer.Deserialize<Dictionary<string, string>>(manifest)
                    ?? throw new IOException("The replay engine manifest is missing.");
                _directory = Path.Combine(_dataDirectory, "engine", "replay-" + version[..16]);
            }
            // The folder is verified on every call and re-extracted if any file is missing, extra
            // or altered.
            if (MatchesManifest(_directory!, _replayHashes)) return _directory!;
            using var stream = Resource("ReplayEngine.zip");
            using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
            // `Install` may return the temporary folder; storing it makes later calls verify that
            // one.
            return _directory = Install(_directory!, _replayHashes, path =>
                archive.ExtractToDirectory(path));
        }
    }

    public string GetHudPath()
    {
        lock (_hudGate)
        {
            using var embedded = Resource("HudCapture.exe");
            // The embedded executable is hashed on each call and serves as a one-entry manifest.
            var version = Convert.ToHexStringLower(SHA256.HashData(embedded));
            var hashes = new Dictionary<string, string> { ["hud-capture.exe"] = version };
            // After the first success, the previously returned folder is reused, which may be a
            // temporary one from `Install`.
            var directory = _hudPath is null
                ? Path.Combine(_dataDirectory, "engine", "hud-" + version[..16])
                : Path.GetDirectoryName(_hudPath)!;
            if (!MatchesManifest(directory, hashes))
            {
                // The hash read consumed the stream, so it is rewound before copying.
                embedded.Position = 0;
                directory = Install(directory, hashes, folder =>
                {
                    using var output = new FileStream(Path.Combine(folder, "hud-capture.exe"), FileMode.CreateNew);
                    embedded.CopyTo(output);
                });
            }
            return _hudPath = Path.Combine(directory, "hud-capture.exe");
        }
    }

    /// <summary>
    /// The downloaded replay decoder package, installed under the data folder; null while it can't
    /// be had, and then no new download is tried for 30 seconds.
    /// </summary>
    public async Task<string?> GetDownloadedDecoderDirectoryAsync(CancellationToken cancellationToken)
    {
        await _decoderGate.WaitAsync(cancellationToken);
        try
        {
            var directory = _decoderDirectory ?? Path.Combine(_dataDirectory, "engine", ReplayDecoderPackage.DirectoryName);
            if (MatchesManifest(directory, ReplayDecoderPackage.Hashes)) return _decoderDirectory = directory;
            // After a failed download, null is returned without retrying until the 30-second
            // backoff passes.
            if (DateTimeOffset.UtcNow < _decoderRetryAfter) return null;
            try
            {
                var archive = await ReplayDecoderPackage.DownloadAsync(cancellationToken);
                return _decoderDirectory = Install(directory, ReplayDecoderPackage.Hashes, folder =>
                    ReplayDecoderPackage.Extract(archive, folder));
            }
            catch (Exception exception) when (!cancellationToken.IsCancellationRequested && exception is
                HttpRequestException or IOException or InvalidDataException or OperationCanceledException or
                UnauthorizedAccessException)
            {
                _decoderRetryAfter = DateTimeOffset.UtcNow.AddSeconds(30);
                return null;
            }
        }
        finally { _decoderGate.Release(); }
    }

    private static Stream Resource(string name) =>
        typeof(EngineFiles).Assembly.GetManifestResourceStream(name)
        ?? throw new IOException("A required worker resource is missing.");
    private static string Install(string destination, IReadOnlyDictionary<string, string> hashes, Action<string> extract)
    {
        var parent = Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        // Refuses to install beneath a reparse point parent.
        if (parent.Attributes.HasFlag(FileAttributes.ReparsePoint))
            throw new IOException("The worker cache must be a local directory.");
        var temporary = destination + "-" + Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(temporary);
        extract(temporary);
        // Verification happens before touching the destination, so an unverified extraction never
        // replaces anything.
        if (!MatchesManifest(temporary, hashes)) throw new IOException("The extracted worker failed verification.");
        // A copy that fails verification is replaced; if a verified copy appeared meanwhile, or the
        // bad one can't be removed, the verified temp folder is used instead of overwriting it.
        try
        {
            if (Path.Exists(destination) && !MatchesManifest(destination, hashes)) Directory.Delete(destination, true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        if (Path.Exists(destination)) return temporary;
        Directory.Move(temporary, destination);
        return destination;
    }

    private static bool MatchesManifest(string directory, IReadOnlyDictionary<string, string> hashes)
    {
        try
        {
            var info = new DirectoryInfo(directory);
            // A missing folder, or a reparse point on the folder or its parent, means no match.
            if (!info.Exists || info.Attributes.HasFlag(FileAttributes.ReparsePoint) ||
                info.Parent!.Attributes.HasFlag(FileAttributes.ReparsePoint)) return false;
            var pending = new Stack<DirectoryInfo>();
            pending.Push(info);
            var files = 0;
            while (pending.TryPop(out var folder))
            {
                foreach (var item in folder.EnumerateFileSystemInfos())
                {
                    if (item.Attributes.HasFlag(FileAttributes.ReparsePoint)) return false;
                    if (item is DirectoryInfo child)
                    {
                        pending.Push(child);
                        continue;
                    }
                    // Paths are relative with forward slashes, matching the manifest keys.
                    var relative = Path.GetRelativePath(directory, item.FullName).Replace('\\', '/');
                    if (!hashes.TryGetValue(relative, out var expected)) return false;
                    using var stream = File.OpenRead(item.FullName);
                    if (!string.Equals(Convert.ToHexStringLower(SHA256.HashData(stream)), expected, StringComparison.Ordinal))
                        return false;
                    files++;
                }
            }
            // Each counted file matched a distinct key, so equal counts prove no listed file is
            // missing.
            return files == hashes.Count;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Unreadable folders count as mismatches, which leads callers to reinstall.
            return false;
        }
    }
}
