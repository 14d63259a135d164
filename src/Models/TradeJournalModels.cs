/*
 * Data classes for journal content: a config holding the last opened journal path, balance
 * adjustments, attachments described by name, size and hash, and calendar days carrying notes,
 * note runs and attachments.
 */
using System.Collections.ObjectModel;

namespace TradeJournal.Models;

public sealed class AppConfig { public string? LastJournalPath { get; set; } }

public sealed class BalanceAdjustment
{
    public DateTime Timestamp { get; set; } = DateTime.Now;
    public BalanceAdjustmentKind Kind { get; set; }
    public decimal Amount { get; set; }
    public decimal? AccountBalanceAfter { get; set; }
}

public sealed class JournalAttachment
{
    /// <summary>
    /// Each new attachment gets a fresh Guid, and JournalFileService names the stored file and the
    /// archive entry after its N form.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string FileName { get; set; } = string.Empty;
    public string Sha256 { get; set; } = string.Empty;
    public long Size { get; set; }
}

public sealed class JournalDay
{
    public DateOnly Date { get; set; }
    public string Notes { get; set; } = string.Empty;
    public int NoteFormatVersion { get; set; }
    public List<NoteRun> NoteRuns { get; set; } = [];
    public ObservableCollection<JournalAttachment> Attachments { get; set; } = [];
}
