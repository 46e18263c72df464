using System;
using System.Linq;
using System.Threading;
using System.Windows;
using Garretia.Client.Services;

namespace Garretia.Client;

public partial class App : Application
{
    private static Mutex? _singleInstanceMutex;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        bool createdNew;
        // The named mutex is kept in a static field so it stays alive for the whole process; the
        // first instance owns it until exit.
        _singleInstanceMutex = new Mutex(true, "GarretiaClient.SingleInstance", out createdNew);
        if (!createdNew)
        {
            // Another instance is running; close this one.
            Shutdown();
            // Returning here stops a second instance from creating any windows.
            return;
        }

        // Detect if the app was launched by Windows startup
        bool isStartupLaunch = IsStartupLaunch();

        var configService = new ConfigurationService();

        // Ensure UI language is applied ASAP (before any windows or wizards).
        try
        {
            // The language must be set before the wizard or main window is built so their strings
            // load in the chosen language.
            LocalizationService.Instance.SetLanguage(configService.Configuration.Language);
        }
        catch
        {
            // ignore
        }

        // Run the first-run wizard if setup is incomplete
        EnsureFirstRunDefaults(configService);
        // Read afresh: the wizard saved through its own service, and this copy predates it.
        configService = new ConfigurationService();

        // Ensure startup setting is synchronized with configuration
        try
        {
            var startupService = new StartupService();
            startupService.SynchronizeStartupSetting(configService.Configuration.RunAtStartup);
        }
        catch
        {
            // Silently fail if startup service is unavailable
        }

        var mainWindow = new MainWindow();

        // The window is shown once and then hidden so its native handle exists while it stays in
        // the tray.
        if (isStartupLaunch && configService.Configuration.MinimizeToTray)
        {
            // Start minimized to system tray
            mainWindow.ShowInTaskbar = false;
            mainWindow.WindowState = WindowState.Minimized;
            mainWindow.Show(); // Show to create the window
            mainWindow.Hide(); // Then hide it to tray
        }
        else
        {
            // Normal startup
            mainWindow.Show();
        }
    }

    private bool IsStartupLaunch()
    {
        try
        {
            var args = Environment.GetCommandLineArgs();
            return args.Any(arg => arg.Equals("/startup", StringComparison.OrdinalIgnoreCase) ||
                                   arg.Equals("--startup", StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception)
        {
            return false;
        }
    }

    private void EnsureFirstRunDefaults(ConfigurationService configService)
    {
        var cfg = configService.Configuration;
        // The wizard also runs after setup has finished if the language or startup URL is blank.
        if (!cfg.FirstRunCompleted || string.IsNullOrWhiteSpace(cfg.Language) || string.IsNullOrWhiteSpace(cfg.StartupUrl))
        {
            try
            {
                // Temporarily prevent app shutdown when no windows are open, since the
                // first-run wizard is displayed before the MainWindow exists.
                var originalShutdownMode = ShutdownMode;
                ShutdownMode = ShutdownMode.OnExplicitShutdown;

                var wizardWindow = new FirstRunWizardWindow
                {
                    WindowStartupLocation = WindowStartupLocation.CenterScreen
                };
                var result = wizardWindow.ShowDialog();

                // Restored only when ShowDialog returns; if it throws, the explicit shutdown mode
                // stays in effect.
                ShutdownMode = originalShutdownMode;

                if (result == true)
                {
                    try
                    {
                        // A fresh service is created so it reads what the wizard saved, and the
                        // earlier instance's configuration is not reused.
                        var wizardConfigService = new ConfigurationService();
                        wizardConfigService.UpdateConfiguration(c => { c.FirstRunCompleted = true; });
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
