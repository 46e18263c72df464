using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Garretia.Client
{
    public partial class InstallHistoryWindow : Window
    {
        private readonly string _logPath;
        public InstallHistoryWindow()
        {
            InitializeComponent();
            var baseDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GarretiaClient");
            // The folder is created up front so _logPath always points into an existing directory.
            System.IO.Directory.CreateDirectory(baseDir);
            _logPath = System.IO.Path.Combine(baseDir, "activity_log.jsonl");
            LoadRecentHistory();
        }
        private void LoadRecentHistory()
        {
            try
            {
                // If the log file does not exist, the grid keeps no ItemsSource instead of getting
                // an empty list.
                if (System.IO.File.Exists(_logPath))
                {
                    var lines = System.IO.File.ReadAllLines(_logPath);
                    var items = new List<Garretia.Client.Models.ActivityLogEntry>();
                    // The log is read in reverse so the newest entries come first. A line that
                    // does not parse is skipped on its own and does not hide the rest.
                    foreach (var line in lines.Reverse())
                    {
                        try
                        {
                            var entry = System.Text.Json.JsonSerializer.Deserialize<Garretia.Client.Models.ActivityLogEntry>(line, new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                            if (entry != null) items.Add(entry);
                        }
                        catch { }
                    }
                    HistoryGrid.ItemsSource = items;
                }
            }
            catch { StatusText.Text = "Could not read log."; }
        }

        private void ClearLog_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var log = new Garretia.Client.Services.ActivityLogService();
                log.Clear();
                // The grid is emptied directly rather than reloaded, so it shows empty whatever
                // Clear left on disk.
                HistoryGrid.ItemsSource = Array.Empty<Garretia.Client.Models.ActivityLogEntry>();
                StatusText.Text = "Log cleared.";
            }
            catch { StatusText.Text = "Could not clear log."; }
        }
        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
