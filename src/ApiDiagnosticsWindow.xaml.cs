/*
 * Shows diagnostic text passed in through SetContent, with buttons to copy that text to the
 * clipboard and to close the window. Null text is shown as empty, and clipboard errors are
 * ignored.
 */
using System.Windows;
using System.Windows.Controls;

namespace Garretia.Client;

public partial class ApiDiagnosticsWindow : Window
{
    public ApiDiagnosticsWindow()
    {
        InitializeComponent();
    }

    public void SetContent(string text)
    {
        DebugText.Text = text ?? string.Empty;
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Clipboard.SetText(DebugText.Text ?? string.Empty);
        }
        catch
        {
            // ignore clipboard errors
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
