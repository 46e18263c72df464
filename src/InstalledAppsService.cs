using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garretia.Client
{
    /// <summary>
    /// Lightweight model representing an installed application entry.
    /// </summary>
    public class InstalledApp
    {
        public string DisplayName { get; set; } = string.Empty;
        public string DisplayVersion { get; set; } = string.Empty;
        public string Publisher { get; set; } = string.Empty;
        public string InstallLocation { get; set; } = string.Empty;
        public string InstallDate { get; set; } = string.Empty;
        public string ProductName { get; set; } = string.Empty;
        public string ProductCode { get; set; } = string.Empty; // MSI ProductCode if present
        public string RegistryKeyName { get; set; } = string.Empty; // subkey name (e.g. {GUID} or app identifier)

        /// <summary>
        /// The per-app hash computed at first detection.
        /// </summary>
        public string ClientHash { get; set; } = string.Empty;

        /// <summary>
        /// The last known server version for this app.
        /// </summary>
        public string LastKnownServerVersion { get; set; } = string.Empty;

        /// <summary>
        /// The last known download URL for this app.
        /// </summary>
        public string LastKnownUrl { get; set; } = string.Empty;

        /// <summary>Catalog app id, if known.</summary>
        public int? GarretiaAppId { get; set; }

        /// <summary>
        /// Gets the most reliable unique identifier for this installation:
        /// MSI ProductCode when available, otherwise the registry key name for MSI installs.
        /// </summary>
        public string ProductIdentifier
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(ProductCode))
                    return ProductCode;

                if (IsMsi)
                    return RegistryKeyName;

                return string.Empty;
            }
        }
        public bool IsMsi { get; set; }

        /// <summary>
        /// True if the last-known server version is strictly greater than the application's <see cref="DisplayVersion"/>.
        /// When the local version is empty/unknown and a server version exists, update is available.
        /// When both sides parse as comparable (e.g. digits like 9.41 vs 10.1), only strictly greater server numbers count.
        /// </summary>
        public bool CanUpdate
        {
            get
            {
                if (string.IsNullOrWhiteSpace(LastKnownServerVersion))
                    return false;

                if (string.IsNullOrWhiteSpace(DisplayVersion))
                    return true; // local version unknown => update

                try
                {
                    // ParseVersion throws on a digit run beyond int range, for example a 12-digit
                    // build number. The catch below turns that into "no update".
                    return IsServerVersionNewer(DisplayVersion, LastKnownServerVersion);
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Compares two version strings numerically: extracts each run of digits
        /// and compares them in order as integers, treating missing parts as zero.
        /// </summary>
        private static bool IsServerVersionNewer(string local, string server)
        {
            var localParts = ParseVersion(local);
            var serverParts = ParseVersion(server);

            int maxLen = Math.Max(localParts.Length, serverParts.Length);
            for (int i = 0; i < maxLen; i++)
            {
                int localPart = i < localParts.Length ? localParts[i] : 0;
                int serverPart = i < serverParts.Length ? serverParts[i] : 0;

                if (serverPart > localPart) return true;
                if (serverPart < localPart) return false;
            }

            return false; // parts identical => not newer
        }

        /// <summary>
        /// Any non-digit separates parts, so "1.2-beta3" gives [1,2,3] and leading zeros are
        /// dropped ("01" becomes 1). Letters never affect the order.
        /// </summary>
        private static int[] ParseVersion(string v)
        {
            var parts = new List<int>();
            string current = "";
            foreach (char c in v)
            {
                if (char.IsDigit(c))
                    current += c;
                else if (current.Length > 0)
                {
                    parts.Add(int.Parse(current));
                    current = "";
                }
            }
            if (current.Length > 0)
                parts.Add(int.Parse(current));
            return parts.ToArray();
        }

        /// <summary>
        /// True when there is usable server data about this app.
        /// Used to hide the version label when there is no information about this app.
        /// </summary>
        public bool HasServerInfo =>
            !string.IsNullOrWhiteSpace(LastKnownServerVersion) || GarretiaAppId.HasValue || !string.IsNullOrWhiteSpace(LastKnownUrl);

        /// <summary>
        /// True if the app has a download URL. Used to hide the download action when missing.
        /// </summary>
        public bool HasUrl => !string.IsNullOrWhiteSpace(LastKnownUrl);

        /// <summary>
        /// True when a server version exists and it differs from the installed <see cref="DisplayVersion"/>.
        /// Used to show the latest-known-version row (newer or older on the server than what is installed).
        /// </summary>
        public bool ShowUpdate
        {
            get
            {
                if (string.IsNullOrWhiteSpace(LastKnownServerVersion))
                    return false;
                string local = (DisplayVersion ?? string.Empty).Trim();
                string server = LastKnownServerVersion.Trim();
                if (string.IsNullOrEmpty(server))
                    return false;
                return !string.Equals(local, server, StringComparison.OrdinalIgnoreCase);
            }
        }
    }

    /// <summary>
    /// Provides installed application detection using Windows Registry.
    /// Reads from Uninstall keys: HKLM (64-bit), WOW6432Node (32-bit), and HKCU.
    /// </summary>
    public class InstalledAppsService
    {
        /// <summary>
        /// Gets all installed applications from Windows Registry.
        /// Reads Uninstall key from 3 sources:
        ///   1. HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall
        ///   2. HKLM\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall
        ///   3. HKCU\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall
        /// </summary>
        public List<InstalledApp> GetInstalledApps()
        {
            // The same product can appear in more than one hive or view, and entries are not
            // de-duplicated here.
            var apps = new List<InstalledApp>();

            // 1. HKLM 64-bit
            apps.AddRange(GetAppsFromRegistry(Registry.LocalMachine,
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"));

            // 2. HKLM 32-bit (WOW6432Node) — critical for 32-bit apps on 64-bit OS
            apps.AddRange(GetAppsFromRegistry(Registry.LocalMachine,
                @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"));

            // 3. HKCU (user-level installs)
            apps.AddRange(GetAppsFromRegistry(Registry.CurrentUser,
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"));

            // Entries without a name are already dropped while reading. This filter keeps the
            // ordering input free of them too. OrderBy uses the current culture's string
            // comparison.
            var appsList = apps
                .Where(app => !string.IsNullOrWhiteSpace(app.DisplayName))
                .OrderBy(app => app.DisplayName)
                .ToList();

            // Resolve (or create) stored metadata for each app, including its hash
            // and the last known server data.
            try
            {
                var store = new Garretia.Client.Services.InstalledAppsMetadataStore();
                foreach (var app in appsList)
                {
                    // Keyed by registry subkey name plus name and version, so the same subkey name
                    // found under two hives is passed with identical key data.
                    var meta = store.GetOrCreateFor(app.RegistryKeyName, app.DisplayName, app.DisplayVersion);
                    app.ClientHash = meta.ClientHash;
                    app.GarretiaAppId = meta.GarretiaAppId;
                    app.LastKnownServerVersion = meta.LastKnownServerVersion ?? string.Empty;
                    app.LastKnownUrl = meta.LastKnownUrl ?? string.Empty;
                }
            }
            catch { /* metadata resolution is best-effort */ }

            return appsList;
        }

        private List<InstalledApp> GetAppsFromRegistry(RegistryKey baseKey, string subKeyPath)
        {
            var apps = new List<InstalledApp>();

            try
            {
                // Opened read-only. A missing path yields an empty list rather than an error.
                using (RegistryKey? uninstallKey = baseKey.OpenSubKey(subKeyPath))
                {
                    if (uninstallKey == null)
                        return apps;

                    string[] subKeyNames = uninstallKey.GetSubKeyNames();

                    // Each subkey is isolated, so one unreadable entry does not drop the rest of
                    // that hive.
                    foreach (string subKeyName in subKeyNames)
                    {
                        try
                        {
                            using (RegistryKey? appKey = uninstallKey.OpenSubKey(subKeyName))
                            {
                                if (appKey == null)
                                    continue;

                                var app = new InstalledApp
                                {
                                    DisplayName = GetRegistryValue(appKey, "DisplayName"),
                                    DisplayVersion = GetRegistryValue(appKey, "DisplayVersion"),
                                    Publisher = GetRegistryValue(appKey, "Publisher"),
                                    InstallLocation = GetRegistryValue(appKey, "InstallLocation"),
                                    InstallDate = GetRegistryValue(appKey, "InstallDate"),
                                    ProductName = GetRegistryValue(appKey, "ProductName"),
                                    ProductCode = GetRegistryValue(appKey, "ProductCode"),
                                    RegistryKeyName = subKeyName
                                };

                                // Detect MSI: subkey name looks like a GUID, or ProductCode is present
                                app.IsMsi = LooksLikeGuidWithOptionalBraces(subKeyName)
                                            || !string.IsNullOrWhiteSpace(app.ProductCode);

                                // Only include apps with a display name
                                if (!string.IsNullOrWhiteSpace(app.DisplayName))
                                {
                                    apps.Add(app);
                                }
                            }
                        }
                        catch (Exception)
                        {
                            // Skip problematic registry entries silently
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Skip if registry key not accessible
            }

            return apps;
        }

        /// <summary>
        /// Missing values and read errors both become an empty string. Non-string values such as
        /// DWORDs are turned into text with ToString.
        /// </summary>
        private string GetRegistryValue(RegistryKey key, string valueName)
        {
            try
            {
                object? value = key.GetValue(valueName);
                return value?.ToString() ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        private bool LooksLikeGuidWithOptionalBraces(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;

            string trimmed = value.Trim();
            // Braces are stripped only as a matching pair. A single brace is left in place, and
            // Guid.TryParse then decides.
            if (trimmed.StartsWith("{") && trimmed.EndsWith("}"))
            {
                trimmed = trimmed.Substring(1, trimmed.Length - 2);
            }

            return Guid.TryParse(trimmed, out _);
        }
    }
}
