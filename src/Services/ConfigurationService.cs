/*
 * Holds one in-memory application configuration, read from an indented camel-case JSON file in the
 * roaming application-data folder when the service is constructed, and writes the whole object
 * back after each change. Callers change the shared object through UpdateConfiguration's callback
 * or through the language and startup setters. Both UpdateConfiguration and SetRunAtStartup save
 * before passing the startup flag to a startup service. Loading falls back to default settings
 * when the file is missing or unreadable, or when it deserializes to null.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using Garretia.Client.Models;

namespace Garretia.Client.Services
{
    public class ConfigurationService
    {
        private readonly string _configFilePath;
        private readonly JsonSerializerOptions _jsonOptions;
        /// <summary>
        /// Only the constructor assigns this. The setters and UpdateConfiguration change this same
        /// instance, so callers holding the object from Configuration see their edits.
        /// </summary>
        private AppConfiguration _configuration;
        
        public AppConfiguration Configuration => _configuration;

        public ConfigurationService()
        {
            var appDataPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "GarretiaClient");
            
            if (!Directory.Exists(appDataPath))
            {
                Directory.CreateDirectory(appDataPath);
            }
            
            _configFilePath = Path.Combine(appDataPath, "config.json");
            _jsonOptions = new JsonSerializerOptions
            {
                WriteIndented = true,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            };
            
            _configuration = LoadConfiguration();
        }

        /// <summary>
        /// This method doesn't assign the field: calling it later returns a fresh copy read from
        /// disk and leaves the held configuration untouched.
        /// </summary>
        public AppConfiguration LoadConfiguration()
        {
            try
            {
                if (File.Exists(_configFilePath))
                {
                    var json = File.ReadAllText(_configFilePath);
                    var config = JsonSerializer.Deserialize<AppConfiguration>(json, _jsonOptions);
                    if (config != null)
                        return config;
                }
            }
            catch (Exception)
            {
                // If loading fails, return default configuration
            }
            
            return new AppConfiguration();
        }

        public void SaveConfiguration()
        {
            try
            {
                var json = JsonSerializer.Serialize(_configuration, _jsonOptions);
                File.WriteAllText(_configFilePath, json);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// The configuration is saved before the startup synchronization, so a synchronization
        /// failure still leaves the file written. An exception from updateAction or from the save
        /// propagates and skips the synchronization.
        /// </summary>
        public void UpdateConfiguration(Action<AppConfiguration> updateAction)
        {
            updateAction(_configuration);
            SaveConfiguration();
            
            // Synchronize startup setting with Windows Registry
            try
            {
                var startupService = new StartupService();
                startupService.SynchronizeStartupSetting(_configuration.RunAtStartup);
            }
            catch (Exception)
            {
                // Don't let startup synchronization failures break configuration saving
            }
        }

        /// <summary>
        /// The code is matched case-insensitively, but the stored value is the matched entry's own
        /// code. So if the list holds "en", passing "EN" saves "en", along with that entry's
        /// Windows URL as the startup URL. An unknown code changes and saves nothing.
        /// </summary>
        public void SetLanguage(string languageCode)
        {
            var availableLanguages = LanguageService.GetAvailableLanguages();
            var selectedLanguage = availableLanguages.FirstOrDefault(l => 
                l.Code.Equals(languageCode, StringComparison.OrdinalIgnoreCase));
            
            if (selectedLanguage != null)
            {
                _configuration.Language = selectedLanguage.Code;
                _configuration.StartupUrl = selectedLanguage.WindowsUrl;
                SaveConfiguration();
            }
        }

        public void SetRunAtStartup(bool runAtStartup)
        {
            _configuration.RunAtStartup = runAtStartup;
            SaveConfiguration();
            
            // Synchronize with Windows Registry
            try
            {
                var startupService = new StartupService();
                startupService.SynchronizeStartupSetting(_configuration.RunAtStartup);
            }
            catch (Exception)
            {
                // Don't let startup synchronization failures break configuration saving
                // The configuration is still saved, only the registry update failed
            }
        }

        public string GetStartupUrl()
        {
            return _configuration.StartupUrl;
        }

        public string GetCurrentLanguage()
        {
            return _configuration.Language;
        }
    }
}
