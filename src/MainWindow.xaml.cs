/*
 * Code-behind for the main window, which shows one tab panel at a time and sends each button to a
 * service: winget installation of catalogue software, driver backup, folder archiving, Windows
 * tool launchers, winget updates, diagnostics export and an application self-update check. The
 * constructor reads the saved language and theme before the XAML is built, then applies the theme
 * and maps tab tags to their grids. The view model comes from the DataContext and may be null, so
 * the catalogue handlers check it. Actions report through AddLog, which moves onto the UI thread,
 * appends to the visible log collection and hands the entry to the database service without
 * awaiting it. A non-null cancellation source marks an installation run in progress, which keeps
 * the installation action bar visible and lets Cancel kill the running winget process.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using ZensaRia.Models;
using ZensaRia.Services;
using ZensaRia.ViewModels;

namespace ZensaRia;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Set from the DataContext that the XAML provides, and null when that is not a MainViewModel,
    /// which is why the catalogue and installation handlers check it before use.
    /// </summary>
    private readonly MainViewModel? _viewModel;
    /// <summary>
    /// Each service is created once with the window and reused by every handler for the window's
    /// lifetime.
    /// </summary>
    private readonly SystemToolsService _systemTools = new();
    private readonly DriverBackupService _driverBackupService = new();
    private readonly WingetUpdateService _wingetUpdateService = new();
    private readonly FileArchiveService _fileArchiveService = new();
    private readonly DatabaseService _databaseService = new();
    private readonly ApplicationUpdateService _applicationUpdateService = new();
    private readonly SelfUpdateService _selfUpdateService = new();
    private readonly ApplicationInstallationService _applicationInstallationService = new();
    /// <summary>
    /// Software items that failed in the most recent run. Install_Click clears it once its
    /// confirmations pass and refills it during the loop, and RetryFailed_Click reads it to rebuild
    /// the selection.
    /// </summary>
    private readonly List<Software> _failedInstallations = new();
    /// <summary>
    /// Backing list of the log panel, bound as LogsList's ItemsSource and exposed as Logs. It holds
    /// the entries added in this session, plus persisted entries that are merged in once when the
    /// panel is first opened.
    /// </summary>
    private ObservableCollection<LogEntry> _logs = new();
    /// <summary>
    /// Maps each navigation RadioButton Tag to its grid. Tab_Checked looks the tag up here, so a
    /// Tag with no matching key leaves every grid collapsed.
    /// </summary>
    private readonly Dictionary<string, Grid> _tabs;
    /// <summary>
    /// Tag of the tab on screen. It starts as "Installation", and together with a run in progress
    /// it decides whether the installation action bar shows.
    /// </summary>
    private string _activeTab = "Installation";
    /// <summary>
    /// Whether the log panel is open. Install_Click reads it so that it opens the panel after
    /// failures only when the panel is still closed.
    /// </summary>
    private bool _isLogsVisible;
    /// <summary>
    /// Set before the first database read, so persisted logs are merged at most once per window,
    /// even when that read fails.
    /// </summary>
    private bool _hasLoadedPersistentLogs;
    /// <summary>
    /// Stops the startup check and the button from running two update checks at the same time.
    /// </summary>
    private bool _isApplicationUpdateCheckRunning;
    /// <summary>
    /// Non-null only while Install_Click runs its installation loop.
    /// UpdateInstallationActionBarVisibility and CancelInstall_Click both treat a non-null value as
    /// a run in progress.
    /// </summary>
    private CancellationTokenSource? _installationCancellation;
    /// <summary>
    /// The winget process of the item being installed, kept so that CancelInstall_Click can kill
    /// it. It is cleared when the run ends.
    /// </summary>
    private Process? _activeProcess;
    private readonly string _startupTheme;

    /// <summary>
    /// Colour set for one theme. ApplyTheme passes the values by position, so its arguments must
    /// follow this parameter order. HeaderStart, Primary and HeaderEnd fill the three stops of the
    /// header gradient, and the other values feed named brush resources.
    /// </summary>
    private sealed record ThemePalette(
        string Background,
        string CardBackground,
        string Border,
        string Text,
        string MutedText,
        string HeaderStart,
        string Primary,
        string HeaderEnd,
        string PrimaryDark,
        string PrimaryLight);

    public MainWindow()
    {
        // The settings are read before InitializeComponent, so the saved language is set before
        // the window content is created. A null or blank language leaves the current language in
        // place.
        var startupSettings = ReadStartupSettings();
        if (!string.IsNullOrWhiteSpace(startupSettings.Language))
        {
            LocalizationService.Instance.SetLanguage(startupSettings.Language);
        }

        _startupTheme = startupSettings.Theme;
        InitializeComponent();
        // ApplyTheme must run after InitializeComponent because it edits resources and
        // ThemeSelector, which the XAML creates. Setting ThemeSelector here raises
        // SelectionChanged while IsLoaded is still false, so that handler neither saves nor logs
        // the startup theme again.
        ApplyTheme(_startupTheme);
        _viewModel = DataContext as MainViewModel;
        UpdateVersionDisplays();

        // Built after InitializeComponent because the grid fields are only assigned once the XAML
        // has loaded.
        _tabs = new Dictionary<string, Grid>
        {
            { "Installation", TabInstallation },
            { "Drivers", TabDrivers },
            { "Cleaning", TabCleaning },
            { "Optimization", TabOptimization },
            { "Security", TabSecurity },
            { "Network", TabNetwork },
            { "System", TabSystem },
            { "Maintenance", TabMaintenance },
            { "Updates", TabUpdates },
            { "Diagnostics", TabDiagnostics },
            { "Settings", TabSettings },
            { "Quick", TabQuick }
        };

        LogsList.ItemsSource = _logs;
        // The action bar starts visible because _activeTab begins as "Installation".
        UpdateInstallationActionBarVisibility();
    }

    public ObservableCollection<LogEntry> Logs => _logs;
    /// <summary>
    /// LogCount has no change notification of its own, so each path that adds, merges or clears
    /// entries raises PropertyChanged for it by name.
    /// </summary>
    public int LogCount => _logs.Count;
    /// <summary>
    /// OpenDataFolder_Click takes the folder part of this path.
    /// </summary>
    public string DatabasePath => _databaseService.GetDatabasePath();

    private void UpdateVersionDisplays()
    {
        var version = typeof(MainWindow).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
        HeaderVersionText.Text = "v" + version;
        AboutVersionText.Text = $"ZensaRia\nPost-installation toolkit for Windows\nVersion {version}";
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // If the service reports that it scheduled an install of the running executable, the
        // application shuts down before the catalogue is loaded.
        if (_applicationInstallationService.ScheduleInstallForCurrentExecutable())
        {
            Application.Current.Shutdown();
            return;
        }

        if (_viewModel != null)
        {
            // The catalogue load is awaited first, so the update check starts only after it. The
            // check is not awaited and gets false, so an up-to-date result or a failure is only
            // logged, with no message box.
            await _viewModel.LoadDataAsync();
            AddInfoLog($"Software catalogue loaded: {_viewModel.Softwares.Count} application(s).");
            _ = CheckApplicationUpdateAsync(false);
        }
    }

    private async void SetLanguage_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element && element.Tag is string language)
        {
            // The language changes at once, and the saved value is what ReadStartupSettings reads
            // on the next start.
            LocalizationService.Instance.SetLanguage(language);
            AddInfoLog("Language changed to " + language.ToUpperInvariant() + ".");
            await _databaseService.SaveSettingAsync("Language", language);
        }
    }

    /// <summary>
    /// Called from the constructor, which cannot await, so both reads are waited on synchronously.
    /// Any exception from the database service gives no language and the light theme, and a blank
    /// saved theme also becomes "light".
    /// </summary>
    private (string? Language, string Theme) ReadStartupSettings()
    {
        try
        {
            var language = _databaseService.GetSettingAsync("Language").GetAwaiter().GetResult();
            var theme = _databaseService.GetSettingAsync("Theme").GetAwaiter().GetResult();
            return (language, string.IsNullOrWhiteSpace(theme) ? "light" : theme);
        }
        catch
        {
            return (null, "light");
        }
    }

    private async void CheckApplicationUpdate_Click(object sender, RoutedEventArgs e)
    {
        // Passing true shows a message box both when the application is up to date and when the
        // check fails.
        await CheckApplicationUpdateAsync(true);
    }

    private async Task CheckApplicationUpdateAsync(bool showCurrentVersionMessage)
    {
        // The flag is read here and set just below with no await in between, so a second call made
        // while the first is awaiting returns at this point.
        if (_isApplicationUpdateCheckRunning)
        {
            AddInfoLog("An application update check is already running.");
            return;
        }

        _isApplicationUpdateCheckRunning = true;

        try
        {
            AddInfoLog(LocalizationService.Instance["UpdateChecking"]);

            var manifest = await _applicationUpdateService.CheckAsync(UpdateManifestUri);
            var currentVersion = typeof(MainWindow).Assembly.GetName().Version ?? new Version(0, 0);
            // Version.Parse throws on a malformed manifest version, and the catch below logs that
            // like any other failure.
            var availableVersion = Version.Parse(manifest.Version);

            if (availableVersion <= currentVersion)
            {
                AddInfoLog("ZensaRia is up to date.");
                if (showCurrentVersionMessage)
                {
                    MessageBox.Show(
                        LocalizationService.Instance.Format("UpdateUpToDate", currentVersion.ToString(3)),
                        LocalizationService.Instance["ApplicationUpdate"],
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }

                return;
            }

            AddInfoLog($"ZensaRia update available: {availableVersion}.");

            var answer = MessageBox.Show(
                LocalizationService.Instance.Format("UpdateAvailable", availableVersion, manifest.ReleaseNotes),
                LocalizationService.Instance["ApplicationUpdate"],
                MessageBoxButton.YesNo,
                MessageBoxImage.Information);

            // Any answer but Yes ends the check before anything is downloaded.
            if (answer != MessageBoxResult.Yes)
            {
                return;
            }

            var currentExecutablePath = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(currentExecutablePath))
            {
                // This exception is caught below and reported with its message like any other
                // failure.
                throw new InvalidOperationException("The current application executable path is unavailable.");
            }

            // The download goes next to the executable so the replacement can be scheduled within
            // the same folder. The GUID keeps repeated downloads of one version from colliding,
            // e.g. "ZensaRia-2.1.0-<32 hex>.pending.exe".
            var pendingUpdatePath = Path.Combine(
                Path.GetDirectoryName(currentExecutablePath)!,
                $"ZensaRia-{availableVersion}-{Guid.NewGuid():N}.pending.exe");

            AddInfoLog(LocalizationService.Instance["UpdateDownloadStarted"]);

            // The download runs through Task.Run, so its status callback can call AddInfoLog off
            // the UI thread. AddLog moves that work onto the dispatcher.
            await Task.Run(() => _applicationUpdateService.DownloadAsync(
                manifest,
                pendingUpdatePath,
                ReportUpdateDownloadStatus));

            AddSuccessLog("Application update downloaded and verified: " + pendingUpdatePath);
            MessageBox.Show(
                LocalizationService.Instance["UpdateInstalling"],
                LocalizationService.Instance["ApplicationUpdate"],
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            // The replacement is scheduled only after the user dismisses the message, with the
            // running path and the downloaded file. The application then shuts down.
            _selfUpdateService.ScheduleReplacement(
                currentExecutablePath,
                pendingUpdatePath);

            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            // Failures are always logged, but only a check started from the button also shows them
            // in a message box.
            AddErrorLog(LocalizationService.Instance.Format("UpdateCheckFailed", ex.Message));
            if (showCurrentVersionMessage)
            {
                MessageBox.Show(
                    ex.Message,
                    LocalizationService.Instance["ApplicationUpdate"],
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
        finally
        {
            // Reset even after a failure, so a later check can run.
            _isApplicationUpdateCheckRunning = false;
        }
    }

    private async void ThemeSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // IsLoaded is false while the constructor's ApplyTheme sets the selection, so the startup
        // theme is not written back. A SelectedValue that is not a string is ignored.
        if (!IsLoaded || ThemeSelector.SelectedValue is not string theme)
        {
            return;
        }

        ApplyTheme(theme);
        await _databaseService.SaveSettingAsync("Theme", theme);
        AddInfoLog("Application theme changed to " + theme + ".");
    }

    /// <summary>
    /// Given to DownloadAsync as its status callback, so it may run on a background thread.
    /// </summary>
    private void ReportUpdateDownloadStatus(string message)
    {
        AddInfoLog(message);
    }

    private void ApplyTheme(string theme)
    {
        // Matching ignores case. Any name not listed here, including "light", gets the last,
        // default palette.
        var palette = theme.ToLowerInvariant() switch
        {
            "dark" => new ThemePalette("#121826", "#FFFFFF", "#E1E8ED", "#2C3E50", "#7F8C8D", "#111827", "#374151", "#0B1220", "#374151", "#1F2937"),
            "ocean" => new ThemePalette("#EEF7FB", "#FFFFFF", "#C9E3F0", "#1E3A5F", "#52738B", "#0B2942", "#1D6D9E", "#124B6E", "#0B2942", "#2B87B8"),
            "violet" => new ThemePalette("#F7F3FC", "#FFFFFF", "#E2D7F2", "#3B2B52", "#7D6B91", "#2D1B46", "#7653A8", "#4F3573", "#2D1B46", "#9B72D0"),
            "nord" => new ThemePalette("#ECEFF4", "#FFFFFF", "#D8DEE9", "#2E3440", "#5E6777", "#2E3440", "#5E81AC", "#3B4252", "#2E3440", "#81A1C1"),
            "dracula" => new ThemePalette("#F4F1FA", "#FFFFFF", "#DED6EB", "#302B3E", "#746C83", "#282A36", "#BD93F9", "#44475A", "#282A36", "#FF79C6"),
            "solarized" => new ThemePalette("#FDF6E3", "#FFFDF7", "#EADFC2", "#586E75", "#839496", "#073642", "#268BD2", "#002B36", "#073642", "#2AA198"),
            "cyberpunk" => new ThemePalette("#FAF5FF", "#FFFFFF", "#EAD8FA", "#30203D", "#7C658A", "#16002D", "#8B2CFF", "#37006B", "#16002D", "#FF2BAA"),
            _ => new ThemePalette("#F5F7FA", "#FFFFFF", "#E1E8ED", "#2C3E50", "#7F8C8D", "#1A2E2A", "#2B7A4B", "#1E5A36", "#1A2E2A", "#2B7A4B")
        };

        // SetBrushColor skips any key that is not a SolidColorBrush in the window's resources.
        SetBrushColor("BgColor", palette.Background);
        SetBrushColor("CardBg", palette.CardBackground);
        SetBrushColor("BorderColor", palette.Border);
        SetBrushColor("DarkText", palette.Text);
        SetBrushColor("GrayText", palette.MutedText);
        SetBrushColor("PrimaryColor", palette.Primary);
        SetBrushColor("PrimaryDarkColor", palette.PrimaryDark);
        SetBrushColor("PrimaryLightColor", palette.PrimaryLight);

        // The selection changes only when it differs, ignoring case, which avoids a second
        // SelectionChanged when that handler called this method. The null check covers calls made
        // before the control exists.
        if (ThemeSelector != null && !string.Equals(ThemeSelector.SelectedValue as string, theme, StringComparison.OrdinalIgnoreCase))
        {
            ThemeSelector.SelectedValue = theme;
        }

        // The gradient is edited in place, so it is changed only when it is an unfrozen
        // LinearGradientBrush with at least three stops. Otherwise the header keeps its current
        // colours.
        if (Resources["HeaderGradient"] is LinearGradientBrush headerGradient && !headerGradient.IsFrozen && headerGradient.GradientStops.Count >= 3)
        {
            headerGradient.GradientStops[0].Color = ParseColor(palette.HeaderStart);
            headerGradient.GradientStops[1].Color = ParseColor(palette.Primary);
            headerGradient.GradientStops[2].Color = ParseColor(palette.HeaderEnd);
        }
    }

    /// <summary>
    /// A frozen brush cannot be changed, so a new brush is stored under the same key, and only
    /// elements that look the key up dynamically see it. An unfrozen brush is recoloured in place
    /// for all its users.
    /// </summary>
    private void SetBrushColor(string resourceKey, string color)
    {
        if (Resources[resourceKey] is not SolidColorBrush brush)
        {
            return;
        }

        if (brush.IsFrozen)
        {
            Resources[resourceKey] = new SolidColorBrush(ParseColor(color));
            return;
        }

        brush.Color = ParseColor(color);
    }

    private static Color ParseColor(string color)
    {
        // ColorConverter reads the "#RRGGBB" strings used in the palettes and throws on a
        // malformed string.
        return (Color)ColorConverter.ConvertFromString(color);
    }

    private void OpenDataFolder_Click(object sender, RoutedEventArgs e)
    {
        // The folder is the one that holds the database file. CreateDirectory creates it if it is
        // missing and does nothing if it exists, so Explorer always gets a real folder.
        var folder = Path.GetDirectoryName(DatabasePath);
        if (string.IsNullOrEmpty(folder))
        {
            return;
        }

        Directory.CreateDirectory(folder);
        Process.Start(new ProcessStartInfo("explorer.exe", folder) { UseShellExecute = true });
        AddInfoLog("Opened application data folder.");
    }

    private void OpenInstallationFolder_Click(object sender, RoutedEventArgs e)
    {
        // Unlike the data folder, the installation folder is not created. A missing process path
        // or folder simply returns.
        var executablePath = Environment.ProcessPath;
        var folder = string.IsNullOrWhiteSpace(executablePath)
            ? null
            : Path.GetDirectoryName(executablePath);

        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
        {
            return;
        }

        Process.Start(new ProcessStartInfo("explorer.exe", folder) { UseShellExecute = true });
        AddInfoLog("Opened application installation folder.");
    }

    private void OpenJalvaliaWebsite_Click(object sender, RoutedEventArgs e)
    {
        // UseShellExecute hands the address to the shell, which opens it in the default browser.
        Process.Start(new ProcessStartInfo("https://jalvalia.example") { UseShellExecute = true });
        AddInfoLog("Opened Jalvalia website.");
    }

    private void ShowAbout_Click(object sender, RoutedEventArgs e)
    {
        var version = typeof(MainWindow).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
        MessageBox.Show(
            $"ZensaRia\nVersion {version}\n\nPost-installation toolkit for Windows.",
            "About ZensaRia",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
        AddInfoLog("Displayed application information.");
    }

    /// <summary>
    /// Manifest location given to the update service on every check.
    /// </summary>
    private static readonly Uri UpdateManifestUri = new("https://jalvalia.example/updates/zensaria/update.json");

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged(string propertyName)
    {
        // Raised by hand for LogCount, which the collection's own notifications do not cover.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private void Tab_Checked(object sender, RoutedEventArgs e)
    {
        // Every grid is collapsed before the match is shown, so only the tab named by the Tag
        // stays visible.
        if (sender is RadioButton rb)
        {
            var tag = rb.Tag as string;
            if (string.IsNullOrEmpty(tag)) return;

            foreach (var tab in _tabs.Values)
            {
                if (tab != null)
                {
                    tab.Visibility = Visibility.Collapsed;
                }
            }

            if (_tabs.TryGetValue(tag, out var targetTab))
            {
                if (targetTab != null)
                {
                    targetTab.Visibility = Visibility.Visible;
                }
            }

            // The tag is stored even when no grid matches it, and it decides the action bar below.
            _activeTab = tag;
            UpdateInstallationActionBarVisibility();
            AddInfoLog($"Opened {tag} tab.");
        }
    }

    private void UpdateInstallationActionBarVisibility()
    {
        if (InstallationActionBar == null)
        {
            return;
        }

        var installationInProgress = _installationCancellation != null;
        // While _installationCancellation is set, the bar stays on screen on every tab. Otherwise
        // it shows only on the Installation tab.
        InstallationActionBar.Visibility = _activeTab == "Installation" || installationInProgress
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        _viewModel?.SelectAll();
    }

    private void DeselectAll_Click(object sender, RoutedEventArgs e)
    {
        _viewModel?.DeselectAll();
    }

    private void CategoryQuickFilter_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.Tag is string category && _viewModel != null)
        {
            // Only the view model's ActiveCategory is set here, and any filtering follows from
            // that property.
            _viewModel.ActiveCategory = category;
        }
    }

    private void ProfileButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement button ||
            button.Tag is not string profileId ||
            _viewModel is null)
        {
            return;
        }

        // A line is logged only when ApplyProfile reports success. An unknown profile id is
        // silently ignored here.
        if (_viewModel.ApplyProfile(profileId))
        {
            AddInfoLog("Installation profile selected: " + profileId + ".");
        }
    }

    private async void BackupDrivers_Click(object sender, RoutedEventArgs e)
    {
        var folderDialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = LocalizationService.Instance["DriverBackupFolderTitle"]
        };

        // Cancelling the folder picker ends the action before anything else happens.
        if (folderDialog.ShowDialog() != true)
        {
            return;
        }

        // The timestamp gives each backup its own folder, e.g. "Jalvalia-Drivers-20240101-093000",
        // so earlier exports are never mixed in.
        var destination = Path.Combine(folderDialog.FolderName, $"Jalvalia-Drivers-{DateTime.Now:yyyyMMdd-HHmmss}");
        // The full timestamped destination is shown for confirmation before anything is written.
        var confirmation = MessageBox.Show(
            LocalizationService.Instance.Format("DriverBackupConfirmation", destination),
            LocalizationService.Instance["DriverBackupTitle"],
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (confirmation != MessageBoxResult.Yes)
        {
            return;
        }

        // Disabling the sending button stops a second export from starting. The finally block
        // enables it again whatever the outcome.
        if (sender is Button button)
        {
            button.IsEnabled = false;
        }

        try
        {
            AddInfoLog(LocalizationService.Instance.Format("DriverBackupStarted", destination));
            // AddInfoLog is passed as the progress callback, so service messages reach the log
            // panel as they arrive.
            var result = await _driverBackupService.ExportAsync(destination, AddInfoLog);

            // An export that finishes with Succeeded false is reported as a warning with its exit
            // code. Exceptions get an error box instead.
            if (result.Succeeded)
            {
                AddSuccessLog("Driver backup completed: " + result.DestinationDirectory);
                MessageBox.Show(
                    LocalizationService.Instance.Format("DriverBackupCompleted", result.DestinationDirectory),
                    LocalizationService.Instance["DriverBackupTitle"],
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            else
            {
                AddErrorLog($"Driver backup failed with exit code {result.ExitCode}.");
                MessageBox.Show(
                    LocalizationService.Instance.Format("DriverBackupFailed", result.ExitCode),
                    LocalizationService.Instance["DriverBackupTitle"],
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            AddErrorLog("Driver backup error: " + ex.Message);
            MessageBox.Show(ex.Message, LocalizationService.Instance["DriverBackupTitle"], MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            if (sender is Button enabledButton)
            {
                enabledButton.IsEnabled = true;
            }
        }
    }

    private async void ArchiveImportantFolders_Click(object sender, RoutedEventArgs e)
    {
        // Both archive buttons share one flow, and the options window decides which folders are
        // archived.
        await ConfigureAndCreateFileArchiveAsync(sender as Button);
    }

    private async void ArchiveFolder_Click(object sender, RoutedEventArgs e)
    {
        await ConfigureAndCreateFileArchiveAsync(sender as Button);
    }

    private async Task ConfigureAndCreateFileArchiveAsync(Button? button)
    {
        var window = new ArchiveOptionsWindow(_fileArchiveService)
        {
            Owner = this
        };

        // Closing the options window without a true result, or a null Configuration, ends the flow
        // with nothing written.
        if (window.ShowDialog() != true || window.Configuration is not { } settings)
        {
            return;
        }

        // The names are joined into one line, for example "Documents, Pictures", for the
        // confirmation text.
        var sourceNames = string.Join(", ", settings.Sources.Select(source => source.Name));
        var confirmation = MessageBox.Show(
            $"The following folders will be copied to a new archive:\n\n{sourceNames}\n\nDestination:\n{settings.ArchivePath}\n\nThe original files will not be modified or deleted. Continue?",
            "Create file archive",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (confirmation != MessageBoxResult.Yes)
        {
            return;
        }

        if (button is not null)
        {
            button.IsEnabled = false;
        }

        try
        {
            AddInfoLog("File archive started: " + settings.ArchivePath);
            // The format and compression level from the dialog are passed through unchanged, and
            // the counts shown come from the service's result.
            var result = await _fileArchiveService.CreateArchiveAsync(settings.Sources, settings.ArchivePath, AddInfoLog, settings.Format, settings.CompressionLevel);
            AddSuccessLog($"File archive created: {result.ArchivePath} ({result.FilesArchived} file(s), {result.SkippedFiles} skipped).");
            MessageBox.Show(
                $"Archive created successfully.\n\nFiles archived: {result.FilesArchived}\nSkipped: {result.SkippedFiles}\n\nSaved to:\n{result.ArchivePath}",
                "File archive",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            AddErrorLog("File archive error: " + ex.Message);
            MessageBox.Show(ex.Message, "File archive", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            if (button is not null)
            {
                button.IsEnabled = true;
            }
        }
    }

    private void ToolAction_Click(object sender, RoutedEventArgs e)
    {
        // The element's Tag string selects the action. Known tags have their own branch, and any
        // other tag is passed to _systemTools.Open as a tool name.
        if (sender is not FrameworkElement element || element.Tag is not string action)
        {
            return;
        }

        try
        {
            // Logged before the switch, so a failure still shows in the log which action was
            // requested.
            AddInfoLog("Requested Windows tool action: " + action + ".");
            switch (action)
            {
                case "system-info":
                    MessageBox.Show(_systemTools.GetSystemSummary(), "System information", MessageBoxButton.OK, MessageBoxImage.Information);
                    break;

                case "health-check":
                    var healthWindow = new SystemHealthWindow(_systemTools)
                    {
                        Owner = this
                    };
                    // The health window is modal, so the completion line is logged only after it
                    // closes, whatever happened inside it.
                    healthWindow.ShowDialog();
                    AddInfoLog("System health check completed.");
                    break;

                case "network-info":
                    MessageBox.Show(_systemTools.GetNetworkSummary(), "Network information", MessageBoxButton.OK, MessageBoxImage.Information);
                    break;

                case "repair":
                    // Each of the three administrator actions asks first. Answering No skips both
                    // the call and its log line.
                    if (MessageBox.Show("Windows will request administrator permission to scan and repair system files. Continue?", "System file check", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                    {
                        _systemTools.StartSystemFileCheck();
                        AddInfoLog("System File Checker started.");
                    }
                    break;

                case "defender-scan":
                    if (MessageBox.Show("Windows Security will request administrator permission to start a quick scan. Continue?", "Quick security scan", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        _systemTools.StartDefenderQuickScan();
                        AddInfoLog("Windows Defender quick scan started.");
                    }
                    break;

                case "restore-point":
                    if (MessageBox.Show("Windows will request administrator permission to create a system restore point. Continue?", "Create restore point", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        _systemTools.CreateRestorePoint();
                        AddInfoLog("System restore point creation requested.");
                    }
                    break;

                case "quick-install":
                    // Applies the "essentials" profile. When that returns false, or there is no
                    // view model, nothing on screen changes.
                    if (_viewModel?.ApplyProfile("essentials") == true)
                    {
                        TabInstallation.Visibility = Visibility.Visible;
                        // This shows the installation grid directly without checking its
                        // navigation radio button, and makes it the active tab so that its
                        // action bar with Install appears.
                        foreach (var pair in _tabs.Where(pair => pair.Key != "Installation"))
                        {
                            pair.Value.Visibility = Visibility.Collapsed;
                        }
                        _activeTab = "Installation";
                        UpdateInstallationActionBarVisibility();
                        AddInfoLog("Essential software profile selected.");
                    }
                    break;

                default:
                    // Exceptions from Open or from any branch above are caught below, logged and
                    // shown.
                    _systemTools.Open(action);
                    AddInfoLog("Opened Windows tool: " + action + ".");
                    break;
            }
        }
        catch (Exception ex)
        {
            AddErrorLog("Unable to open Windows tool: " + ex.Message);
            MessageBox.Show(ex.Message, "ZensaRia", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void CheckWingetUpdates_Click(object sender, RoutedEventArgs e)
    {
        // Lists the available updates, lets the user pick some in a window, confirms the count and
        // installs only those picked. The button stays disabled for the whole sequence.
        if (sender is Button button)
        {
            button.IsEnabled = false;
        }

        try
        {
            AddInfoLog("Checking available Winget updates.");

            var updates = await _wingetUpdateService.GetAvailablePackageUpdatesAsync(AddInfoLog);
            // An empty list shows a notice and returns, and the finally block still enables the
            // button again.
            if (updates.Count == 0)
            {
                MessageBox.Show(
                    LocalizationService.Instance["WingetNoUpdates"],
                    LocalizationService.Instance["WingetUpdates"],
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            var window = new WingetUpdatesWindow(updates)
            {
                Owner = this
            };

            // Closing the picker without a true result installs nothing.
            if (window.ShowDialog() != true)
            {
                return;
            }

            var selectedUpdates = window.SelectedUpdates;
            var confirmation = MessageBox.Show(
                LocalizationService.Instance.Format("WingetConfirmSelected", selectedUpdates.Count),
                LocalizationService.Instance["WingetUpdates"],
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (confirmation != MessageBoxResult.Yes)
            {
                return;
            }

            // The success line is logged only when UpdateSelectedAsync completes without throwing.
            await _wingetUpdateService.UpdateSelectedAsync(selectedUpdates, AddInfoLog);
            AddSuccessLog($"Installed {selectedUpdates.Count} selected Winget update(s).");
        }
        catch (Exception ex)
        {
            AddErrorLog("Winget update error: " + ex.Message);
            MessageBox.Show(ex.Message, LocalizationService.Instance["WingetUpdates"], MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            if (sender is Button enabledButton)
            {
                enabledButton.IsEnabled = true;
            }
        }
    }

    private async void UpdateAllWinget_Click(object sender, RoutedEventArgs e)
    {
        const string confirmationMessage = "All available Winget package updates will be installed silently. Continue?";

        if (MessageBox.Show(confirmationMessage, "Update applications", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        // Only the install mode is requested from here, and the user was already asked to confirm
        // above.
        await RunWingetUpdateActionAsync(sender as Button, installUpdates: true);
    }

    /// <summary>
    /// installUpdates chooses between updating every package and only listing updates. Both modes
    /// send winget output through AddInfoLog and report the result's Succeeded and ExitCode.
    /// </summary>
    private async Task RunWingetUpdateActionAsync(Button? button, bool installUpdates)
    {
        if (button is not null)
        {
            button.IsEnabled = false;
        }

        try
        {
            AddInfoLog(installUpdates ? "Winget application update started." : "Checking available Winget updates.");

            var result = installUpdates
                ? await _wingetUpdateService.UpdateAllAsync(AddInfoLog)
                : await _wingetUpdateService.GetAvailableUpdatesAsync(AddInfoLog);

            // There are three outcomes: success when installing, success when only checking, and
            // any failure, which quotes the exit code, such as "Winget returned exit code 1.".
            var message = result.Succeeded
                ? installUpdates
                    ? "Winget updates completed. Review the logs for details."
                    : "Winget update check completed. Review the logs for available updates."
                : $"Winget returned exit code {result.ExitCode}. Review the logs for details.";

            AddInfoLog(message);
            MessageBox.Show(
                message,
                "Winget updates",
                MessageBoxButton.OK,
                result.Succeeded ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            AddErrorLog("Winget update error: " + ex.Message);
            MessageBox.Show(ex.Message, "Winget updates", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            if (button is not null)
            {
                button.IsEnabled = true;
            }
        }
    }

    private async void ExportDiagnostic_Click(object sender, RoutedEventArgs e)
    {
        var saveDialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "Text file (*.txt)|*.txt",
            DefaultExt = ".txt",
            FileName = $"jalvalia-diagnostic-{DateTime.Now:yyyyMMdd-HHmmss}"
        };

        // Cancelling the save dialog ends the action without gathering any data.
        if (saveDialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // The sections come in a fixed order: health, system, then network under its own
            // heading. The "O" format writes a round-trip ISO 8601 timestamp.
            var report = $"ZensaRia Diagnostic Report\nGenerated: {DateTime.Now:O}\n\n{_systemTools.GetHealthSummary()}\n\n{_systemTools.GetSystemSummary()}\n\nNetwork\n{_systemTools.GetNetworkSummary()}";
            await File.WriteAllTextAsync(saveDialog.FileName, report);
            AddSuccessLog("Diagnostic report exported: " + saveDialog.FileName);
            MessageBox.Show($"Diagnostic report saved to:\n{saveDialog.FileName}", "Export diagnostic", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            AddErrorLog("Diagnostic export error: " + ex.Message);
            MessageBox.Show(ex.Message, "Export diagnostic", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void ToggleLogs_Checked(object sender, RoutedEventArgs e)
    {
        _isLogsVisible = true;
        LogsPanel.Visibility = Visibility.Visible;

        if (ToggleLogsButton != null)
        {
            // The active colour is fixed at RGB 43, 122, 75, which is #2B7A4B, the default
            // palette's primary, whatever theme is applied.
            ToggleLogsButton.Foreground = new SolidColorBrush(Color.FromRgb(43, 122, 75));
        }

        if (!_hasLoadedPersistentLogs)
        {
            // A failed read is ignored, and because the flag is already set it is not tried again.
            _hasLoadedPersistentLogs = true;
            try
            {
                // Entries are matched on level and message, for example "Info|Opened Drivers
                // tab.". A persisted entry equal to one already shown, or to an earlier persisted
                // one, is dropped.
                var existingMessages = new HashSet<string>(
                    _logs.Select(log => log.Level + "|" + log.Message),
                    StringComparer.Ordinal);
                foreach (var log in await _databaseService.GetRecentLogsAsync(250))
                {
                    if (existingMessages.Add(log.Level + "|" + log.Message))
                    {
                        // Each accepted entry goes to index 0, so the merged entries end up above
                        // this session's entries, in the reverse of the order the service returns
                        // them.
                        _logs.Insert(0, log);
                    }
                }
                OnPropertyChanged(nameof(LogCount));
            }
            catch
            {
            }
        }

        // Refreshes on every opening, including openings after the first merge.
        RefreshLogsList();
    }

    private void ToggleLogs_Unchecked(object sender, RoutedEventArgs e)
    {
        _isLogsVisible = false;
        LogsPanel.Visibility = Visibility.Collapsed;

        if (ToggleLogsButton != null)
        {
            // The inactive colour is also fixed and does not follow the theme.
            ToggleLogsButton.Foreground = new SolidColorBrush(Color.FromRgb(149, 165, 166));
        }
    }

    private void CloseLogs_Click(object sender, RoutedEventArgs e)
    {
        _isLogsVisible = false;
        LogsPanel.Visibility = Visibility.Collapsed;
        if (ToggleLogsButton != null)
        {
            // Unchecking the toggle also raises ToggleLogs_Unchecked, which repeats the collapse
            // and resets the button colour.
            ToggleLogsButton.IsChecked = false;
        }
    }

    private void ClearLogs_Click(object sender, RoutedEventArgs e)
    {
        // Only the in-memory list is cleared, and persisted entries stay in the database. Because
        // the merge flag stays set, they are not reloaded when the panel reopens, and the clear is
        // itself logged, so the list then holds one entry.
        _logs.Clear();
        RefreshLogsList();
        OnPropertyChanged(nameof(LogCount));
        AddInfoLog("Visible activity log cleared.");
    }

    private void ExportLogs_Click(object sender, RoutedEventArgs e)
    {
        // Both filters write the same plain-text line format, and only the chosen file name and
        // extension differ.
        var saveDialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "Text file (*.txt)|*.txt|CSV file (*.csv)|*.csv",
            DefaultExt = ".txt",
            FileName = $"logs_{DateTime.Now:yyyyMMdd_HHmmss}"
        };

        if (saveDialog.ShowDialog() == true)
        {
            try
            {
                // This StreamWriter constructor overwrites any existing file at the chosen path.
                using var writer = new StreamWriter(saveDialog.FileName);

                writer.WriteLine("=== ZensaRia - Installation Logs ===");
                writer.WriteLine($"Date: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                writer.WriteLine($"Total entries: {_logs.Count}");
                writer.WriteLine(new string('=', 50));
                writer.WriteLine();

                foreach (var log in _logs)
                {
                    // Each entry keeps only the time of day, and the header line gives the export
                    // date.
                    writer.WriteLine($"[{log.Timestamp:HH:mm:ss}] [{log.Level}] {log.Message}");
                }

                MessageBox.Show(
                    $"Logs exported successfully!\n{_logs.Count} entries exported.",
                    "Export Complete",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Error exporting logs: {ex.Message}",
                    "Export Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
    }

    #region Logging System

    /// <summary>
    /// Every level passes through here. The entry is timestamped when the call is made, not when
    /// the UI thread shows it.
    /// </summary>
    private void AddLog(string level, string message)
    {
        var entry = new LogEntry
        {
            Timestamp = DateTime.Now,
            Level = level,
            Message = message
        };

        // Dispatcher.Invoke blocks until the UI thread has run the action, so callers on worker
        // threads, such as winget output handlers and the download callback, wait until the entry
        // is shown. A call from the UI thread runs the action at once.
        Dispatcher.Invoke(() =>
        {
            _logs.Add(entry);
            RefreshLogsList();
            OnPropertyChanged(nameof(LogCount));

            if (LogsScrollViewer != null)
            {
                LogsScrollViewer.ScrollToEnd();
            }
        });

        // Persistence starts only after the entry is shown and is not awaited, so database latency
        // never delays the caller.
        _ = PersistLogAsync(entry);
    }

    private async Task PersistLogAsync(LogEntry entry)
    {
        try
        {
            await _databaseService.LogAsync(entry.Level, entry.Message, nameof(MainWindow));
        }
        catch
        {
            // Persistent logging must never interrupt the visible installation flow.
        }
    }

    /// <summary>
    /// These four level strings appear in the panel, in exported lines and in the merge key used by
    /// ToggleLogs_Checked.
    /// </summary>
    public void AddInfoLog(string message) => AddLog("Info", message);
    public void AddSuccessLog(string message) => AddLog("Success", message);
    public void AddWarningLog(string message) => AddLog("Warning", message);
    public void AddErrorLog(string message) => AddLog("Error", message);

    private void RefreshLogsList()
    {
        if (LogsList != null)
        {
            // Setting ItemsSource to null and back makes the list rebuild from _logs, and the
            // scroll then moves to the newest entry.
            LogsList.ItemsSource = null;
            LogsList.ItemsSource = _logs;

            if (LogsScrollViewer != null)
            {
                LogsScrollViewer.ScrollToEnd();
            }
        }
    }

    #endregion

    #region Installation

    private async void Install_Click(object sender, RoutedEventArgs e)
    {
        // Handles only a Button sender, because the same button is disabled and later enabled
        // again.
        if (sender is not Button button) return;

        // Disabled at once, and every early return below enables it again.
        button.IsEnabled = false;

        if (_viewModel == null)
        {
            button.IsEnabled = true;
            return;
        }

        // Selection comes from the view model's IsSelected flags, whether set by hand, by a
        // profile, by a loaded list or by RetryFailed_Click.
        var selected = _viewModel.Softwares?.Where(s => s.IsSelected).ToList();
        if (selected == null || selected.Count == 0)
        {
            MessageBox.Show("No software selected.", "ZensaRia", MessageBoxButton.OK, MessageBoxImage.Information);
            button.IsEnabled = true;
            return;
        }

        // Already installed items are filtered out. For example, 5 selected with 2 installed
        // leaves 3 to install and a skip count of 2 for the summary.
        var toInstall = selected.Where(s => !s.IsInstalled).ToList();
        if (toInstall.Count == 0)
        {
            MessageBox.Show("All selected software is already installed.", "Information", MessageBoxButton.OK, MessageBoxImage.Information);
            button.IsEnabled = true;
            return;
        }

        // A second confirmation appears only when some selected items will be skipped.
        if (toInstall.Count != selected.Count)
        {
            var skipConfirmation = MessageBox.Show(
                $"{selected.Count - toInstall.Count} software(s) are already installed and will be skipped.\n\n" +
                $"Continue with {toInstall.Count} software(s)?",
                "Confirmation",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (skipConfirmation != MessageBoxResult.Yes)
            {
                button.IsEnabled = true;
                return;
            }
        }

        AddInfoLog("=== Installation Started ===");
        AddInfoLog($"Total software to install: {toInstall.Count}");
        // Cleared only after the checks above, so an early return before this point keeps the
        // previous failures for Retry.
        _failedInstallations.Clear();

        // Check Winget
        if (!await IsWingetAvailableAsync())
        {
            var result = MessageBox.Show(
                "Winget is not installed or not available.\n\nWinget is required to install software.\nDo you want to install Winget now?",
                "Winget Required",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result == MessageBoxResult.Yes)
            {
                // Opening the Store is all this branch does, and the run ends either way, as the
                // log line tells the user.
                InstallWinget();
                AddInfoLog("Winget installation requested. Restart ZensaRia once it is installed.");
                button.IsEnabled = true;
                return;
            }
            button.IsEnabled = true;
            AddInfoLog("Installation cancelled: Winget not available");
            return;
        }

        var confirmation = MessageBox.Show(
            $"You are about to install {toInstall.Count} software(s). Continue?",
            "Confirmation",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (confirmation != MessageBoxResult.Yes)
        {
            button.IsEnabled = true;
            AddInfoLog("Installation cancelled by user");
            return;
        }

        // Start installation
        _viewModel.Progress = 0;
        // Status and Progress on the view model carry the visible progress for the whole loop.
        _viewModel.Status = "Installation started...";
        CancelInstallButton.IsEnabled = true;
        CancelInstallButton.Visibility = Visibility.Visible;
        // Creating the source marks the run as active for the action bar and for
        // CancelInstall_Click.
        _installationCancellation = new CancellationTokenSource();

        int installedCount = 0;
        int failedCount = 0;
        int skippedCount = selected.Count - toInstall.Count;
        int total = toInstall.Count;

        for (int i = 0; i < toInstall.Count; i++)
        {
            // Checked before each item, so a cancel made between items stops before the next
            // winget process is launched.
            if (_installationCancellation.IsCancellationRequested)
            {
                AddWarningLog("Installation cancelled by user.");
                break;
            }

            var sw = toInstall[i];
            _viewModel.Status = $"Installing {sw.Name}...";
            AddInfoLog($"Installing {sw.Name}...");
            // Integer progress before each item. With 3 items it reads 0, 33 and 66, and after
            // each item (i+1)*100/total gives 33, 66 and 100.
            _viewModel.Progress = (i * 100) / total;

            try
            {
                // A fixed 300 ms pause comes before each item.
                await Task.Delay(300);

                // An item without a valid package id counts as a failure and joins the retry list
                // without any process being started.
                if (sw.HasValidWingetPackageId)
                {
                    AddInfoLog($"Installing Winget package: {sw.WingetPackageId}");

                    var psi = new ProcessStartInfo
                    {
                        FileName = "winget.exe",
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true
                    };

                    // ArgumentList passes each value as its own argument, so the package id needs
                    // no quoting. --exact limits the match to that id, and the two accept flags
                    // answer the agreement prompts that a silent run cannot show.
                    psi.ArgumentList.Add("install");
                    psi.ArgumentList.Add("--id");
                    psi.ArgumentList.Add(sw.WingetPackageId);
                    psi.ArgumentList.Add("--exact");
                    psi.ArgumentList.Add("--silent");
                    psi.ArgumentList.Add("--accept-package-agreements");
                    psi.ArgumentList.Add("--accept-source-agreements");

                    using var process = Process.Start(psi) ?? throw new InvalidOperationException("Unable to start Winget.");
                    // Stored so that CancelInstall_Click can kill this process while the wait
                    // below is pending.
                    _activeProcess = process;

                    // The output handlers run on thread-pool threads. Standard output lines are
                    // logged as info, error lines as warnings, and empty lines are dropped.
                    process.OutputDataReceived += (s, args) =>
                    {
                        if (!string.IsNullOrEmpty(args.Data))
                            AddInfoLog(args.Data);
                    };

                    process.ErrorDataReceived += (s, args) =>
                    {
                        if (!string.IsNullOrEmpty(args.Data))
                            AddWarningLog(args.Data);
                    };

                    // Reading must start before the wait, or the redirected output would not reach
                    // the handlers while the process runs.
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                    // The token makes this wait throw OperationCanceledException when Cancel is
                    // pressed. CancelInstall_Click ends the process itself.
                    await process.WaitForExitAsync(_installationCancellation.Token);

                    // Exit code 0 counts as success and marks the item installed, so later runs
                    // skip it.
                    if (process.ExitCode == 0)
                    {
                        sw.IsInstalled = true;
                        installedCount++;
                        AddSuccessLog($"{sw.Name} installed successfully!");
                    }
                    else
                    {
                        failedCount++;
                        _failedInstallations.Add(sw);
                        AddErrorLog($"{sw.Name} installation failed (Exit code: {process.ExitCode})");
                    }
                }
                else
                {
                    failedCount++;
                    _failedInstallations.Add(sw);
                    AddErrorLog($"{sw.Name} has an invalid Winget package identifier and was not started.");
                }
            }
            catch (OperationCanceledException)
            {
                // A cancelled item is counted neither as installed nor as failed, and it is not
                // added to the retry list.
                AddWarningLog($"{sw.Name} cancelled.");
                break;
            }
            catch (Exception ex)
            {
                // Any other error, such as winget failing to start, counts as a failure for that
                // item, and the loop moves on.
                failedCount++;
                _failedInstallations.Add(sw);
                AddErrorLog($"{sw.Name} error: {ex.Message}");
            }

            // A break skips this update, so a cancelled run keeps the last progress value.
            _viewModel.Progress = ((i + 1) * 100) / total;
        }

        // Cancellation is read once here. The same value then drives the status text, which also
        // opens the summary, the log line and the summary title.
        var wasCancelled = _installationCancellation.IsCancellationRequested;
        var outcome = wasCancelled ? "Installation cancelled." : "Installation completed!";
        _viewModel.Status = outcome;
        if (!wasCancelled)
        {
            AddSuccessLog("Installation completed!");
        }
        AddInfoLog($"Installed: {installedCount}, Failed: {failedCount}, Skipped (already installed): {skippedCount}");
        AddInfoLog("=== Installation Finished ===");

        // Total is the whole original selection, so after a cancel the three counts can add up to
        // less. For example, 5 selected, 2 skipped and 1 installed before the cancel gives 1 + 0 +
        // 2 = 3 of 5.
        string message = $"{outcome}\n\n" +
                        $"Successfully installed: {installedCount}\n" +
                        $"Failed: {failedCount}\n" +
                        $"Skipped (already installed): {skippedCount}\n" +
                        $"Total: {selected.Count}";

        // The warning icon shows whenever any item failed, whether or not the run was cancelled.
        MessageBox.Show(message, wasCancelled ? "Installation Cancelled" : "Installation Summary", MessageBoxButton.OK, failedCount > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);

        if (failedCount > 0 && !_isLogsVisible)
        {
            // Checking the toggle raises ToggleLogs_Checked, which opens the panel and merges
            // persisted logs if that has not happened yet.
            ToggleLogsButton.IsChecked = true;
        }

        _activeProcess = null;
        _installationCancellation.Dispose();
        // Setting the field to null ends the run for the action bar, which the call at the end
        // hides again on other tabs.
        _installationCancellation = null;
        CancelInstallButton.IsEnabled = false;
        CancelInstallButton.Visibility = Visibility.Collapsed;
        // Retry shows only when this run left failures, and it keeps that state until the next run
        // ends.
        RetryFailedButton.Visibility = _failedInstallations.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        button.IsEnabled = true;
        UpdateInstallationActionBarVisibility();
    }

    private void RetryFailed_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when the last run had no failures.
        if (_failedInstallations.Count == 0) return;

        foreach (var software in _viewModel?.Softwares ?? Enumerable.Empty<Software>())
        {
            // The selection is replaced, not extended: only failed items that are still not
            // installed stay selected.
            software.IsSelected = _failedInstallations.Contains(software) && !software.IsInstalled;
        }

        _viewModel?.NotifySelectionChanged();
        AddInfoLog($"Retrying {_failedInstallations.Count} failed installation(s).");
        // Raising Click runs the Install_Click handler as a normal click, confirmations included.
        // That run clears _failedInstallations once it is past its checks.
        InstallButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
    }

    private void CancelInstall_Click(object sender, RoutedEventArgs e)
    {
        // Returns when no run is active or the run was already cancelled, so repeated clicks do
        // nothing.
        if (_installationCancellation == null || _installationCancellation.IsCancellationRequested)
        {
            return;
        }

        // Cancel runs before the kill, so the pending wait in Install_Click ends through
        // cancellation and that item is logged as cancelled.
        _installationCancellation.Cancel();

        try
        {
            if (_activeProcess is not null && !_activeProcess.HasExited)
            {
                // Killing the whole tree also ends any child processes that winget started.
                _activeProcess.Kill(entireProcessTree: true);
            }
        }
        catch (InvalidOperationException)
        {
            // The process ended between cancellation and kill.
        }

        AddWarningLog("Cancellation requested. The current process is stopping...");
    }

    private async void SaveList_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel == null) return;

        var saveDialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "Jalvalia list (*.json)|*.json",
            DefaultExt = ".json",
            FileName = "jalvalia-selection.json"
        };

        if (saveDialog.ShowDialog() != true) return;

        try
        {
            // Only the names are saved, as an indented JSON array of strings, so LoadList_Click
            // matches entries by name alone.
            var names = _viewModel.Softwares.Where(x => x.IsSelected).Select(x => x.Name).ToList();
            var path = saveDialog.FileName;
            var json = System.Text.Json.JsonSerializer.Serialize(names, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            await File.WriteAllTextAsync(path, json);
            AddSuccessLog($"Selection saved ({names.Count} software(s)).");
        }
        catch (Exception ex)
        {
            AddErrorLog("Unable to save selection: " + ex.Message);
        }
    }

    private async void LoadList_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel == null) return;

        var openDialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Jalvalia list (*.json)|*.json"
        };

        if (openDialog.ShowDialog() != true) return;

        try
        {
            var path = openDialog.FileName;
            await using var stream = File.OpenRead(path);
            // A file whose content is JSON null gives an empty list, which clears every selection
            // below.
            var names = await System.Text.Json.JsonSerializer.DeserializeAsync<List<string>>(stream) ?? new List<string>();
            // Names match regardless of case, and duplicate names in the file collapse into one.
            var requestedNames = names.ToHashSet(StringComparer.OrdinalIgnoreCase);

            foreach (var software in _viewModel.Softwares)
            {
                // The selection is replaced. Names not in the catalogue are ignored, and installed
                // items are never selected.
                software.IsSelected = requestedNames.Contains(software.Name) && !software.IsInstalled;
            }

            _viewModel.NotifySelectionChanged();
            // The count is of distinct requested names, not of the items actually selected.
            AddSuccessLog($"Selection loaded ({requestedNames.Count} requested software(s)).");
        }
        catch (Exception ex)
        {
            AddErrorLog("Unable to load selection: " + ex.Message);
        }
    }

    #endregion

    private async Task<bool> IsWingetAvailableAsync()
    {
        try
        {
            // Runs "winget --version". Exit code 0 means winget is available, and any start
            // failure, such as winget.exe not being found, returns false through the catch instead
            // of throwing.
            var psi = new ProcessStartInfo
            {
                FileName = "winget.exe",
                Arguments = "--version",
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true
            };

            using var process = Process.Start(psi);
            if (process is null)
            {
                return false;
            }

            await process.WaitForExitAsync();
            return process.ExitCode == 0;
        }
        catch
        {
            return false;
        }
    }

    private void InstallWinget()
    {
        try
        {
            // The Store address is handed to cmd's start command, which lets the shell open it
            // with the handler registered for that scheme.
            var psi = new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = "/c start ms-windows-store://pdp/?productid=9NBLGGH4NNS1",
                UseShellExecute = true,
                CreateNoWindow = true
            };
            Process.Start(psi);
            MessageBox.Show(
                "The Microsoft Store will open to install Winget.\n\nPlease click 'Install' and wait for the installation to complete.\nThen restart the application.",
                "Winget Installation",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // Only a failure to launch is reported here. Whether the Store install later succeeds
            // is not tracked, so the user restarts the application by hand.
            MessageBox.Show(
                $"Error installing Winget: {ex.Message}",
                "Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void Quit_Click(object sender, RoutedEventArgs e)
    {
        // Close runs the window's normal closing sequence rather than shutting the application
        // down directly.
        Close();
    }
}
