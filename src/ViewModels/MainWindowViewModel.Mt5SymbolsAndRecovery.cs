/*
 * Builds settings panels and a modal dialog in code, and computes how a trade changes the recovery
 * debt. The MT5 panel and the pair list take caller-owned objects (a connector settings draft and
 * the pair list) and write each edit straight into them from event handlers, so those objects
 * track the form as the user works. The recovery dialog gives the user three outcomes and returns
 * the choice, or null when nothing was picked. ApplyRecovery is pure arithmetic on the debt and
 * has no UI.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TradeJournal.Models;
using TradeJournal.Services;

namespace TradeJournal.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Seeds every control from draft and then mirrors each edit back into it; the details section
    /// is greyed out whenever the connector is disabled.
    /// </summary>
    private Control CreateMt5SettingsPanel(Window owner,
        Mt5ConnectorSettings draft, List<TradePairSetting> pairs)
    {
        var enabled = new CheckBox { Content = "Use MT5 Connector",
            IsChecked = draft.Enabled };
        var auto = new CheckBox { Content = "Auto import",
            IsChecked = draft.AutoImport };
        var folder = new TextBox { Text = draft.ExportFolder,
            PlaceholderText = "MT5 export folder" };
        var browse = new Button { Content = "Browse..." };
        browse.Click += async (_, _) =>
        {
            // A cancelled picker returns an empty list, which leaves the folder text unchanged;
            // otherwise the first folder's local path is written to the text box, and the
            // TextChanged handler below copies it into draft.
            var picked = await owner.StorageProvider
                .OpenFolderPickerAsync(new FolderPickerOpenOptions
                { Title = "MT5 export folder", AllowMultiple = false });
            if (picked.Count > 0)
                folder.Text = picked[0].TryGetLocalPath();
        };
        // Both limits are one day in minutes; the correction can shift MT5 times backward or
        // forward by up to a day.
        var tolerance = new NumericUpDown { Minimum = 0, Maximum = 1440,
            Value = draft.MatchToleranceMinutes };
        var correction = new NumericUpDown { Minimum = -1440, Maximum = 1440,
            Value = draft.TimeCorrectionMinutes };
        var details = new StackPanel { Spacing = 16,
            IsEnabled = draft.Enabled };
        var folderRow = new Grid { ColumnDefinitions =
            new ColumnDefinitions("*,Auto"), ColumnSpacing = 8 };
        folderRow.Children.Add(folder);
        Grid.SetColumn(browse, 1); folderRow.Children.Add(browse);
        details.Children.Add(new StackPanel { Spacing = 6,
            Children = { SettingsHint("Export folder"), folderRow } });
        details.Children.Add(auto);
        var fields = new Grid { ColumnDefinitions =
            new ColumnDefinitions("*,*"), ColumnSpacing = 16 };
        fields.Children.Add(new StackPanel { Spacing = 6,
            Children = { SettingsHint("Match tolerance · minutes"), tolerance } });
        var correctionPanel = new StackPanel { Spacing = 6,
            Children = { SettingsHint("Time correction · minutes"), correction } };
        Grid.SetColumn(correctionPanel, 1); fields.Children.Add(correctionPanel);
        details.Children.Add(fields);
        details.Children.Add(SettingsHint(
            "Time correction is added to MT5 timestamps before matching."));
        var table = new StackPanel { Spacing = 0 };
        var tableHead = new Grid { ColumnDefinitions =
            new ColumnDefinitions("*,*"), ColumnSpacing = 10,
            Margin = new Thickness(10, 0, 10, 12) };
        tableHead.Children.Add(new TextBlock
        { Text = "Trade Journal pair", FontWeight = FontWeight.SemiBold });
        var mt5Head = new TextBlock { Text = "MT5 symbol",
            FontWeight = FontWeight.SemiBold };
        Grid.SetColumn(mt5Head, 1); tableHead.Children.Add(mt5Head);
        table.Children.Add(tableHead);
        foreach (var pair in pairs)
        {
            // Pairs without a stored mapping default to the journal symbol plus ".pro", so EURUSD
            // shows EURUSD.pro.
            var value = new TextBox { Text = draft.Symbols
                .GetValueOrDefault(pair.Symbol, pair.Symbol + ".pro") };
            // The mapping is stored at once, so every listed pair has an entry in draft.Symbols
            // even if its box is never edited.
            draft.Symbols[pair.Symbol] = value.Text;
            // Edits are trimmed, and a null text is stored as an empty string.
            value.TextChanged += (_, _) =>
                draft.Symbols[pair.Symbol] = value.Text?.Trim() ?? "";
            var row = new Grid { ColumnDefinitions =
                new ColumnDefinitions("*,*"), ColumnSpacing = 10 };
            row.Children.Add(new TextBlock
            { Text = pair.Symbol, VerticalAlignment = VerticalAlignment.Center });
            Grid.SetColumn(value, 1); row.Children.Add(value);
            table.Children.Add(new Border { Padding = new Thickness(10, 8),
                BorderBrush = Brush.Parse("#3C3C3C"),
                BorderThickness = new Thickness(0, 1, 0, 0), Child = row });
        }
        details.Children.Add(new Expander
        { Header = $"Symbol Pair Matching · {pairs.Count} pairs",
          HorizontalAlignment = HorizontalAlignment.Stretch,
          HorizontalContentAlignment = HorizontalAlignment.Stretch,
          IsExpanded = true, Content = table });
        // These handlers are attached only after the initial values were set in the initializers,
        // so building the panel does not write to draft; only user changes do.
        enabled.IsCheckedChanged += (_, _) =>
        {
            draft.Enabled = enabled.IsChecked == true;
            details.IsEnabled = draft.Enabled;
        };
        auto.IsCheckedChanged += (_, _) =>
            draft.AutoImport = auto.IsChecked == true;
        folder.TextChanged += (_, _) =>
            draft.ExportFolder = folder.Text?.Trim() ?? "";
        // A cleared numeric box yields null, which falls back to 15 for tolerance and 0 for
        // correction; the int cast drops any fraction.
        tolerance.ValueChanged += (_, _) =>
            draft.MatchToleranceMinutes = (int)(tolerance.Value ?? 15);
        correction.ValueChanged += (_, _) =>
            draft.TimeCorrectionMinutes = (int)(correction.Value ?? 0);
        return SettingsCard("MT5 Connector",
            "Import closed positions from MetaTrader 5. Review each exit before saving.",
            enabled, details);
    }

    /// <summary>
    /// A loss always adds to the debt first: debt 100 with pnl -30 becomes 130. Without
    /// RecoverDrawdown that sum is returned. With it, a full reset returns 0, while partial
    /// recovery subtracts only positive pnl and never drops below zero: debt 100 with pnl 40 gives
    /// 60, and pnl 150 gives 0. A null pnl counts as zero in both steps.
    /// </summary>
    private static decimal ApplyRecovery(decimal debt, decimal? pnl, TradeEntry entry)
    {
        if (pnl is < 0) debt += Math.Abs(pnl.Value);
        if (!entry.RecoverDrawdown) return debt;
        return entry.PartialRecovery ? Math.Max(0, debt - Math.Max(0, pnl ?? 0)) : 0;
    }

    private async Task<RecoveryChoice?> ShowRecoveryChoiceDialogAsync(
        decimal profit, decimal debt, Window owner)
    {
        var currency = Document.Settings.AccountCurrency;
        // Same formula as the partial branch of ApplyRecovery, so the text matches what a partial
        // save would leave: debt 200 and profit 50 show 150.
        var remaining = Math.Max(0, debt - Math.Max(0, profit));
        var dialog = CreateDialogShell("Recovery Debt Not Fully Covered", 560);
        var cancel = new Button { Content = "Cancel", IsCancel = true };
        // Partial recovery only makes sense with positive profit, so the button is disabled for
        // zero or negative profit and the text explains why.
        var partial = new Button { Content = "Partial Recovery",
            IsEnabled = profit > 0 };
        var full = new Button { Content = "Save Anyway" };
        // Stays null when Cancel is pressed (IsCancel also maps Escape to it) or the window is
        // closed any other way, which callers treat as not saving.
        RecoveryChoice? result = null;
        cancel.Click += (_, _) => dialog.Close();
        partial.Click += (_, _) =>
        {
            result = RecoveryChoice.Partial;
            dialog.Close();
        };
        full.Click += (_, _) =>
        {
            result = RecoveryChoice.FullReset;
            dialog.Close();
        };
        dialog.Content = new StackPanel { Spacing = 16, Margin = new Thickness(18),
            Children =
            {
                new TextBlock
                {
                    Text = $"Profit of {profit:N2} {currency} is less than the recovery debt of {debt:N2} {currency}.",
                    TextWrapping = TextWrapping.Wrap
                },
                new TextBlock
                {
                    Text = (profit > 0 ? $"Partial Recovery saves this exit and reduces the debt to {remaining:N2} {currency}." : "Partial Recovery requires a positive profit and is unavailable for zero profit or a loss.")
                        + $"\n\nSave Anyway saves this exit and resets the entire recovery debt to 0.00 {currency}, even though the profit does not cover it.\n\nCancel returns to the form without saving.",
                    TextWrapping = TextWrapping.Wrap
                },
                new StackPanel { Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8,
                    Children = { cancel, partial, full }
                }
            }
        };
        // Awaits until the dialog closes; the click handlers have set result by then.
        await dialog.ShowDialog(owner);
        return result;
    }

    /// <summary>
    /// Changes to visibility and favorites are written straight into the given pair objects; the
    /// search only hides rows and never changes the list.
    /// </summary>
    private static Control CreateSymbolSettings(List<TradePairSetting> pairs)
    {
        var search = new TextBox { PlaceholderText = "Search pairs…",
            MaxWidth = 320, HorizontalAlignment = HorizontalAlignment.Stretch };
        var count = SettingsHint($"{pairs.Count} pairs");
        count.VerticalAlignment = VerticalAlignment.Center;
        count.HorizontalAlignment = HorizontalAlignment.Right;
        var summary = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 16 };
        summary.Children.Add(search);
        Grid.SetColumn(count, 1); summary.Children.Add(count);

        var pairList = new StackPanel { Spacing = 4 };
        var entries = new List<(string Symbol, Border Row)>();
        foreach (var pair in pairs)
        {
            var visible = new CheckBox { IsChecked = pair.IsVisible,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center };
            ToolTip.SetTip(visible, "Show " + pair.Symbol +
                " when creating a trade");
            // The star glyph reflects the favorite state: filled when set, outline when not.
            var favorite = new ToggleButton
            {
                Content = pair.IsFavorite ? "★" : "☆",
                IsChecked = pair.IsFavorite,
                FontSize = 21,
                Width = 36,
                Height = 32,
                Padding = new Thickness(0),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Foreground = Brushes.LightGray,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            ToolTip.SetTip(favorite, "Favorite " + pair.Symbol);
            AutomationProperties.SetName(visible, "Show " + pair.Symbol);
            AutomationProperties.SetName(favorite, "Favorite " + pair.Symbol);
            // Unchecked and indeterminate both count as not visible, because only true passes the
            // comparison.
            visible.IsCheckedChanged += (_, _) =>
                pair.IsVisible = visible.IsChecked == true;
            favorite.IsCheckedChanged += (_, _) =>
            {
                pair.IsFavorite = favorite.IsChecked == true;
                favorite.Content = pair.IsFavorite ? "★" : "☆";
            };

            var row = new Grid { ColumnDefinitions =
                new ColumnDefinitions("*,96,96") };
            row.Children.Add(new TextBlock { Text = pair.Symbol,
                FontSize = 14, FontWeight = FontWeight.Medium,
                VerticalAlignment = VerticalAlignment.Center });
            Grid.SetColumn(visible, 1); row.Children.Add(visible);
            Grid.SetColumn(favorite, 2); row.Children.Add(favorite);
            var rowBorder = new Border { Background = Brush.Parse("#292929"),
                CornerRadius = new CornerRadius(6), Padding = new Thickness(14, 3),
                Child = row };
            // A hover highlight; leaving restores the base row colour.
            rowBorder.PointerEntered += (_, _) =>
                rowBorder.Background = Brush.Parse("#333333");
            rowBorder.PointerExited += (_, _) =>
                rowBorder.Background = Brush.Parse("#292929");
            pairList.Children.Add(rowBorder);
            // Only the pair rows are tracked here; the header and the empty-result hint stay out
            // of the filter.
            entries.Add((pair.Symbol, rowBorder));
        }
        var empty = SettingsHint("No pairs match your search.");
        empty.IsVisible = false;
        // Added after all rows so the hint appears below them; it is shown only when a search
        // hides every row.
        pairList.Children.Add(empty);

        search.TextChanged += (_, _) =>
        {
            // Slashes are removed from both query and symbol and case is ignored, so "eur/usd" and
            // "EURUSD" both match EUR/USD. An empty query matches every row, because Contains("")
            // is true.
            var query = (search.Text ?? "").Trim().Replace("/", "");
            foreach (var entry in entries)
                entry.Row.IsVisible = entry.Symbol.Replace("/", "")
                    .Contains(query, StringComparison.OrdinalIgnoreCase);
            var found = entries.Count(e => e.Row.IsVisible);
            // After the first search the count reads found over total, for example "3 / 40 pairs",
            // even when the query is cleared again.
            count.Text = $"{found} / {pairs.Count} pairs";
            empty.IsVisible = found == 0;
        };

        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,96,96"),
            Margin = new Thickness(14, 0, 14, 0) };
        header.Children.Add(SettingsHint("PAIR"));
        var visibleHead = SettingsHint("VISIBLE");
        visibleHead.HorizontalAlignment = HorizontalAlignment.Center;
        var favoriteHead = SettingsHint("FAVORITE");
        favoriteHead.HorizontalAlignment = HorizontalAlignment.Center;
        Grid.SetColumn(visibleHead, 1); header.Children.Add(visibleHead);
        Grid.SetColumn(favoriteHead, 2); header.Children.Add(favoriteHead);
        // The final margin keeps the header's columns in line with the rows' 14-unit padding and
        // adds a gap below it.
        header.Margin = new Thickness(14, 0, 14, 8);
        // Inserted at index 0, after the rows were built, so the header sits above them inside the
        // scroll viewer and scrolls with them.
        pairList.Children.Insert(0, header);
        var scroll = new ScrollViewer { Content = pairList };
        // The summary row takes its natural height and the list gets the rest, so long pair lists
        // scroll inside the card instead of growing it.
        var card = new Grid { RowDefinitions = new RowDefinitions("Auto,*"),
            RowSpacing = 18 };
        card.Children.Add(summary);
        var list = new Border { Background = Brush.Parse("#252526"),
            BorderBrush = Brush.Parse("#3C3C3C"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10), Padding = new Thickness(14),
            Child = scroll };
        Grid.SetRow(list, 1); card.Children.Add(list);
        return card;
    }
}
