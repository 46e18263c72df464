using System;
using System.IO;

namespace Garretia.Client.Models
{
    /// <summary>
    /// The per-user settings kept in config.json. The defaults are what a first start and
    /// Settings' reset give.
    /// </summary>
    public class AppConfiguration
    {
        public string Language { get; set; } = "en";
        public string StartupUrl { get; set; } = "https://client.example/en/";
        // At least 400 by 300, so the defaults pass Settings' own check.
        public int WindowWidth { get; set; } = 1200;
        public int WindowHeight { get; set; } = 800;
        public bool WindowMaximized { get; set; }
        /// <summary>"auto", "light" or "dark".</summary>
        public string Theme { get; set; } = "dark";
        public bool AutoUpdateCheck { get; set; } = true;
        public DateTime? LastUpdateCheck { get; set; }
        public bool MinimizeToTray { get; set; }
        public bool RunAtStartup { get; set; }
        public bool ShowDownloadDialog { get; set; } = true;
        public string DefaultDownloadPath { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        public bool FirstRunCompleted { get; set; }
        /// <summary>
        /// The API server the update check asks; null or blank means the product's own API.
        /// </summary>
        public string? ApiBaseUrl { get; set; }
    }
}
