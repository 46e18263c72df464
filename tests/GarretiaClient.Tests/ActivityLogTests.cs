/*
 * Logs two download entries through ActivityLogService and reads activity_log.jsonl back from the
 * test's own app-data folder, one JSON object per line. It checks the order, the fields and the
 * property casing on disk, then checks that Clear empties the file.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using Garretia.Client.Models;
using Garretia.Client.Services;
using Xunit;

namespace Garretia.Client.Tests;

public class ActivityLogTests : TempAppData
{
    [Fact]
    public void LoggedDownloadsAreReadBackNewestFirstThenCleared()
    {
        var log = new ActivityLogService();
        log.Log("Download", "first.zip", "/downloads/first.zip");
        log.Log("Download", "second.zip", "/downloads/second.zip");

        // As InstallHistoryWindow reads the file: line by line, newest first.
        var path = Path.Combine(AppFolder, "activity_log.jsonl");
        // Log appends in call order, so reversing the lines puts the second call first.
        var entries = File.ReadAllLines(path).Reverse()
            .Select(line => JsonSerializer.Deserialize<ActivityLogEntry>(line, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!)
            .ToList();

        Assert.Equal(2, entries.Count);
        Assert.Equal("second.zip", entries[0].Message);
        Assert.Equal("Download", entries[0].Type);
        Assert.Equal("/downloads/second.zip", entries[0].Data);
        // Both calls can fall on the same clock tick, so equal times must also pass.
        Assert.True(entries[0].Timestamp >= entries[1].Timestamp);
        Assert.Contains("\"message\":", File.ReadAllText(path));

        log.Clear();
        Assert.Empty(File.ReadAllText(path));
    }
}
