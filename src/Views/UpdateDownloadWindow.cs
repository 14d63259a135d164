/*
 * Shows a fixed-width dialog that fits its height to the content. Its UpdateProgress method takes
 * each UpdateDownloadProgress report, moves the 0–100 bar to the report's Percent and rewrites the
 * status line.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using TradeJournal.Services;

namespace TradeJournal.Views;

/// <summary>Shows the installer download's progress.</summary>
public sealed class UpdateDownloadWindow : Window
{
    private readonly ProgressBar bar = new() { Minimum = 0, Maximum = 100, Height = 8 };
    private readonly TextBlock text = new() { Text = "Starting download..." };

    public UpdateDownloadWindow()
    {
        Title = "Downloading Update";
        Width = 420;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brush.Parse("#1E1E1E");
        Content = new StackPanel { Margin = new Thickness(20), Spacing = 12, Children = { text, bar } };
    }

    public void UpdateProgress(UpdateDownloadProgress progress)
    {
        bar.Value = progress.Percent;
        // Byte counts are divided by 1024.0 and shown without decimals, so 1,536,000 of 3,072,000
        // bytes reads "Downloaded 1,500 of 3,000 KB".
        text.Text = $"Downloaded {progress.BytesReceived / 1024.0:N0} of {progress.TotalBytes / 1024.0:N0} KB ({progress.Percent:N0} %)";
    }
}
