using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Garretia.Client.Services
{
    /// <summary>
    /// Client of the product's API: asks which catalogue apps match the installed ones.
    /// </summary>
    public class GarretiaApiService
    {
        public const string DefaultApiBaseUrl = "https://api.client.example/";
        private const string SearchPath = "v1/apps/search";

        /// <summary>One installed app as the API is asked about it.</summary>
        public record QueryItem(string Name, int? AppId, string ClientHash);

        /// <summary>The reply; its names are the API's own.</summary>
        public class SearchResponse
        {
            public List<SearchResult>? data { get; set; }
        }

        public class SearchResult
        {
            public string? clientHash { get; set; }
            public int? appID { get; set; }
            public string? appName { get; set; }
            public string? version { get; set; }
            public string? url { get; set; }
        }

        private static readonly JsonSerializerOptions _jsonOptions = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true
        };

        private readonly HttpClient _httpClient;

        /// <summary>
        /// The last exchange (URL, request, status, response) as text for the API diagnostics
        /// window. Static, since every window that calls the API makes its own instance.
        /// </summary>
        public static string LastExchange { get; private set; } = string.Empty;

        /// <summary>The HTTP status of this instance's last call, null before any answer.</summary>
        public int? LastStatusCode { get; private set; }

        public GarretiaApiService(HttpClient? httpClient)
        {
            _httpClient = httpClient ?? new HttpClient();
        }

        /// <summary>
        /// Posts the items and the UI language; a reply that is not a success gives null.
        /// </summary>
        public async Task<SearchResponse?> SearchAsync(IEnumerable<QueryItem> items, string? apiBaseUrl, string? language)
        {
            var baseUrl = string.IsNullOrWhiteSpace(apiBaseUrl) ? DefaultApiBaseUrl : apiBaseUrl.Trim();
            var url = new Uri(new Uri(baseUrl.TrimEnd('/') + "/"), SearchPath);
            var requestBody = JsonSerializer.Serialize(new { items, language }, _jsonOptions);

            LastStatusCode = null;
            LastExchange = $"POST {url}\n\n{requestBody}\n\n(no response)";
            using var content = new StringContent(requestBody, Encoding.UTF8, "application/json");
            using var response = await _httpClient.PostAsync(url, content);
            var responseBody = await response.Content.ReadAsStringAsync();

            LastStatusCode = (int)response.StatusCode;
            LastExchange = $"POST {url}\n\n{requestBody}\n\nHTTP {LastStatusCode}\n\n{responseBody}";

            if (!response.IsSuccessStatusCode)
                return null;
            return JsonSerializer.Deserialize<SearchResponse>(responseBody, _jsonOptions);
        }
    }
}
