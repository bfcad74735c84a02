using System.Windows;
using System.Windows.Media;

namespace QuickPen.App.Licensing;

/// <summary>
/// Takes a licence key and hands it to the activation callback, showing the callback's message;
/// the dialog closes itself after a successful activation.
/// </summary>
public partial class ActivateLicenseDialog : Window
{
    private readonly Func<string, Task<(bool Success, string Message)>> _activate;

    public ActivateLicenseDialog(Func<string, Task<(bool Success, string Message)>> activate)
    {
        _activate = activate ?? throw new ArgumentNullException(nameof(activate));
        InitializeComponent();
        Loaded += (_, _) => LicenseKeyTextBox.Focus();
    }

    private async void ActivateButton_OnClick(object sender, RoutedEventArgs e)
    {
        ActivateButton.IsEnabled = false;
        try
        {
            var (success, message) = await _activate(LicenseKeyTextBox.Text);
            FeedbackText.Text = message;
            FeedbackText.Foreground = success ? Brushes.ForestGreen : Brushes.Firebrick;
            if (success)
            {
                DialogResult = true;
            }
        }
        finally
        {
            ActivateButton.IsEnabled = true;
        }
    }
}
