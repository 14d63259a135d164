/*
 * Holds one journal's settings, trades, days, balance adjustments and balance figures in one
 * object. The two hash sets store MT5 export keys as strings, so a repeated key is kept only once.
 */
using System.Collections.ObjectModel;

namespace TradeJournal.Models;

public sealed class TradeJournalDocument
{
    public JournalSettings Settings { get; set; } = new();

    public ObservableCollection<Trade> Trades { get; set; } = [];

    public ObservableCollection<JournalDay> Days { get; set; } = [];

    public ObservableCollection<BalanceAdjustment> BalanceAdjustments { get; set; } = [];

    public decimal? InitialBalance { get; set; }

    public decimal? PreviousBalance { get; set; }

    /// <summary>
    /// Not nullable, unlike the balances above, so it starts at zero.
    /// </summary>
    public decimal RecoveryDebt { get; set; }

    public HashSet<string> ProcessedMt5Exports { get; set; } = [];

    public HashSet<string> IgnoredMt5Exports { get; set; } = [];

}
