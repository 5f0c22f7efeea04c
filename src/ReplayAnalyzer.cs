/*
 * Runs a replay file through a Node.js parser process and returns the JSON result that the parser
 * writes to its standard output. The parser writes an 8-byte header holding two little-endian
 * 32-bit sizes. A nonzero first size means a compressed chunk follows; that chunk is sent through
 * a decoder process, and the decoded bytes go back into the parser's input. A zero first size
 * means the JSON result follows instead. The decoder starts only on the first chunk. Caller
 * cancellation and a two-minute limit both kill the processes, and the processes are stopped
 * before the result is returned or a captured exception is rethrown.
 */
using System.ComponentModel;
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Text.Json;

namespace DalviLia.ChestCounter;

internal sealed class ReplayAnalyzer
{
	/// <summary>
	/// Supplies the engine directory and, when no local codec file opens, the directory of the
	/// downloaded decoder package.
	/// </summary>
	private EngineFiles _engine;
	private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
	/// <summary>
	/// Caps each chunk size in both directions at 67,108,864 bytes, which also keeps the (int)
	/// casts below in range.
	/// </summary>
	private const int MaxChunkSize = 64 * 1024 * 1024;
	private const int MaxResultSize = 4096;

	public ReplayAnalyzer(EngineFiles engine)
	{
		_engine = engine;
	}

	public async Task<ReplayResult> AnalyzeAsync(string replayPath, string decoderFile,
		CancellationToken cancellationToken)
	{
		Process? decoder = null;
		FileStream? codec = null;
		cancellationToken.ThrowIfCancellationRequested();
		var engine = _engine.GetReplayDirectory();
		cancellationToken.ThrowIfCancellationRequested();
		// Linking the tokens lets one token stop the work on either the caller's cancel or the
		// timeout, while the catch clauses still check the caller's own token to tell the two
		// apart.
		using var worker = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
		worker.CancelAfter(TimeSpan.FromMinutes(2));
		var stop = worker.Token;
		using var parser = StartParser(engine, replayPath);
		// Killing the process on stop makes any pending read or write on its pipes fail, so the
		// loop cannot hang.
		using var registration = stop.Register(() => KillIfRunning(parser));
		// Reading standard error to its end keeps a full error pipe from stalling the parser.
		var parserErrors = parser.StandardError.BaseStream.CopyToAsync(Stream.Null);
		Task? decoderErrors = null;
		CancellationTokenRegistration decoderStop = default;
		Exception? failure = null;
		ReplayResult? result = null;
		try {
			try {
				var size = new byte[8];
				var copy = new byte[64 * 1024];
				var output = parser.StandardOutput.BaseStream;
				var input = parser.StandardInput.BaseStream;
				while (true) {
					await output.ReadExactlyAsync(size, stop);
					// For example, header bytes 00 10 00 00 00 40 00 00 give inputSize 4096 and
					// outputSize 16384.
					var inputSize = BinaryPrimitives.ReadUInt32LittleEndian(size);
					var outputSize = BinaryPrimitives.ReadUInt32LittleEndian(size.AsSpan(4));
					if (inputSize == 0) {
						// Zero, or more than 4096 bytes, is rejected before any buffer is
						// allocated.
						if (outputSize is <= 0 or > MaxResultSize)
							throw new InvalidDataException("Invalid replay result size.");
						var jsonBytes = new byte[(int) outputSize];
						await output.ReadExactlyAsync(jsonBytes, stop);
						// The JSON is trusted only after the parser exits with code 0.
						await parser.WaitForExitAsync(stop);
						if (parser.ExitCode != 0)
							throw new IOException("The replay reader stopped.");
						if (decoder != null) {
							// Closing the decoder's input signals end of data so that it can exit
							// with its own code.
							decoder.StandardInput.Close();
							await decoder.WaitForExitAsync(stop);
							if (decoder.ExitCode != 0)
								throw new IOException("The replay decompressor stopped.");
						}
						result = JsonSerializer.Deserialize<ReplayResult>(jsonBytes, JsonOptions);
						if (result == null)
							throw new IOException("The replay reader returned no result.");
						break;
					}
					if (inputSize > MaxChunkSize || outputSize is <= 0 or > MaxChunkSize)
						throw new InvalidDataException("Invalid compressed replay chunk size.");
					if (decoder == null) {
						// The opened codec stream stays open until the cleanup after the loop, and
						// its Name is passed to the decoder executable.
						codec = FortniteReplayCodec.Open(decoderFile);
						ProcessStartInfo start;
						if (codec != null) {
							start = Worker(Path.Combine(engine, "decoder", "replay-decode.exe"),
								Path.Combine(engine, "decoder"));
							start.ArgumentList.Add(codec.Name);
						} else {
							var packageDirectory = await _engine.GetDownloadedDecoderDirectoryAsync(stop);
							if (packageDirectory == null) {
								// With no decoder available, leaving the loop returns this result,
								// and StopAsync then kills the waiting parser.
								result = new ReplayResult("codecUnavailable");
								break;
							}
							start = DownloadedDecoder(engine, packageDirectory);
						}
						decoder = Start(start);
						decoderStop = stop.Register(() => KillIfRunning(decoder));
						decoderErrors = decoder.StandardError.BaseStream.CopyToAsync(Stream.Null);
					}
					var codecInput = decoder.StandardInput.BaseStream;
					// The decoder receives the same 8-byte header, followed by exactly inputSize
					// compressed bytes, and must answer with exactly outputSize bytes.
					await codecInput.WriteAsync(size, stop);
					// The header and chunk are flushed before the decoder's output is read, so the
					// decoder is not left waiting on buffered bytes while this method waits on it.
					await CopyExactlyAsync(output, codecInput, copy, (int) inputSize, stop);
					await codecInput.FlushAsync(stop);
					await CopyExactlyAsync(decoder.StandardOutput.BaseStream, input, copy, (int) outputSize, stop);
					await input.FlushAsync(stop);
				}
			} catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) {
				result = new ReplayResult("unreadable");
			} catch (IOException) when (stop.IsCancellationRequested) {
				cancellationToken.ThrowIfCancellationRequested();
				result = new ReplayResult("unreadable");
			} catch (EndOfStreamException) {
				result = new ReplayResult("unreadable");
			} catch (JsonException error) {
				throw new IOException("The replay result could not be read.", error);
			}
		} catch (Exception error) {
			// The failure is held back so that both processes and the codec stream are cleaned up
			// before it is rethrown.
			failure = error;
		}
		await StopAsync(parser, parserErrors);
		try {
			if (decoder != null) {
				decoderStop.Dispose();
				try {
					await StopAsync(decoder, decoderErrors!);
				} finally {
					decoder.Dispose();
				}
			}
		} finally {
			codec?.Dispose();
		}
		if (failure != null)
			ExceptionDispatchInfo.Capture(failure).Throw();
		// Each loop exit that does not throw sets result, so it is non-null here.
		return result!;
	}

	/// <summary>
	/// Relays exactly remaining bytes in buffer-sized pieces; 150,000 bytes with a 65,536-byte
	/// buffer go as 65,536, 65,536 and 18,928, and an early end of the source throws
	/// EndOfStreamException.
	/// </summary>
	private static async Task CopyExactlyAsync(Stream source, Stream target, byte[] buffer,
		int remaining, CancellationToken token)
	{
		while (remaining > 0) {
			var count = Math.Min(remaining, buffer.Length);
			await source.ReadExactlyAsync(buffer.AsMemory(0, count), token);
			await target.WriteAsync(buffer.AsMemory(0, count), token);
			remaining -= count;
		}
	}

	/// <summary>
	/// Node's permission flags limit file reads to the parser directory and the single replay file.
	/// </summary>
	private static Process StartParser(string engine, string replayPath)
	{
		var directory = Path.Combine(engine, "parser");
		var start = Worker(Path.Combine(engine, "node.exe"), directory);
		start.ArgumentList.Add("--permission");
		start.ArgumentList.Add("--no-global-search-paths");
		start.ArgumentList.Add("--allow-fs-read=" + directory);
		start.ArgumentList.Add("--allow-fs-read=" + replayPath);
		start.ArgumentList.Add(Path.Combine(directory, "analyze.cjs"));
		start.ArgumentList.Add(replayPath);
		return Start(start);
	}

	/// <summary>
	/// Uses the same permission flags, granting reads only to the decoder directory and the package
	/// directory, and passes the package's index.js to decode-oodle.cjs.
	/// </summary>
	private static ProcessStartInfo DownloadedDecoder(string engine, string packageDirectory)
	{
		var directory = Path.Combine(engine, "decoder");
		var start = Worker(Path.Combine(engine, "node.exe"), directory);
		start.ArgumentList.Add("--permission");
		start.ArgumentList.Add("--no-global-search-paths");
		start.ArgumentList.Add("--allow-fs-read=" + directory);
		start.ArgumentList.Add("--allow-fs-read=" + packageDirectory);
		start.ArgumentList.Add(Path.Combine(directory, "decode-oodle.cjs"));
		start.ArgumentList.Add(Path.Combine(packageDirectory, "index.js"));
		return start;
	}

	private static ProcessStartInfo Worker(string executable, string directory)
	{
		var start = new ProcessStartInfo(executable)
		{
			WorkingDirectory = directory,
			UseShellExecute = false,
			CreateNoWindow = true,
			RedirectStandardInput = true,
			StandardInputEncoding = new UTF8Encoding(false),
			RedirectStandardOutput = true,
			RedirectStandardError = true
		};
		// The child inherits no environment variables from this process; only SystemRoot is set.
		start.Environment.Clear();
		start.Environment["SystemRoot"] = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
		return start;
	}

	/// <summary>
	/// Reports start failures as IOException. Lowering the priority is skipped when the process has
	/// already exited or the change is refused.
	/// </summary>
	private static Process Start(ProcessStartInfo start)
	{
		Process process;
		try {
			process = Process.Start(start) ?? throw new IOException("The replay worker could not start.");
		} catch (Win32Exception error) {
			throw new IOException("The replay worker could not start.", error);
		}
		try {
			process.PriorityClass = ProcessPriorityClass.BelowNormal;
		} catch (InvalidOperationException) when (process.HasExited) {
		} catch (Win32Exception) {
		}
		return process;
	}

	/// <summary>
	/// Kills the process if it is still running, waits for it to exit, then waits for its
	/// error-draining task.
	/// </summary>
	private static async Task StopAsync(Process process, Task errors)
	{
		KillIfRunning(process);
		await process.WaitForExitAsync();
		await errors;
	}

	/// <summary>
	/// Tolerates the race in which the process exits between the HasExited check and Kill.
	/// </summary>
	private static void KillIfRunning(Process process)
	{
		if (!process.HasExited) {
			try {
				process.Kill();
			} catch (InvalidOperationException) when (process.HasExited) {
			} catch (Win32Exception) when (process.HasExited) {
			}
		}
	}
}
