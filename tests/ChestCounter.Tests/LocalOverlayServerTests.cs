/*
 * Runs LocalOverlayServer over a real CounterSession and checks its loopback routes: the HTML
 * page, the PNG, the plain /count and the /events stream. The stream pushes a new data line
 * whenever the session's language or total changes. The server runs in the background; Url stays
 * null until it is listening and is null again once RunAsync ends after cancellation.
 */
using System.IO;
using System.Net;
using System.Net.Http;

namespace DalviLia.ChestCounter.Tests;

public sealed class LocalOverlayServerTests : IDisposable
{
    private readonly string _data = Directory.CreateTempSubdirectory("chest-overlay-").FullName;

    public void Dispose() => Directory.Delete(_data, true);

    [Fact]
    public async Task ServesThePageThePictureAndTheLiveTotalOnLoopback()
    {
        var session = new CounterSession(_data, _data);
        var overlay = new LocalOverlayServer(session);
        using var stop = new CancellationTokenSource();
        // Started the way MainWindow.OnLoaded starts it.
        var web = Task.Run(() => overlay.RunAsync(stop.Token));
        // The test polls until the server publishes its address; if RunAsync ends first, the
        // assertion fails and shows the server's error text.
        while (overlay.Url is null)
        {
            Assert.False(web.IsCompleted, overlay.Error("en"));
            await Task.Delay(50);
        }
        Assert.EndsWith("/overlay", overlay.Url);
        Assert.Equal(overlay.Url + "#tiktok.studio", overlay.TikTokUrl);
        using var client = new HttpClient { BaseAddress = new Uri(overlay.Url) };

        using var page = await client.GetAsync("/overlay");
        Assert.Equal("text/html", page.Content.Headers.ContentType!.MediaType);
        Assert.Contains("/events", await page.Content.ReadAsStringAsync());
        using var image = await client.GetAsync("/chest.png");
        Assert.Equal("image/png", image.Content.Headers.ContentType!.MediaType);
        // These are the first four bytes of the PNG signature.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, (await image.Content.ReadAsByteArrayAsync())[..4]);

        // The stream is opened before any change, and its first line carries the current state, so
        // every later change reaches this reader in order.
        using var events = new StreamReader(await client.GetStreamAsync("/events"));
        Assert.Equal("0", await client.GetStringAsync("/count"));
        Assert.Equal("data: {\"total\":0,\"language\":\"en\"}", await NextDataAsync(events, stop.Token));
        session.SetLanguage("ja");
        Assert.Equal("data: {\"total\":0,\"language\":\"ja\"}", await NextDataAsync(events, stop.Token));
        session.SetScreenMode(true);
        // Openings count only in screen mode, so it is turned on first; 3 openings make the total
        // 3.
        session.RecordOpenings(3);
        Assert.Equal("data: {\"total\":3,\"language\":\"ja\"}", await NextDataAsync(events, stop.Token));
        Assert.Equal("3", await client.GetStringAsync("/count"));

        using var otherHost = new HttpRequestMessage(HttpMethod.Get, "/count");
        // Host "localhost" rather than the bound address is answered with 400 Bad Request.
        otherHost.Headers.Host = "localhost";
        Assert.Equal(HttpStatusCode.BadRequest, (await client.SendAsync(otherHost)).StatusCode);

        stop.Cancel();
        await web;
        Assert.Null(overlay.Url);
    }

    /// <summary>
    /// Blank separators and other lines are skipped until the next line starting with "data: "; if
    /// the stream ends first, that is an error.
    /// </summary>
    private static async Task<string> NextDataAsync(StreamReader events, CancellationToken token)
    {
        while (await events.ReadLineAsync(token) is { } line)
            if (line.StartsWith("data: ", StringComparison.Ordinal)) return line;
        throw new EndOfStreamException();
    }
}
