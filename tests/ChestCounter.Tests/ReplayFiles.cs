using System.IO;
using System.Text;

namespace DalviLia.ChestCounter.Tests;

/// <summary>
/// Writes replay files in the game's format: the file header (custom versions, friendly name, live
/// flag, timestamp, compression flag), a header chunk (network magic, GUID, branch) and one data
/// chunk holding a single empty playback frame, compressed as a Kraken stream of stored blocks.
/// </summary>
internal static class ReplayFiles
{
    public static readonly DateTime RecordedAt = new(2026, 12, 1, 20, 0, 0);

    public static void Write(string path, string branch, Guid guid, bool live = false, bool compressed = true)
    {
        using var file = new BinaryWriter(File.Create(path));
        file.Write(0x1CA2E27Fu);
        file.Write(7u);
        file.Write(1);
        file.Write(new byte[20]);
        file.Write(600_000u);
        file.Write(19u);
        file.Write(12345u);
        WriteString(file, "Test match");
        file.Write(live ? 1u : 0u);
        file.Write(RecordedAt.Ticks);
        file.Write(compressed ? 1u : 0u);
        file.Write(0u);
        file.Write(0u);

        Chunk(file, 0, header =>
        {
            header.Write(0x2CF5A13Du);
            header.Write(19u);
            header.Write(0);
            header.Write(new byte[12]);
            header.Write(guid.ToByteArray());
            header.Write(0u);
            header.Write((ushort)0);
            header.Write(12345u);
            WriteString(header, branch);
            header.Write(new byte[12]);
            header.Write(0);
            // Flags: level streaming fixes.
            header.Write(2u);
            header.Write(0);
        });

        // One playback frame without exports, streaming levels, external data or packets.
        var frame = new MemoryStream();
        using (var writer = new BinaryWriter(frame, Encoding.UTF8, true))
        {
            writer.Write(0);
            writer.Write(0f);
            writer.Write(new byte[3]);
            writer.Write(new byte[8]);
            writer.Write(new byte[2]);
            writer.Write(0);
        }
        var raw = frame.ToArray();
        Chunk(file, 1, data =>
        {
            // A stored Kraken block: the block header's uncompressed flag, then the bytes as they are.
            byte[] payload = compressed ? [.. BitConverter.GetBytes(raw.Length), .. BitConverter.GetBytes(raw.Length + 2), 0x4C, 0x06, .. raw] : raw;
            data.Write(0u);
            data.Write(1000u);
            data.Write((uint)payload.Length);
            data.Write((uint)raw.Length);
            data.Write(payload);
        });
    }

    private static void Chunk(BinaryWriter file, uint type, Action<BinaryWriter> write)
    {
        var body = new MemoryStream();
        using (var writer = new BinaryWriter(body, Encoding.UTF8, true)) write(writer);
        file.Write(type);
        file.Write((int)body.Length);
        file.Write(body.ToArray());
    }

    private static void WriteString(BinaryWriter writer, string text)
    {
        var bytes = Encoding.ASCII.GetBytes(text + "\0");
        writer.Write(bytes.Length);
        writer.Write(bytes);
    }
}
