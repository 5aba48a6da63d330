using System.Web;

namespace Zaldalia;

/// <summary>The zaldalia:// protocol: zaldalia://check?file=&lt;escaped absolute path&gt;&amp;name=&lt;escaped display name&gt;.</summary>
public static class ZaldaliaUri
{
    /// <summary>
    /// The file of this form is deleted after upload, so it is only accepted inside the user's
    /// temp folder, where the sender left a temporary copy; without name, the file's own name is
    /// shown.
    /// </summary>
    public static bool TryParseCheck(string uri, out string filePath, out string displayName)
    {
        filePath = displayName = string.Empty;

        if (!Uri.TryCreate(uri, UriKind.Absolute, out var parsed) ||
            !string.Equals(parsed.Host, "check", StringComparison.OrdinalIgnoreCase))
            return false;

        var query = HttpUtility.ParseQueryString(parsed.Query);
        var file = query["file"];
        if (string.IsNullOrEmpty(file) || !Path.IsPathRooted(file) || !CheckIntake.IsSupportedDocument(file))
            return false;

        // GetFullPath resolves ".." segments, so a path cannot climb out of the temp folder.
        var full = Path.GetFullPath(file);
        if (!full.StartsWith(Path.GetFullPath(Path.GetTempPath()), StringComparison.OrdinalIgnoreCase))
            return false;

        filePath = full;
        var name = query["name"];
        displayName = string.IsNullOrWhiteSpace(name) ? Path.GetFileName(full) : name;
        return true;
    }
}
