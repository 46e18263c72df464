using System;
using System.Collections.Generic;
using System.IO;
using Garretia.Client.Models;
using Microsoft.Win32;

namespace Garretia.Client.Services
{
    /// <summary>
    /// Lists what starts with Windows from the Run keys and the Startup folders, and disables the
    /// current user's own entries.
    /// </summary>
    public class StartupEntriesService
    {
        /// <summary>
        /// The same relative path is opened under both the user and the machine hive.
        /// </summary>
        private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

        public List<StartupEntry> GetStartupEntries()
        {
            var entries = new List<StartupEntry>();
            // The list comes in this order: user Run key, machine Run key in the 64-bit and 32-bit
            // views, the user Startup folder, then the common one.
            AddRunValues(entries, RegistryHive.CurrentUser, RegistryView.Default, StartupLocation.CurrentUserRun);
            AddRunValues(entries, RegistryHive.LocalMachine, RegistryView.Registry64, StartupLocation.LocalMachineRun);
            AddRunValues(entries, RegistryHive.LocalMachine, RegistryView.Registry32, StartupLocation.LocalMachineRun32);
            AddFolderItems(entries, Environment.SpecialFolder.Startup, StartupLocation.UserStartupFolder);
            AddFolderItems(entries, Environment.SpecialFolder.CommonStartup, StartupLocation.CommonStartupFolder);
            return entries;
        }

        private static void AddRunValues(List<StartupEntry> entries, RegistryHive hive, RegistryView view, StartupLocation location)
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                using var runKey = baseKey.OpenSubKey(RunKeyPath);
                if (runKey == null)
                    return;
                foreach (var name in runKey.GetValueNames())
                {
                    // Only the user's Run values can be disabled, since DisableEntry handles no
                    // other Run key; a value with no data gets an empty command.
                    entries.Add(new StartupEntry
                    {
                        Name = name,
                        Command = runKey.GetValue(name)?.ToString() ?? string.Empty,
                        Location = location,
                        CanDisable = location == StartupLocation.CurrentUserRun
                    });
                }
            }
            catch
            {
                // A key that can't be read adds nothing, and the other places are still listed.
            }
        }

        private static void AddFolderItems(List<StartupEntry> entries, Environment.SpecialFolder folder, StartupLocation location)
        {
            try
            {
                var path = Environment.GetFolderPath(folder);
                // The path is empty when the folder is not defined for this account.
                if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
                    return;
                // Only files are listed; subfolders are skipped. The name drops the extension,
                // e.g. "Tool.lnk" gives "Tool".
                foreach (var file in Directory.GetFiles(path))
                {
                    // desktop.ini is the folder's own settings, not a startup item.
                    if (Path.GetFileName(file).Equals("desktop.ini", StringComparison.OrdinalIgnoreCase))
                        continue;
                    entries.Add(new StartupEntry
                    {
                        Name = Path.GetFileNameWithoutExtension(file),
                        Command = file,
                        Location = location,
                        CanDisable = location == StartupLocation.UserStartupFolder
                    });
                }
            }
            catch
            {
                // As above: an unreadable folder adds nothing.
            }
        }

        /// <summary>
        /// Removes the Run value or the Startup folder item, so it no longer starts with Windows.
        /// </summary>
        public bool DisableEntry(StartupEntry entry)
        {
            try
            {
                switch (entry.Location)
                {
                    case StartupLocation.CurrentUserRun:
                        using (var runKey = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true))
                        {
                            // A missing key or a value that is already gone gives false, not an
                            // exception.
                            if (runKey?.GetValue(entry.Name) == null)
                                return false;
                            runKey.DeleteValue(entry.Name);
                        }
                        return true;
                    case StartupLocation.UserStartupFolder:
                        // For folder entries Command holds the full file path.
                        if (!File.Exists(entry.Command))
                            return false;
                        File.Delete(entry.Command);
                        return true;
                    default:
                        return false;
                }
            }
            catch
            {
                // Any failure, such as denied access or a locked file, comes back only as false.
                return false;
            }
        }
    }
}
