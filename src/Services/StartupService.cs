using System;
using Microsoft.Win32;

namespace Garretia.Client.Services
{
    /// <summary>
    /// Keeps the client's own value under HKCU Run in step with the RunAtStartup setting.
    /// </summary>
    public class StartupService
    {
        private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string ValueName = "GarretiaClient";

        public void SynchronizeStartupSetting(bool runAtStartup)
        {
            using var runKey = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true);
            if (runAtStartup)
            {
                // App.IsStartupLaunch looks for /startup to tell a Windows startup launch apart.
                runKey.SetValue(ValueName, $"\"{Environment.ProcessPath}\" /startup");
            }
            else
            {
                runKey.DeleteValue(ValueName, throwOnMissingValue: false);
            }
        }
    }
}
