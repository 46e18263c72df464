/*
 * Appends activity events to a file in the user's roaming application-data folder, one camel-case
 * JSON object per line, and can empty that file. Log and Clear share one static lock, so all
 * instances in the process take turns on the file. Log and Clear swallow any failure, so logging
 * never throws to its caller.
 */
using System;
using System.IO;
using System.Text.Json;
using Garretia.Client.Models;

namespace Garretia.Client.Services
{
    public class ActivityLogService
    {
        private readonly string _logFilePath;
        private readonly JsonSerializerOptions _jsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
        /// <summary>
        /// The lock is static rather than per instance, so separately constructed services still
        /// serialize their writes; without it, concurrent appends could interleave.
        /// </summary>
        private static readonly object _fileLock = new();

        public ActivityLogService()
        {
            var appDataPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "GarretiaClient");
            // CreateDirectory does nothing when the folder already exists, so no existence check
            // is needed first.
            Directory.CreateDirectory(appDataPath);
            _logFilePath = Path.Combine(appDataPath, "activity_log.jsonl");
        }

        public void Log(string eventType, string message, string? data = null)
        {
            try
            {
                var entry = new ActivityLogEntry
                {
                    Timestamp = DateTime.Now,
                    Type = eventType,
                    Message = message,
                    Data = data
                };

                // Serializing outside the lock keeps only the file append under it; appending
                // NewLine puts each entry on its own line.
                var json = JsonSerializer.Serialize(entry, _jsonOptions);

                lock (_fileLock)
                {
                    File.AppendAllText(_logFilePath, json + Environment.NewLine);
                }
            }
            catch
            {
                // Silently fail - logging should never crash the app
            }
        }

        public void Clear()
        {
            try
            {
                lock (_fileLock)
                {
                    // Truncates rather than deletes, so an existing file stays in place; a missing
                    // file is left absent.
                    if (File.Exists(_logFilePath))
                        File.WriteAllText(_logFilePath, string.Empty);
                }
            }
            catch
            {
                // Silently fail
            }
        }
    }
}
