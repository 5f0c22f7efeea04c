// Decompresses replay chunks with the game's own Oodle library, whose path (the verified
// oo2core_5_win64.dll that FortniteReplayCodec opened) is the only argument. Run by ReplayAnalyzer:
// standard input carries frames of an 8-byte header (uint32 LE compressed size, uint32 LE
// decompressed size) and the compressed bytes; each is answered on standard output with exactly the
// decompressed bytes. It ends when standard input closes.
using System.Buffers.Binary;
using System.Runtime.InteropServices;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: replay-decode <oo2core_5_win64.dll>");
    return 2;
}
var library = NativeLibrary.Load(args[0]);
var decompress = NativeLibrary.GetExport(library, "OodleLZ_Decompress");
using var input = Console.OpenStandardInput();
using var output = Console.OpenStandardOutput();
var header = new byte[8];
while (input.ReadAtLeast(header, header.Length, throwOnEndOfStream: false) is var read && read > 0)
{
    if (read != header.Length) throw new EndOfStreamException("The input ended inside a frame header.");
    var compressed = new byte[BinaryPrimitives.ReadUInt32LittleEndian(header)];
    var raw = new byte[BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(4))];
    input.ReadExactly(compressed);
    if (Decompress(decompress, compressed, raw) != raw.Length)
        throw new InvalidDataException("The replay chunk could not be decompressed.");
    output.Write(raw);
    output.Flush();
}
return 0;

static unsafe nint Decompress(nint function, byte[] compressed, byte[] raw)
{
    // OodleLZ_Decompress(comp, compLen, raw, rawLen, fuzzSafe, checkCRC, verbosity, decBufBase,
    // decBufSize, fpCallback, callbackUserData, decoderMemory, decoderMemorySize, threadPhase)
    var oodle = (delegate* unmanaged<byte*, nint, byte*, nint, int, int, int, void*, nint, void*, void*, void*, nint, int, nint>)function;
    fixed (byte* source = compressed)
    fixed (byte* target = raw)
        return oodle(source, compressed.Length, target, raw.Length, 1, 0, 0, null, 0, null, null, null, 0, 3);
}
