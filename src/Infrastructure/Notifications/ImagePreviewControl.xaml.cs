/*
 * Shows an image file as a preview that fades in, with a placeholder until it is ready. Each
 * change of Preview resets the view and checks the file. It then decodes the image on the thread
 * pool and applies the result on the UI thread. A load counter shared by all loads lets only the
 * newest load show its bitmap.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace QuickPen.App.Infrastructure.Notifications;

public partial class ImagePreviewControl : UserControl
{
    public static readonly DependencyProperty PreviewProperty = DependencyProperty.Register(
        nameof(Preview),
        typeof(NotificationImagePreview),
        typeof(ImagePreviewControl),
        new PropertyMetadata(null, OnPreviewChanged));

    /// <summary>
    /// Load counter: if loads 1 and 2 overlap, load 1 finishes, sees 2 and discards its bitmap.
    /// </summary>
    private int _loadToken;

    public ImagePreviewControl()
    {
        InitializeComponent();
    }

    public NotificationImagePreview? Preview
    {
        get => (NotificationImagePreview?)GetValue(PreviewProperty);
        set => SetValue(PreviewProperty, value);
    }

    private static void OnPreviewChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ImagePreviewControl control)
        {
            _ = control.LoadPreviewAsync();
        }
    }

    private async Task LoadPreviewAsync()
    {
        int token = ++_loadToken;
        // The running animation must be cleared first, or its animated opacity would override
        // setting the value to 0.
        PreviewImage.BeginAnimation(OpacityProperty, null);
        PreviewImage.Opacity = 0;
        PreviewImage.Source = null;
        Placeholder.Visibility = Visibility.Visible;

        NotificationImagePreview? preview = Preview;
        if (preview is null || string.IsNullOrWhiteSpace(preview.FilePath))
        {
            AppLogger.Info("Notification preview skipped: file path missing.");
            return;
        }

        if (!File.Exists(preview.FilePath))
        {
            AppLogger.Info($"Notification preview fallback: file not found '{preview.FilePath}'.");
            return;
        }

        try
        {
            // ConfigureAwait(true) resumes on the UI thread, so the control can be updated after
            // decoding.
            BitmapImage? bitmap = await Task.Run(() => LoadBitmap(preview)).ConfigureAwait(true);
            if (token != _loadToken || bitmap is null)
            {
                return;
            }

            PreviewImage.Source = bitmap;
            Placeholder.Visibility = Visibility.Collapsed;
            DoubleAnimation fadeInAnimation = new(1, TimeSpan.FromMilliseconds(160));
            PreviewImage.BeginAnimation(OpacityProperty, fadeInAnimation);
            AppLogger.Info($"Notification preview loaded: '{preview.FilePath}' ({bitmap.PixelWidth}x{bitmap.PixelHeight}).");
        }
        catch (Exception ex)
        {
            AppLogger.Error($"Notification preview failed for '{preview.FilePath}'.", ex);
        }
    }

    private static BitmapImage LoadBitmap(NotificationImagePreview preview)
    {
        using FileStream stream = new(
            preview.FilePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        // OnLoad reads all the data during EndInit, so the stream can be disposed on return.
        // Freeze lets this bitmap, built on the thread pool, be used on the UI thread.
        BitmapImage bitmap = new();
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        // The decode width never drops below 64, so a requested width of 32 decodes at 64.
        bitmap.DecodePixelWidth = Math.Max(64, preview.DecodePixelWidth);
        bitmap.StreamSource = stream;
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }
}
