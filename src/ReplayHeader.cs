/*
 * Reads only the start of a replay file to classify it as Unreadable, Recording or Complete. For a
 * complete file it also returns the recording time and a hex key taken from a GUID. Read walks the
 * fixed header fields and skips the variable-length parts with Skip, which refuses any move past
 * the end of the file. A file that ends too early is treated as still being written, while a wrong
 * leading magic marks the file as Unreadable. ReadReplayKey then scans up to 32 chunks and passes
 * the first chunk with type zero to ReadNetworkGuid.
 */
using System;
using System.IO;
using System.Linq;

namespace DalviLia.ChestCounter;

internal readonly record struct ReplayHeaderInfo(
    ReplayReadiness Readiness, string? ReplayKey = null, DateTime? RecordedAt = null);

internal static class ReplayHeader
{
    const uint ReplayMagic = 0x1CA2E27F;
    const uint NetworkHeaderMagic = 0x2CF5A13D;
    /// <summary>Reads just the replay header, leaving the (potentially HUGE) payload untouched.</summary>
    public static ReplayHeaderInfo Read(string path)
    {
        try
        {
            // Sharing ReadWrite and Delete lets the header be read while another process is still
            // writing or removing the file.
            using var f = new FileStream(path, FileMode.Open, FileAccess.Read,
                                         FileShare.ReadWrite | FileShare.Delete);
            using var r = new BinaryReader(f);
            if (r.ReadUInt32() != ReplayMagic) return new(ReplayReadiness.Unreadable);
            uint version = r.ReadUInt32();
            if (version >= 7)                                              // chunk index
            {
                int n = r.ReadInt32();
                // Index entries are 20 bytes each, so n = 3 skips 60 bytes; a negative count fails
                // Skip and marks the file Unreadable.
                if (!Skip(f, 20L * n)) return new(ReplayReadiness.Unreadable);
            }
            // Running out of data in these reads throws EndOfStreamException, an IOException,
            // which is caught below and reported as Recording.
            if (!Skip(f, 12)) return new(ReplayReadiness.Recording);      // length + checksum
            int friendly = r.ReadInt32();
            // A negative length counts UTF-16 characters, so -5 skips 10 bytes and 5 skips 5
            // bytes.
            long bytes = friendly < 0 ? -2L * friendly : friendly;         // UTF-16 when negative
            // A set low bit in the flags word is treated as still recording.
            if (!Skip(f, bytes) || (r.ReadUInt32() & 0x1) != 0) return new(ReplayReadiness.Recording);
            DateTime? recordedAt = null;
            if (version >= 3)
            {
                long ticks = r.ReadInt64();
                // Ticks outside the valid DateTime range leave recordedAt null instead of
                // throwing.
                if (ticks > 0 && ticks <= DateTime.MaxValue.Ticks) recordedAt = new DateTime(ticks);
            }
            // The key may still be null when the file is Complete.
            return new(ReplayReadiness.Complete, ReadReplayKey(r, f, version), recordedAt);
        }
        catch (IOException) { return new(ReplayReadiness.Recording); }
    }

    /// <summary>Finds the network header chunk and returns its GUID as the replay key.
    /// A chunk is never read beyond its declared bounds.</summary>
    static string? ReadReplayKey(BinaryReader r, FileStream f, uint fileVersion)
    {
        if (fileVersion >= 2 && !Skip(f, 4)) return null;             // network version
        // The ordering of the || ensures the length word is read only after the 4-byte skip
        // succeeded.
        if (fileVersion >= 6 && (!Skip(f, 4) || !Skip(f, r.ReadUInt32()))) return null;
        // Each chunk needs 8 bytes for its type and size, and at most 32 chunks are examined.
        for (int i = 0; i < 32 && f.Length - f.Position >= 8; i++)
        {
            uint magic = r.ReadUInt32();
            int size = r.ReadInt32();
            // This check keeps every chunk end inside the file, so the jump to end is never past
            // the end of the file.
            if (size < 0 || size > f.Length - f.Position) return null;
            long end = f.Position + size;
            if (magic == 0) return ReadNetworkGuid(r, f, end);
            f.Position = end;
        }
        return null;
    }

    static string? ReadNetworkGuid(BinaryReader r, FileStream f, long chunkEnd)
    {
        if (chunkEnd - f.Position < 36 || r.ReadUInt32() != NetworkHeaderMagic) return null;
        uint version = r.ReadUInt32();
        // Network header versions below 12 give no key.
        if (version < 12) return null;
        if (version >= 19 && !Skip(f, 20L * r.ReadInt32())) return null;
        // The 28 bytes are the 12 skipped bytes plus the 16 GUID bytes, so the read stays inside
        // the chunk.
        if (chunkEnd - f.Position < 28 || !Skip(f, 12)) return null;
        byte[] guid = r.ReadBytes(16);
        // An all-zero GUID yields null; otherwise the key is 32 lowercase hex characters.
        return guid.Length == 16 && guid.Any(b => b != 0) ? Convert.ToHexStringLower(guid) : null;
    }

    static bool Skip(FileStream f, long bytes)
    {
        // Negative or past-end requests return false and leave the position unchanged.
        if (bytes < 0 || bytes > f.Length - f.Position) return false;
        f.Position += bytes;
        return true;
    }
}
