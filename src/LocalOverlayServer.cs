/*
 * Serves a loopback-only web overlay that shows the chest count kept by CounterSession. RunAsync
 * picks a port, starts Kestrel through StartWithFallbackAsync, which retries on an OS-chosen port
 * when binding fails, then saves the port actually bound and publishes the overlay URL until
 * shutdown. Failures are reported as bilingual LocalText through Error, and Url is null before
 * binding and after the server stops. The endpoints serve the page, the image, the plain count and
 * a server-sent-events stream that pushes counts when the session signals a change.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace DalviLia.ChestCounter;

internal sealed class LocalOverlayServer
{
    private readonly CounterSession session;
    public const int DefaultPort = 43_180;
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Volatile so Url and Error see the latest value RunAsync wrote, without a lock.
    /// </summary>
    private volatile string? _url;
    private volatile LocalText? _error;
    public LocalOverlayServer(CounterSession session) => this.session = session;
    public string? Url => _url;

    /// <summary>
    /// Null while the server hasn't bound yet.
    /// </summary>
    public string? TikTokUrl => Url is { } u ? u + "#tiktok.studio" : null;

    /// <summary>
    /// Null when no error has been recorded; "en" selects the English text and any other code
    /// selects Japanese.
    /// </summary>
    public string? Error(string language) => _error?.For(language);

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        try
        {
            int configured = session.Read().OverlayPort;
            // A saved port outside 1024–65535, for example 80 or 0, falls back to 43180.
            int preferred = configured is >= 1_024 and <= 65_535 ? configured : DefaultPort;
            WebApplication server = await StartWithFallbackAsync(preferred, cancellationToken);
            try
            {
                // Single holds because exactly one Listen endpoint is configured; after a fallback
                // to port 0 the address carries the OS-assigned port, and saving it lets the next
                // run try that port first.
                Uri address = new(server.Urls.Single());
                // A failed save leaves the server running and only records a warning.
                try { session.SetOverlayPort(address.Port); }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    _error = new("今回のURLは使えます。次回用のポート番号を保存できませんでした。",
                        "This URL works for now. The port could not be saved for next time.");
                }
                // The URL is set only after the bind has succeeded, so it is never shown for a
                // server that isn't listening.
                _url = new Uri(address, "/overlay").AbsoluteUri;
                await server.WaitForShutdownAsync(cancellationToken);
            }
            finally { await server.DisposeAsync(); }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
        catch (Exception exception) when (exception is IOException or SocketException or
            InvalidOperationException or UnauthorizedAccessException)
        {
            _error = new("OBS用URLを起動できませんでした。アプリを開き直してください。",
                "Could not start the OBS URL. Restart Chest Counter.");
        }
        finally { _url = null; }
    }
    private async Task<WebApplication> StartWithFallbackAsync(int port, CancellationToken cancellationToken)
    {
        try { return await StartAsync(port, cancellationToken); }
        catch (Exception exception) when (exception is IOException or SocketException)
        {
            // Port 0 asks the OS for a free port; if this second attempt also fails, the exception
            // reaches RunAsync's handler.
            return await StartAsync(0, cancellationToken);
        }
    }
    private async Task<WebApplication> StartAsync(int port, CancellationToken cancellationToken)
    {
        string page;
        // Both resources are loaded into memory once per start; a missing resource raises
        // IOException, which RunAsync reports as a start failure.
        using (Stream stream = typeof(LocalOverlayServer).Assembly.GetManifestResourceStream("Overlay.html") ??
            throw new IOException("OBSの表示ページが含まれていません。"))
        using (StreamReader reader = new(stream)) page = await reader.ReadToEndAsync(cancellationToken);
        byte[] chestImage;
        using (Stream chest = typeof(LocalOverlayServer).Assembly.GetManifestResourceStream("Chest.png") ??
            throw new IOException("宝箱の画像が含まれていません。"))
        using (MemoryStream image = new())
        {
            await chest.CopyToAsync(image, cancellationToken);
            chestImage = image.ToArray();
        }
        WebApplicationBuilder builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
        { Args = ["--preventHostingStartup=true"], ContentRootPath = AppContext.BaseDirectory });
        builder.Configuration.Sources.Clear();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(options =>
        {
            options.AddServerHeader = false;
            options.Listen(IPAddress.Loopback, port);
        });
        WebApplication app = builder.Build();
        app.Use(async (context, next) =>
        {
            if (!IPAddress.Loopback.Equals(context.Connection.RemoteIpAddress) ||
                context.Request.Host.Host != "127.0.0.1")
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }
            context.Response.Headers.CacheControl = "no-store";
            context.Response.Headers["X-Content-Type-Options"] = "nosniff";
            // The page's inline script and style may run, and it may load images and connect only
            // to this same origin.
            context.Response.Headers["Content-Security-Policy"] =
                "default-src 'none'; img-src 'self'; style-src 'unsafe-inline'; script-src 'unsafe-inline'; connect-src 'self'; base-uri 'none'";
            await next();
        });
        app.MapGet("/overlay", () => Results.Content(page, "text/html; charset=utf-8"));
        app.MapGet("/chest.png", () => Results.File(chestImage, "image/png"));
        // The count is read fresh on every request and formatted without culture-specific digits
        // or separators.
        app.MapGet("/count", () => Results.Text(session.Read().ChestTotal.ToString(CultureInfo.InvariantCulture)));
        // Passing the shutdown token makes open event streams end when the server stops.
        app.MapGet("/events", context => StreamCountsAsync(context, cancellationToken));
        try
        {
            await app.StartAsync(cancellationToken);
            return app;
        }
        catch
        {
            await app.DisposeAsync();
            throw;
        }
    }
    private async Task StreamCountsAsync(HttpContext context, CancellationToken shutdown)
    {
        using CancellationTokenSource stopped =
            CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted, shutdown);
        CancellationToken token = stopped.Token;
        context.Response.ContentType = "text/event-stream; charset=utf-8";
        try
        {
            // Tells the browser's EventSource to reconnect 750 ms after a dropped connection.
            await context.Response.WriteAsync("retry: 750\n\n", token);
            while (!token.IsCancellationRequested)
            {
                (OverlayCounts counts, Task changed) = session.ReadOverlay();
                await context.Response.WriteAsync("data: " + JsonSerializer.Serialize(counts, JsonOptions) + "\n\n", token);
                await context.Response.Body.FlushAsync(token);
                // The 20-second timeout resends the current counts even when nothing changed,
                // which keeps an idle connection active; the swallowed TimeoutException just
                // starts the next round.
                try { await changed.WaitAsync(TimeSpan.FromSeconds(20), token); }
                catch (TimeoutException) { }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }
}
