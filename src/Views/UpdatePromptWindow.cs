/*
 * Builds a modal yes/no dialog whose two buttons close it with true or false. The public
 * constructor fills in the update offer with the buttons Download and Later. CreateQuestion reuses
 * the same private layout for any other question, with Yes and No.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace TradeJournal.Views;

/// <summary>A yes/no question of the update flow; ShowDialog&lt;bool&gt; returns the answer.</summary>
public sealed class UpdatePromptWindow : Window
{
    public UpdatePromptWindow(string version, string published)
        : this("Update Available",
            $"Trade Journal {version} is available{(string.IsNullOrWhiteSpace(published) ? "" : $" (published {published})")}.\n\nDownload and install it now?",
            "Download", "Later")
    {
    }

    private UpdatePromptWindow(string title, string message, string yesText, string noText)
    {
        Title = title;
        Width = 460;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brush.Parse("#1E1E1E");
        // IsDefault lets Enter press the yes button, and IsCancel lets Escape press the no button.
        var yes = new Button { Content = yesText, IsDefault = true, MinWidth = 100 };
        var no = new Button { Content = noText, IsCancel = true, MinWidth = 100 };
        yes.Click += (_, _) => Close(true);
        no.Click += (_, _) => Close(false);
        Content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 16,
            Children =
            {
                new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8,
                    Children = { no, yes }
                }
            }
        };
    }

    public static UpdatePromptWindow CreateQuestion(string title, string message) => new(title, message, "Yes", "No");
}
