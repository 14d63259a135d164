/*
 * Builds a history trade card in code that gives two views of one trade: a one-line summary grid
 * and an expanded details panel. Their visibility binds to IsExpanded and to its negation, so for
 * a boolean value exactly one of them shows. Both toggle buttons bind the same
 * ToggleExpandCommand. Every text reads from the card's DataContext by property name. The local
 * helper functions share the four brushes and build the repeated texts and buttons, and the
 * entries list gets one BuildTradeEntryRow row per entry.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using TradeJournal.Models;
using TradeJournal.Services;
using TradeJournal.ViewModels;

namespace TradeJournal.Views;

public partial class MainWindow : Window
{
    private Control BuildTradeCard()
    {
        // Immutable brushes can be shared by many controls, so these four instances serve every
        // fixed colour in the card.
        IBrush primaryBrush = new ImmutableSolidColorBrush(Color.FromRgb(0xF3, 0xF3, 0xF3));
        IBrush accentBrush = new ImmutableSolidColorBrush(Color.FromRgb(0x75, 0xBE, 0xFF));
        IBrush secondaryBrush = new ImmutableSolidColorBrush(Color.FromRgb(0xCC, 0xCC, 0xCC));
        IBrush mutedBrush = new ImmutableSolidColorBrush(Color.FromRgb(0x85, 0x85, 0x85));

        // Creates a new TextBlock on each call. This matters because a control can have only one
        // parent, so the symbol, direction and number texts are built twice rather than shared
        // between the two views.
        TextBlock BoundText(string path, IBrush foreground)
        {
            var text = new TextBlock { Foreground = foreground };
            text.Bind(TextBlock.TextProperty, new Binding(path));
            return text;
        }

        TextBlock HeadlineText(string path, IBrush foreground, double fontSize, bool semiBold)
        {
            var text = BoundText(path, foreground);
            text.FontSize = fontSize;
            if (semiBold)
                text.FontWeight = FontWeight.SemiBold;
            text.VerticalAlignment = VerticalAlignment.Center;
            return text;
        }

        // The expand and collapse buttons both come from here and bind the same ToggleIcon and
        // ToggleExpandCommand, so either one flips the single IsExpanded state. Only the tooltip
        // differs.
        Button ToggleButton(string tip)
        {
            var button = new Button();
            button.Classes.Add("icon");
            button.Classes.Add("toggle-icon");
            button.Bind(ContentControl.ContentProperty, new Binding("ToggleIcon"));
            button.Bind(Button.CommandProperty, new Binding("ToggleExpandCommand"));
            ToolTip.SetTip(button, tip);
            return button;
        }

        // Called once for each view, because one button cannot be placed in both the summary row
        // and the details header.
        Button AttachmentsButton()
        {
            var button = new Button();
            button.Bind(ContentControl.ContentProperty, new Binding("AttachmentsLabel"));
            button.Bind(Button.CommandProperty, new Binding("OpenAttachmentsCommand"));
            ToolTip.SetTip(button, "Trade Attachments");
            return button;
        }

        var card = new Border();
        card.Classes.Add("trade-card");
        DragDrop.SetAllowDrop(card, true);

        var layout = new StackPanel { Spacing = 8 };
        card.Child = layout;

        // Collapsed summary row
        var collapsedRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,110,110,90,*,130,150,Auto"),
            ColumnSpacing = 10
        };
        // The '!' prefix negates the bound value. With IsExpanded false, this row shows and the
        // details panel hides; with it true, the reverse.
        collapsedRow.Bind(Visual.IsVisibleProperty, new Binding("!IsExpanded"));
        layout.Children.Add(collapsedRow);

        // Columns hold the toggle, then symbol (110), direction (110) and number (90). Notes take
        // the star width, followed by date (130), P&L (150) and the attachments button at its
        // natural width.
        var expandButton = ToggleButton("Expand Trade");
        Grid.SetColumn(expandButton, 0);
        collapsedRow.Children.Add(expandButton);

        var symbolText = HeadlineText("Symbol", primaryBrush, 19, true);
        Grid.SetColumn(symbolText, 1);
        collapsedRow.Children.Add(symbolText);

        var directionText = HeadlineText("Direction", accentBrush, 19, true);
        Grid.SetColumn(directionText, 2);
        collapsedRow.Children.Add(directionText);

        var numberText = HeadlineText("DisplayNumber", secondaryBrush, 16, false);
        Grid.SetColumn(numberText, 3);
        collapsedRow.Children.Add(numberText);

        var notesText = BoundText("Notes", mutedBrush);
        notesText.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(notesText, 4);
        collapsedRow.Children.Add(notesText);

        var dateText = BoundText("DateText", secondaryBrush);
        dateText.VerticalAlignment = VerticalAlignment.Center;
        dateText.HorizontalAlignment = HorizontalAlignment.Right;
        Grid.SetColumn(dateText, 5);
        collapsedRow.Children.Add(dateText);

        var pnlText = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        // Both the text and its colour bind to the trade, so the P&L colour follows PnlBrush
        // instead of one of the fixed brushes.
        pnlText.Bind(TextBlock.TextProperty, new Binding("PnlText"));
        pnlText.Bind(TextBlock.ForegroundProperty, new Binding("PnlBrush"));
        Grid.SetColumn(pnlText, 6);
        collapsedRow.Children.Add(pnlText);

        var collapsedAttachments = AttachmentsButton();
        Grid.SetColumn(collapsedAttachments, 7);
        collapsedRow.Children.Add(collapsedAttachments);

        // Expanded details
        var details = new StackPanel { Spacing = 8 };
        details.Bind(Visual.IsVisibleProperty, new Binding("IsExpanded"));
        layout.Children.Add(details);

        // Only the title panel stretches. The toggle, the date range and the actions keep their
        // natural widths at the edges.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto") };
        details.Children.Add(header);

        var collapseButton = ToggleButton("Collapse Trade");
        collapseButton.Margin = new Thickness(0, 0, 8, 0);
        Grid.SetColumn(collapseButton, 0);
        header.Children.Add(collapseButton);

        var titlePanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 10
        };
        Grid.SetColumn(titlePanel, 1);
        titlePanel.Children.Add(HeadlineText("Symbol", primaryBrush, 19, true));
        titlePanel.Children.Add(HeadlineText("Direction", accentBrush, 19, true));
        titlePanel.Children.Add(HeadlineText("DisplayNumber", secondaryBrush, 16, false));
        header.Children.Add(titlePanel);

        var dateRangeText = BoundText("DateRangeText", secondaryBrush);
        dateRangeText.VerticalAlignment = VerticalAlignment.Center;
        dateRangeText.Margin = new Thickness(0, 0, 10, 0);
        Grid.SetColumn(dateRangeText, 2);
        header.Children.Add(dateRangeText);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        Grid.SetColumn(actions, 3);
        actions.Children.Add(AttachmentsButton());

        var deleteButton = new Button { Content = "\uE74D" };
        deleteButton.Classes.Add("icon");
        deleteButton.Classes.Add("delete-icon");
        deleteButton.Bind(Button.CommandProperty, new Binding("DeleteCommand"));
        ToolTip.SetTip(deleteButton, "Delete Trade");
        actions.Children.Add(deleteButton);
        header.Children.Add(actions);

        // The notes appear again here as a full-width line. In the summary row they are limited to
        // the star column.
        details.Children.Add(BoundText("Notes", mutedBrush));

        var entries = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<TradeEntryViewModel>((entry, scope) => BuildTradeEntryRow())
        };
        // The ItemTemplate matches TradeEntryViewModel items. Each one gets a BuildTradeEntryRow
        // row whose bindings read that entry.
        entries.Bind(ItemsControl.ItemsSourceProperty, new Binding("Entries"));
        details.Children.Add(entries);

        var summaryRow = new Border();
        summaryRow.Classes.Add("entry-row");
        // The summary line shows only while HasSummary is true. The entry-row class gives it the
        // same border style as the entries above it.
        summaryRow.Bind(Visual.IsVisibleProperty, new Binding("HasSummary"));
        var summaryText = BoundText("SummaryText", primaryBrush);
        summaryText.FontWeight = FontWeight.SemiBold;
        summaryRow.Child = summaryText;
        details.Children.Add(summaryRow);

        return card;
    }
}
