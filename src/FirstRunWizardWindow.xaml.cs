/*
 * First-run setup window that reads language, run-at-startup and theme from one
 * ConfigurationService instance and preselects them in its controls. Picking a language shows that
 * language's Windows URL in the preview box. Start writes the chosen language, startup flag and
 * theme back through the same service, then marks first run completed. Cancel only marks first run
 * completed. Both buttons close the dialog with DialogResult set to true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Garretia.Client.Services;
using System.Linq;

namespace Garretia.Client
{
    public partial class FirstRunWizardWindow : Window
    {
        /// <summary>
        /// Created in the constructor, then read there and written by both button handlers.
        /// </summary>
        private readonly Garretia.Client.Services.ConfigurationService _configService;

        public FirstRunWizardWindow()
        {
            InitializeComponent();

            _configService = new Garretia.Client.Services.ConfigurationService();

            var langs = Garretia.Client.Services.LanguageService.GetAvailableLanguages();
            LanguageComboBox.ItemsSource = langs;

            // Select persisted language
            var persistedLang = Garretia.Client.Services.LanguageService.GetLanguageByCode(_configService.Configuration.Language);
            if (persistedLang != null)
            {
                LanguageComboBox.SelectedItem = persistedLang;
                // The preview is set here directly because the SelectionChanged handler is only
                // attached further down.
                PreviewUrl.Text = persistedLang.WindowsUrl;
            }

            RunAtStartupCheckBox.IsChecked = _configService.Configuration.RunAtStartup;

            // Init theme combobox selection from config
            var currentTheme = _configService.Configuration.Theme?.ToLowerInvariant() ?? "auto";
            if (ThemeComboBox != null)
            {
                // Each item's Tag is lowercased and compared to the configured theme, which falls
                // back to "auto" when unset. If no tag matches, nothing is selected.
                foreach (var itemObj in ThemeComboBox.Items)
                {
                    if (itemObj is ComboBoxItem cbi)
                    {
                        var tag = cbi.Tag?.ToString()?.ToLowerInvariant() ?? "";
                        if (tag == currentTheme)
                        {
                            ThemeComboBox.SelectedItem = cbi;
                            break;
                        }
                    }
                }
            }

            LanguageComboBox.SelectionChanged += (s, e) =>
            {
                if (LanguageComboBox.SelectedItem is Garretia.Client.Models.Language lang)
                {
                    PreviewUrl.Text = lang.WindowsUrl;
                }
            };

            // The dark title bar is cosmetic, so any failure is swallowed and the window still
            // opens.
            try { Garretia.Client.Services.DwmDarkModeService.TryApplyDarkMode(this, true); } catch { }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only the completed flag is saved, so any choices made in the window are
                // discarded.
                _configService.UpdateConfiguration(cfg => { cfg.FirstRunCompleted = true; });
            }
            catch { }
            DialogResult = true;
            Close();
        }

        private void Start_Click(object sender, RoutedEventArgs e)
        {
            // Persist chosen language
            var selectedLang = LanguageComboBox.SelectedItem as Garretia.Client.Models.Language;
            if (selectedLang != null)
            {
                _configService.SetLanguage(selectedLang.Code);
                // Only the live language switch is guarded, so a failure there still leaves the
                // saved choice in place.
                try { Garretia.Client.Services.LocalizationService.Instance.SetLanguage(selectedLang.Code); } catch { }
            }

            // Persist run at startup
            var runAtStartup = RunAtStartupCheckBox.IsChecked == true;
            _configService.SetRunAtStartup(runAtStartup);

            // Persist theme
            try
            {
                // With no item selected, the stored theme is left unchanged. An item without a Tag
                // stores "auto".
                if (ThemeComboBox!.SelectedItem is ComboBoxItem item)
                {
                    var chosen = item.Tag?.ToString() ?? "auto";
                    _configService.UpdateConfiguration(cfg => cfg.Theme = chosen);
                }
            }
            catch { }

            // Mark first run completed
            try { _configService.UpdateConfiguration(cfg => cfg.FirstRunCompleted = true); } catch { }

            // The completion flag was written last, after the other settings.
            DialogResult = true;
            Close();
        }
    }
}
