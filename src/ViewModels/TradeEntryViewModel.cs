/*
 * Presents one journal entry for display as kind, time and attachment-count text, and hands its
 * attachment, edit and delete actions to the owning trade view model.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using TradeJournal.Models;

namespace TradeJournal.ViewModels;

public sealed partial class TradeEntryViewModel(TradeEntry entry, TradeViewModel trade) : ViewModelBase
{
    public TradeEntry Entry { get; } = entry;
    public TradeViewModel Trade { get; } = trade;
    /// <summary>
    /// Kinds without a label here fall back to the enum member's name.
    /// </summary>
    public string KindText => Entry.Kind switch
    {
        TradeEntryKind.BuyIn => "Buy-In",
        TradeEntryKind.While => "While",
        TradeEntryKind.Exit => "Exit",
        _ => Entry.Kind.ToString()
    };
    /// <summary>
    /// A 24-hour day-first format, e.g. "07.03.2024 14:05".
    /// </summary>
    public string TimestampText => Entry.Timestamp.ToString("dd.MM.yyyy HH:mm");
    public string Description => Entry.Description;
    /// <summary>
    /// The count is read on each get, so it is only current when the binding is refreshed.
    /// </summary>
    public string AttachmentButtonText => $"\U0001F4CE {Entry.Attachments.Count}";

    /// <summary>
    /// The toolkit generates ShowAttachmentsCommand from this method, dropping the Async suffix.
    /// </summary>
    [RelayCommand]
    private Task ShowAttachmentsAsync() => Trade.ShowEntryAttachmentsAsync(Entry);

    [RelayCommand]
    private Task EditAsync() => Trade.EditEntryAsync(this);

    [RelayCommand]
    private Task DeleteAsync() => Trade.DeleteEntryAsync(this);
}
