/*
 * Hosts a web page in an embedded WebView2 inside a sidebar window that docks on the right edge of
 * the screen under the cursor, hides to the tray instead of closing, and follows the Windows light
 * or dark app setting. The constructor restores the saved size and pin state, positions the
 * window, and starts WebView2 creation without waiting for it. After each successful navigation to
 * a page accepted by IsTrustedUrl, it injects a small JavaScript bridge, then the current
 * clipboard text, then the hotkey. The page answers through web messages that close or hide the
 * window or ask for the text or hotkey again. The tray app pushes new text, URLs and hotkeys
 * through UpdateContent and PushHotkey.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Zaldalia.Properties;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using WinFormsScreen = System.Windows.Forms.Screen;

namespace Zaldalia
{
    public partial class SidebarWindow : Window
    {
        /// <summary>
        /// Latest text handed in by the tray app; it is injected again after every completed
        /// navigation, so a text set before the page loads is still delivered.
        /// </summary>
        private string? _clipboardText;
        /// <summary>
        /// Page to show; InitializeWebView reads it only after its awaits, so a URL set by
        /// UpdateContent before WebView2 is ready is the one that gets loaded.
        /// </summary>
        private string _url;
        /// <summary>
        /// Set once WebView2 can no longer work, so OnClosing lets the close go through instead of
        /// turning it into a hide.
        /// </summary>
        private bool _webViewUnusable;

        // Sets the window icons; the taskbar and the taskbar thumbnail read the small icon, Alt+Tab the large one
        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Read and write the window style bits; BlockMaximize uses them to clear the maximize box.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        private const int WmSetIcon = 0x0080;
        private const int IconSmall = 0;
        private const int IconBig = 1;
        private const int GwlStyle = -16;
        private const int WsMaximizeBox = 0x10000;

        /// <summary>
        /// Held in fields because the window keeps using the icon handles after WM_SETICON; they
        /// are disposed only when replaced or in OnClosed.
        /// </summary>
        private System.Drawing.Icon? _smallIcon;
        private System.Drawing.Icon? _largeIcon;

        // Window geometry in device-independent units, kept in sync with SidebarWindow.xaml
        private const double DefaultSidebarWidth = 400;
        private const double DefaultSidebarHeight = 700;
        private const double MinSidebarWidth = 300;
        private const double MinSidebarHeight = 400;
        /// <summary>
        /// Share of the work area in both directions at or above which a saved size counts as
        /// filling the screen; for a 1280x693 DIP work area that is about 1216x658.
        /// </summary>
        private const double MaximizedSizeRatio = 0.95;

        /// <summary>
        /// Order matters: the saved size must be in place before PositionWindowOnRightSide clamps
        /// and docks it. InitializeWebView is async void and returns at its first await, so the
        /// constructor finishes before the page loads.
        /// </summary>
        public SidebarWindow(string? clipboardText = null, string? url = null)
        {
            InitializeComponent();

            _clipboardText = clipboardText;
            _url = url ?? ZaldaliaUrls.Check;

            MinimizeButton.ToolTip = Localization.MinimizeTooltip;
            CloseButton.ToolTip = Localization.CloseToTrayTooltip;

            // Dark mode for the title bar, driven by the Windows 'Apps use dark theme' setting
            ApplyTheme();
            SystemEvents.UserPreferenceChanged += SystemEvents_UserPreferenceChanged;

            RestoreWindowSize();
            RestorePinState();

            PositionWindowOnRightSide();

            InitializeWebView();

            SizeChanged += SidebarWindow_SizeChanged;
        }

        /// <summary>
        /// The native window handle exists only from this point, so the style change and the icons
        /// are applied here rather than in the constructor.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            var hwnd = new WindowInteropHelper(this).Handle;
            if (hwnd == IntPtr.Zero) return;

            BlockMaximize(hwnd);

            // Disposes any earlier icons before loading new ones, so a repeated call does not leak
            // icon handles.
            _smallIcon?.Dispose();
            _largeIcon?.Dispose();

            _smallIcon = App.LoadAppIcon(System.Windows.Forms.SystemInformation.SmallIconSize);
            _largeIcon = App.LoadAppIcon(System.Windows.Forms.SystemInformation.IconSize);

            // The small size goes to the taskbar and title-bar icon, the large one to Alt+Tab.
            SendMessage(hwnd, WmSetIcon, IconSmall, _smallIcon.Handle);
            SendMessage(hwnd, WmSetIcon, IconBig, _largeIcon.Handle);
        }

        // Maximize ignores MinWidth/MinHeight and could cover the whole work area
        private static void BlockMaximize(IntPtr hwnd)
        {
            // GetWindowLong returns 0 on failure, so a zero style is treated as unreadable rather
            // than written back with the bit cleared.
            try
            {
                int style = GetWindowLong(hwnd, GwlStyle);
                if (style == 0)
                {
                    Logger.Warn("Could not read the sidebar window style; maximizing stays enabled");
                    return;
                }

                // Clears only the maximize-box bit and keeps every other style bit as read.
                SetWindowLong(hwnd, GwlStyle, style & ~WsMaximizeBox);
            }
            catch (Exception ex)
            {
                Logger.Error("Could not disable maximizing for the sidebar", ex);
            }
        }

        /// <summary>
        /// Setting WindowState to Normal raises this handler again; the Maximized check then
        /// returns at once, so there is no loop.
        /// </summary>
        protected override void OnStateChanged(EventArgs e)
        {
            base.OnStateChanged(e);

            // Keyboard shortcuts (Super+Up, Win+M...) bypass the disabled button state
            if (WindowState != WindowState.Maximized) return;

            try
            {
                Logger.Warn("The sidebar was maximized externally; restoring its normal size");
                WindowState = WindowState.Normal;
            }
            catch (Exception ex)
            {
                Logger.Error("Could not restore the sidebar from the maximized state", ex);
            }
        }

        // Maps physical pixels to WPF device-independent units (96 DPI)
        private static double PixelsToDips =>
            System.Windows.Forms.Screen.PrimaryScreen is { } screen
                ? SystemParameters.PrimaryScreenWidth / screen.Bounds.Width
                : 1; // Fallback value

        /// <summary>
        /// Example at 150% scaling: a 1920x1040 px work area with a ratio of 0.6667 gives 1280x693
        /// DIPs; a saved 400x700 is clamped to 400x693, so Left = 1280 - 400 = 880 and Top =
        /// work-area top + 0.
        /// </summary>
        private void PositionWindowOnRightSide()
        {
            // Window.Top/Left are in device-independent units; work area is in physical pixels
            var workArea = WinFormsScreen.FromPoint(System.Windows.Forms.Cursor.Position).WorkingArea;
            // The ratio comes from the primary screen and is applied to whichever screen holds the
            // cursor.
            var dip = PixelsToDips;

            var screenWidth = workArea.Width * dip;
            var screenHeight = workArea.Height * dip;

            // Recover from a degenerate saved size (window filling the screen on screens the saved
            // geometry was never validated against) instead of docking a screen-tall panel on the right
            if (Width >= screenWidth * MaximizedSizeRatio && Height >= screenHeight * MaximizedSizeRatio)
            {
                Logger.Warn($"Ignoring a saved sidebar size that fills the screen ({Width}x{Height}); falling back to {DefaultSidebarWidth}x{DefaultSidebarHeight}");

                Width = DefaultSidebarWidth;
                Height = DefaultSidebarHeight;
            }

            // Math.Clamp throws when min exceeds max; Math.Min lowers the minimum to the screen
            // size, so a screen narrower than 300 DIPs gives a full-width window instead.
            Width = Math.Clamp(Width, Math.Min(MinSidebarWidth, screenWidth), screenWidth);
            Height = Math.Clamp(Height, Math.Min(MinSidebarHeight, screenHeight), screenHeight);

            Left = (workArea.Right * dip) - Width; // Right side of the screen under the cursor
            Top = (workArea.Top * dip) + ((screenHeight - Height) / 2); // Vertically centered
        }

        /// <summary>
        /// Async void: any failure must be caught here, because no caller can observe it.
        /// </summary>
        private async void InitializeWebView()
        {
            try
            {
                // Use a dedicated user data folder for WebView2
                // This prevents the need to run WebView2Loader.dll as administrator
                var userDataFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Zaldalia",
                    "WebView2");

                // Passes no browser folder, so the installed WebView2 runtime is used with the
                // per-user data folder above.
                var environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder);
                await webView.EnsureCoreWebView2Async(environment);

                webView.CoreWebView2.WebMessageReceived += CoreWebView2_WebMessageReceived;
                webView.CoreWebView2.ProcessFailed += CoreWebView2_ProcessFailed;
                webView.CoreWebView2.NewWindowRequested += CoreWebView2_NewWindowRequested;
                // NavigationCompleted fires later on the UI thread, so subscribing right after
                // Navigate still catches this first navigation.
                webView.CoreWebView2.Navigate(_url);

                // Wait for navigation to complete before injecting script
                webView.CoreWebView2.NavigationCompleted += CoreWebView2_NavigationCompleted;
            }
            catch (Exception ex)
            {
                Logger.Error("WebView2 initialization failed", ex);
                MessageBox.Show(Localization.WebViewErrorMessage(ex.Message),
                    Localization.ErrorTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                // Set before Close so OnClosing does not cancel; the window really closes instead
                // of hiding with no working page.
                _webViewUnusable = true;
                Close();
            }
        }

        /// <summary>
        /// Failure kinds other than the two below are only logged.
        /// </summary>
        private void CoreWebView2_ProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs e)
        {
            try
            {
                Logger.Error($"WebView2 process failed: {e.ProcessFailedKind} (reason {e.Reason}, exit code {e.ExitCode})");

                switch (e.ProcessFailedKind)
                {
                    // Render process died; reload restores the content
                    case CoreWebView2ProcessFailedKind.RenderProcessExited:
                        webView.Reload();
                        break;

                    // Browser process died; the controller is gone for good
                    case CoreWebView2ProcessFailedKind.BrowserProcessExited:
                        _webViewUnusable = true;
                        // Captured before Close, because IsVisible is false once the window has
                        // closed.
                        var wasVisible = IsVisible;
                        Close();

                        // The tray app stays alive, so a visible window gets a replacement right away
                        if (wasVisible) App.ReopenSidebar(_url);
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("WebView2 process-failure recovery failed", ex);
            }
        }

        // Bridge objects are injected into the top frame of these pages only, so never run them elsewhere
        private static bool IsTrustedUrl(string url) =>
            Uri.TryCreate(url, UriKind.Absolute, out var uri)
            && uri.Scheme == Uri.UriSchemeHttps
            && (uri.Host == "zaldalia.com" || uri.Host.EndsWith(".zaldalia.com"));

        /// <summary>
        /// Runs after every navigation, including those started by UpdateContent. A failed load, a
        /// missing core, or a source rejected by IsTrustedUrl gets no scripts at all. The bridge is
        /// installed first, so the page can call back as soon as the ready events below fire.
        /// </summary>
        private async void CoreWebView2_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            try
            {
                var core = webView.CoreWebView2;
                if (!e.IsSuccess || core == null || !IsTrustedUrl(core.Source)) return;

                // Each bridge function only posts an action name; CoreWebView2_WebMessageReceived
                // decides what happens with it.
                string setupScript = @"
                window.zaldaliaAPI = {
                    closeApp: function() {
                        window.chrome.webview.postMessage({ action: 'closeApp' });
                    },
                    minimizeToTray: function() {
                        window.chrome.webview.postMessage({ action: 'minimizeToTray' });
                    },
                    requestClipboardText: function() {
                        window.chrome.webview.postMessage({ action: 'requestClipboardText' });
                    },
                    requestHotkey: function() {
                        window.chrome.webview.postMessage({ action: 'requestHotkey' });
                    }
                };
            ";
                await core.ExecuteScriptAsync(setupScript);

                await InjectClipboardTextScript();
                await InjectHotkeyScript(HotkeyCombo.FromId(Settings.Default.HotkeyCombo));
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to set up the page after navigation", ex);
            }
        }

        /// <summary>
        /// Serializing to JSON yields a correctly escaped JavaScript string literal, so quotes or
        /// line breaks in the text cannot break the script. Both null and empty text become
        /// JavaScript null, so hasClipboardText is false for an empty string too. Doubled braces
        /// are escapes for the interpolated string and reach the page as single braces.
        /// </summary>
        private async Task InjectClipboardTextScript()
        {
            var textJson = string.IsNullOrEmpty(_clipboardText)
                ? "null"
                : JsonSerializer.Serialize(_clipboardText);

            string script = $@"
            (function() {{
                var text = {textJson};

                // Store in global variable
                window.zaldaliaClipboardText = text;

                // Call callback function if it exists
                if (typeof window.setClipboardText === 'function') {{
                    window.setClipboardText(text);
                }}

                // Dispatch custom event - always dispatch, even if null
                // This allows Angular to know the app is ready
                window.dispatchEvent(new CustomEvent('zaldaliaClipboardReady', {{
                    detail: {{ text: text }}
                }}));

                // Also dispatch a ready event so Angular knows the API is available
                window.dispatchEvent(new CustomEvent('zaldaliaReady', {{
                    detail: {{
                        hasClipboardText: text !== null,
                        clipboardText: text
                    }}
                }}));
            }})();
        ";

            // Errors are logged here and not rethrown, so callers continue with the next step.
            try
            {
                await webView.CoreWebView2.ExecuteScriptAsync(script);
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to inject clipboard text", ex);
            }
        }

        // Called by the tray hotkey; resolved into data-zaldalia-hotkey elements by the web app
        public async void PushHotkey(HotkeyCombo hotkey)
        {
            try
            {
                // Checked again here because the page may have navigated elsewhere since the
                // bridge was installed.
                if (webView.CoreWebView2 != null && IsTrustedUrl(webView.CoreWebView2.Source))
                    await InjectHotkeyScript(hotkey);
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to deliver the hotkey to the page", ex);
            }
        }

        private async Task InjectHotkeyScript(HotkeyCombo hotkey)
        {
            // Produces an object with id and combo fields, used both as the global value and as
            // the event detail.
            var hotkeyJson = JsonSerializer.Serialize(new { id = hotkey.Id, combo = hotkey.DisplayName });

            string script = $@"
            (function() {{
                window.zaldaliaHotkey = {hotkeyJson};

                window.dispatchEvent(new CustomEvent('zaldaliaHotkeyChanged', {{
                    detail: {hotkeyJson}
                }}));
            }})();
        ";

            try
            {
                await webView.CoreWebView2.ExecuteScriptAsync(script);
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to inject hotkey", ex);
            }
        }

        public void UpdateContent(string? clipboardText = null, string? url = null, bool forceNavigate = false)
        {
            if (clipboardText != null)
            {
                _clipboardText = clipboardText;
            }

            if (url != null)
            {
                // A push for the URL already shown must not reload the page (which drops pasted content
                // and unsaved Angular state) - only the clipboard text is updated
                var currentUrl = webView.CoreWebView2?.Source;
                if (!forceNavigate && currentUrl != null && IsSamePage(currentUrl, url))
                {
                    // The current page is kept, so the new text goes in without a reload.
                    InjectClipboardText();
                    return;
                }

                _url = url;
                if (webView.CoreWebView2 != null)
                {
                    // Navigation will happen, text will be injected in NavigationCompleted
                    webView.CoreWebView2.Navigate(_url);
                }
            }
            else if (clipboardText != null)
            {
                // No URL provided, just inject text on current page
                InjectClipboardText();
            }
        }

        // Same host and path (query and fragment ignored) counts as the page already being shown
        private static bool IsSamePage(string currentUrl, string targetUrl)
        {
            // Scheme, port, query and fragment take no part in the comparison. A relative or
            // malformed URL gives false, so the caller navigates.
            if (!Uri.TryCreate(currentUrl, UriKind.Absolute, out var current) ||
                !Uri.TryCreate(targetUrl, UriKind.Absolute, out var target))
                return false;

            // Trailing slashes are trimmed and case is ignored, so /Check/ and /check match, and a
            // root path / becomes empty on both sides.
            return string.Equals(current.Host, target.Host, StringComparison.OrdinalIgnoreCase)
                && string.Equals(current.AbsolutePath.TrimEnd('/'), target.AbsolutePath.TrimEnd('/'), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Fire-and-forget wrapper for callers that cannot await; it injects only into pages that
        /// pass IsTrustedUrl.
        /// </summary>
        private async void InjectClipboardText()
        {
            try
            {
                if (webView.CoreWebView2 != null && IsTrustedUrl(webView.CoreWebView2.Source))
                    await InjectClipboardTextScript();
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to deliver clipboard text to the page", ex);
            }
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                DragMove();
            }
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Cancelling the close and hiding keeps this window object, its WebView2 and its page
        /// state alive for RestoreFromTray.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);

            // Real shutdown, or WebView2 is unusable and the process has to exit normally - cancelling
            // would keep it alive as an invisible, window-less app
            if (App.IsExiting || _webViewUnusable) return;

            e.Cancel = true;

            // Persist the size while it is still known (hiding lets WPF save the stale size)
            SaveWindowSize();
            Hide();

            // Tell the user once that the app keeps running in the tray
            App.ShowTrayHintOnce();
        }

        /// <summary>
        /// Clamping runs after the window is back to Normal, since ClampToWorkingArea skips any
        /// other state.
        /// </summary>
        public void RestoreFromTray()
        {
            if (!IsVisible)
            {
                Show();
            }

            if (WindowState != WindowState.Normal)
            {
                WindowState = WindowState.Normal;
            }

            ClampToWorkingArea();

            // Show and Activate leave a window raised by the top-most toggle behind other top-most windows
            var wasTopmost = Topmost;
            // Briefly making the window topmost brings it above other topmost windows; the old
            // value is restored so the pin setting is unchanged.
            Topmost = true;
            Activate();
            Topmost = wasTopmost;
        }

        /// <summary>
        /// SystemEvents is static and holds the handler; without unsubscribing, the closed window
        /// would stay referenced and keep receiving theme changes.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            SystemEvents.UserPreferenceChanged -= SystemEvents_UserPreferenceChanged;

            // Release the WebView2 user data folder's file locks eagerly
            try { webView?.Dispose(); }
            catch (Exception ex) { Logger.Warn("Could not dispose the WebView2 cleanly: " + ex.Message); }

            _smallIcon?.Dispose();
            _largeIcon?.Dispose();
            _smallIcon = null;
            _largeIcon = null;
        }

        /// <summary>
        /// Runs before PositionWindowOnRightSide, which later clamps whatever size is set here.
        /// </summary>
        private void RestoreWindowSize()
        {
            try
            {
                var width = Settings.Default.SidebarWidth;
                // A stored width of 0 or less keeps the width set in XAML, while a stored height
                // of 0 or less falls back to DefaultSidebarHeight.
                if (width > 0) Width = width;

                var height = Settings.Default.SidebarHeight;
                Height = height > 0 ? height : DefaultSidebarHeight;
            }
            catch (Exception ex)
            {
                Logger.Warn("Could not restore window size: " + ex.Message);
            }
        }

        /// <summary>
        /// A maximized size is never saved. A minimized window saves its RestoreBounds, which hold
        /// the normal-state size.
        /// </summary>
        private void SaveWindowSize()
        {
            try
            {
                if (WindowState == WindowState.Maximized) return;

                var size = WindowState == WindowState.Normal
                    ? new System.Windows.Size(Width, Height)
                    : RestoreBounds.Size;

                // NaN or non-positive sizes are skipped, so the stored settings are never
                // overwritten with unusable values.
                if (double.IsNaN(size.Width) || double.IsNaN(size.Height) ||
                    size.Width <= 0 || size.Height <= 0) return;

                Settings.Default.SidebarWidth = size.Width;
                Settings.Default.SidebarHeight = size.Height;
                Settings.Default.Save();
            }
            catch (Exception ex)
            {
                Logger.Warn("Could not save window size: " + ex.Message);
            }
        }

        private void RestorePinState()
        {
            try { Topmost = Settings.Default.AlwaysOnTop; }
            catch (Exception ex)
            {
                Logger.Warn("Could not restore the pin state: " + ex.Message);
                Topmost = false;
            }

            UpdatePinButton();
        }

        private void PinButton_Click(object sender, RoutedEventArgs e)
        {
            // The new state takes effect even if saving it fails; only the log records the
            // failure.
            Topmost = !Topmost;
            UpdatePinButton();

            try
            {
                Settings.Default.AlwaysOnTop = Topmost;
                Settings.Default.Save();
            }
            catch (Exception ex)
            {
                Logger.Warn("Could not save the pin state: " + ex.Message);
            }
        }

        /// <summary>
        /// A resource reference, unlike a fixed brush, follows ApplyTheme when it replaces
        /// PinActiveBrush. ClearValue hands the foreground back to the style or inherited value.
        /// </summary>
        private void UpdatePinButton()
        {
            PinButton.Content = Topmost ? "\uE77A" : "\uE718"; // Pin (filled) / Unpin (outline)
            if (Topmost)
                PinButton.SetResourceReference(Control.ForegroundProperty, "PinActiveBrush");
            else
                PinButton.ClearValue(Control.ForegroundProperty);
            PinButton.ToolTip = Topmost
                ? Localization.UnpinTooltip
                : Localization.PinTooltip;
        }

        /// <summary>
        /// Null until the first ApplyTheme, so that first call always applies the colours.
        /// </summary>
        private bool? _isDarkTheme;

        // 0xRRGGBB for the light and dark app themes
        private static readonly (string Key, uint Light, uint Dark)[] ThemeColors =
        {
            ("WindowBackgroundBrush", 0xFFFFFF, 0x202020),
            ("WindowBorderBrush", 0xCCCCCC, 0x3F3F3F),
            ("TitleBarBackgroundBrush", 0xF5F5F5, 0x2B2B2B),
            ("TitleBarForegroundBrush", 0x1A1A1A, 0xFFFFFF),
            ("TitleBarButtonHoverBrush", 0xE0E0E0, 0x3D3D3D),
            ("TitleBarButtonPressedBrush", 0xCCCCCC, 0x4A4A4A),
            ("PinActiveBrush", 0x0078D4, 0x4CC2FF)
        };

        /// <summary>
        /// Skips all work when the dark or light choice has not changed since the last call.
        /// Example of the colour split: 0x0078D4 becomes R 0x00, G 0x78, B 0xD4, since the byte
        /// casts keep only the low eight bits of each shift.
        /// </summary>
        private void ApplyTheme()
        {
            bool isDark = SystemTheme.AppsUseDarkTheme;
            if (_isDarkTheme == isDark) return;
            _isDarkTheme = isDark;

            foreach (var (key, light, dark) in ThemeColors)
            {
                uint color = isDark ? dark : light;
                var brush = new SolidColorBrush(
                    System.Windows.Media.Color.FromRgb((byte)(color >> 16), (byte)(color >> 8), (byte)color));
                // Frozen brushes cannot change, can be shared, and need no change tracking.
                brush.Freeze();
                // Replacing an entry in Resources updates every element that refers to that key as
                // a dynamic resource.
                Resources[key] = brush;
            }

            // Keep the backing visible before page content loads
            try
            {
                // The dark value matches the dark WindowBackgroundBrush, 0x202020.
                webView.DefaultBackgroundColor = isDark
                    ? System.Drawing.Color.FromArgb(0x20, 0x20, 0x20)
                    : System.Drawing.Color.White;
            }
            catch (Exception ex)
            {
                Logger.Warn("Could not set the WebView2 background colour: " + ex.Message);
            }
        }

        /// <summary>
        /// SystemEvents may raise this event on a thread other than the UI thread, so the theme
        /// work is marshalled through the Dispatcher.
        /// </summary>
        private void SystemEvents_UserPreferenceChanged(object? sender, UserPreferenceChangedEventArgs e)
        {
            if (e.Category != UserPreferenceCategory.General) return;
            Dispatcher.BeginInvoke(() =>
            {
                try { ApplyTheme(); }
                catch (Exception ex) { Logger.Error("Could not apply the changed app theme", ex); }
            });
        }

        // Panel outgrowing the screen after a DPI or resolution change would strand half of it off-screen
        private void SidebarWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            ClampToWorkingArea();
        }

        /// <summary>
        /// Prefers the screen holding the window and falls back to the cursor's screen before a
        /// handle exists. Example: a 1280-DIP-wide work area starting at 0, a Width of 400 and a
        /// Left of 1000 gives min(1000, 880) = 880, then max(0, 880) = 880. A window wider than the
        /// screen is pinned to the left edge, because Math.Max is applied last.
        /// </summary>
        private void ClampToWorkingArea()
        {
            // Maximized (via keyboard shortcuts) is already bounded by the work area
            if (WindowState != WindowState.Normal) return;

            var handle = new WindowInteropHelper(this).Handle;
            var workArea = (handle != IntPtr.Zero
                ? System.Windows.Forms.Screen.FromHandle(handle)
                : WinFormsScreen.FromPoint(System.Windows.Forms.Cursor.Position)).WorkingArea;
            var dip = PixelsToDips;

            // Same ratio to the primary screen as PositionWindowOnRightSide, so both methods
            // compute positions the same way.
            Left = Math.Max(workArea.Left * dip, Math.Min(Left, (workArea.Right * dip) - Width));
            Top = Math.Max(workArea.Top * dip, Math.Min(Top, (workArea.Bottom * dip) - Height));
        }

        private void CoreWebView2_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                // Only the trusted pages may drive the app; injected third-party frames get no bridge
                if (!IsTrustedUrl(e.Source)) return;

                // A JSON value that is not an object makes TryGetProperty throw; the catch below
                // logs it. Messages without an action and unknown actions are ignored.
                var message = JsonSerializer.Deserialize<JsonElement>(e.WebMessageAsJson);
                if (message.TryGetProperty("action", out var action))
                {
                    switch (action.GetString())
                    {
                        // Both actions go through Close, which OnClosing turns into a hide unless
                        // the app is exiting.
                        case "closeApp":
                        case "minimizeToTray":
                            Application.Current.Dispatcher.Invoke(() => Close());
                            break;
                        case "requestClipboardText":
                            InjectClipboardText();
                            break;
                        case "requestHotkey":
                            PushHotkey(HotkeyCombo.FromId(Settings.Default.HotkeyCombo));
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to handle web message", ex);
            }
        }

        /// <summary>
        /// Handled is set before any check, so no popup ever opens inside WebView2, even for URLs
        /// that are then dropped.
        /// </summary>
        private void CoreWebView2_NewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // Handle the new window request - open in default browser
            e.Handled = true;

            // Only absolute http and https URLs reach the shell; every other scheme is dropped
            // without a message.
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri) ||
                (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
                return;

            try
            {
                // UseShellExecute hands the URL to the user's default handler for it instead of
                // starting it as a program.
                Process.Start(new ProcessStartInfo
                {
                    FileName = e.Uri,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to open URL in browser: " + e.Uri, ex);
            }
        }
    }

    /// <summary>
    /// Reads the per-user Windows app theme from the registry on every access, with no caching.
    /// </summary>
    internal static class SystemTheme
    {
        // The Windows 'Apps use light theme' value; 0 means dark
        public static bool AppsUseDarkTheme
        {
            get
            {
                try
                {
                    using var key = Registry.CurrentUser.OpenSubKey(PersonalizeKey);
                    // A missing key, a missing value or a value that is not an int all count as
                    // light, as does any value other than 0.
                    return key?.GetValue("AppsUseLightTheme") is int i && i == 0;
                }
                catch (Exception ex)
                {
                    Logger.Warn("Could not read the app theme; assuming light: " + ex.Message);
                    return false;
                }
            }
        }

        private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
    }
}
