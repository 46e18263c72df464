/*
 * Shows the startup entries returned by StartupEntriesService in a grid with a search filter, and
 * lets the user disable an entry from its row's button. Each load replaces both the list and its
 * view, which drops any filter, so ApplyFilter has to run again after every reload, as Refresh and
 * Disable both do.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Garretia.Client.Models;
using Garretia.Client.Services;

namespace Garretia.Client
{
    public partial class StartupManagerWindow : Window
    {
        private readonly StartupEntriesService _service;
        private List<StartupEntry> _all = new();
        /// <summary>
        /// Starts out as an empty view and is replaced by LoadData in the constructor.
        /// </summary>
        private ListCollectionView _view = new(new List<StartupEntry>());

        public StartupManagerWindow()
        {
            InitializeComponent();
            _service = new StartupEntriesService();
            LoadData();

            // Subscribed after the first load, so the view already exists when filtering begins.
            SearchBox.TextChanged += (s, e) => ApplyFilter();
            // Apply dark title bar
            try { Garretia.Client.Services.DwmDarkModeService.TryApplyDarkMode(this, true); } catch { }
        }

        private void LoadData()
        {
            _all = _service.GetStartupEntries();
            // A new view carries no filter; callers re-run ApplyFilter after this.
            _view = new ListCollectionView(_all);
            StartupGrid.ItemsSource = _view;
        }

        private void ApplyFilter()
        {
            if (_view == null) return;
            // Trims and lower-cases the search text. For example, "  Update " becomes "update" and
            // matches a Name such as "MyUpdater". Empty or whitespace text removes the filter.
            var needle = (SearchBox.Text ?? string.Empty).Trim().ToLowerInvariant();
            if (string.IsNullOrEmpty(needle))
            {
                _view.Filter = null;
                return;
            }
            _view.Filter = o =>
            {
                if (o is StartupEntry e)
                {
                    // Case-insensitive substring match on name, command, or the text form of
                    // Location.
                    return e.Name.ToLowerInvariant().Contains(needle)
                        || e.Command.ToLowerInvariant().Contains(needle)
                        || e.Location.ToString().ToLowerInvariant().Contains(needle);
                }
                return false;
            };
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            LoadData();
            ApplyFilter();
        }

        private void Disable_Click(object sender, RoutedEventArgs e)
        {
            // The entry comes from the clicked button's DataContext, meaning its grid row; any
            // other sender is ignored.
            if (sender is Button btn && btn.DataContext is StartupEntry entry)
            {
                if (!entry.CanDisable)
                {
                    MessageBox.Show("This entry cannot be disabled from here (requires admin or is shared).", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                var ok = _service.DisableEntry(entry);
                if (!ok)
                {
                    MessageBox.Show("Failed to disable entry.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                // Refresh to reflect status change
                LoadData();
                // Re-attaches the current search filter to the freshly built view.
                ApplyFilter();
            }
        }

    private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
