using System;
using System.Collections.Generic;

namespace Garretia.Client.Services
{
    /// <summary>
    /// The UI texts in each language. One instance serves the whole app, so a language set at
    /// start or in Settings applies to every window built afterwards.
    /// </summary>
    public class LocalizationService
    {
        /// <summary>
        /// Used at start and whenever a language code has no texts.
        /// </summary>
        private const string FallbackLanguage = "en";

        /// <summary>
        /// Matched in any case, so "ES" finds "es". Each language needs every key the windows use;
        /// a key missing in one language shows as the key itself. LocalizationTests lists the keys
        /// that are checked.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> _texts = new(StringComparer.OrdinalIgnoreCase)
        {
            ["en"] = new()
            {
                ["About.VersionPrefix"] = "Version",
                ["Common.Error"] = "Error",
                ["Common.RestartRequired"] = "Restart required",
                ["Settings.Width.Invalid"] = "The window width must be a whole number of at least 400.",
                ["Settings.Height.Invalid"] = "The window height must be a whole number of at least 300.",
                ["Settings.Reset.Confirm.Title"] = "Reset settings",
                ["Settings.Reset.Confirm.Text"] = "Reset all settings to their defaults? Nothing is saved until you click Save.",
                ["Settings.Restart.Language"] = "The new language applies fully after a restart. Restart now?",
                ["Settings.Restart.Theme"] = "The new theme applies after a restart. Restart now?",
                ["Menu.File"] = "_File",
                ["Menu.Settings"] = "_Settings...",
                ["Menu.Exit"] = "E_xit",
                ["Menu.Tools"] = "_Tools",
                ["Menu.InstalledApps"] = "_Installed applications",
                ["Menu.CheckUpdates"] = "_Check for updates",
                ["Menu.ActivityHistory"] = "_Activity history",
                ["Menu.StartupManager"] = "Startup _manager",
                ["Menu.DriverUtilities"] = "_Driver utilities",
                ["Menu.SystemInfo"] = "S_ystem information",
                ["Menu.ApiDiagnostics"] = "API dia_gnostics",
                ["Menu.Help"] = "_Help",
                ["Menu.About"] = "_About",
                ["Tray.Open"] = "Open",
                ["Tray.Exit"] = "Exit"
            },
            ["es"] = new()
            {
                ["About.VersionPrefix"] = "Versión",
                ["Common.Error"] = "Error",
                ["Common.RestartRequired"] = "Es necesario reiniciar",
                ["Settings.Width.Invalid"] = "El ancho de la ventana debe ser un número entero de al menos 400.",
                ["Settings.Height.Invalid"] = "El alto de la ventana debe ser un número entero de al menos 300.",
                ["Settings.Reset.Confirm.Title"] = "Restablecer configuración",
                ["Settings.Reset.Confirm.Text"] = "¿Restablecer toda la configuración a sus valores predeterminados? No se guarda nada hasta que pulse Guardar.",
                ["Settings.Restart.Language"] = "El nuevo idioma se aplica por completo tras reiniciar. ¿Reiniciar ahora?",
                ["Settings.Restart.Theme"] = "El nuevo tema se aplica tras reiniciar. ¿Reiniciar ahora?",
                ["Menu.File"] = "_Archivo",
                ["Menu.Settings"] = "_Configuración...",
                ["Menu.Exit"] = "_Salir",
                ["Menu.Tools"] = "_Herramientas",
                ["Menu.InstalledApps"] = "_Aplicaciones instaladas",
                ["Menu.CheckUpdates"] = "_Buscar actualizaciones",
                ["Menu.ActivityHistory"] = "_Historial de actividad",
                ["Menu.StartupManager"] = "Administrador de _inicio",
                ["Menu.DriverUtilities"] = "_Utilidades de controladores",
                ["Menu.SystemInfo"] = "Información del _sistema",
                ["Menu.ApiDiagnostics"] = "_Diagnóstico de la API",
                ["Menu.Help"] = "A_yuda",
                ["Menu.About"] = "_Acerca de",
                ["Tray.Open"] = "Abrir",
                ["Tray.Exit"] = "Salir"
            }
        };

        // Declared after the texts, since static fields are set in the order they are written.
        public static LocalizationService Instance { get; } = new();

        /// <summary>
        /// English until SetLanguage is called.
        /// </summary>
        private Dictionary<string, string> _current = _texts[FallbackLanguage];

        /// <summary>
        /// A language with no texts falls back to English.
        /// </summary>
        public void SetLanguage(string? languageCode)
        {
            // Both null and an unknown code go to English, not to the language set before, e.g.
            // "es" and then "fr" leaves English.
            _current = languageCode != null && _texts.TryGetValue(languageCode, out var texts)
                ? texts
                : _texts[FallbackLanguage];
        }

        /// <summary>
        /// An unknown key gives the key itself, so a missing text shows up without breaking the
        /// window.
        /// </summary>
        public string GetString(string key) =>
            _current.TryGetValue(key, out var text) ? text : key;
    }
}
