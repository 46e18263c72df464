using System;

namespace Garretia.Client.Models
{
    /// <summary>
    /// What the client keeps about one installed application between runs: its hash, computed
    /// once, and the last answer the product's API gave for it.
    /// </summary>
    public class InstalledAppMetadata
    {
        public string ClientHash { get; set; } = string.Empty;
        public int? GarretiaAppId { get; set; }
        public string? LastKnownServerVersion { get; set; }
        public string? LastKnownUrl { get; set; }
        public string? LastKnownName { get; set; }
        public DateTime? LastCheckedUtc { get; set; }
    }
}
