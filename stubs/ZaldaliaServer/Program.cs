// Stand-in for the zaldalia.com server: only the endpoints the desktop app calls, so that a run
// or a try on this machine can upload a document, open its check and look for updates. Uploads
// are kept in memory for as long as the process runs.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;

var app = WebApplication.Create(args);
var uploads = new ConcurrentDictionary<string, (string Filename, byte[] Bytes)>();

static IResult Page(string title, string body) => Results.Content(
    $"<!DOCTYPE html><html><head><title>{WebUtility.HtmlEncode(title)}</title></head>" +
    $"<body><h1>{WebUtility.HtmlEncode(title)}</h1><p>{WebUtility.HtmlEncode(body)}</p></body></html>",
    "text/html");

app.MapPost("/api/checks/upload", async (HttpRequest request) =>
{
    var file = request.HasFormContentType ? (await request.ReadFormAsync()).Files.GetFile("file") : null;
    if (file == null) return Results.BadRequest(new { error = "no file" });

    using var buffer = new MemoryStream();
    await file.CopyToAsync(buffer);
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
    uploads[token] = (file.FileName, buffer.ToArray());
    return Results.Json(new { token, filename = file.FileName });
});

app.MapGet("/checks/new", (string? token) =>
    token != null && uploads.TryGetValue(token, out var upload)
        ? Page("Check of " + upload.Filename, $"{upload.Filename}: {upload.Bytes.Length} bytes")
        : Results.NotFound());

app.MapGet("/check", () => Page("Check", "Paste or capture text to check it."));

app.MapGet("/desktop/instructions", () =>
    Page("Zaldalia for Windows", "Select text in any app and press the hotkey, or send a document to Zaldalia."));

app.MapGet("/api/desktop/latest", (HttpRequest request) => Results.Json(new
{
    version = app.Configuration["LatestVersion"] ?? "1.0.0",
    url = $"{request.Scheme}://{request.Host}/download",
}));

app.MapGet("/download", () => Page("Download", "The latest Zaldalia for Windows."));

app.Run();
