/*
 * Keeps every user-facing string in one static class as expression-bodied members. Fixed text is a
 * property. Text that needs a runtime value, such as a hotkey name, file extension, error text or
 * version, is a method that interpolates that value into an English sentence. Callers read these
 * members directly, so changing a wording here changes it everywhere it is shown.
 */
namespace Zaldalia;

/// <summary>The app's user-facing strings, in English.</summary>
public static class Localization
{
    public static string TrayIconText => "Zaldalia";
    public static string MenuRunOnWindowsStartup => "Start with Windows";
    public static string MenuHotkey => "Hotkey";
    public static string MenuCheckForUpdates => "Check for updates";
    public static string MenuExit => "Exit";

    public static string HotkeyErrorTitle => "Hotkey unavailable";
    /// <summary>
    /// The hotkey string is placed into the sentence exactly as given, so the caller decides how
    /// the combination is spelled.
    /// </summary>
    public static string HotkeyErrorMessage(string hotkey) =>
        $"The hotkey {hotkey} could not be registered; another app may be using it. Choose another one from the tray menu.";

    public static string StartupNotificationTitle => "Zaldalia is running";
    public static string StartupNotificationMessage(string hotkey) =>
        $"Select text in any app and press {hotkey} to check it with Zaldalia.";

    public static string ErrorTitle => "Zaldalia";
    public static string UriNotUnderstoodMessage => "Zaldalia could not understand this request.";
    public static string DocumentNotFoundMessage => "The document to check could not be found.";
    /// <summary>
    /// The extension appears inside literal double quotes, so the message shows it exactly as
    /// passed, including any leading dot.
    /// </summary>
    public static string DocumentFormatUnsupportedMessage(string extension) =>
        $"Zaldalia cannot check documents of type \"{extension}\".";
    /// <summary>
    /// The trailing ellipsis is the single Unicode character, not three periods.
    /// </summary>
    public static string UploadingDocumentMessage => "Uploading the document…";
    public static string DocumentUploadErrorMessage =>
        "The document could not be uploaded. Check your internet connection and try again.";

    public static string SettingsUpdatedTitle => "Settings updated";
    public static string HotkeyChangedMessage(string hotkey) => $"The hotkey is now {hotkey}.";
    public static string WillStartWithWindows => "Zaldalia will start with Windows.";
    public static string WillNotStartWithWindows => "Zaldalia will no longer start with Windows.";
    /// <summary>
    /// The error text is appended after the colon unchanged.
    /// </summary>
    public static string StartupSettingsErrorMessage(string error) =>
        $"The start-with-Windows setting could not be changed: {error}";

    public static string TrayHintTitle => "Zaldalia is still running";
    public static string TrayHintMessage => "Zaldalia keeps running in the tray. Click its icon to open it again.";

    public static string MinimizeTooltip => "Minimize";
    public static string CloseToTrayTooltip => "Close to tray";
    public static string PinTooltip => "Keep on top";
    public static string UnpinTooltip => "Stop keeping on top";

    /// <summary>
    /// The blank line from the two newlines separates the install advice from the raw error text
    /// that follows it.
    /// </summary>
    public static string WebViewErrorMessage(string error) =>
        $"The Zaldalia page could not be shown. Make sure the Microsoft Edge WebView2 Runtime is installed.\n\n{error}";

    public static string UpdatesTitle => "Zaldalia updates";
    /// <summary>
    /// The version is inserted as given, so any prefix such as "v" must come from the caller.
    /// </summary>
    public static string UpdateAvailableMessage(string version) =>
        $"Zaldalia {version} is available. Download it now?";
    public static string UpToDateMessage(string version) => $"Zaldalia {version} is up to date.";
    public static string UpdateCheckFailedMessage => "Zaldalia could not check for updates. Try again later.";
}
