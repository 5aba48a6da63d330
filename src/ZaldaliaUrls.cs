namespace Zaldalia;

/// <summary>The web app's addresses.</summary>
public static class ZaldaliaUrls
{
    private const string DefaultBase = "https://zaldalia.com";

    /// <summary>
    /// ZALDALIA_URL points a run or a test at another server, such as the stand-in on this
    /// machine. It is read each time an address is built, so setting it later still counts.
    /// </summary>
    private static string Base =>
        (Environment.GetEnvironmentVariable("ZALDALIA_URL") is { Length: > 0 } url ? url : DefaultBase).TrimEnd('/');

    public static string Instructions => Base + "/desktop/instructions";

    public static string Check => Base + "/check";

    public static string Upload => Base + "/api/checks/upload";

    public static string LatestRelease => Base + "/api/desktop/latest";

    /// <summary>The page of a check whose document was uploaded under this token.</summary>
    public static string ChecksNew(string token, string filename) =>
        $"{Base}/checks/new?token={Uri.EscapeDataString(token)}&filename={Uri.EscapeDataString(filename)}";
}
