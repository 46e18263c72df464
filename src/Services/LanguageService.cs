using System;
using System.Collections.Generic;
using System.Linq;
using Garretia.Client.Models;

namespace Garretia.Client.Services
{
    /// <summary>
    /// The catalogue of UI languages. It hands out the same instances every time, so a combo box
    /// bound to the list finds the item that GetLanguageByCode returns.
    /// </summary>
    public static class LanguageService
    {
        private static readonly List<Language> _languages = new()
        {
            new Language { Code = "en", Name = "English", WindowsUrl = "https://client.example/en/" },
            new Language { Code = "es", Name = "Español", WindowsUrl = "https://client.example/es/" }
        };

        public static IReadOnlyList<Language> GetAvailableLanguages() => _languages;

        public static Language? GetLanguageByCode(string? code)
        {
            if (string.IsNullOrWhiteSpace(code))
                return null;
            return _languages.FirstOrDefault(l => l.Code.Equals(code, StringComparison.OrdinalIgnoreCase));
        }
    }
}
