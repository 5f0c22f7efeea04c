using System.Buffers;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Win32;

namespace DalviLia.ChestCounter;

internal sealed record MonitorStatus(
    string JapaneseTitle, string EnglishTitle, string JapaneseDetail = "",
    string EnglishDetail = "", bool NeedsAttention = false)
{
    /// <summary>
    /// Both title and detail go through the same language selection, so the two stay in one
    /// language.
    /// </summary>
    public string Title(string language) => LocalText.Pick(language, JapaneseTitle, EnglishTitle);
    public string Detail(string language) => LocalText.Pick(language, JapaneseDetail, EnglishDetail);
}

/// <summary>
/// The counts hold per-match outcomes over the whole history; opened totals are long because they
/// sum across many matches.
/// </summary>
internal sealed record ReplayHistorySummary(
    int Matches, long Opened, long Destroyed, long TeammateOpened, int AlreadyCounted,
    int CoveredByBackup, int Excluded, int Unavailable, int MissingCodec);
