using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using Zaldalia.Properties;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;
using System.Windows;

namespace Zaldalia
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        // Single-instance plumbing: a second launch (e.g. another "Check with
        // Zaldalia") signals the running instance and exits. MutexName is Local\ so
        // sessions on the same machine scope it per user session.
        private const string SingleInstanceMutexName = @"Local\Zaldalia.SingleInstance";
        /// <summary>
        /// Auto-reset named event that a second instance sets to wake this one. Each Set releases
        /// one wait, so signals arriving before the callback runs can merge into one.
        /// </summary>
        private const string ShowSidebarEventName = @"Local\Zaldalia.ShowSidebar";

        // Start-with-Windows registry constants (HKCU Run key, like VS Code).
        private const string StartupRunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// Also used as the folder name for the pending intake file, so renaming it moves that file
        /// too.
        /// </summary>
        private const string StartupValueName = "Zaldalia";

        // Switch on the command the Windows startup entry launches with: the app
        // starts in the tray without opening the sidebar.
        private const string TrayLaunchArg = "--tray";

        private Forms.NotifyIcon? _notifyIcon;
        private HotkeyManager? _hotkeyManager;
        private Forms.ToolStripMenuItem? _hotkeyMenu;
        /// <summary>
        /// Re-entrancy guard for the hotkey. It is only read and written on the dispatcher thread,
        /// so it needs no locking.
        /// </summary>
        private bool _isProcessingHotkey = false;
        private SidebarWindow? _activeSidebar;
        private UpdateService? _updateService;
        private HotkeyCombo _currentHotkey = HotkeyCombo.Default;

        private Mutex? _singleInstanceMutex;
        private EventWaitHandle? _showSidebarEvent;
        private RegisteredWaitHandle? _showSidebarWait;

        // Runaway guard for the dispatcher handler below: counts unhandled
        // exceptions per minute. Handled-and-continue is right for isolated
        // failures, but a loop that re-throws on every dispatcher cycle would
        // flood the log and peg the CPU, so past the limit the exception is
        // left unhandled and the app is allowed to terminate.
        private int _dispatcherExceptionBurst;
        /// <summary>
        /// MinValue makes the first exception always open a fresh one-minute window.
        /// </summary>
        private DateTime _dispatcherExceptionBurstStart = DateTime.MinValue;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            RegisterGlobalExceptionLogging();

            // "Check with Zaldalia" passes at most one document; if several were
            // passed, only the first is checked, so say this out loud once.
            var arg = e.Args.FirstOrDefault(CheckIntake.IsIntakeArg);
            // Only the first intake argument is acted on, so extra documents are logged and
            // otherwise ignored.
            if (e.Args.Count(CheckIntake.IsIntakeArg) > 1)
                Logger.Info($"{e.Args.Count(CheckIntake.IsIntakeArg)} documents passed; checking only the first");

            // True when Windows itself launched us (the Run-key command carries --tray):
            // start in the tray without opening the sidebar.
            var trayLaunch = e.Args.Any(a => string.Equals(a, TrayLaunchArg, StringComparison.OrdinalIgnoreCase));

            // Single instance: open a private mutex; if it already exists another
            // instance is running, so hand it a check (if any) and exit. Checking
            // again signals the same running instance — never a second window.
            _singleInstanceMutex = new Mutex(true, SingleInstanceMutexName, out var createdNew);
            // createdNew is false only when another process in this session already holds the
            // named mutex.
            if (!createdNew)
            {
                try
                {
                    // Record the intake *before* signalling, so the running
                    // instance finds the document when it wakes up.
                    if (arg != null)
                        WritePendingIntake(arg);

                    // Throws if the running instance has not created the event yet. The pending
                    // file then stays on disk and is consumed at the next signal.
                    using var signal = EventWaitHandle.OpenExisting(ShowSidebarEventName);
                    signal.Set();
                }
                catch (Exception ex)
                {
                    // Running instance may not have created the event yet (startup).
                    Logger.Error("Failed to signal the running instance", ex);
                }

                // Returns before any tray icon, hotkey or window exists. OnExit still runs, with
                // most fields null.
                Shutdown();
                return;
            }

            // WritePendingIntake overwrites, so if two launches signal in quick succession only
            // the last document is checked.
            _showSidebarEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowSidebarEventName);
            // Wait on the background pool and marshal the UI update to the dispatcher,
            // so the wait loop never blocks UI work.
            _showSidebarWait = ThreadPool.RegisterWaitForSingleObject(
                _showSidebarEvent,
                (_, _) => Dispatcher.InvokeAsync(() =>
                {
                    // A second instance leaves its document in the pending file.
                    var pending = ConsumePendingIntake();
                    // The file is deleted once read, so a later plain second launch shows the
                    // instructions page instead.
                    if (pending != null)
                    {
                        Logger.Info("Second instance forwarded a document to check");
                        _ = HandleCheckIntakeAsync(pending);
                    }
                    else
                    {
                        Logger.Info("Second instance launched; showing sidebar");
                        ShowOrUpdateSidebar(null, ZaldaliaUrls.Instructions);
                    }
                }),
                null,
                Timeout.Infinite,
                false);

            // Log housekeeping first.
            Logger.PruneOldLogs();
            Logger.Info("Zaldalia starting");

            // First-run opt-in: set up "Start with Windows" once, for new users.
            // AutostartConfigured distinguishes a true first run from an upgrade.
            if (!Settings.Default.AutostartConfigured)
            {
                try
                {
                    EnableStartup();
                    Settings.Default.RunOnWindowsStartup = true;
                    Logger.Info("First run: enabled start with Windows");
                }
                catch (Exception ex)
                {
                    Logger.Warn("First run: could not enable start with Windows: " + ex.Message);
                }
                // Set even when enabling failed, so a failed first-run attempt is not retried on
                // later launches. RunOnWindowsStartup is only set on success.
                Settings.Default.AutostartConfigured = true;
                Settings.Default.Save();
            }
            else if (IsStartupEnabled() && !IsStartupEntryUpToDate())
            {
                // An entry written by an older build launches without --tray and thus
                // opens the sidebar at every Windows logon; rewrite it in place so
                // such users get the same tray start as fresh installs.
                try
                {
                    EnableStartup();
                    Logger.Info("Updated the start-with-Windows entry to launch tray-only");
                }
                catch (Exception ex)
                {
                    Logger.Warn("Could not update the start-with-Windows entry: " + ex.Message);
                }
            }

            // First-run opt-in: "Check with Zaldalia" in the Send To menu, decided
            // once.
            if (!Settings.Default.SendToConfigured)
            {
                try
                {
                    SendToShortcut.Create();
                    Logger.Info("First run: added the Send To shortcut");
                }
                catch (Exception ex)
                {
                    Logger.Warn("First run: could not add the Send To shortcut: " + ex.Message);
                }
                // As with autostart, the flag is set whether or not the shortcut was created, so a
                // failure is not retried.
                Settings.Default.SendToConfigured = true;
                Settings.Default.Save();
            }

            // Keep the tray app alive: don't shut down when the sidebar closes.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            // On Windows logoff/shutdown, mark the app as exiting.
            SessionEnding += (_, _) => IsExiting = true;

            // Disposed in OnExit so the icon is removed from the tray when the app closes.
            _notifyIcon = new Forms.NotifyIcon
            {
                Icon = LoadAppIcon(Forms.SystemInformation.SmallIconSize),
                Visible = true,
                Text = Localization.TrayIconText
            };
            // Click fires for every mouse button. OnTrayIconClick keeps only the left button.
            _notifyIcon.Click += OnTrayIconClick;

            var contextMenu = new Forms.ContextMenuStrip();

            // The check state is read from the registry, not from Settings. CheckOnClick flips it
            // before OnToggleWindowsStartup runs.
            var startupMenu = new Forms.ToolStripMenuItem(Localization.MenuRunOnWindowsStartup)
            {
                CheckOnClick = true,
                Checked = IsStartupEnabled()
            };
            startupMenu.Click += OnToggleWindowsStartup;
            contextMenu.Items.Add(startupMenu);

            // Hotkey submenu with a checkable item per preset combo.
            _currentHotkey = HotkeyCombo.FromId(Settings.Default.HotkeyCombo);
            _hotkeyMenu = new Forms.ToolStripMenuItem(Localization.MenuHotkey);
            foreach (var combo in HotkeyCombo.Presets)
            {
                // The combo travels in Tag. OnSelectHotkey and UpdateHotkeyMenuChecks read it back
                // from there.
                var item = new Forms.ToolStripMenuItem(combo.DisplayName) { Tag = combo };
                item.Click += OnSelectHotkey;
                _hotkeyMenu.DropDownItems.Add(item);
            }
            UpdateHotkeyMenuChecks();
            contextMenu.Items.Add(_hotkeyMenu);

            // UpdateService is created before the menu so the same instance can
            // back both "Check for updates" and the background launch check.
            try
            {
                _updateService = new UpdateService();
            }
            catch (Exception ex)
            {
                // With no update service, the menu item is omitted and the launch check is
                // skipped.
                Logger.Error("Failed to initialize the update service", ex);
            }

            if (_updateService != null)
            {
                var checkForUpdatesMenu = new Forms.ToolStripMenuItem(Localization.MenuCheckForUpdates);
                checkForUpdatesMenu.Click += (_, _) => _updateService.CheckAtUserRequest();
                contextMenu.Items.Add(checkForUpdatesMenu);
            }

            contextMenu.Items.Add(new Forms.ToolStripSeparator());
            // The method group binds to the private OnExit(object?, EventArgs), not the
            // OnExit(ExitEventArgs) override.
            contextMenu.Items.Add(Localization.MenuExit, null, OnExit);
            _notifyIcon.ContextMenuStrip = contextMenu;

            // Background update check on launch.
            _updateService?.CheckOnLaunch();

            _hotkeyManager = new HotkeyManager();
            _hotkeyManager.HotkeyPressed += OnHotkeyPressed;

            // A failed registration only warns. The app keeps running in the tray, and another
            // combo can be picked from the menu.
            if (!_hotkeyManager.RegisterHotkey(_currentHotkey.Modifiers, _currentHotkey.Key))
            {
                Logger.Warn($"Failed to register hotkey {_currentHotkey.Id} (already in use?)");
                MessageBox.Show(Localization.HotkeyErrorMessage(_currentHotkey.DisplayName),
                    Localization.HotkeyErrorTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            // A document to check takes priority over --tray, so a tray launch that also carries a
            // document still opens the sidebar.
            if (arg != null)
            {
                // Launched to check a document ("Check with Zaldalia"): open the URL
                // carrying that document instead of the startup sidebar.
                _ = HandleCheckIntakeAsync(arg);
            }
            else if (trayLaunch)
            {
                // Autostart: stay in the tray and announce the hotkey; no sidebar.
                _notifyIcon.ShowBalloonTip(5000, Localization.StartupNotificationTitle,
                    Localization.StartupNotificationMessage(_currentHotkey.DisplayName),
                    Forms.ToolTipIcon.Info);
            }
            else
            {
                ShowOrUpdateSidebar(null, ZaldaliaUrls.Instructions);
            }
        }

        internal static Drawing.Icon LoadAppIcon(Drawing.Size size)
        {
            using var stream = GetResourceStream(
                new Uri("pack://application:,,,/Resources/icon.ico")).Stream;
            return new Drawing.Icon(stream, size);
        }

        private void RegisterGlobalExceptionLogging()
        {
            // This runs on the dispatcher thread, so the burst counters are never touched
            // concurrently.
            DispatcherUnhandledException += (_, args) =>
            {
                // Count exceptions per minute: the first 10 go through the normal
                // handled-and-continue path; a tight loop re-throwing on every
                // dispatcher cycle is cut off here rather than flooding the log.
                if (DateTime.UtcNow - _dispatcherExceptionBurstStart > TimeSpan.FromMinutes(1))
                {
                    _dispatcherExceptionBurstStart = DateTime.UtcNow;
                    _dispatcherExceptionBurst = 0;
                }
                if (++_dispatcherExceptionBurst <= 10)
                {
                    Logger.Error("Unhandled dispatcher exception (app kept alive)", args.Exception);
                    args.Handled = true;  // keep the app alive; the failure is logged above
                }
                else
                {
                    // Burst limit hit: leave the exception unhandled so the app
                    // terminates cleanly (reported in the log) instead of pegging
                    // a CPU core and filling the disk in a re-throw loop.
                    Logger.Error("Unhandled dispatcher exception (burst limit reached, letting the app terminate)", args.Exception);
                }
            };

            // Logging only: these cannot be handled here.
            AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            {
                // ExceptionObject need not be an Exception. In that case null is logged.
                Logger.Error($"Unhandled exception on a background thread (terminating: {args.IsTerminating})",
                    args.ExceptionObject as Exception);
            };

            // Fire-and-forget async paths can fault with nobody awaiting them;
            // log the failure and mark it observed.
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, args) =>
            {
                // Raised only when a faulted task is finalized, so this can appear long after the
                // failure.
                Logger.Error("Unobserved task exception", args.Exception);
                args.SetObserved();
            };
        }

        private static string PendingIntakePath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                StartupValueName, "pending_intake.txt");

        /// <summary>
        /// Overwrites any earlier content, so at most one document waits at a time. Failures
        /// propagate to the caller's catch.
        /// </summary>
        private static void WritePendingIntake(string arg)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PendingIntakePath)!);
            File.WriteAllText(PendingIntakePath, arg);
        }

        /// <summary>
        /// Reads and then deletes the file, so each forwarded document is handled at most once. An
        /// empty or whitespace-only file counts as a plain launch.
        /// </summary>
        private static string? ConsumePendingIntake()
        {
            try
            {
                if (!File.Exists(PendingIntakePath)) return null;
                var arg = File.ReadAllText(PendingIntakePath).Trim();
                File.Delete(PendingIntakePath);
                return arg.Length > 0 ? arg : null;
            }
            catch (Exception ex)
            {
                // Record the failure instead of silently dropping the check.
                Logger.Error("Failed to read the pending check intake", ex);
                return null;
            }
        }

        /// <summary>
        /// Awaits resume on the dispatcher, so the sidebar and message boxes below run on the UI
        /// thread.
        /// </summary>
        private async Task HandleCheckIntakeAsync(string arg)
        {
            try
            {
                Logger.Info("Handling a check intake argument");

                var request = CheckIntake.TryParse(arg);
                if (request == null)
                {
                    // IsIntakeArg accepts any existing rooted file, so an unsupported extension
                    // reaches this point. It gets its own message, distinct from a malformed URI.
                    var isFile = !arg.StartsWith("zaldalia://", StringComparison.OrdinalIgnoreCase) && File.Exists(arg);
                    Logger.Warn(isFile
                        ? "Rejected unsupported document type: " + Path.GetExtension(arg)
                        : "Rejected malformed or unsupported intake argument");
                    MessageBox.Show(
                        isFile ? Localization.DocumentFormatUnsupportedMessage(Path.GetExtension(arg)) : Localization.UriNotUnderstoodMessage,
                        Localization.ErrorTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (!File.Exists(request.FilePath))
                {
                    Logger.Warn("Check intake referenced a missing file: " + request.FilePath);
                    MessageBox.Show(Localization.DocumentNotFoundMessage,
                        Localization.ErrorTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                _notifyIcon?.ShowBalloonTip(3000, Localization.TrayIconText,
                    Localization.UploadingDocumentMessage, Forms.ToolTipIcon.Info);

                var result = await DocumentUploadService.UploadAsync(request.FilePath, request.DisplayName);

                // Only reached after a successful upload. If the upload throws, the file is left
                // on disk.
                if (request.DeleteAfterUpload)
                {
                    try { File.Delete(request.FilePath); }
                    catch (Exception ex) { Logger.Warn($"Could not delete the uploaded temp file {request.FilePath}: {ex.Message}"); }
                }

                // forceNavigate makes an already-open sidebar leave its current page for the new
                // check.
                ShowOrUpdateSidebar(null, ZaldaliaUrls.ChecksNew(result.Token, result.Filename), forceNavigate: true);
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to upload the document from a check intake", ex);
                MessageBox.Show(Localization.DocumentUploadErrorMessage,
                    Localization.ErrorTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// async void because it is an event handler. All exceptions are caught here so none reach
        /// the dispatcher handler.
        /// </summary>
        private async void OnHotkeyPressed(object? sender, EventArgs e)
        {
            // Presses that arrive while a capture is still running are dropped, not queued.
            if (_isProcessingHotkey) return;
            _isProcessingHotkey = true;
            try
            {
                await ProcessHotkeyAsync();
            }
            catch (Exception ex)
            {
                Logger.Error("Hotkey processing failed", ex);
            }
            finally
            {
                _isProcessingHotkey = false;
            }
        }

        private async Task ProcessHotkeyAsync()
        {
            var selectedText = await TextCapture.CaptureSelectedTextAsync();
            // A null capture becomes an empty string, unlike the null the other callers pass.
            ShowOrUpdateSidebar(selectedText ?? string.Empty, ZaldaliaUrls.Check);
        }

        private void ShowOrUpdateSidebar(string? clipboardText = null,
                                         string? url = null, bool forceNavigate = false)
        {
            // A closed window has already cleared the reference. An unloaded one is not reused.
            if (_activeSidebar != null && _activeSidebar.IsLoaded)
            {
                _activeSidebar.UpdateContent(clipboardText, url, forceNavigate);
                _activeSidebar.RestoreFromTray();
            }
            else
            {
                _activeSidebar = new SidebarWindow(clipboardText, url);
                _activeSidebar.Closed += (s, e) => _activeSidebar = null;
                _activeSidebar.Show();
            }
        }

        private void OnSelectHotkey(object? sender, EventArgs e)
        {
            if (sender is not Forms.ToolStripMenuItem item || item.Tag is not HotkeyCombo combo ||
                _hotkeyManager == null)
                return;

            // Choosing the active combo changes nothing except re-syncing the check marks.
            if (combo.Id == _currentHotkey.Id)
            {
                UpdateHotkeyMenuChecks();
                return;
            }

            // The manager's unregister call takes no combo, so the current one must be released
            // before the new one is tried.
            _hotkeyManager.UnregisterHotkey();
            if (_hotkeyManager.RegisterHotkey(combo.Modifiers, combo.Key))
            {
                _currentHotkey = combo;
                Settings.Default.HotkeyCombo = combo.Id;
                Settings.Default.Save();
                Logger.Info("Hotkey changed to " + combo.Id);
                // The web app mirrors the active combo: push the new one to a loaded sidebar.
                if (_activeSidebar?.IsLoaded == true)
                    _activeSidebar.PushHotkey(combo);
                _notifyIcon?.ShowBalloonTip(3000, Localization.SettingsUpdatedTitle,
                    Localization.HotkeyChangedMessage(combo.DisplayName), Forms.ToolTipIcon.Info);
            }
            else
            {
                // Restore the previous hotkey rather than leave it unregistered.
                _hotkeyManager.RegisterHotkey(_currentHotkey.Modifiers, _currentHotkey.Key);
                Logger.Warn($"Failed to register hotkey {combo.Id} (already in use?)");
                MessageBox.Show(Localization.HotkeyErrorMessage(combo.DisplayName),
                    Localization.HotkeyErrorTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            // Runs on every path so that exactly the active combo shows as checked.
            UpdateHotkeyMenuChecks();
        }

        private void UpdateHotkeyMenuChecks()
        {
            if (_hotkeyMenu == null) return;
            foreach (var item in _hotkeyMenu.DropDownItems.OfType<Forms.ToolStripMenuItem>())
            {
                var combo = item.Tag as HotkeyCombo;
                // Items without a HotkeyCombo tag are always unchecked.
                item.Checked = combo != null && combo.Id == _currentHotkey.Id;
            }
        }

        private void OnTrayIconClick(object? sender, EventArgs e)
        {
            // Only handle left-clicks (primary button) for showing sidebar
            if (e is Forms.MouseEventArgs mouseEvent && mouseEvent.Button == Forms.MouseButtons.Left)
            {
                ShowOrUpdateSidebar(null, ZaldaliaUrls.Instructions);
            }
            // Right-clicks are handled by the context menu automatically
        }

        private void OnToggleWindowsStartup(object? sender, EventArgs e)
        {
            if (sender is not Forms.ToolStripMenuItem item) return;

            try
            {
                // Checked already holds the new state because of CheckOnClick. The catch below
                // flips it back when the registry write fails.
                if (item.Checked)
                {
                    EnableStartup();
                    _notifyIcon?.ShowBalloonTip(3000, Localization.SettingsUpdatedTitle,
                        Localization.WillStartWithWindows, Forms.ToolTipIcon.Info);
                }
                else
                {
                    DisableStartup();
                    _notifyIcon?.ShowBalloonTip(3000, Localization.SettingsUpdatedTitle,
                        Localization.WillNotStartWithWindows, Forms.ToolTipIcon.Info);
                }

                // Saved only after the registry change succeeded.
                Settings.Default.RunOnWindowsStartup = item.Checked;
                Settings.Default.Save();
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to update Windows startup setting", ex);
                item.Checked = !item.Checked;
                MessageBox.Show(Localization.StartupSettingsErrorMessage(ex.Message),
                    Localization.ErrorTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private static bool IsStartupEnabled()
        {
            try
            {
                using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(StartupRunKey, false);
                // Only the value's presence counts, not its content. Any registry error reads as
                // disabled.
                return key?.GetValue(StartupValueName) != null;
            }
            catch
            {
                return false;
            }
        }

        // Both startup helpers write the same command: --tray keeps Windows logons
        // from opening the sidebar.
        private static string StartupCommand()
        {
            // Quoted so that install paths containing spaces survive. Example: "<exe path>"
            // --tray.
            var exe = Environment.ProcessPath ?? (AppContext.BaseDirectory.TrimEnd('\\') + "\\Zaldalia.exe");
            return $"\"{exe}\" {TrayLaunchArg}";
        }

        // True when the Run-key entry already launches with the current command —
        // the per-launch path refresh is then skipped, so the autostart entry is
        // not rewritten on every single start when nothing changed.
        private static bool IsStartupEntryUpToDate()
        {
            try
            {
                using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(StartupRunKey, false);
                // Exact, case-sensitive comparison. A moved executable or different casing counts
                // as out of date and is rewritten.
                return key?.GetValue(StartupValueName) is string value && value == StartupCommand();
            }
            catch
            {
                return true;  // unreadable key: don't attempt a rewrite that will fail too
            }
        }

        private static void EnableStartup()
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(StartupRunKey, true);
            key?.SetValue(StartupValueName, StartupCommand());
        }

        private static void DisableStartup()
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(StartupRunKey, true);
            // DeleteValue throws when the value is absent, hence the presence check.
            if (key?.GetValue(StartupValueName) != null)
            {
                key.DeleteValue(StartupValueName);
            }
        }

        // Lets the window-unload handler know the app is really shutting down.
        internal static bool IsExiting { get; private set; }

        // Exits the tray app, marking it as exiting first.
        internal static void ExitApplication()
        {
            IsExiting = true;
            Current.Shutdown();
        }

        // Reopens the sidebar at a Zaldalia page.
        internal static void ReopenSidebar(string url)
        {
            // Does nothing when Current is not this App type.
            if (Current is App app) app.ShowOrUpdateSidebar(null, url);
        }

        internal static void ShowTrayHintOnce()
        {
            // TrayHintShown is persisted, so the hint appears once per user, not once per run.
            if (Settings.Default.TrayHintShown || Current is not App app || app._notifyIcon == null) return;
            app._notifyIcon.ShowBalloonTip(5000, Localization.TrayHintTitle,
                Localization.TrayHintMessage, Forms.ToolTipIcon.Info);
            Settings.Default.TrayHintShown = true;
            Settings.Default.Save();
        }

        private void OnExit(object? sender, EventArgs e)
        {
            ExitApplication();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            _updateService?.Dispose();
            _hotkeyManager?.Dispose();
            _notifyIcon?.Dispose();
            // Unregistered before the event is disposed so the thread pool stops waiting on that
            // handle first.
            _showSidebarWait?.Unregister(null);
            _showSidebarEvent?.Dispose();
            // Disposed last. This frees the name for the next launch once the process ends.
            _singleInstanceMutex?.Dispose();
            base.OnExit(e);
        }
    }
}
