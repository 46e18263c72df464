using System;
using System.IO;
using Xunit;

// The tests point ApplicationData at a folder of their own through XDG_CONFIG_HOME, which is
// process-wide, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Garretia.Client.Tests;

/// <summary>
/// Gives each test an empty %APPDATA% (XDG_CONFIG_HOME on Linux) and the GarretiaClient folder in it.
/// </summary>
public abstract class TempAppData : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "garretia-tests-" + Guid.NewGuid().ToString("N"));
    private readonly string? _previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    protected TempAppData()
    {
        Directory.CreateDirectory(_root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _root);
    }

    protected string AppFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GarretiaClient");

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _previous);
        Directory.Delete(_root, recursive: true);
    }
}
