/*
 * Models a trade as a symbol and a direction with an ordered list of entries. Each trade and each
 * entry gets a new Guid when constructed and keeps its own observable attachment list, so bound
 * views see additions and removals.
 */
using System.Collections.ObjectModel;

namespace TradeJournal.Models;

public sealed class Trade
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public ObservableCollection<JournalAttachment> Attachments { get; set; } = [];

    public int SequenceNumber { get; set; }

    public string Symbol { get; set; } = string.Empty;

    public string Direction { get; set; } = "Long";

    public ObservableCollection<TradeEntry> Entries { get; set; } = [];
}

public sealed class TradeEntry
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public ObservableCollection<JournalAttachment> Attachments { get; set; } = [];

    public TradeEntryKind Kind { get; set; }

    /// <summary>
    /// Defaults to local time at construction, not UTC.
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.Now;

    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// Nullable, so a missing balance is kept apart from a zero balance.
    /// </summary>
    public decimal? AccountBalance { get; set; }

    public bool IncludeInRecoveryDebt { get; set; } = true;

    public bool RecoverDrawdown { get; set; }

    public bool PartialRecovery { get; set; }

    public decimal? CalculatedPnL { get; set; }

    public decimal? RecoveryDebtBefore { get; set; }

    public decimal? RecoveryDebtAfter { get; set; }
}
