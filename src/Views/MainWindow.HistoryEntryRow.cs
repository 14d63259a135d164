/*
 * Builds one journal entry row of the history card in code. The row holds
 * no data of its own: every text, label and command is a binding by property name. Whatever object
 * becomes the row's data context supplies the time, kind, description, attachment label and the three
 * commands. Styles can reach the row and its buttons through the classes added here.
 */
using System.Net.Http;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using TradeJournal.Models;
using TradeJournal.Services;

namespace TradeJournal.Views
{
    public partial class MainWindow : Window
    {
        private static Control BuildTradeEntryRow()
        {
            var row = new Border();
            row.Classes.Add("entry-row");
            // Marks the border as a drop target. No drop handler is attached in this method.
            DragDrop.SetAllowDrop(row, true);

            // The time gets 120 pixels and the kind 150. The description takes the remaining width,
            // and the buttons take only what they need. Because the description wraps inside the
            // star column, a long one makes the row taller instead of wider.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("120,150,*,Auto")
            };
            row.Child = grid;

            var dateText = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                Foreground = new SolidColorBrush(Color.Parse("#F3F3F3"))
            };
            // Binding paths resolve against the inherited data context at run time. A misspelled
            // or missing property leaves the text empty instead of raising an error.
            dateText.Bind(TextBlock.TextProperty, new Binding("TimestampText"));
            grid.Children.Add(dateText);

            var kindText = new TextBlock
            {
                Foreground = new SolidColorBrush(Color.Parse("#858585"))
            };
            Grid.SetColumn(kindText, 1);
            kindText.Bind(TextBlock.TextProperty, new Binding("KindText"));
            grid.Children.Add(kindText);

            var descriptionText = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(Color.Parse("#CCCCCC"))
            };
            Grid.SetColumn(descriptionText, 2);
            descriptionText.Bind(TextBlock.TextProperty, new Binding("Description"));
            grid.Children.Add(descriptionText);

            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Margin = new Thickness(10, 0, 0, 0)
            };
            Grid.SetColumn(actions, 3);
            grid.Children.Add(actions);

            var attachmentsButton = new Button();
            // The label is bound, so it follows the entry's value without the row being rebuilt.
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

            // Returning the border, not the grid, keeps the entry-row class and the drop setting
            // on the outermost control.
            return row;
        }
    }
}
