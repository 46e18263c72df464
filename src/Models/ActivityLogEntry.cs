using System;

namespace Garretia.Client.Models
{
    /// <summary>
    /// One line of activity_log.jsonl, as ActivityLogService writes it and the history window
    /// shows it.
    /// </summary>
    public class ActivityLogEntry
    {
        public DateTime Timestamp { get; set; }
        public string Type { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        public string? Data { get; set; }
    }
}
