/*
 * Wraps one Trade and derives its display values from the trade's entries. Open/closed state,
 * dates, P&L and the summary are recomputed on each read from the current entries, and the date
 * strings use the dd.MM.yyyy HH:mm layout. Refresh rebuilds the sorted entry view models and
 * raises a change notification for every property at once.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TradeJournal.Models;

namespace TradeJournal.ViewModels;

/// <summary>
/// One trade as the open-position and history cards show it. The commands forward to the main
/// window's view model, which owns the document and saves it.
/// </summary>
public sealed partial class TradeViewModel : ViewModelBase
{
    private readonly MainWindowViewModel _owner;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ToggleIcon))]
    private bool _isExpanded;

    public TradeViewModel(Trade trade, MainWindowViewModel owner, bool isExpanded)
    {
        Trade = trade;
        _owner = owner;
        _isExpanded = isExpanded;
        Refresh();
    }

    public Trade Trade { get; }
    public ObservableCollection<TradeEntryViewModel> Entries { get; } = [];
    /// <summary>
    /// A trade with no entries at all also counts as open.
    /// </summary>
    public bool IsOpen => Trade.Entries.All(entry => entry.Kind != TradeEntryKind.Exit);
    public string DisplayNumber => _owner.FormatTradeNumber(Trade.SequenceNumber);
    public string Symbol => Trade.Symbol;
    public string Direction => Trade.Direction;
    public string ToggleIcon => IsExpanded ? "\uE70E" : "\uE70D";
    /// <summary>
    /// Counts the trade's own attachments plus the attachments of every entry.
    /// </summary>
    public string AttachmentsLabel => $"\U0001F4CE {Trade.Attachments.Count + Trade.Entries.Sum(entry => entry.Attachments.Count)}";
    /// <summary>
    /// Uses the first BuyIn entry in list order, not by timestamp.
    /// </summary>
    public string Notes => Trade.Entries.FirstOrDefault(entry => entry.Kind == TradeEntryKind.BuyIn)?.Description ?? string.Empty;

    private IEnumerable<TradeEntry> Exits => Trade.Entries.Where(entry => entry.Kind == TradeEntryKind.Exit);
    private DateTime? OpenedAt => Trade.Entries.Count > 0 ? Trade.Entries.Min(entry => entry.Timestamp) : null;
    private DateTime? ClosedAt => Exits.Any() ? Exits.Max(entry => entry.Timestamp) : null;
    /// <summary>
    /// Null when no exit has a calculated value; otherwise exits without one count as 0, so exits
    /// of 12.50 and null give 12.50.
    /// </summary>
    private decimal? PnL => Exits.Any(entry => entry.CalculatedPnL.HasValue) ? Exits.Sum(entry => entry.CalculatedPnL ?? 0) : null;
    private string Currency => _owner.Document.Settings.AccountCurrency;

    /// <summary>
    /// Prefers the close time; an open trade shows its earliest entry time instead.
    /// </summary>
    public string DateText => (ClosedAt ?? OpenedAt)?.ToString("dd.MM.yyyy HH:mm") ?? string.Empty;
    public string DateRangeText => ClosedAt is { } closed
        ? $"{OpenedAt:dd.MM.yyyy HH:mm} – {closed:dd.MM.yyyy HH:mm}"
        : $"Opened {OpenedAt:dd.MM.yyyy HH:mm}";
    public string PnlText => PnL is { } pnl ? FormatSigned(pnl) : string.Empty;
    /// <summary>
    /// A null P&amp;L makes the comparison false, so trades without a result are drawn in the
    /// positive colour.
    /// </summary>
    public IBrush PnlBrush => new SolidColorBrush(Color.Parse(PnL < 0 ? "#F14C4C" : "#89D185"));
    public bool HasSummary => !IsOpen;

    public string SummaryText
    {
        get
        {
            // Uses the latest exit by timestamp for the balance, debt and recovery details.
            var exit = Exits.OrderBy(entry => entry.Timestamp).LastOrDefault();
            if (exit is null)
                return string.Empty;
            var text = $"P&L: {(PnL is { } pnl ? FormatSigned(pnl) : "-")} · Account Balance: {exit.AccountBalance?.ToString("N2", CultureInfo.CurrentCulture) ?? "-"} {Currency}";
            if (exit.RecoveryDebtBefore is { } before && exit.RecoveryDebtAfter is { } after)
                text += $" · Recovery Debt: {before:N2} → {after:N2} {Currency}";
            if (exit.RecoverDrawdown)
                text += exit.PartialRecovery ? " · Partial Recovery" : " · Full Reset";
            return text;
        }
    }

    /// <summary>
    /// Only positive values get a "+"; negatives keep the minus from N2 and zero is shown unsigned,
    /// e.g. 1234.5 becomes "+1,234.50" plus the currency in an English culture.
    /// </summary>
    private string FormatSigned(decimal value) => $"{(value > 0 ? "+" : string.Empty)}{value:N2} {Currency}";

    /// <summary>
    /// Entry view models are rebuilt in timestamp order, and the empty property name tells bindings
    /// to re-read every property.
    /// </summary>
    public void Refresh()
    {
        Entries.Clear();
        foreach (var entry in Trade.Entries.OrderBy(entry => entry.Timestamp))
            Entries.Add(new TradeEntryViewModel(entry, this));
        OnPropertyChanged(string.Empty);
    }

    public Task ShowEntryAttachmentsAsync(TradeEntry entry) => _owner.ShowAttachmentsAsync(Trade, entry);

    public Task EditEntryAsync(TradeEntryViewModel entry) => _owner.EditEntryAsync(this, entry);

    public Task DeleteEntryAsync(TradeEntryViewModel entry) => _owner.DeleteEntryAsync(this, entry);

    [RelayCommand]
    private Task AddWhileAsync() => _owner.AddEntryAsync(this, TradeEntryKind.While);

    [RelayCommand]
    private Task AddExitAsync() => _owner.AddEntryAsync(this, TradeEntryKind.Exit);

    [RelayCommand]
    private Task DeleteAsync() => _owner.DeleteTradeAsync(this);

    [RelayCommand]
    private Task OpenAttachmentsAsync() => _owner.ShowAttachmentsAsync(Trade);

    [RelayCommand]
    private void ToggleExpand() => IsExpanded = !IsExpanded;
}
