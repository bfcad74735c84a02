/*
 * Builds, in code, a fixed-width, topmost dark window that tells the user a given version is
 * available and offers three buttons: update, see changes and cancel. Each button's click handler
 * stores its choice in _choice and closes the window. Show creates the dialog, runs it modally and
 * returns that stored choice once the window has closed. All buttons get a template built in code
 * from static frozen brushes, with a mouse-over trigger that swaps the background of the
 * template's Border.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace QuickPen.App.Updates;

/// <summary>
/// Styled prompt shown when the launch update check finds a newer published release.
/// Three actions, with the primary "Update to vX.Y.Z" highlighted: run the update,
/// open the release changes, or cancel.
/// </summary>
public sealed class UpdatePromptDialog : Window
{
    /// <summary>
    /// Static and frozen, so every dialog and every button template shares the same brushes, and
    /// none of them can be changed after creation.
    /// </summary>
    private static readonly Brush WindowBackground = Frozen("#0F1115");
    private static readonly Brush TitleForeground = Frozen("#F1F5F9");
    private static readonly Brush MessageForeground = Frozen("#A8B3C7");

    /// <summary>
    /// PrimaryBackground is also used as the primary button's border brush, so that button shows no
    /// separately coloured outline.
    /// </summary>
    private static readonly Brush PrimaryBackground = Frozen("#2D5BFF");
    private static readonly Brush PrimaryHover = Frozen("#2454E8");
    private static readonly Brush PrimaryForeground = Frozen("#EAF2FF");

    private static readonly Brush SecondaryBackground = Frozen("#1F2937");
    private static readonly Brush SecondaryHover = Frozen("#243247");
    private static readonly Brush SecondaryForeground = Frozen("#E2E8F0");
    private static readonly Brush SecondaryBorder = Frozen("#334155");

    /// <summary>
    /// Set by a button handler just before Close; if the window is closed any other way, it keeps
    /// the enum's default value, and Show returns that value.
    /// </summary>
    private UpdatePromptChoice _choice;

    public UpdatePromptDialog(string version)
    {
        var localization = Localization.AppLocalization.Current;

        // The same localized key feeds both the window caption and the heading TextBlock below.
        Title = localization.Get("update.available.title");
        Width = 460;
        // Width is fixed while height follows the content, so a long translated message wraps and
        // grows the window downward; MinHeight keeps a short message from producing a cramped
        // window.
        SizeToContent = SizeToContent.Height;
        MinHeight = 200;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        ShowInTaskbar = false;
        Background = WindowBackground;
        Foreground = TitleForeground;
        FontFamily = new FontFamily("Segoe UI");

        var stack = new StackPanel
        {
            Margin = new Thickness(28, 26, 28, 24),
            HorizontalAlignment = HorizontalAlignment.Center
        };

        stack.Children.Add(new TextBlock
        {
            Text = localization.Get("update.available.title"),
            Foreground = TitleForeground,
            FontSize = 20,
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 0, 0, 10)
        });

        // Format inserts the version into the localized message; the same version string also goes
        // into the primary button's label.
        stack.Children.Add(new TextBlock
        {
            Text = localization.Format("update.available.message", version),
            Foreground = MessageForeground,
            FontSize = 14,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 22)
        });

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center
        };

        // The minWidth values 130, 110 and 90 are only floors; the template's 16-pixel side
        // padding plus a long label can make a button wider.
        var updateButton = CreateButton(localization.Format("update.button.update_to", version),
            primary: true, minWidth: 130);
        // The choice must be recorded before Close, because Show reads _choice only after
        // ShowDialog returns, and that happens when the window closes.
        updateButton.Click += (_, _) => { _choice = UpdatePromptChoice.Update; Close(); };

        var changesButton = CreateButton(localization.Get("update.button.see_changes"),
            primary: false, minWidth: 110);
        // Only the second and third buttons get a 10-pixel left margin, which spaces the row
        // without pushing the first button off centre.
        changesButton.Margin = new Thickness(10, 0, 0, 0);
        changesButton.Click += (_, _) => { _choice = UpdatePromptChoice.SeeChanges; Close(); };

        var cancelButton = CreateButton(localization.Get("update.button.cancel"),
            primary: false, minWidth: 90);
        cancelButton.Margin = new Thickness(10, 0, 0, 0);
        cancelButton.Click += (_, _) => { _choice = UpdatePromptChoice.Cancel; Close(); };

        actions.Children.Add(updateButton);
        actions.Children.Add(changesButton);
        actions.Children.Add(cancelButton);
        stack.Children.Add(actions);

        Content = stack;
    }

    /// <summary>
    /// Picks the primary or secondary background, hover and border brushes, then gives the button
    /// its own template built from them, together with a matching foreground and font weight.
    /// </summary>
    private static Button CreateButton(string text, bool primary, double minWidth)
    {
        var bg = primary ? PrimaryBackground : SecondaryBackground;
        var hover = primary ? PrimaryHover : SecondaryHover;
        var border = primary ? PrimaryBackground : SecondaryBorder;

        var button = new Button
        {
            Content = text,
            MinWidth = minWidth,
            Height = 36,
            Foreground = primary ? PrimaryForeground : SecondaryForeground,
            FontSize = 13,
            FontWeight = primary ? FontWeights.SemiBold : FontWeights.Normal,
            Cursor = System.Windows.Input.Cursors.Hand,
            Template = BuildButtonTemplate(bg, hover, border)
        };
        return button;
    }

    private static ControlTemplate BuildButtonTemplate(Brush background, Brush hover, Brush border)
    {
        // The Border is named "Bd" so that the hover trigger's Setter can target it by name inside
        // the template.
        var template = new ControlTemplate(typeof(Button));
        var borderFactory = new FrameworkElementFactory(typeof(Border), "Bd");
        borderFactory.SetValue(Border.BackgroundProperty, background);
        borderFactory.SetValue(Border.BorderBrushProperty, border);
        borderFactory.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        borderFactory.SetValue(Border.PaddingProperty, new Thickness(16, 0, 16, 0));

        // The ContentPresenter centres the button's Content string inside the padded, rounded
        // Border.
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenter.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
        borderFactory.AppendChild(presenter);

        template.VisualTree = borderFactory;

        // When the templated Button's IsMouseOver is true, only the Border's background switches
        // to the hover brush; the border brush and the text colour stay the same.
        var trigger = new Trigger { Property = IsMouseOverProperty, Value = true };
        trigger.Setters.Add(new Setter(Border.BackgroundProperty, hover, "Bd"));
        template.Triggers.Add(trigger);
        return template;
    }

    private static Brush Frozen(string hex)
    {
        // The hex string is parsed by ColorConverter, and the brush is frozen before it is stored
        // in a static field.
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)!);
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Shows the prompt modally and returns the chosen action.
    /// </summary>
    public static UpdatePromptChoice Show(string version)
    {
        // Activate and Focus are called before ShowDialog, which blocks until a handler or the
        // user closes the window.
        var dialog = new UpdatePromptDialog(version);
        dialog.Activate();
        dialog.Focus();
        dialog.ShowDialog();
        // Whatever _choice holds once the modal loop ends is returned.
        return dialog._choice;
    }
}
