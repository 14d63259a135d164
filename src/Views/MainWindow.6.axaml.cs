/*
 * Code-behind for the journal's main window: it opens trade dialogs, copies filter selections from
 * the combo boxes into the view model, asks the user to confirm an overwrite, turns a screenshot
 * into a prefilled new trade, and builds balance-entry cards in code. Each dialog is awaited
 * modally against this window. The view model is the only shared state: handlers set its IsDirty
 * flag, its filter selections and its ErrorMessage, and read CurrentBalance to prefill new trades.
 */
#pragma warning disable CS0105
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
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        // The label and the amount text bind to the same AmountBrush, so both show the same
        // colour.
        label.Bind(TextBlock.ForegroundProperty, new Binding("AmountBrush"));
        infoPanel.Children.Add(label);

        var dateText = new TextBlock
        {
            Foreground = Brush.Parse("#858585"),
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        };
        dateText.Bind(TextBlock.TextProperty, new Binding("DateText"));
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
        balanceText.Bind(TextBlock.TextProperty, new Binding("BalanceText"));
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

    private async void NewTrade_Click(object? sender, RoutedEventArgs e)
    {
        // The new trade starts dated today, as a long trade with outcome "Open", and its balance
        // before is the view model's current balance.
        var dlg = new TradeEditDialog(new Trade
        {
            Date = DateTime.Today,
            Direction = TradeDirection.Long,
            OutcomeText = "Open",
            AccountBalanceBefore = ViewModel.CurrentBalance
        });
        var r = await dlg.ShowDialog<bool?>(this);
        // A false or null result, for example when the window is closed without saving, leaves
        // IsDirty unchanged.
        if (r == true) ViewModel.IsDirty = true;
    }

    private async void EditTrade_Click(object? sender, RoutedEventArgs e)
    {
        await EditSelectedTradeAsync();
    }

    private void FilterCategory_Changed(object? sender, SelectionChangedEventArgs e)
    {
        // SelectedIndex is -1 when nothing is selected, so the bounds check skips that case. The
        // check also assumes the combo box lists its items in the same order as FilterCategories.
        // The three handlers below follow the same pattern.
        if (FilterCategory.SelectedIndex >= 0 && FilterCategory.SelectedIndex < ViewModel.FilterCategories.Count)
            ViewModel.SelectedCategory = ViewModel.FilterCategories[FilterCategory.SelectedIndex];
    }

    private void FilterType_Changed(object? sender, SelectionChangedEventArgs e)
    {
        if (FilterType.SelectedIndex >= 0 && FilterType.SelectedIndex < ViewModel.TradeTypes.Count)
            ViewModel.SelectedType = ViewModel.TradeTypes[FilterType.SelectedIndex];
    }

    private void FilterOutcome_Changed(object? sender, SelectionChangedEventArgs e)
    {
        if (FilterOutcome.SelectedIndex >= 0 && FilterOutcome.SelectedIndex < ViewModel.Outcomes.Count)
            ViewModel.SelectedOutcome = ViewModel.Outcomes[FilterOutcome.SelectedIndex];
    }

    private void BalanceRange_Changed(object? sender, SelectionChangedEventArgs e)
    {
        if (BalanceRange.SelectedIndex >= 0 && BalanceRange.SelectedIndex < ViewModel.BalanceRanges.Count)
            ViewModel.SelectedBalanceRange = ViewModel.BalanceRanges[BalanceRange.SelectedIndex];
    }

    private void ClearFilters_Click(object? sender, RoutedEventArgs e)
    {
        // The view model is reset first. Setting each SelectedIndex to 0 afterwards raises the
        // changed handlers above, which write the first entry of each list back into the view
        // model.
        ViewModel.ClearFilters();
        FilterCategory.SelectedIndex = 0;
        FilterType.SelectedIndex = 0;
        FilterOutcome.SelectedIndex = 0;
        BalanceRange.SelectedIndex = 0;
        FilterDateFrom.SelectedDate = null;
        FilterDateTo.SelectedDate = null;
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

    private async Task AddTradeFromScreenshotAsync(string imagePath)
    {
        try
        {
            var visionService = new ClaudeVisionService();
            // Only the parsed date is used below. If it is null, the trade falls back to today,
            // and the balance before comes from the view model, just as for a manual new trade.
            var parsed = await visionService.ExtractTradeFromImageAsync(imagePath);

            var dialog = new TradeEditDialog(new Trade
            {
                Date = parsed.Date ?? DateTime.Today,
                AccountBalanceBefore = ViewModel.CurrentBalance
            });
            var newDialogWindow = new Window
            {
                Title = "Add Trade from Screenshot",
                Width = 820,
                Height = 520,
                CanResize = true,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Content = dialog
            };
            // The outer window's bool? result decides whether the data is marked dirty, as in
            // NewTrade_Click.
            var result = await newDialogWindow.ShowDialog<bool?>(this);

            if (result == true)
            {
                ViewModel.IsDirty = true;
            }
        }
        catch (Exception ex)
        {
            // Any failure in parsing or in the dialog is shown through ErrorMessage, so the
            // exception never leaves this method.
            ViewModel.ErrorMessage = $"Failed to parse trade from screenshot: {ex.Message}";
        }
    }
}
