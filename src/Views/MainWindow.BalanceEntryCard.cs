/*
 * Code-behind for the journal's main window: it reaches the window's storage provider, asks the
 * user to confirm an overwrite, and builds balance-entry cards in code.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using System.Threading.Tasks;
using TradeJournal.Models;
using TradeJournal.ViewModels;

namespace TradeJournal.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Tries three ways of reaching the window's storage provider in turn, ignoring any exception
    /// from each, and returns null only when all three fail.
    /// </summary>
    private static IStorageProvider? GetStorageProvider(Window window)
    {
        try
        {
            var provider = window.GetType().GetProperty("StorageProvider")?.GetValue(window) as IStorageProvider;
            if (provider != null) return provider;
        }
        catch { }
        try
        {
            var getter = typeof(TopLevel).GetMethod("get_StorageProvider");
            var provider = getter?.Invoke(window, null) as IStorageProvider;
            if (provider != null) return provider;
        }
        catch { }
        try
        {
            var provider = Avalonia.Controls.TopLevel.GetTopLevel(window)?.StorageProvider;
            if (provider != null) return provider;
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Builds one balance-entry card whose bindings use paths relative to the card's DataContext,
    /// so the data comes from whatever object becomes that context, such as an item in an items
    /// control.
    /// </summary>
    private static Control BuildBalanceEntryCard()
    {
        var card = new Border();
        card.Classes.Add("trade-card");
        DragDrop.SetAllowDrop(card, true);

        // The star column takes the remaining width for the label and date, while the amount and
        // the actions only take the width they need.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            ColumnSpacing = 12
        };
        card.Child = grid;

        var infoPanel = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 10,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        };
        grid.Children.Add(infoPanel);

        var label = new TextBlock
        {
            FontSize = 19,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        };
        label.Bind(TextBlock.TextProperty, new Binding("KindText"));
        // The label and the amount text bind to the same AmountBrush, so both show the same
        // colour.
        label.Bind(TextBlock.ForegroundProperty, new Binding("AmountBrush"));
        infoPanel.Children.Add(label);

        var dateText = new TextBlock
        {
            Foreground = Brush.Parse("#858585"),
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        };
        dateText.Bind(TextBlock.TextProperty, new Binding("TimestampText"));
        infoPanel.Children.Add(dateText);

        var amountText = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        };
        Grid.SetColumn(amountText, 1);
        amountText.Bind(TextBlock.TextProperty, new Binding("AmountText"));
        amountText.Bind(TextBlock.ForegroundProperty, new Binding("AmountBrush"));
        grid.Children.Add(amountText);

        var actionPanel = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        };
        Grid.SetColumn(actionPanel, 2);
        grid.Children.Add(actionPanel);

        var balanceText = new TextBlock
        {
            Foreground = Brush.Parse("#CCCCCC"),
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        };
        balanceText.Bind(TextBlock.TextProperty, new Binding("AccountBalanceText"));
        actionPanel.Children.Add(balanceText);

        var deleteBtn = new Button { Content = "\uE74D" };
        deleteBtn.Classes.Add("icon");
        deleteBtn.Classes.Add("delete-icon");
        // The entry's own DeleteCommand runs when the button is pressed, so this card never
        // removes anything itself.
        deleteBtn.Bind(Button.CommandProperty, new Binding("DeleteCommand"));
        ToolTip.SetTip(deleteBtn, "Delete Balance Entry");
        actionPanel.Children.Add(deleteBtn);

        return card;
    }

    private async Task<bool> ConfirmOverwriteAsync(string message)
    {
        var dialog = new Window
        {
            Title = "Confirm",
            Width = 400, Height = 160,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        // The Yes handler sets this captured flag before closing, so closing by Cancel or the
        // title bar returns false.
        var overwrote = false;
        var panel = new StackPanel { Margin = new Thickness(20), Spacing = 16 };
        panel.Children.Add(new TextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        var btns = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right };
        var yesBtn = new Button { Content = "Yes, Overwrite" };
        yesBtn.Click += (_, _) => { overwrote = true; dialog.Close(); };
        var cancelBtn = new Button { Content = "Cancel" };
        cancelBtn.Click += (_, _) => dialog.Close();
        btns.Children.Add(yesBtn);
        btns.Children.Add(cancelBtn);
        panel.Children.Add(btns);
        dialog.Content = panel;
        // Waits until the dialog closes, whichever button or window action closed it.
        await dialog.ShowDialog(this);
        return overwrote;
    }
}
