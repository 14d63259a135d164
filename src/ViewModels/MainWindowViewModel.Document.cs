/*
 * Keeps the journal document consistent and derives its balances. NormalizeDocument fills missing
 * collections, assigns sequence numbers, tidies symbols, directions and settings, then recomputes
 * recovery. RecalculateRecovery and CalculateRecoveryStateBefore replay exits and balance
 * adjustments in timestamp order from GetRecoveryTimeline. They carry the last known account
 * balance forward to give each exit's P&L and the running recovery debt. RefreshTradeLists
 * rebuilds the open, history and combined history lists while keeping each card's expanded state.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Interactivity;
using Avalonia;
using TradeJournal.Models;
using TradeJournal.Services;

namespace TradeJournal.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    private void NormalizeDocument()
    {
        Document.Settings ??= new JournalSettings();
        Document.Trades ??= [];
        Document.BalanceAdjustments ??= [];

        // A trade whose number is zero or negative gets one above the highest number seen so far
        // in list order. For example, 3, 0, 5 becomes 3, 4, 5, and the next number is 6.
        var nextSequence = 1;
        foreach (var trade in Document.Trades)
        {
            if (trade.SequenceNumber <= 0)
                trade.SequenceNumber = nextSequence;

            nextSequence = Math.Max(nextSequence, trade.SequenceNumber + 1);
            trade.Symbol = trade.Symbol.Trim().ToUpperInvariant();
            // Any direction other than the exact text "Short" is stored as Long.
            trade.Direction = trade.Direction == "Short" ? "Short" : "Long";
            trade.Entries ??= [];
        }

        // The stored counter is only ever raised, so numbers already handed out are not offered
        // again.
        Document.Settings.NextSequenceNumber = Math.Max(Document.Settings.NextSequenceNumber, nextSequence);
        Document.Settings.MinimumDigits = Math.Clamp(Document.Settings.MinimumDigits, 1, 12);
        Document.Settings.AccountCurrency = string.IsNullOrWhiteSpace(Document.Settings.AccountCurrency)
            ? "EUR"
            : Document.Settings.AccountCurrency.Trim().ToUpperInvariant();
        NormalizeDescriptionTemplates();
        NormalizeTradePairs();
        // Recovery is recomputed after normalization, so the derived balances reflect the tidied
        // document.
        RecalculateRecovery();
    }

    private void NormalizeDescriptionTemplates()
    {
        Document.Settings.BuyInDescriptionTemplates ??= [];
        Document.Settings.WhileDescriptionTemplates ??= [];
        Document.Settings.ExitDescriptionTemplates ??= [];

        Document.Settings.BuyInDescriptionTemplates = NormalizeTemplateList(Document.Settings.BuyInDescriptionTemplates);
        Document.Settings.WhileDescriptionTemplates = NormalizeTemplateList(Document.Settings.WhileDescriptionTemplates);
        Document.Settings.ExitDescriptionTemplates = NormalizeTemplateList(Document.Settings.ExitDescriptionTemplates);
    }

    private void NormalizeTradePairs()
    {
        Document.Settings.TradePairs ??= [];

        // Saved pairs are keyed by their trimmed, upper-case symbol; pairs with blank symbols are
        // dropped, and the first of any duplicates wins.
        var pairsBySymbol = Document.Settings.TradePairs
            .Where(pair => !string.IsNullOrWhiteSpace(pair.Symbol))
            .GroupBy(pair => pair.Symbol.Trim().ToUpperInvariant())
            .ToDictionary(group => group.Key, group => group.First());

        foreach (var pair in DefaultTradePairs)
        {
            if (!pairsBySymbol.ContainsKey(pair))
                pairsBySymbol[pair] = new TradePairSetting { Symbol = pair, IsVisible = true, IsFavorite = false };
        }

        // The result is exactly DefaultTradePairs in their order. Saved settings are reused,
        // missing pairs are added as visible and not favorite, and saved pairs outside the default
        // list are discarded.
        Document.Settings.TradePairs = DefaultTradePairs
            .Select(pair =>
            {
                var saved = pairsBySymbol[pair];
                saved.Symbol = pair;
                return saved;
            })
            .ToList();
    }

    private void RefreshTradeLists()
    {
        // Expansion states are keyed by the underlying trade object and captured before the lists
        // are cleared. Rebuilt cards keep their state; a trade not seen before starts expanded if
        // open and collapsed if closed.
        var openExpansion = OpenTrades.ToDictionary(trade => trade.Trade, trade => trade.IsExpanded);
        var historyExpansion = HistoryTrades.ToDictionary(trade => trade.Trade, trade => trade.IsExpanded);
        OpenTrades.Clear();
        HistoryTrades.Clear();
        HistoryItems.Clear();

        var orderedTrades = Document.Trades
            .OrderBy(trade => trade.SequenceNumber)
            .Select(trade => new TradeViewModel(
                trade,
                this,
                trade.Entries.All(entry => entry.Kind != TradeEntryKind.Exit)
                    ? openExpansion.GetValueOrDefault(trade, true)
                    : historyExpansion.GetValueOrDefault(trade)))
            .ToList();

        foreach (var trade in orderedTrades.Where(trade => trade.IsOpen))
            OpenTrades.Add(trade);

        // History is ordered newest first by each trade's latest exit time.
        foreach (var trade in orderedTrades
                     .Where(trade => !trade.IsOpen)
                     .OrderByDescending(trade => trade.Trade.Entries.Where(entry => entry.Kind == TradeEntryKind.Exit).Max(entry => entry.Timestamp)))
            HistoryTrades.Add(trade);

        // The combined history mixes closed trades with balance adjustments and sorts them newest
        // first.
        foreach (var item in orderedTrades
                     .Where(trade => !trade.IsOpen)
                     .Cast<ViewModelBase>()
                     .Concat(Document.BalanceAdjustments
                         .Select(adjustment => new BalanceAdjustmentViewModel(adjustment, this)))
                     .OrderByDescending(GetHistoryTimestamp))
            HistoryItems.Add(item);

        OnPropertyChanged(nameof(HasOpenTrades));
        OnPropertyChanged(nameof(HasHistoryTrades));
    }

    private static DateTime GetHistoryTimestamp(ViewModelBase item)
    {
        // Closed trades sort by their latest exit, adjustments by their own time, and anything
        // else falls to DateTime.MinValue.
        return item switch
        {
            TradeViewModel trade => trade.Trade.Entries
                .Where(entry => entry.Kind == TradeEntryKind.Exit)
                .Max(entry => entry.Timestamp),
            BalanceAdjustmentViewModel adjustment => adjustment.Adjustment.Timestamp,
            _ => DateTime.MinValue
        };
    }

    /// <summary>
    /// Exits and adjustments share one ordering. At equal timestamps the adjustment (sort order 0)
    /// comes before the exit (1), so a deposit at the same moment is counted in the balance that
    /// exit's P&amp;L is measured from.
    /// </summary>
    private IEnumerable<RecoveryTimelineItem> GetRecoveryTimeline()
    {
        var exits = Document.Trades
            .SelectMany(trade => trade.Entries)
            .Where(entry => entry.Kind == TradeEntryKind.Exit)
            .Select(entry => new RecoveryTimelineItem(entry.Timestamp, entry, null, 1));
        var adjustments = Document.BalanceAdjustments
            .Select(adjustment => new RecoveryTimelineItem(adjustment.Timestamp, null, adjustment, 0));

        return exits
            .Concat(adjustments)
            .OrderBy(item => item.Timestamp)
            .ThenBy(item => item.SortOrder);
    }

    private static decimal? ApplyBalanceAdjustment(decimal? previousBalance, BalanceAdjustment adjustment)
    {
        // An unknown balance stays unknown, so adjustments cannot create one. A known 1,000 with a
        // 250 withdrawal gives 750.
        if (previousBalance is not { } currentBalance)
            return previousBalance;

        return adjustment.Kind == BalanceAdjustmentKind.Deposit
            ? currentBalance + adjustment.Amount
            : currentBalance - adjustment.Amount;
    }

    /// <summary>
    /// Replays only items strictly before the timestamp, skipping ignoredEntry itself. It returns
    /// the balance and debt an exit at that time would start from, and unlike RecalculateRecovery
    /// it writes nothing to the document.
    /// </summary>
    private (decimal? PreviousBalance, decimal RecoveryDebt) CalculateRecoveryStateBefore(DateTime timestamp, TradeEntry? ignoredEntry)
    {
        decimal? previousBalance = Document.InitialBalance;
        var recoveryDebt = 0m;

        foreach (var item in GetRecoveryTimeline().Where(item => !ReferenceEquals(item.Entry, ignoredEntry) && item.Timestamp < timestamp))
        {
            if (item.Adjustment is { } adjustment)
            {
                previousBalance = ApplyBalanceAdjustment(previousBalance, adjustment);
                continue;
            }

            if (item.Entry is not { Kind: TradeEntryKind.Exit } entry)
                continue;

            // Exits without a balance neither change the debt nor carry a balance forward. With no
            // known previous balance, an included exit still goes through ApplyRecovery, with a
            // null P&L.
            if (entry.AccountBalance is { } currentBalance)
            {
                if (Document.Settings.RecoveryDebtEnabled && entry.IncludeInRecoveryDebt && previousBalance is { } previousTradeBalance)
                    recoveryDebt = ApplyRecovery(recoveryDebt, currentBalance - previousTradeBalance, entry);
                else if (Document.Settings.RecoveryDebtEnabled && entry.IncludeInRecoveryDebt)
                    recoveryDebt = ApplyRecovery(recoveryDebt, null, entry);

                previousBalance = currentBalance;
            }
        }

        return (previousBalance, recoveryDebt);
    }

    private void RecalculateRecovery()
    {
        decimal? previousBalance = Document.InitialBalance;
        // The debt fields on exits and on the document are cleared and rewritten only while
        // recovery is enabled; when it is disabled, their stored values are left as they were.
        var recoveryActive = Document.Settings.RecoveryDebtEnabled;
        var recoveryDebt = 0m;

        foreach (var adjustment in Document.BalanceAdjustments)
            adjustment.AccountBalanceAfter = null;

        foreach (var exit in Document.Trades.SelectMany(trade => trade.Entries))
        {
            exit.CalculatedPnL = null;
            if (recoveryActive)
            {
                exit.RecoveryDebtBefore = null;
                exit.RecoveryDebtAfter = null;
            }
        }

        foreach (var item in GetRecoveryTimeline())
        {
            if (item.Adjustment is { } adjustment)
            {
                previousBalance = ApplyBalanceAdjustment(previousBalance, adjustment);
                adjustment.AccountBalanceAfter = previousBalance;
                continue;
            }

            // Exits lacking a balance are skipped entirely, so the next exit's P&L is measured
            // from the last item that had a known balance.
            if (item.Entry is not { Kind: TradeEntryKind.Exit } exit || exit.AccountBalance is not { } currentBalance)
                continue;

            var includeInRecovery = recoveryActive && exit.IncludeInRecoveryDebt;
            if (includeInRecovery)
                exit.RecoveryDebtBefore = recoveryDebt;

            // P&L is the change from the carried balance. With an initial 10,000 and a 500
            // deposit, an exit reporting 10,300 gives -200.
            if (previousBalance is { } previousTradeBalance)
                exit.CalculatedPnL = currentBalance - previousTradeBalance;
            else
                exit.CalculatedPnL = null;

            if (includeInRecovery)
            {
                recoveryDebt = ApplyRecovery(recoveryDebt, exit.CalculatedPnL, exit);
                exit.RecoveryDebtAfter = recoveryDebt;
            }

            previousBalance = currentBalance;
        }

        // The balance after the last known item becomes the document's current balance.
        Document.PreviousBalance = previousBalance;
        if (recoveryActive)
            Document.RecoveryDebt = recoveryDebt;

        OnPropertyChanged(nameof(RecoveryDebtText));
        OnPropertyChanged(nameof(CurrentAccountBalanceText));
    }

    private void ResetRecoveryDebt()
    {
        // Excludes every existing exit from the debt and clears its debt fields; balances and P&L
        // stay as they are.
        foreach (var entry in Document.Trades
                     .SelectMany(trade => trade.Entries)
                     .Where(entry => entry.Kind == TradeEntryKind.Exit))
        {
            entry.IncludeInRecoveryDebt = false;
            entry.RecoveryDebtBefore = null;
            entry.RecoveryDebtAfter = null;
        }

        Document.RecoveryDebt = 0;
    }

    private async Task SaveAsync()
    {
        // Without a journal path nothing is saved.
        if (string.IsNullOrWhiteSpace(JournalPath))
            return;

        // The journal is marked dirty and the revision bumped before the checkpoint, so the change
        // counts as unsaved even if writing the working copy fails. A failure is kept in
        // _fileError for the status line rather than thrown.
        HasUnsavedChanges = true;
        _revision++;
        try
        {
            await _fileService.CheckpointAsync(Document);
            _fileError = null;
        }
        catch (Exception exception)
        {
            _fileError = $"Working copy could not be saved: {exception.Message}";
        }
        ConfigureAutosave();
        UpdateFileStatus();
    }

    private static Window? GetMainWindow()
    {
        return (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
    }

    private static string GetJournalDisplayName(string? path)
    {
        return string.IsNullOrWhiteSpace(path)
            ? string.Empty
            : Path.GetFileNameWithoutExtension(path);
    }

    private static bool TryParseOptionalDecimal(string? text, out decimal? value)
    {
        value = null;
        if (string.IsNullOrWhiteSpace(text))
            return true;

        // The current culture is tried first with thousands separators disallowed, so in a
        // comma-decimal culture "1,5" reads as 1.5. Next comes invariant parsing, then the current
        // culture with separators allowed. Blank input is valid and gives null.
        if (decimal.TryParse(text, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out var localValue) ||
            decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out localValue) ||
            decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out localValue))
        {
            value = localValue;
            return true;
        }

        return false;
    }

    private static bool TryParseTimestamp(string? text, out DateTime value)
    {
        // Only these two layouts are accepted: date, then 24-hour time with or without seconds.
        // Null or any other text fails.
        var formats = new[] { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm" };
        return DateTime.TryParseExact(text, formats, CultureInfo.CurrentCulture, DateTimeStyles.None, out value);
    }

    private static List<string> NormalizeTemplateList(IEnumerable<string> templates)
    {
        // Drops blank templates, trims the rest, and removes exact, case-sensitive duplicates
        // while keeping the first occurrence and its order.
        return templates
            .Where(template => !string.IsNullOrWhiteSpace(template))
            .Select(template => template.Trim())
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    private List<string> GetDescriptionTemplates(TradeEntryKind kind)
    {
        return kind switch
        {
            TradeEntryKind.BuyIn => Document.Settings.BuyInDescriptionTemplates,
            TradeEntryKind.While => Document.Settings.WhileDescriptionTemplates,
            TradeEntryKind.Exit => Document.Settings.ExitDescriptionTemplates,
            _ => []
        };
    }

    private async Task<IStorageFolder?> GetDefaultJournalStartLocationAsync(Window owner)
    {
        // Returns null, so no start folder is offered, when the user declines to create the
        // missing folder or creating it fails; a failure is reported in StatusMessage.
        if (!Directory.Exists(DefaultJournalFolder))
        {
            if (!await ShowConfirmationDialogAsync(
                    "Create Journal Folder",
                    $"The default folder does not exist yet:\n{DefaultJournalFolder}\n\nWould you like to create it?"))
            {
                return null;
            }

            try
            {
                Directory.CreateDirectory(DefaultJournalFolder);
            }
            catch (Exception exception)
            {
                StatusMessage = $"Could not create default folder: {exception.Message}";
                return null;
            }
        }

        return await owner.StorageProvider.TryGetFolderFromPathAsync(DefaultJournalFolder);
    }

    private async Task<bool> ShowConfirmationDialogAsync(
        string title,
        string message,
        string confirmText = "Create",
        Window? ownerOverride = null)
    {
        var owner = ownerOverride ?? GetMainWindow();
        // With no owner window, nothing is shown and the answer is false.
        if (owner is null)
            return false;

        var dialog = CreateDialogShell(title, 520);
        var confirmButton = new Button { Content = confirmText, IsDefault = true };
        var cancelButton = new Button { Content = "Cancel", IsCancel = true };
        // Only the confirm button sets this; Cancel, Escape or closing the window leaves it false.
        var result = false;

        confirmButton.Click += (_, _) =>
        {
            result = true;
            dialog.Close();
        };
        cancelButton.Click += (_, _) => dialog.Close();

        dialog.Content = new StackPanel
        {
            Margin = new Thickness(18),
            Spacing = 16,
            Children =
            {
                new TextBlock
                {
                    Text = message,
                    TextWrapping = TextWrapping.Wrap
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8,
                    Children = { cancelButton, confirmButton }
                }
            }
        };

        await dialog.ShowDialog(owner);
        return result;
    }
}
