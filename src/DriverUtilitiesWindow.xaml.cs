/*
 * Lets the user search Windows Update for driver updates that are not yet installed and list them
 * in a grid, and export the installed drivers to a Downloads folder with DISM. Each button handler
 * runs its slow work on a thread-pool task through Task.Run and updates the status text only after
 * the await. Any exception that reaches a handler is shown in a message box. ScanDrivers uses the
 * Windows Update Agent COM API through late binding, and SafeDyn turns a failed property read into
 * null so that one unreadable update does not stop the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Threading.Tasks;
using Garretia.Client.Services;


namespace Garretia.Client
{

    /// <summary>
    /// Lógica de interacción para DriverUtilitiesWindow.xaml
    /// </summary>
    public partial class DriverUtilitiesWindow : Window
    {
        public DriverUtilitiesWindow()
        {
            InitializeComponent();
            // Dark mode only changes the look, so any exception it throws is swallowed and the
            // window still opens.
            try { DwmDarkModeService.TryApplyDarkMode(this, true); } catch { }
        }

        private async void Scan_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                StatusText.Text = "Scanning for driver updates...";
                // Clearing the source first keeps rows from the previous scan from showing while
                // the new search runs.
                DriversGrid.ItemsSource = null;
                // Ejecutar la búsqueda en segundo plano con Task.Run
                var updates = await Task.Run(() => ScanDrivers());
                // After the await, execution is back on the UI thread, so the grid and the status
                // text can be set directly.
                DriversGrid.ItemsSource = updates;
                // For example, three results give "Found 3 potential driver updates."
                StatusText.Text = updates.Count == 0 ? "No driver updates found." : $"Found {updates.Count} potential driver updates.";
            }
            catch (Exception ex)
            {
                StatusText.Text = "Scan failed.";
                MessageBox.Show($"Failed to scan drivers: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private List<DriverUpdateItem> ScanDrivers()
        {
            List<DriverUpdateItem> result = new List<DriverUpdateItem>();
            try
            {
                Type? sessionType = Type.GetTypeFromProgID("Microsoft.Update.Session");
                // A null type means the COM class is not registered; the empty list makes the
                // caller report that no updates were found.
                if (sessionType == null)
                {
                    return result;
                }

                dynamic session = Activator.CreateInstance(sessionType)!;
                if (session == null)
                {
                    return result;
                }

                dynamic searcher = session.CreateUpdateSearcher();
                // The criteria match only driver updates that are not installed; the search can
                // block for a long time, which is why it runs off the UI thread.
                dynamic searchResult = searcher.Search("IsInstalled=0 and Type='Driver'");

                dynamic updates = searchResult.Updates;
                int count = (int)updates.Count;

                for (int i = 0; i < count; i++)
                {
                    dynamic update = updates[i];
                    string? title = SafeDyn(() => (string)update.Title) ?? string.Empty;

                    List<string> categories = new List<string>();
                    int catCount = 0;
                    // If the category collection cannot be read, the update is still listed with
                    // an empty category.
                    try { catCount = (int)update.Categories.Count; } catch { catCount = 0; }

                    for (int catIndex = 0; catIndex < catCount; catIndex++)
                    {
                        try
                        {
                            // An unreadable category name is skipped and the rest are joined, so
                            // the names A and B become "A, B".
                            categories.Add((string)update.Categories[catIndex].Name);
                        }
                        catch { }
                    }

                    // A failed read or a null severity both end up as an empty string.
                    string? severity = SafeDyn(() => (string)update.MsrcSeverity) ?? string.Empty;

                    result.Add(new DriverUpdateItem
                    {
                        Title = title,
                        Category = string.Join(", ", categories),
                        Severity = severity
                    });
                }
            }
            catch
            {
                // Rethrown so Scan_Click reports a failed scan rather than "No driver updates found".
                throw;
            }

            return result;
        }

        /// <summary>
        /// Runs the getter and returns null on any exception; each per-property COM read above goes
        /// through here.
        /// </summary>
        private static string? SafeDyn(Func<string?> getter)
        {
            try { return getter(); } catch { return null; }
        }

        private async void Export_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                StatusText.Text = "Exporting drivers...";
                string userProfilePath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                // The result is the profile folder plus Downloads\DriversBackup.
                string target = System.IO.Path.Combine(userProfilePath, "Downloads", "DriversBackup");
                await Task.Run(() =>
                {
                    // CreateDirectory does nothing if the folder already exists, so repeated
                    // exports write into the same folder.
                    System.IO.Directory.CreateDirectory(target);

                    System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "dism.exe",
                        Arguments = "/online /export-driver /destination:\"" + target + "\"",
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true
                    };

                    using (System.Diagnostics.Process? proc = System.Diagnostics.Process.Start(psi))
                    {
                        // Both streams are drained before the wait, so a long output cannot stall
                        // it; a non-zero exit code (DISM needs admin) becomes the failure below.
                        var errorTask = proc?.StandardError.ReadToEndAsync();
                        var output = proc?.StandardOutput.ReadToEnd();
                        proc?.WaitForExit();
                        if (proc != null && proc.ExitCode != 0)
                            throw new InvalidOperationException($"DISM exited with code {proc.ExitCode}. {output} {errorTask?.Result}".Trim());
                    }
                });
                // This line is reached only if the background task finished without throwing.
                StatusText.Text = "Exported to " + target;
            }
            catch (Exception ex)
            {
                StatusText.Text = "Export failed.";
                MessageBox.Show($"Failed to export drivers: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
