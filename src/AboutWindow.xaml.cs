/*
 * Fills an about dialog once, at construction, with the application version, the OS version and
 * the WebView2 runtime version, and applies a dark title bar. Links open in the system's default
 * handler, and a button closes the window. Failures while filling the text, launching a link or
 * applying dark mode are swallowed, so the dialog still opens.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Navigation;
using Garretia.Client.Services;

namespace Garretia.Client
{
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
            PopulateInfo();
            // Apply DWM dark mode attribute to the native window title bar
            try { DwmDarkModeService.TryApplyDarkMode(this, true); } catch { }
        }

        private void PopulateInfo()
        {
            try
            {
                var asm = Assembly.GetExecutingAssembly();
                string? informational = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
                string version = string.IsNullOrWhiteSpace(informational)
                                 ? asm.GetName().Version?.ToString() ?? "0.1.0.0"
                                 : informational;

                var loc = LocalizationService.Instance;
                VersionText.Text = loc.GetString("About.VersionPrefix") + " " + version;
                OsText.Text = $"OS: {Environment.OSVersion.VersionString}";
                // The version comes from the main window only if it is a MainWindow whose webView
                // has a live CoreWebView2 environment; otherwise the text is "Not Available".
                var wv2Version = Application.Current.MainWindow is MainWindow mw && mw.webView?.CoreWebView2?.Environment?.BrowserVersionString != null
                    ? mw.webView.CoreWebView2.Environment.BrowserVersionString
                    : "Not Available";
                WebViewText.Text = $"WebView2: {wv2Version}";
            }
            catch
            {
                // ignore
            }
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                // UseShellExecute lets the shell open the URI with its default handler. Handled is
                // set only when the launch succeeds.
                Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
                e.Handled = true;
            }
            catch
            {
                // ignore
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
