using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace DalviLia.ChestCounter;

/// <summary>The update feed's answer: the newest version, where its executable is and its SHA-256.</summary>
internal sealed record AppUpdateManifest(string Version, Uri Download, string Sha256);

/// <summary>A downloaded executable whose SHA-256 matched the manifest.</summary>
internal sealed record PreparedAppUpdate(AppUpdateManifest Manifest, string Executable);

internal sealed class AppUpdateClient : IDisposable
{
    /// <summary>
    /// The feed address can be pointed elsewhere (a test server, the stand-in in stubs/UpdateServer)
    /// through this environment variable; otherwise the maker's feed is asked.
    /// </summary>
    private const string FeedVariable = "CHEST_COUNTER_UPDATE_FEED";
    private const string DefaultFeed = "https://updates.dalvilia.invalid/chest-counter/manifest.json";
    private readonly HttpClient _client = new() { Timeout = TimeSpan.FromMinutes(2) };

    public static JsonSerializerOptions JsonOptions { get; } = new(JsonSerializerDefaults.Web);

    public static Version CurrentVersion { get; } = typeof(AppUpdateClient).Assembly.GetName().Version!;

    public static bool FortniteIsRunning()
    {
        var processes = Process.GetProcessesByName("FortniteClient-Win64-Shipping");
        foreach (var process in processes) process.Dispose();
        return processes.Length > 0;
    }

    /// <summary>The feed's manifest when it offers a version newer than this build, else null.</summary>
    public async Task<AppUpdateManifest?> CheckAsync(CancellationToken token)
    {
        var feed = Environment.GetEnvironmentVariable(FeedVariable) is { Length: > 0 } configured ? configured : DefaultFeed;
        var manifest = await _client.GetFromJsonAsync<AppUpdateManifest>(feed, JsonOptions, token)
            ?? throw new JsonException("The update manifest is empty.");
        return Version.Parse(manifest.Version) > CurrentVersion ? manifest : null;
    }

    /// <summary>Downloads into &lt;data&gt;/updates/&lt;version&gt;/ and refuses bytes whose SHA-256 differs.</summary>
    public async Task<PreparedAppUpdate> DownloadAsync(AppUpdateManifest manifest, string dataDirectory, CancellationToken token)
    {
        var bytes = await _client.GetByteArrayAsync(manifest.Download, token);
        if (!string.Equals(Convert.ToHexStringLower(SHA256.HashData(bytes)), manifest.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new CryptographicException("The downloaded update failed verification.");
        var directory = Directory.CreateDirectory(Path.Combine(dataDirectory, "updates", Version.Parse(manifest.Version).ToString()));
        var executable = Path.Combine(directory.FullName, "ChestCounter.exe");
        await File.WriteAllBytesAsync(executable, bytes, token);
        return new(manifest, executable);
    }

    public void Dispose() => _client.Dispose();
}
