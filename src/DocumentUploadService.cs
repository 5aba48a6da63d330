using System.Net.Http;
using System.Net.Http.Json;

namespace Zaldalia;

/// <summary>Uploads a document to the web app, which answers the token its check opens under.</summary>
public static class DocumentUploadService
{
    // One client for the app's lifetime, so repeated checks reuse connections instead of
    // exhausting sockets.
    private static readonly HttpClient Client = new();

    public sealed record UploadResult(string Token, string Filename);

    /// <summary>Throws on a failed status or an answer without a token; the caller reports it.</summary>
    public static async Task<UploadResult> UploadAsync(string filePath, string displayName)
    {
        using var form = new MultipartFormDataContent();
        form.Add(new ByteArrayContent(await File.ReadAllBytesAsync(filePath)), "file", displayName);

        using var response = await Client.PostAsync(ZaldaliaUrls.Upload, form);
        response.EnsureSuccessStatusCode();

        var result = await response.Content.ReadFromJsonAsync<UploadResult>();
        if (result == null || string.IsNullOrEmpty(result.Token))
            throw new InvalidOperationException("The upload answer carries no token");
        return result;
    }
}
