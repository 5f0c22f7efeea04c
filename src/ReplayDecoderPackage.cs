/*
 * Downloads one pinned package archive, accepts it only if its length and SHA-256 match the
 * constants, and extracts selected files from it in memory. DownloadAsync returns the verified
 * bytes, and Extract unpacks them from memory into a directory. The keys of Hashes decide which
 * archive entries Extract writes, and Hashes is public.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Formats.Tar;
using System.Security.Cryptography;
using static System.Convert;
using System.Threading;

namespace DalviLia.ChestCounter;

// The archive is hash-pinned and extracted from memory.
internal static class ReplayDecoderPackage
{
	public const string DirectoryName = "ooz-wasm-1.0.0";
	private const string DownloadUrl = "https://registry.npmjs.org/ooz-wasm/-/ooz-wasm-1.0.0.tgz";
	private const int ArchiveSize = 65_285;
	private const string ArchiveHash = "da2629e303381f30edc1855675ebdfb581c116d8234108f222a755367e75ad16";
	/// <summary>
	/// Keys are paths relative to the archive's package/ folder; Extract skips every entry whose
	/// path is not listed.
	/// </summary>
	public static readonly IReadOnlyDictionary<string, string> Hashes = new Dictionary<string, string>(StringComparer.Ordinal) {
		["index.js"] = "0911fa4fe24989b6f89fcd19786fe9c64f1bfa52d18c28da68db0854721e1d56",
		["build/ooz.js"] = "32efb145b50c965977eaade4f8fb9e7cb2b7e93bf6b325b2978475e523c9c276",
		["package.json"] = "377134b7af789cb2313a2c4a7947a3fda68ee046c93f97754ac5fbefaf036980",
		["LICENSE"] = "230184f60bae2feaf244f10a8bac053c8ff33a183bcc365b4d8b876d2b7f4809"
	};
	/// <summary>
	/// Without auto-redirect, a redirect response is not a success status and fails
	/// EnsureSuccessStatusCode.
	/// </summary>
	private static readonly HttpClient Client = new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });

	public static async Task<byte[]> DownloadAsync(CancellationToken cancellationToken)
	{
		using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
		// This single 12-second limit covers both the headers and the body read.
		timeout.CancelAfter(TimeSpan.FromSeconds(12));
		using var response = await Client.GetAsync(DownloadUrl, HttpCompletionOption.ResponseHeadersRead,
			timeout.Token);
		response.EnsureSuccessStatusCode();
		// A missing Content-Length skips this check; the byte count read below still enforces the
		// size.
		if (response.Content.Headers.ContentLength is { } length && length != ArchiveSize)
			throw new InvalidDataException("The replay decoder download has an unexpected size.");
		await using var stream = await response.Content.ReadAsStreamAsync(timeout.Token);
		// One spare byte exposes an over-long body: 65,286 bytes read fails the count check.
		var archive = new byte[ArchiveSize + 1];
		var count = await stream.ReadAtLeastAsync(archive, archive.Length, false, timeout.Token);
		if (count != ArchiveSize || ToHexStringLower(SHA256.HashData(archive.AsSpan(0, count))) != ArchiveHash)
			throw new InvalidDataException("The replay decoder download failed verification.");
		// Returns only the 65,285 verified bytes, dropping the spare slot.
		return archive[..ArchiveSize];
	}

	public static void Extract(byte[] bytes, string directory)
	{
		using var archive = new MemoryStream(bytes, false);
		using var gzip = new GZipStream(archive, CompressionMode.Decompress);
		using var tar = new TarReader(gzip);
		while (tar.GetNextEntry() is { } entry) {
			if (!entry.Name.StartsWith("package/", StringComparison.Ordinal) ||
				!Hashes.ContainsKey(entry.Name["package/".Length..]))
				continue;
			// A listed name must be a regular file with data, or the whole extraction fails.
			if (entry.EntryType is not (TarEntryType.V7RegularFile or TarEntryType.RegularFile) ||
				entry.DataStream is not { } data)
				throw new InvalidDataException("The replay decoder archive contains an unexpected entry.");
			var path = Path.Combine(directory, entry.Name["package/".Length..]);
			Directory.CreateDirectory(Path.GetDirectoryName(path)!);
			// CreateNew throws if the file already exists, so an existing file is never
			// overwritten.
			using var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
			data.CopyTo(output);
		}
	}
}
