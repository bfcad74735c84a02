using System.Diagnostics;
using System.Windows;
using QuickPen.App.Domain.Licensing;
using QuickPen.App.Infrastructure;

namespace QuickPen.App.Licensing;

/// <summary>
/// Tells the user that a tool needs QuickPen Pro and offers the buy page, the activation dialog
/// (for a key they already have), or carrying on free.
/// </summary>
public sealed class UpgradePromptService
{
    private const string BuyProUrl = "https://store.example/l/quick-pen-pro";
    private readonly Action _showActivationDialog;

    public UpgradePromptService(Action showActivationDialog)
    {
        _showActivationDialog = showActivationDialog ?? throw new ArgumentNullException(nameof(showActivationDialog));
    }

    public UpgradePromptChoice Show(Feature feature)
    {
        var answer = MessageBox.Show(
            $"{feature} is part of QuickPen Pro.\n\nYes: get QuickPen Pro.\nNo: enter a licence key you already have.\nCancel: continue with the free plan.",
            "QuickPen Pro",
            MessageBoxButton.YesNoCancel,
            MessageBoxImage.Information);
        var choice = answer switch
        {
            MessageBoxResult.Yes => UpgradePromptChoice.Upgrade,
            MessageBoxResult.No => UpgradePromptChoice.AlreadyHaveKey,
            _ => UpgradePromptChoice.ContinueFree
        };

        if (choice == UpgradePromptChoice.Upgrade)
        {
            try
            {
                Process.Start(new ProcessStartInfo { FileName = BuyProUrl, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                AppLogger.Error("Failed to open buy page from upgrade prompt.", ex);
            }
        }
        else if (choice == UpgradePromptChoice.AlreadyHaveKey)
        {
            _showActivationDialog();
        }

        return choice;
    }
}
