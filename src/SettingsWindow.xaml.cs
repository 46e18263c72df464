/*
 * Presents a settings dialog that edits a private copy of the configuration taken from a new
 * ConfigurationService, and writes it back only on Save. The constructor copies the service's
 * configuration, LoadSettings fills the controls from that copy, and the change handlers write
 * each control's value back into the copy as the user edits. Save checks width and height, copies
 * every field into the service through UpdateConfiguration, and then offers a restart if the
 * language or theme differs from the loaded values. Language is applied live on selection, so
 * Cancel puts the loaded language back before closing.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Garretia.Client.Models;
using Garretia.Client.Services;

namespace Garretia.Client
{
    /// <summary>
    /// Settings and preferences window for GarretiaClient
    /// </summary>
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Created per window; Save writes through this instance, and _originalConfig is taken from
        /// its Configuration.
        /// </summary>
        private readonly ConfigurationService _configService;
        /// <summary>
        /// Holds the values as loaded. Language selection and Save compare against it, and Cancel
        /// restores its language. Reset never replaces it.
        /// </summary>
        private AppConfiguration _originalConfig;
        /// <summary>
        /// Working copy that the handlers edit and Save copies out; Reset swaps it for a fresh
        /// AppConfiguration.
        /// </summary>
        private AppConfiguration _currentConfig;
        /// <summary>
        /// True only while the selected language code differs from the loaded one; Save asks for a
        /// language restart only when it is set.
        /// </summary>
        private bool _languageChanged = false;

        public SettingsWindow()
        {
            InitializeComponent();
            
            _configService = new ConfigurationService();
            // This is the service's own object, not a copy, which is why the separate working copy
            // below is built.
            _originalConfig = _configService.Configuration;
            // Field-by-field copy, so edits made in the dialog stay out of the service's
            // configuration until Save.
            _currentConfig = new AppConfiguration
            {
                Language = _originalConfig.Language,
                StartupUrl = _originalConfig.StartupUrl,
                WindowWidth = _originalConfig.WindowWidth,
                WindowHeight = _originalConfig.WindowHeight,
                WindowMaximized = _originalConfig.WindowMaximized,
                Theme = _originalConfig.Theme,
                AutoUpdateCheck = _originalConfig.AutoUpdateCheck,
                LastUpdateCheck = _originalConfig.LastUpdateCheck,
                MinimizeToTray = _originalConfig.MinimizeToTray,
                RunAtStartup = _originalConfig.RunAtStartup,
                ShowDownloadDialog = _originalConfig.ShowDownloadDialog,
                DefaultDownloadPath = _originalConfig.DefaultDownloadPath,
                FirstRunCompleted = _originalConfig.FirstRunCompleted
            };

            // Must run after the copy is built, since every control is filled from _currentConfig.
            LoadSettings();

            // Apply dark title bar
            try { DwmDarkModeService.TryApplyDarkMode(this, true); } catch { }
        }

        /// <summary>
        /// Load current settings into UI controls
        /// </summary>
        private void LoadSettings()
        {
            // Load languages
            var languages = LanguageService.GetAvailableLanguages();
            // The combo box lists Language objects, so selection and lookup below work on those
            // objects rather than on codes.
            LanguageComboBox.ItemsSource = languages;
            
            // If the stored code matches no available language, nothing is selected and the URL
            // text is left as it was.
            var currentLanguage = LanguageService.GetLanguageByCode(_currentConfig.Language);
            if (currentLanguage != null)
            {
                LanguageComboBox.SelectedItem = currentLanguage;
            }

            // Load window settings
            RunAtStartupCheckBox.IsChecked = _currentConfig.RunAtStartup;
            MinimizeToTrayCheckBox.IsChecked = _currentConfig.MinimizeToTray;
            // Sizes are shown as plain text; they are parsed and range-checked only when Save is
            // clicked.
            WidthTextBox.Text = _currentConfig.WindowWidth.ToString();
            HeightTextBox.Text = _currentConfig.WindowHeight.ToString();

            // Load download settings
            ShowDownloadDialogCheckBox.IsChecked = _currentConfig.ShowDownloadDialog;
            DownloadPathTextBox.Text = _currentConfig.DefaultDownloadPath;

            // Load advanced settings
            AutoUpdateCheckBox.IsChecked = _currentConfig.AutoUpdateCheck;
            // Theme entries are matched by their Tag text against the stored theme string; if none
            // matches, the previous selection stays.
            foreach (ComboBoxItem item in ThemeComboBox.Items)
            {
                if (item.Tag?.ToString() == _currentConfig.Theme)
                {
                    ThemeComboBox.SelectedItem = item;
                    break;
                }
            }

            // Update current URL display
            UpdateCurrentUrlDisplay();
        }

        /// <summary>
        /// Update the current URL display based on selected language
        /// </summary>
        private void UpdateCurrentUrlDisplay()
        {
            // When nothing, or something other than a Language, is selected, the shown URL is left
            // unchanged.
            if (LanguageComboBox.SelectedItem is Language selectedLanguage)
            {
                CurrentUrlText.Text = selectedLanguage.WindowsUrl;
            }
        }

        /// <summary>
        /// Handle language selection change
        /// </summary>
        private void LanguageComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (LanguageComboBox.SelectedItem is Language selectedLanguage)
            {
                // Choosing a language sets both the language code and the startup URL, taking the
                // URL from that language's WindowsUrl.
                _currentConfig.Language = selectedLanguage.Code;
                _currentConfig.StartupUrl = selectedLanguage.WindowsUrl;
                // Apply language immediately so UI updates dynamically
                try { LocalizationService.Instance.SetLanguage(selectedLanguage.Code); } catch { }
                
                // Check if language actually changed; choosing the original again clears the flag.
                _languageChanged = _originalConfig.Language != selectedLanguage.Code;
                
                // Refreshes the URL text after the selection so it always shows the chosen
                // language's address.
                UpdateCurrentUrlDisplay();
            }
        }

        /// <summary>
        /// Handle run at startup checkbox change
        /// </summary>
        private void RunAtStartupCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            // An indeterminate (null) state counts as unchecked here, whereas the auto-update and
            // download-dialog handlers treat null as checked.
            _currentConfig.RunAtStartup = RunAtStartupCheckBox.IsChecked ?? false;
        }

        /// <summary>
        /// Handle minimize to tray checkbox change
        /// </summary>
        private void MinimizeToTrayCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            _currentConfig.MinimizeToTray = MinimizeToTrayCheckBox.IsChecked ?? false;
        }

        /// <summary>
        /// Handle auto update checkbox change
        /// </summary>
        private void AutoUpdateCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            _currentConfig.AutoUpdateCheck = AutoUpdateCheckBox.IsChecked ?? true;
        }

        /// <summary>
        /// Handle theme change
        /// </summary>
        private void ThemeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ThemeComboBox.SelectedItem is ComboBoxItem selectedItem)
            {
                // A selected item without a Tag stores "dark".
                _currentConfig.Theme = selectedItem.Tag?.ToString() ?? "dark";
            }
        }

        /// <summary>
        /// Handle show download dialog checkbox change
        /// </summary>
        private void ShowDownloadDialogCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            _currentConfig.ShowDownloadDialog = ShowDownloadDialogCheckBox.IsChecked ?? true;
        }

        /// <summary>
        /// Handle download path text change
        /// </summary>
        private void DownloadPathTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The typed text is stored as-is; nothing checks that the folder exists.
            _currentConfig.DefaultDownloadPath = DownloadPathTextBox.Text;
        }

        /// <summary>
        /// Handle browse download path button click
        /// </summary>
        private void BrowseDownloadPath_Click(object sender, RoutedEventArgs e)
        {
            // Uses the Windows Forms folder picker from this WPF window.
            var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "Select default download folder",
                ShowNewFolderButton = true
            };

            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                DownloadPathTextBox.Text = dialog.SelectedPath;
                // Also assigned directly, so the working copy holds the chosen path whether or not
                // the text-change handler runs.
                _currentConfig.DefaultDownloadPath = dialog.SelectedPath;
            }
        }

        /// <summary>
        /// Handle reset to defaults button click
        /// </summary>
        private void ResetToDefaults_Click(object sender, RoutedEventArgs e)
        {
            var localization = LocalizationService.Instance;
            var result = MessageBox.Show(
                localization.GetString("Settings.Reset.Confirm.Text"),
                localization.GetString("Settings.Reset.Confirm.Title"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                // A new AppConfiguration supplies default values. Nothing is saved yet and
                // _originalConfig is untouched, so Cancel still discards the reset.
                _currentConfig = new AppConfiguration();
                _currentConfig.FirstRunCompleted = false; // Reset this so user can configure everything again
                // Cleared along with the copy; only a later language selection sets it again.
                _languageChanged = false;
                // Refills every control from the default values.
                LoadSettings();
            }
        }

        /// <summary>
        /// Handle cancel button click
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // The language was applied on selection, so the saved one is put back.
            try { LocalizationService.Instance.SetLanguage(_originalConfig.Language); } catch { }
            // Closes without setting DialogResult, so a caller using ShowDialog does not get true.
            Close();
        }

        /// <summary>
        /// Handle save button click
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Any exception from here on, including one from UpdateConfiguration, is shown as an
            // error and the window stays open.
            try
            {
                var localization = LocalizationService.Instance;

                // Validate window dimensions
                if (!int.TryParse(WidthTextBox.Text, out int width) || width < 400)
                {
                    // Reached when the width text is not an integer or is below 400, for example
                    // "350". Save stops here, before anything is written, and the window stays
                    // open.
                    MessageBox.Show(localization.GetString("Settings.Width.Invalid"), localization.GetString("Common.Error"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Height must parse and be at least 300; "abc" or "299" both stop the save here.
                if (!int.TryParse(HeightTextBox.Text, out int height) || height < 300)
                {
                    MessageBox.Show(localization.GetString("Settings.Height.Invalid"), localization.GetString("Common.Error"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Written into the copy only after both checks have passed.
                _currentConfig.WindowWidth = width;
                _currentConfig.WindowHeight = height;

                // Check if theme changed (requires restart)
                bool themeChanged = _originalConfig.Theme != _currentConfig.Theme;

                // Apply settings to configuration service
                _configService.UpdateConfiguration(config =>
                {
                    // Every field of the working copy, including ones the dialog never edits such
                    // as WindowMaximized and LastUpdateCheck, is copied into the configuration
                    // passed to the update callback.
                    config.Language = _currentConfig.Language;
                    config.StartupUrl = _currentConfig.StartupUrl;
                    config.WindowWidth = _currentConfig.WindowWidth;
                    config.WindowHeight = _currentConfig.WindowHeight;
                    config.WindowMaximized = _currentConfig.WindowMaximized;
                    config.MinimizeToTray = _currentConfig.MinimizeToTray;
                    config.RunAtStartup = _currentConfig.RunAtStartup;
                    config.ShowDownloadDialog = _currentConfig.ShowDownloadDialog;
                    config.DefaultDownloadPath = _currentConfig.DefaultDownloadPath;
                    config.Theme = _currentConfig.Theme;
                    config.AutoUpdateCheck = _currentConfig.AutoUpdateCheck;
                    config.LastUpdateCheck = _currentConfig.LastUpdateCheck;
                    config.FirstRunCompleted = _currentConfig.FirstRunCompleted;
                });

                // Show restart message if language changed
                if (_languageChanged)
                {
                    // Yes restarts and returns at once, so the theme prompt is skipped; No falls
                    // through to the theme check.
                    var result = MessageBox.Show(
                        localization.GetString("Settings.Restart.Language"),
                        localization.GetString("Common.RestartRequired"),
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Information);

                    if (result == MessageBoxResult.Yes)
                    {
                        RestartApplication();
                        return;
                    }
                }

                // themeChanged was computed before UpdateConfiguration, whose callback may write
                // to the same object that _originalConfig refers to.
                if (themeChanged)
                {
                    // Show restart message for theme change
                    var result = MessageBox.Show(
                        localization.GetString("Settings.Restart.Theme"),
                        localization.GetString("Common.RestartRequired"),
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Information);

                    if (result == MessageBoxResult.Yes)
                    {
                        RestartApplication();
                        return;
                    }
                }

                // Reached only when no restart was chosen; a ShowDialog caller sees true.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error saving settings: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Restart the application to apply changes
        /// </summary>
        private void RestartApplication()
        {
            // Starts a new instance and then shuts this one down. If starting throws, Shutdown is
            // never reached and the error is shown while the app keeps running.
            try
            {
                // Get the current executable path
                var executablePath = Process.GetCurrentProcess().MainModule?.FileName;
                // MainModule or its FileName can be null; in that case the user is asked to
                // restart manually and nothing is started.
                if (!string.IsNullOrEmpty(executablePath))
                {
                    // Start new instance
                    // Passed as a list, so each argument is quoted and one with spaces stays whole.
                    Process.Start(new ProcessStartInfo(executablePath, Environment.GetCommandLineArgs().Skip(1))
                    {
                        UseShellExecute = true
                    });

                    // Close current instance
                    Application.Current.Shutdown();
                }
                else
                {
                    MessageBox.Show("Could not determine application path for restart. Please restart manually.", "Restart Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error restarting application: {ex.Message}\n\nPlease restart manually.", "Restart Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
