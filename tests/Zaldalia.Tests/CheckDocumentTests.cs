/*
 * Tests the check-a-document job end to end against a local HttpListener. The constructor picks a
 * free loopback port, starts the listener and points ZALDALIA_URL at it. Dispose clears the
 * variable and deletes the temporary documents. Each upload test starts AnswerOnceAsync before
 * calling the upload, so the listener is already waiting, and awaits it afterwards to inspect the
 * captured request. Intake tests call CheckIntake directly and need no server.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Zaldalia.Tests;

/// <summary>
/// The check-a-document job, as App joins it: CheckIntake.TryParse, then
/// DocumentUploadService.UploadAsync to a loopback server that ZALDALIA_URL points at, then the
/// ChecksNew address. ZALDALIA_URL is process-wide, so everything that sets it stays in this
/// class, whose tests xunit runs one at a time.
/// </summary>
public sealed class CheckDocumentTests : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _baseUrl;
    /// <summary>
    /// Every document created by WriteTempDocument is recorded here so Dispose can delete it.
    /// </summary>
    private readonly List<string> _tempFiles = new();

    public CheckDocumentTests()
    {
        // Binding to port 0 makes the OS choose a free port; the probe is then stopped so
        // HttpListener can claim that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        // The numeric loopback address is used both in the listener prefix and in the environment
        // variable, so the request host matches the prefix.
        _baseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(_baseUrl + "/");
        _listener.Start();
        // The upload service and ZaldaliaUrls are expected to build their addresses from this
        // variable, as the ChecksNew assertion shows.
        Environment.SetEnvironmentVariable("ZALDALIA_URL", _baseUrl);
    }

    public void Dispose()
    {
        // Cleared before closing, so later tests never see an address whose listener is gone.
        Environment.SetEnvironmentVariable("ZALDALIA_URL", null);
        _listener.Close();
        foreach (var file in _tempFiles) File.Delete(file);
    }

    private string WriteTempDocument(string extension, string text)
    {
        // A GUID name keeps parallel or repeated runs from colliding in the shared temp folder.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + extension);
        File.WriteAllText(path, text);
        _tempFiles.Add(path);
        return path;
    }

    /// <summary>Answers one request with the given status and body; returns what it received.</summary>
    private async Task<(string Path, string ContentType, string Body)> AnswerOnceAsync(int status, string json)
    {
        var context = await _listener.GetContextAsync();
        using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
        // The path, content type and body are captured before replying. A missing content type
        // becomes "" so StartsWith cannot meet null.
        var received = (context.Request.Url!.AbsolutePath, context.Request.ContentType ?? "", await reader.ReadToEndAsync());

        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        var bytes = Encoding.UTF8.GetBytes(json);
        await context.Response.OutputStream.WriteAsync(bytes);
        // Closing the response sends it, which lets the awaiting upload call finish.
        context.Response.Close();
        return received;
    }

    [Fact]
    public async Task DocumentIsUploadedAndItsCheckAddressCarriesTheToken()
    {
        var content = "Zaldalia test document " + Guid.NewGuid();
        var path = WriteTempDocument(".docx", content);

        var fromUri = CheckIntake.TryParse(
            $"zaldalia://check?file={Uri.EscapeDataString(path)}&name={Uri.EscapeDataString("Q3 report.docx")}");
        Assert.NotNull(fromUri);
        Assert.Equal((path, "Q3 report.docx", true), (fromUri.FilePath, fromUri.DisplayName, fromUri.DeleteAfterUpload));

        var fromPath = CheckIntake.TryParse(path);
        Assert.NotNull(fromPath);
        // A bare path keeps the file and takes its display name from the file name.
        Assert.Equal((path, Path.GetFileName(path), false), (fromPath.FilePath, fromPath.DisplayName, fromPath.DeleteAfterUpload));

        // Started before the upload so the listener is waiting. It is awaited only after the
        // upload returns.
        var server = AnswerOnceAsync(200, """{"token": "tok 42", "filename": "Q3 report.docx"}""");
        var result = await DocumentUploadService.UploadAsync(fromUri.FilePath, fromUri.DisplayName);
        var (requestPath, contentType, body) = await server;

        Assert.Equal("/api/checks/upload", requestPath);
        Assert.StartsWith("multipart/form-data", contentType);
        Assert.Contains("name=file", body);
        Assert.Contains("filename=\"Q3 report.docx\"", body);
        Assert.Contains(content, body);
        // The space in "tok 42" and in the filename is escaped to %20 in the query.
        Assert.Equal($"{_baseUrl}/checks/new?token=tok%2042&filename=Q3%20report.docx",
            ZaldaliaUrls.ChecksNew(result.Token, result.Filename));
    }

    [Fact]
    public async Task UploadThrowsOnAFailedStatusAndOnAnAnswerWithoutToken()
    {
        var path = WriteTempDocument(".pdf", "pdf");

        var failed = AnswerOnceAsync(500, "{}");
        await Assert.ThrowsAsync<HttpRequestException>(() => DocumentUploadService.UploadAsync(path, "a.pdf"));
        // Awaiting the answered request keeps the next AnswerOnceAsync from racing this one for
        // the listener.
        await failed;

        var tokenless = AnswerOnceAsync(200, """{"filename": "a.pdf"}""");
        await Assert.ThrowsAsync<InvalidOperationException>(() => DocumentUploadService.UploadAsync(path, "a.pdf"));
        await tokenless;
    }

    [Fact]
    public void ArgumentsThatAreNoDocumentAreNoIntake()
    {
        var unsupported = WriteTempDocument(".exe", "MZ");

        // The .exe path counts as an intake argument, yet TryParse still rejects it for its type.
        Assert.True(CheckIntake.IsIntakeArg(unsupported));
        Assert.Null(CheckIntake.TryParse(unsupported));
        // A relative path is rejected even though it names a supported type.
        Assert.Null(CheckIntake.TryParse(Path.Combine("docs", "report.docx")));
        Assert.False(CheckIntake.IsIntakeArg("--tray"));
        Assert.Null(CheckIntake.TryParse("--tray"));
    }

    [Fact]
    public void CheckUriIsOnlyAcceptedForATempCopyOnTheCheckHost()
    {
        var path = WriteTempDocument(".docx", "docx");
        var file = Uri.EscapeDataString(path);
        // The ".." segment leaves the temp folder, so this file path must be refused.
        var outside = Uri.EscapeDataString(Path.Combine(Path.GetTempPath(), "..", "report.docx"));

        Assert.Null(CheckIntake.TryParse($"zaldalia://open?file={file}"));
        Assert.Null(CheckIntake.TryParse("zaldalia://check?name=report.docx"));
        Assert.Null(CheckIntake.TryParse($"zaldalia://check?file={outside}"));

        // Without a name parameter, the display name falls back to the file's own name.
        Assert.Equal(Path.GetFileName(path), CheckIntake.TryParse($"zaldalia://check?file={file}")?.DisplayName);
    }
}
