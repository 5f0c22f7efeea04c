// STAND-IN for the maker's update server, which can't be had here. It serves, on loopback, the
// update manifest that AppUpdateClient reads (version, download address, SHA-256) for one given
// executable and version, and that executable. Point the program at it with
// CHEST_COUNTER_UPDATE_FEED=http://127.0.0.1:5080/manifest.json.
//   dotnet run --project stubs/UpdateServer -- <executable> <version> [--urls http://127.0.0.1:5080]
using System.Security.Cryptography;

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: UpdateServer <executable> <version> [--urls http://127.0.0.1:5080]");
    return 2;
}
var executable = Path.GetFullPath(args[0]);
var version = Version.Parse(args[1]).ToString();
var app = WebApplication.Create(args[2..]);
app.MapGet("/manifest.json", (HttpRequest request) => Results.Json(new
{
    version,
    download = $"{request.Scheme}://{request.Host}/ChestCounter.exe",
    sha256 = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(executable)))
}));
app.MapGet("/ChestCounter.exe", () => Results.File(executable, "application/octet-stream"));
app.Run(args.Contains("--urls") ? null : "http://127.0.0.1:5080");
return 0;
