/*
 * Opens a native DLL as a read-only stream only after its path, exact size and SHA-256 hash all
 * match the expected file. Open tries the caller's chosen file first, then the install folder
 * listed in the launcher's installed-apps JSON, then a default folder under Program Files, and
 * stops at the first candidate that verifies. Expected I/O, access, argument and JSON errors
 * become null instead of exceptions, so callers only need a null check. The caller owns and must
 * dispose any stream it gets back.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace DalviLia.ChestCounter;

internal static class FortniteReplayCodec
{
    public const string FileName = "oo2core_5_win64.dll";
    private const string VerifiedDllHash = "4c3dcfebb2bb59650690feb4c63d68a5838c37c0ff233c2445269fef0c5a40d0";
    private const string DllPath = @"FortniteGame/Binaries/Win64/oo2core_5_win64.dll";
    /// <summary>
    /// Returns null when none of the three candidates verifies.
    /// </summary>
    public static FileStream? Open(string? selectedFile)
    {
        FileStream? verified = OpenVerified(selectedFile);
        if (verified != null) return verified;
        if (OpenInstalled(LauncherInstallDirectory()) is FileStream installed) return installed;
        string defaultDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "Epic Games", "Fortnite");
        return OpenInstalled(defaultDirectory);
    }
    private static FileStream? OpenInstalled(string? directory)
    {
        // A relative location is rejected so a launcher entry can never resolve against the
        // current working directory.
        if (directory == null || !Path.IsPathFullyQualified(directory)) return null;
        return OpenVerified(Path.Combine(directory, DllPath));
    }
    private static string? LauncherInstallDirectory()
    {
        string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Epic", "UnrealEngineLauncher", "LauncherInstalled.dat");
        try
        {
            using FileStream stream = File.OpenRead(path);
            using JsonDocument document = JsonDocument.Parse(stream);
            // A missing or non-array InstallationList is treated like an unreadable file: no
            // install found.
            if (!document.RootElement.TryGetProperty("InstallationList", out JsonElement installations) ||
                installations.ValueKind != JsonValueKind.Array)
                return null;
            foreach (JsonElement installation in installations.EnumerateArray())
            {
                // The first entry whose AppName matches the literal exactly and whose
                // InstallLocation is a string wins, and later matches are ignored; OpenInstalled
                // rejects the location if it isn't fully qualified.
                if (installation.ValueKind == JsonValueKind.Object &&
                    installation.TryGetProperty("AppName", out JsonElement appName) &&
                    appName.ValueKind == JsonValueKind.String &&
                    appName.GetString() == "Fortnite" &&
                    installation.TryGetProperty("InstallLocation", out JsonElement location) &&
                    location.ValueKind == JsonValueKind.String)
                {
                    return location.GetString();
                }
            }
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // Fall back to the default Launcher location below.
        }
        return null;
    }
    public static FileStream? OpenVerified(string? filePath)
    {
        if (filePath == null || !Path.IsPathFullyQualified(filePath)) return null;
        FileStream? stream = null;
        try
        {
            // Validate the handle we open (not the pathname twice), so a racing
            // replacement cannot change the SHA-256 check out from under us.
            string path = Path.GetFullPath(filePath);
            string? root = Path.GetPathRoot(path);
            // A root of length 3 means a drive-letter root such as "C:\", so UNC paths and mapped
            // network drives are refused; the file name check ignores case.
            if (root?.Length != 3 || new DriveInfo(root).DriveType == DriveType.Network ||
                !string.Equals(Path.GetFileName(path), FileName, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            // FileShare.Read lets other readers open the file but blocks writers while this handle
            // stays open.
            stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // The exact-length check is a cheap filter that runs before the full hash.
            if (stream.Length != 935_424) return null;
            // HashData reads to the end of the stream, so the returned stream is positioned at its
            // end and a reader must seek back first.
            if (Convert.ToHexStringLower(SHA256.HashData(stream)) != VerifiedDllHash) return null;
            FileStream verified = stream;
            // Clearing the local hands ownership to the caller, so the finally block doesn't
            // dispose the handle being returned; every other exit disposes it.
            stream = null;
            return verified;
        }
        catch (Exception exception) when
            (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // ArgumentException covers malformed paths rejected by GetFullPath or DriveInfo.
            return null;
        }
        finally { stream?.Dispose(); }
    }
}
