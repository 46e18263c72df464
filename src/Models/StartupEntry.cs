namespace Garretia.Client.Models
{
    /// <summary>
    /// Where a startup entry is kept. The startup manager shows and filters this by name.
    /// </summary>
    public enum StartupLocation
    {
        CurrentUserRun,
        LocalMachineRun,
        LocalMachineRun32,
        UserStartupFolder,
        CommonStartupFolder
    }

    /// <summary>
    /// A program that starts with Windows. For a Run value, Name is the value's name and Command
    /// its data; for a Startup folder item, Name is the file name and Command its full path.
    /// </summary>
    public class StartupEntry
    {
        public string Name { get; set; } = string.Empty;
        public string Command { get; set; } = string.Empty;
        public StartupLocation Location { get; set; }
        /// <summary>
        /// Only the current user's own entries; the others need admin rights or are shared.
        /// </summary>
        public bool CanDisable { get; set; }
    }
}
