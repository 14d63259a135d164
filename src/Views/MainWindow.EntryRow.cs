/*
 * Builds an entry row in code in which every text and command is a binding by property name, so
 * the row shows whatever object becomes its DataContext. EntryRowTemplate wraps the same builder
 * as a data template. CompiledCards.BuildOpenTradeEntry in MainWindow.Cards.cs calls BuildEntryRow
 * directly for the open-position card's entries.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Themes.Fluent;

namespace TradeJournal.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Ignores both the item and the name scope and builds a new row for each item. The row's
    /// bindings pick up the item through the inherited DataContext.
    /// </summary>
    private static readonly IDataTemplate EntryRowTemplate = new FuncDataTemplate<object>((_, _) => BuildEntryRow());

    private static Control BuildEntryRow()
    {
        var row = new Border();
        row.Classes.Add("entry-row");
        DragDrop.SetAllowDrop(row, true);

        // Fixed widths of 120 and 150 keep the time and kind columns aligned across rows. The
        // wrapping description takes the remaining width, and the buttons take only what they
        // need.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("120,150,*,Auto")
        };
        row.Child = grid;

        // ImmutableSolidColorBrush takes a packed ARGB value. In 0xFFF3F3F3 the top byte FF is
        // full alpha, and red, green and blue are each F3.
        var heading = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            Foreground = new ImmutableSolidColorBrush(0xFFF3F3F3)
        };
        heading.Bind(TextBlock.TextProperty, new Binding("TimestampText"));
        grid.Children.Add(heading);

        var subheading = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(0xFF858585)
        };
        Grid.SetColumn(subheading, 1);
        subheading.Bind(TextBlock.TextProperty, new Binding("KindText"));
        grid.Children.Add(subheading);

        var notes = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = new ImmutableSolidColorBrush(0xFFCCCCCC)
        };
        Grid.SetColumn(notes, 2);
        notes.Bind(TextBlock.TextProperty, new Binding("Description"));
        grid.Children.Add(notes);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Margin = new Thickness(10, 0, 0, 0)
        };
        Grid.SetColumn(actions, 3);
        grid.Children.Add(actions);

        var attachmentsButton = new Button();
        attachmentsButton.Bind(ContentControl.ContentProperty, new Binding("AttachmentButtonText"));
        attachmentsButton.Bind(Button.CommandProperty, new Binding("ShowAttachmentsCommand"));
        ToolTip.SetTip(attachmentsButton, "Entry Attachments");
        actions.Children.Add(attachmentsButton);

        var editButton = new Button { Content = "\uE713" };
        editButton.Classes.Add("icon");
        editButton.Classes.Add("edit-icon");
        editButton.Bind(Button.CommandProperty, new Binding("EditCommand"));
        ToolTip.SetTip(editButton, "Edit Entry");
        actions.Children.Add(editButton);

        var deleteButton = new Button { Content = "\uE74D" };
        deleteButton.Classes.Add("icon");
        deleteButton.Classes.Add("delete-icon");
        deleteButton.Bind(Button.CommandProperty, new Binding("DeleteCommand"));
        ToolTip.SetTip(deleteButton, "Delete Entry");
        actions.Children.Add(deleteButton);

        return row;
    }
}
