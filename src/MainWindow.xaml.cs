using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Garretia.Client.Services;
using Microsoft.Web.WebView2.Core;

namespace Garretia.Client;

/// <summary>
/// The product site in WebView2, the menu that opens the tool windows, and the tray icon.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// A Windows Forms icon inside a WPF window; nothing ties it to the window's lifetime, so
    /// Window_Closed hides and disposes it.
    /// </summary>
    private readonly System.Windows.Forms.NotifyIcon _trayIcon;
    /// <summary>
    /// The state to come back to from the tray, and the one whose maximized flag is stored on
    /// close, since a window closed from the tray is still minimized.
    /// </summary>
    private WindowState _shownState;

    public MainWindow()
    {
        InitializeComponent();
        // When the first-run wizard ran, it was the first window made and WPF took it as the main
        // window; the tool windows find the WebView2 through Application.MainWindow.
        Application.Current.MainWindow = this;

        var config = new ConfigurationService().Configuration;
        Width = config.WindowWidth;
        Height = config.WindowHeight;
        if (config.WindowMaximized)
            WindowState = WindowState.Maximized;
        // Taken after the stored maximized flag is applied, so a first trip to the tray comes back
        // maximized.
        _shownState = WindowState;

        // Every MenuItem at any depth must carry its text key in Tag; items that are not
        // MenuItems, such as separators, are skipped along with anything under them.
        LocalizeMenu(MainMenu);
        var loc = LocalizationService.Instance;
        _trayIcon = new System.Windows.Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            Text = Title,
            Visible = true,
            ContextMenuStrip = new System.Windows.Forms.ContextMenuStrip()
        };
        // The texts are read once here, so the tray menu keeps the language it was built in.
        _trayIcon.ContextMenuStrip.Items.Add(loc.GetString("Tray.Open"), null, (s, e) => ShowFromTray());
        // Exit goes through Close, so Window_Closing still stores the maximized flag and
        // Window_Closed still removes the icon.
        _trayIcon.ContextMenuStrip.Items.Add(loc.GetString("Tray.Exit"), null, (s, e) => Close());
        _trayIcon.DoubleClick += (s, e) => ShowFromTray();

        // A theme change asks for a restart, so the theme is read once here.
        try { DwmDarkModeService.TryApplyDarkMode(this, config.Theme != "light"); } catch { }
        // Not awaited; InitializeWebViewAsync catches its own failures, so no exception is lost by
        // discarding the task.
        _ = InitializeWebViewAsync(config.StartupUrl, config.Theme);
    }

    private static void LocalizeMenu(ItemsControl parent)
    {
        foreach (var item in parent.Items.OfType<MenuItem>())
        {
            item.Header = LocalizationService.Instance.GetString((string)item.Tag);
            LocalizeMenu(item);
        }
    }

    private async Task InitializeWebViewAsync(string startupUrl, string theme)
    {
        try
        {
            // CoreWebView2 is null until this completes, so the profile, handler and navigation
            // must all come after it.
            await webView.EnsureCoreWebView2Async();
            // Only "light" and "dark" force a scheme; any other stored value follows the system.
            webView.CoreWebView2.Profile.PreferredColorScheme = theme switch
            {
                "light" => CoreWebView2PreferredColorScheme.Light,
                "dark" => CoreWebView2PreferredColorScheme.Dark,
                _ => CoreWebView2PreferredColorScheme.Auto
            };
            // Subscribed before Navigate, so downloads from the first page are caught too.
            webView.CoreWebView2.DownloadStarting += CoreWebView2_DownloadStarting;
            webView.CoreWebView2.Navigate(startupUrl);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Failed to start WebView2: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void CoreWebView2_DownloadStarting(object? sender, CoreWebView2DownloadStartingEventArgs e)
    {
        // Read at each download, since Settings saves these without a restart.
        var config = new ConfigurationService().Configuration;
        // The download is redirected only when the dialog is off and a folder is set; otherwise
        // WebView2 handles it as usual.
        if (!config.ShowDownloadDialog && !string.IsNullOrWhiteSpace(config.DefaultDownloadPath))
        {
            e.Handled = true;
            try
            {
                Directory.CreateDirectory(config.DefaultDownloadPath);
                // Keeps the name WebView2 proposed and swaps the folder, e.g. C:\Temp\setup.exe
                // with D:\Files set becomes D:\Files\setup.exe.
                e.ResultFilePath = Path.Combine(config.DefaultDownloadPath, Path.GetFileName(e.ResultFilePath));
            }
            catch { /* the download keeps WebView2's own folder */ }
        }

        var download = e.DownloadOperation;
        // Only completed downloads are logged; ResultFilePath is read at completion, so the entry
        // holds the final path.
        download.StateChanged += (s, _) =>
        {
            if (download.State == CoreWebView2DownloadState.Completed)
                new ActivityLogService().Log("Download", Path.GetFileName(download.ResultFilePath), download.ResultFilePath);
        };
    }

    private void Window_StateChanged(object? sender, EventArgs e)
    {
        // Every non-minimized state is recorded, so a restore from the tray returns to normal or
        // maximized as last shown.
        if (WindowState != WindowState.Minimized)
        {
            _shownState = WindowState;
        }
        else if (new ConfigurationService().Configuration.MinimizeToTray)
        {
            // The setting is read at each minimize, so a change in Settings applies at once.
            Hide();
        }
    }

    private void ShowFromTray()
    {
        Show();
        // A /startup launch hid the window from the taskbar too.
        ShowInTaskbar = true;
        // Show alone would leave the window minimized.
        WindowState = _shownState;
        Activate();
    }

    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // A failed save is swallowed so the window still closes.
        try { new ConfigurationService().UpdateConfiguration(c => c.WindowMaximized = _shownState == WindowState.Maximized); } catch { }
    }

    private void Window_Closed(object? sender, EventArgs e)
    {
        _trayIcon.Visible = false;
        _trayIcon.Dispose();
    }

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        // The only tool window opened modally.
        new SettingsWindow { Owner = this }.ShowDialog();
    }

    private void Exit_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// From this item the check runs only when automatic checks are on; Check for updates always
    /// runs it.
    /// </summary>
    private void InstalledApps_Click(object sender, RoutedEventArgs e) =>
        _ = OpenInstalledAppsAsync(new ConfigurationService().Configuration.AutoUpdateCheck);

    private void CheckUpdates_Click(object sender, RoutedEventArgs e) => _ = OpenInstalledAppsAsync(true);

    private async Task OpenInstalledAppsAsync(bool checkUpdates)
    {
        var window = new InstalledAppsWindow { Owner = this };
        // Shown before the check, so the list appears while the check runs.
        window.Show();
        if (!checkUpdates)
            return;
        // CheckUpdatesAsync reports its own failures in the window.
        await window.CheckUpdatesAsync(new ConfigurationService().Configuration.ApiBaseUrl);
        // Stored only after a check has run; opening the window without one leaves the time
        // unchanged.
        try { new ConfigurationService().UpdateConfiguration(c => c.LastUpdateCheck = DateTime.Now); } catch { }
    }

    private void ActivityHistory_Click(object sender, RoutedEventArgs e) => new InstallHistoryWindow { Owner = this }.Show();

    private void StartupManager_Click(object sender, RoutedEventArgs e) => new StartupManagerWindow { Owner = this }.Show();

    private void DriverUtilities_Click(object sender, RoutedEventArgs e) => new DriverUtilitiesWindow { Owner = this }.Show();

    private void SystemInfo_Click(object sender, RoutedEventArgs e) => new SystemInfoWindow { Owner = this }.Show();

    private void ApiDiagnostics_Click(object sender, RoutedEventArgs e)
    {
        var window = new ApiDiagnosticsWindow { Owner = this };
        // The window gets the last exchange as it stands now and does not follow later calls.
        window.SetContent(GarretiaApiService.LastExchange);
        window.Show();
    }

    private void About_Click(object sender, RoutedEventArgs e) => new AboutWindow { Owner = this }.Show();
}
