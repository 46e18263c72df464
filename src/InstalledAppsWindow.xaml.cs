/*
 * A window that lists installed applications and matches them against server data using a per-app
 * client hash held in InstalledAppsMetadataStore. LoadApps fills _allApps from
 * InstalledAppsService and shows it through a sorted collection view. The search box filters that
 * view, and export reads from it. CheckUpdatesAsync sends each app's name, stored app id and hash
 * to GarretiaApiService. It writes matching server rows into both the metadata store and the row
 * objects, then re-sorts. The Update and View buttons open the URL stored on a row, preferring the
 * main window's web view.
 */
using System;
using Garretia.Client.Models;
using Garretia.Client.Services;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.IO;
using System.Threading.Tasks;

namespace Garretia.Client
{
    public partial class InstalledAppsWindow : Window
    {
        /// <summary>
        /// The full unfiltered list; LoadApps replaces it, and the status texts report counts
        /// against it.
        /// </summary>
        private List<InstalledApp> _allApps = new();
        private readonly InstalledAppsService _appsService;
        private readonly InstalledAppsMetadataStore _metaStore;
        private readonly GarretiaApiService _apiService;
        /// <summary>
        /// Starts as a view over an empty list, so the handlers have a view before LoadApps runs;
        /// if loading fails, this empty view stays bound.
        /// </summary>
        private ICollectionView _appsView = CollectionViewSource.GetDefaultView(new List<InstalledApp>());

        public InstalledAppsWindow()
        {
            InitializeComponent();

            _appsService = new InstalledAppsService();
            _metaStore = new InstalledAppsMetadataStore();
            _apiService = new GarretiaApiService(null);

            LoadApps();
            // Any failure to apply dark mode is ignored, so the window still opens.
            try { Garretia.Client.Services.DwmDarkModeService.TryApplyDarkMode(this, true); } catch { }
        }

        private void LoadApps()
        {
            try
            {
                StatusText.Text = "Loading installed applications...";
                _allApps = _appsService.GetInstalledApps();
                // Sorting, the search filter and the export all act on this view, so a reload
                // drops any filter set on the previous one.
                _appsView = CollectionViewSource.GetDefaultView(_allApps);
                AppsDataGrid.ItemsSource = _appsView;
                // Sort: entries with update first (ShowUpdate desc), then HasUrl desc, then name asc
                try {
                    // Property names are matched against InstalledApp by string; any failure while
                    // adding them is ignored, leaving the list unsorted.
                    _appsView.SortDescriptions.Clear();
                    _appsView.SortDescriptions.Add(new SortDescription("ShowUpdate", ListSortDirection.Descending));
                    _appsView.SortDescriptions.Add(new SortDescription("HasUrl", ListSortDirection.Descending));
                    _appsView.SortDescriptions.Add(new SortDescription("DisplayName", ListSortDirection.Ascending));
                } catch { }
                StatusText.Text = $"Loaded {_allApps.Count} applications";
            }
            catch (Exception ex)
            {
                StatusText.Text = "Error loading applications";
                MessageBox.Show($"Failed to load installed applications: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Does nothing to the rows unless the server returns data; any exception ends in a status
        /// message and an error box.
        /// </summary>
        public async Task CheckUpdatesAsync(string? apiBaseUrl)
        {
            try
            {
                StatusText.Text = "Checking for updates...";
                // Each query item carries the display name, the stored app id and the ClientHash
                // of the entry GetOrCreateFor returns for that registry key, name and version.
                var list = _allApps
                    .Select(a => new GarretiaApiService.QueryItem(
                        a.DisplayName,
                        _metaStore.GetAppId(a.RegistryKeyName),
                        _metaStore.GetOrCreateFor(a.RegistryKeyName, a.DisplayName, a.DisplayVersion).ClientHash))
                    .ToList();

                // The language is read through a new ConfigurationService on every check.
                var language = new ConfigurationService().Configuration.Language;
                var payload = await _apiService.SearchAsync(list, apiBaseUrl, language);

                // A null payload or null data stops here, before the store or any row is touched,
                // and reports the service's last HTTP status.
                if (payload?.data == null)
                {
                    StatusText.Text = $"No data returned (HTTP {_apiService.LastStatusCode}).";
                    return;
                }

                // Rows without a clientHash are dropped because the hash is the only key that
                // links a server row back to a local app. The same subkey name in two hives sends
                // the same hash twice, so the first row for each hash is kept.
                var byHash = payload.data
                    .Where(r => !string.IsNullOrWhiteSpace(r.clientHash))
                    .GroupBy(r => r.clientHash!)
                    .ToDictionary(g => g.Key, g => g.First());

                // Apply per-item
                int updated = 0;
                // Counts matched apps whose server row has a url, an appID or a version; updated
                // counts every match but is not shown.
                int withUpdates = 0;
                foreach (var app in _allApps)
                {
                    // Looks the hash up the same way the query built it, so the key sent to the
                    // server is the key matched here.
                    var hash = _metaStore.GetClientHash(app.RegistryKeyName) ?? _metaStore.GetOrCreateFor(app.RegistryKeyName, app.DisplayName, app.DisplayVersion).ClientHash;
                    // Apps whose hash has no server row keep whatever values they had from earlier
                    // checks.
                    if (hash != null && byHash.TryGetValue(hash, out var info))
                    {
                        var hasUpdateInfo = (!string.IsNullOrWhiteSpace(info.url) || info.appID.HasValue || !string.IsNullOrWhiteSpace(info.version));
                        // Update store
                        _metaStore.Upsert(app.RegistryKeyName, m =>
                        {
                            // Every field is overwritten, so a null from the server clears a
                            // previously stored url, version or id.
                            m.ClientHash = hash;
                            m.GarretiaAppId = info.appID;
                            m.LastKnownServerVersion = info.version;
                            m.LastKnownUrl = info.url;
                            m.LastKnownName = info.appName;
                            m.LastCheckedUtc = DateTime.UtcNow;
                        });
                        // Reflect on UI item
                        app.ClientHash = hash;
                        app.GarretiaAppId = info.appID;
                        // Rows get empty strings where the server sent nulls, while the store
                        // keeps the nulls.
                        app.LastKnownServerVersion = info.version ?? string.Empty;
                        app.LastKnownUrl = info.url ?? string.Empty;
                        if (hasUpdateInfo) withUpdates++;
                        updated++;
                    }
                }

                // re-sort view so rows with update appear first
                _appsView.SortDescriptions.Clear();
                // Changing row properties does not re-sort the view by itself, so the order is set
                // again and Refresh re-applies it.
                _appsView.SortDescriptions.Add(new SortDescription("ShowUpdate", ListSortDirection.Descending));
                _appsView.SortDescriptions.Add(new SortDescription("HasUrl", ListSortDirection.Descending));
                _appsView.SortDescriptions.Add(new SortDescription("DisplayName", ListSortDirection.Ascending));
                _appsView.Refresh();
                // Reports apps with update data, not all matches: 40 apps with 12 matches, 5 of
                // them with data, shows "5 of 40".
                StatusText.Text = $"Updated metadata for {withUpdates} of {_allApps.Count} apps";
            }
            catch (Exception ex)
            {
                StatusText.Text = "Error during update";
                MessageBox.Show($"Failed to check updates: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// True only for absolute http or https URIs; null, a relative path or any other scheme
        /// returns false.
        /// </summary>
        private static bool IsWebUrl(string? url) =>
            Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
            (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

        private void Update_Click(object sender, RoutedEventArgs e)
        {
            // The button's DataContext is the grid row it sits on.
            if (sender is Button btn && btn.DataContext is InstalledApp app)
            {
                // A row without a web URL makes the click do nothing.
                if (IsWebUrl(app.LastKnownUrl))
                {
                    try
                    {
                        var main = Application.Current.MainWindow as MainWindow;
                        // If the main window's web view is initialized, the page opens there and
                        // this window closes; otherwise the shell opens it with the default
                        // handler.
                        if (main?.webView?.CoreWebView2 != null)
                        {
                            main.webView.CoreWebView2.Navigate(app.LastKnownUrl);
                            main.Activate();
                            this.Close();
                        }
                        else
                        {
                            Process.Start(new ProcessStartInfo(app.LastKnownUrl!) { UseShellExecute = true });
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Failed to open URL: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Behaves exactly like Update_Click.
        /// </summary>
        private void View_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is InstalledApp app)
            {
                if (IsWebUrl(app.LastKnownUrl))
                {
                    try
                    {
                        var main = Application.Current.MainWindow as MainWindow;
                        if (main?.webView?.CoreWebView2 != null)
                        {
                            main.webView.CoreWebView2.Navigate(app.LastKnownUrl);
                            main.Activate();
                            this.Close();
                        }
                        else
                        {
                            Process.Start(new ProcessStartInfo(app.LastKnownUrl!) { UseShellExecute = true });
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Failed to open URL: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_appsView == null) return;

            // Both sides are lowercased, making the match case-insensitive: "OFF" matches "Office
            // Tools".
            var searchText = SearchBox.Text.ToLower();
            if (string.IsNullOrWhiteSpace(searchText))
            {
                // Empty or all-whitespace text removes the filter and shows every row.
                _appsView.Filter = null;
            }
            else
            {
                _appsView.Filter = obj =>
                {
                    if (obj is InstalledApp app)
                    {
                        // ProductName, ProductCode and RegistryKeyName are treated as empty when
                        // null; a row matches if any of the six fields contains the text.
                        return app.DisplayName.ToLower().Contains(searchText) ||
                               app.Publisher.ToLower().Contains(searchText) ||
                               app.DisplayVersion.ToLower().Contains(searchText) ||
                               (app.ProductName ?? string.Empty).ToLower().Contains(searchText) ||
                               (app.ProductCode ?? string.Empty).ToLower().Contains(searchText) ||
                               (app.RegistryKeyName ?? string.Empty).ToLower().Contains(searchText);
                    }
                    // Items that are not InstalledApp are hidden.
                    return false;
                };
            }

            // Counts by enumerating the view, so only rows passing the filter are counted.
            var filteredCount = _appsView.Cast<object>().Count();
            StatusText.Text = $"Showing {filteredCount} of {_allApps.Count} applications";
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the text first runs SearchBox_TextChanged on the old view; LoadApps then
            // builds a new, unfiltered one.
            SearchBox.Text = string.Empty;
            LoadApps();
        }

        private void OpenAppsSettings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The ms-settings URI is handed to the shell, which opens the Windows apps
                // settings page.
                Process.Start(new ProcessStartInfo("ms-settings:appsfeatures") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to open Apps & features: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void ExportToClipboard_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_appsView == null)
                {
                    MessageBox.Show("No data to export.", "Export", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                // Takes only rows currently visible, in their sorted order, one "name,version"
                // line each.
                var lines = _appsView.Cast<object>()
                    .OfType<InstalledApp>()
                    .Select(app => (app.DisplayName ?? string.Empty) + "," + (app.DisplayVersion ?? string.Empty))
                    .ToList();

                // A filter that hides every row gives the same message as having no data.
                if (lines.Count == 0)
                {
                    MessageBox.Show("No data to export.", "Export", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Copy directly to clipboard (no extra header)
                Clipboard.SetText(string.Join(Environment.NewLine, lines));
                // The count matches the lines copied, with no header line.
                StatusText.Text = $"Copied {lines.Count} lines to clipboard";
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to copy to clipboard: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
