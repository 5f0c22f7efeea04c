/*
 * These tests check how ScreenMonitor reads HUD text frames into a CounterSession and updates its
 * status. Each test gets its own temporary data folder, which is deleted on dispose. Engine copies
 * the embedded helper into that folder before each monitor is built. Two tests supply the frames
 * as a stream, and one leaves them out so the monitor tries to capture live.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace DalviLia.ChestCounter.Tests;

public sealed class ScreenMonitorTests : IDisposable
{
    private readonly string _data = Directory.CreateTempSubdirectory("chest-screen-").FullName;

    public void Dispose() => Directory.Delete(_data, true);

    /// <summary>
    /// Lays out the helper's folder as EngineFiles.GetHudPath checks it (the same bytes), with the
    /// run bit that a file EngineFiles writes does not get on Linux.
    /// </summary>
    private EngineFiles Engine()
    {
        using var embedded = typeof(EngineFiles).Assembly.GetManifestResourceStream("HudCapture.exe")!;
        var bytes = new byte[embedded.Length];
        embedded.ReadExactly(bytes);
        // The folder name uses the first 16 lowercase hex characters of the helper's SHA-256, so
        // different helper bytes get a different folder.
        var folder = Directory.CreateDirectory(Path.Combine(_data, "engine",
            "hud-" + Convert.ToHexStringLower(SHA256.HashData(bytes))[..16])).FullName;
        var helper = Path.Combine(folder, "hud-capture.exe");
        File.WriteAllBytes(helper, bytes);
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(helper, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        return new EngineFiles(_data);
    }

    /// <summary>
    /// The trailing newline makes the last frame a complete line, like the others.
    /// </summary>
    private static MemoryStream Frames(params string[] frames) =>
        new(Encoding.UTF8.GetBytes(string.Join('\n', frames) + "\n"));

    [Theory]
    [InlineData(true, 2)]
    [InlineData(false, 0)]
    public async Task FramesCountNewNotificationsOnlyInScreenMode(bool screenMode, long expected)
    {
        var session = new CounterSession(_data, _data);
        session.SetScreenMode(screenMode);
        // With screen mode on, only three frames count: the first "1/5" and "Chests 2/5", despite
        // its capital letter. The repeated frame, the empty line and the storm lines count
        // nothing, giving 2.
        var frames = Frames("Storm closing", "Search chests 1/5", "Search chests 1/5", "", "Search Chests 2/5", "Storm closing");
        var screen = new ScreenMonitor(session, Engine(), frames);
        await screen.RunAsync("en", CancellationToken.None);
        Assert.Equal(expected, session.Read().Total);
        Assert.Equal("Watching the HUD", screen.Status.Title("en"));
    }

    [Fact]
    public async Task JapaneseFramesCountTheJapaneseNotification()
    {
        var session = new CounterSession(_data, _data);
        session.SetScreenMode(true);
        // Under "ja" only the Japanese frame counts, so the English one adds nothing.
        await new ScreenMonitor(session, Engine(), Frames("宝箱を物色 1/5", "Search chests 2/5"))
            .RunAsync("ja", CancellationToken.None);
        Assert.Equal(1, session.Read().Total);
    }

    [Fact]
    public async Task LiveModeReportsThatFortniteCannotBeCaptured()
    {
        // No frame stream is passed, so the monitor has to capture the screen itself.
        var screen = new ScreenMonitor(new CounterSession(_data, _data), Engine());
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var capture = screen.RunAsync("en", stop.Token);
        // Polling every 50 ms ends once the failure appears or the run finishes, and the 30-second
        // token bounds the wait.
        while (screen.Status.Title("en") != "Could not capture Fortnite" && !capture.IsCompleted)
            await Task.Delay(50);
        stop.Cancel();
        await capture;
        Assert.Equal("Could not capture Fortnite", screen.Status.Title("en"));
        Assert.True(screen.Status.NeedsAttention);
    }
}
