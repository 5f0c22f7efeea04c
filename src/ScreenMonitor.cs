/*
 * Runs an external HUD capture helper and turns its output into chest counts and a visible status.
 * RunAsync starts the helper at the path from EngineFiles, reads its standard output line by line,
 * passes "open" counts to the session and maps "status" keywords to bilingual MonitorStatus values
 * through StatusFor. Without test frames the helper gets "--live" and this process's id. With test
 * frames it gets "--frames", and the stream is copied into its standard input. Cancellation ends a
 * run quietly, while launch or I/O failures leave a stopped or attention status for Status to
 * report.
 */
using System.Diagnostics;
using System.IO;

namespace DalviLia.ChestCounter;

internal sealed class ScreenMonitor
{
    private readonly CounterSession session;
    private readonly EngineFiles engine;
    private readonly Stream? testFrames;
    /// <summary>
    /// Written by RunAsync and read through Status; volatile so readers on other threads see the
    /// latest value.
    /// </summary>
    private volatile MonitorStatus status = Starting;

    private static readonly MonitorStatus Stopped = new(
        "画面の監視を停止しました", "HUD capture stopped",
        "一時停止してから再開してください。", "Pause and resume capture to try again.", true);

    private static readonly MonitorStatus Starting = new("準備中", "Starting", "", "", false);

    public ScreenMonitor(CounterSession session, EngineFiles engine, Stream? testFrames = null)
    {
        this.session = session;
        this.engine = engine;
        this.testFrames = testFrames;
    }

    public MonitorStatus Status => status;

    public async Task RunAsync(string language, CancellationToken cancellationToken)
    {
        // Reset each run so an attention status from a previous run cannot block the Stopped check
        // after exit.
        status = Starting;
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            string hud = engine.GetHudPath();
            cancellationToken.ThrowIfCancellationRequested();
            // Standard input is redirected only when test frames will be written to it.
            ProcessStartInfo start = new(hud)
            {
                WorkingDirectory = System.IO.Path.GetDirectoryName(hud),
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = testFrames != null
            };
            // Example arguments: live mode gives "--live", "<pid>", "ja"; test mode gives
            // "--frames", "en".
            start.ArgumentList.Add(testFrames == null ? "--live" : "--frames");
            if (testFrames == null) start.ArgumentList.Add(Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture));
            start.ArgumentList.Add(language);
            using Process process = Process.Start(start) ?? throw new IOException("画面監視を起動できませんでした。");
            // Lowering priority is best effort: failures because the helper already exited or
            // access is denied are ignored.
            try { process.PriorityClass = ProcessPriorityClass.BelowNormal; }
            catch (InvalidOperationException) when (process.HasExited) { }
            catch (System.ComponentModel.Win32Exception) { }
            using CancellationTokenSource inputCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            Task forward = testFrames == null ? Task.CompletedTask : ForwardFramesAsync(testFrames, process.StandardInput.BaseStream, inputCancellation.Token);
            // Standard error is drained at the same time so the helper cannot stall on a full
            // pipe; its text is not used.
            Task<string> errors = process.StandardError.ReadToEndAsync();
            try
            {
                while (await process.StandardOutput.ReadLineAsync(cancellationToken) is string line)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // "open\t3" records 3. "open\t+3", "open\t 3", "open\t0" and "open\t100" are
                    // ignored, because NumberStyles.None rejects signs and spaces and the range is
                    // 1–99.
                    if (line.StartsWith("open\t", StringComparison.Ordinal) && int.TryParse(line.AsSpan(5), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int count) && count is >= 1 and <= 99)
                        session.RecordOpenings(count);
                    else if (line.StartsWith("status\t", StringComparison.Ordinal))
                        status = StatusFor(line[7..], language);
                }
                await process.WaitForExitAsync(cancellationToken);
                // After exit, a status that already needs attention is kept. Otherwise a live run,
                // or a test run with a nonzero exit code, becomes Stopped. A clean test run keeps
                // its last status.
                if (!status.NeedsAttention && (process.ExitCode != 0 || testFrames == null)) status = Stopped;
            }
            finally
            {
                inputCancellation.Cancel();
                // The helper can exit between the check and Kill; that race is ignored.
                if (!process.HasExited) { try { process.Kill(); } catch (InvalidOperationException) when (process.HasExited) { } }
                // CancellationToken.None ensures the wait and stderr read finish even after the
                // caller cancelled.
                await process.WaitForExitAsync(CancellationToken.None);
                await errors;
                // Forwarding errors, such as a closed pipe after the helper exits, are swallowed.
                if (testFrames != null) await forward.ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
        catch (System.ComponentModel.Win32Exception)
        {
            status = new(
                "画面認識の補助プログラムを起動できません", "Could not start HUD capture",
                "Windowsで起動がブロックされていないか確認してください。",
                "Check whether Windows blocked the capture helper.", true);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            status = Stopped;
        }
    }

    /// <summary>
    /// Disposing the target after copying closes the helper's standard input, so it sees end of
    /// input.
    /// </summary>
    private static async Task ForwardFramesAsync(Stream source, Stream target, CancellationToken token)
    {
        await using Stream pipe = target;
        await source.CopyToAsync(pipe, token);
    }

    /// <summary>
    /// Unknown keywords fall back to Stopped. For "ocrMissing" the English text names English OCR
    /// only when the language is "en", and Japanese OCR otherwise.
    /// </summary>
    private static MonitorStatus StatusFor(string status, string language) => status switch
    {
        "waiting" => new("Fortniteを手前に", "Bring Fortnite to the front", "", "", false),
        "active" => new("監視中", "Watching the HUD", "", "", false),
        "layout" => new("画面サイズを確認してください", "Check Fortnite’s display settings",
            "1280×720以上・16:9のウィンドウまたはウィンドウフルスクリーンで表示してください。",
            "Use a 16:9 window or windowed fullscreen at 1280×720 or higher.", true),
        "ocrMissing" => new("文字認識が必要です", "Windows OCR is required",
            LocalText.Pick(language, "Windowsの言語オプションから日本語の光学式文字認識を追加してください。",
                "Windowsの言語オプションから英語の光学式文字認識を追加してください。"),
            language == "en" ? "Install English OCR in Windows Language options." : "Install Japanese OCR in Windows Language options.", true),
        "ocrFailed" => new("Windowsの文字認識を使用できません", "Windows OCR failed",
            "Windowsの言語オプションで日本語または英語の光学式文字認識を確認し、一時停止してから再開してください。",
            "Check Japanese or English OCR in Windows Language options, then pause and resume capture.", true),
        "unavailable" => new("Fortniteの画面を取得できません", "Could not capture Fortnite",
            "ウィンドウフルスクリーンに切り替えてください。", "Switch to windowed fullscreen.", true),
        _ => Stopped
    };
}
