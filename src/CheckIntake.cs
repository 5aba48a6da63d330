namespace Zaldalia;

/// <summary>
/// "Check with Zaldalia" on a local document: turn a zaldalia:// URI or a local
/// document path into a check request. Only formats Zaldalia can actually check
/// are accepted.
/// </summary>
public static class CheckIntake
{
    /// <summary>Formats the web upload endpoint accepts.</summary>
    private static readonly HashSet<string> SupportedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".docx", ".doc", ".docm", ".xlsx", ".xls", ".xlsm", ".pptx", ".ppt", ".pptm",
        ".pdf", ".txt", ".rtf", ".odt", ".ods", ".odp", ".html", ".htm", ".md",
        ".idml", ".mif", ".dita", ".ditamap", ".epub", ".vsdx", ".pages", ".key",
        ".csv", ".ini", ".json", ".po", ".properties", ".resx", ".srt", ".strings",
        ".twine", ".xlf", ".xliff", ".sdlxliff", ".mqxliff", ".xml", ".yaml", ".yml",
        ".tmx",
    };

    /// <summary>The process argument is a check request: the zaldalia:// protocol
    /// URI or a local document path passed directly.</summary>
    public static bool IsIntakeArg(string arg) =>
        arg.StartsWith("zaldalia://", StringComparison.OrdinalIgnoreCase)
        || (LooksLikePath(arg) && File.Exists(arg));

    /// <summary>
    /// The extension includes the dot and is matched case-insensitively. A file with no extension
    /// yields an empty string and is rejected.
    /// </summary>
    public static bool IsSupportedDocument(string filePath) =>
        SupportedExtensions.Contains(Path.GetExtension(filePath));

    /// <summary>Accepts both check-intake forms: the zaldalia:// protocol URI, whose
    /// file is deleted after upload, or a document file path, which is left in place.</summary>
    public static Request? TryParse(string arg)
    {
        // URI files are deleted after upload, so only this form sets DeleteAfterUpload.
        if (arg.StartsWith("zaldalia://", StringComparison.OrdinalIgnoreCase))
            return ZaldaliaUri.TryParseCheck(arg, out var filePath, out var displayName)
                ? new Request(filePath, displayName, DeleteAfterUpload: true)
                : null;

        // Existence is not checked here. HandleCheckIntakeAsync checks it before uploading.
        if (!LooksLikePath(arg) || !IsSupportedDocument(arg)) return null;
        // Normalises the already-rooted path, so the display name comes from the full path.
        var full = Path.GetFullPath(arg);
        return new Request(full, Path.GetFileName(full), DeleteAfterUpload: false);
    }

    /// <summary>
    /// Only rooted paths qualify, so relative arguments and switches like --tray are never taken as
    /// documents. An empty argument returns false.
    /// </summary>
    private static bool LooksLikePath(string arg) =>
        arg.Length > 0 && arg.IndexOfAny(Path.GetInvalidPathChars()) < 0 && Path.IsPathRooted(arg);

    public sealed record Request(string FilePath, string DisplayName, bool DeleteAfterUpload);
}
