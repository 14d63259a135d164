/*
 * Declares private positional records, nested in the main window view model, that bundle groups of
 * values as single immutable objects with value-based equality; the file holds no logic.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TradeJournal.Models;
using TradeJournal.Services;
using TradeJournal.Views;

namespace TradeJournal.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Symbol, AccountBalance and Mt5Import are nullable, so a result can leave them unset, while
    /// Attachments is exposed as a read-only list.
    /// </summary>
    private sealed record EntryDialogResult(
        DateTime Timestamp,
        string? Symbol,
        string Direction,
        string Description,
        decimal? AccountBalance,
        bool RecoverDrawdown,
        bool PartialRecovery,
        IReadOnlyList<JournalAttachment> Attachments,
        Mt5Import? Mt5Import);

    private sealed record CreateJournalDialogResult(
        string Name,
        string FolderPath,
        string AccountCurrency,
        decimal InitialBalance,
        bool RecoveryDebtEnabled);

    private sealed record BalanceAdjustmentDialogResult(
        BalanceAdjustmentKind Kind,
        decimal Amount);

    /// <summary>
    /// Entry and Adjustment are both nullable, so one item type can carry either kind, and
    /// SortOrder sits beside Timestamp as a second ordering value.
    /// </summary>
    private sealed record RecoveryTimelineItem(
        DateTime Timestamp,
        TradeEntry? Entry,
        BalanceAdjustment? Adjustment,
        int SortOrder);

    /// <summary>
    /// The List properties are mutable, so their contents can change after construction.
    /// </summary>
    private sealed record SettingsDialogResult(
        string? Prefix,
        int MinimumDigits,
        List<TradePairSetting> TradePairs,
        string AccountCurrency,
        List<string> BuyInDescriptionTemplates,
        List<string> WhileDescriptionTemplates,
        List<string> ExitDescriptionTemplates,
        bool RecoveryDebtEnabled,
        bool ResetRecoveryDebt,
        bool AutosaveEnabled,
        int AutosaveIntervalMinutes,
        Mt5ConnectorSettings Mt5Connector);
}
