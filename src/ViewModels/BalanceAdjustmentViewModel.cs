/*
 * Presents one balance adjustment for display, turning its kind, timestamp, amount and resulting
 * balance into text and a colour. The currency is read from the owner's document settings on every
 * access, so it tracks the current settings. Deleting is handed back to the owning main view
 * model, which receives this wrapper.
 */
using System.Threading.Tasks;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using TradeJournal.Models;

namespace TradeJournal.ViewModels;

public sealed partial class BalanceAdjustmentViewModel : ViewModelBase
{
    private readonly MainWindowViewModel _owner;

    public BalanceAdjustmentViewModel(BalanceAdjustment adjustment, MainWindowViewModel owner)
    {
        _owner = owner;
        Adjustment = adjustment;
    }

    public BalanceAdjustment Adjustment { get; }
    public string KindText => Adjustment.Kind == BalanceAdjustmentKind.Deposit ? "Deposit" : "Withdrawal";
    public string TimestampText => Adjustment.Timestamp.ToString("dd.MM.yyyy HH:mm");
    /// <summary>
    /// Formats with two decimals and group separators in the current culture, with the sign taken
    /// from the kind; a withdrawal of 1500 reads "-1,500.00" followed by the account currency.
    /// </summary>
    public string AmountText => $"{SignedAmountPrefix}{Adjustment.Amount:N2} {_owner.Document.Settings.AccountCurrency}";
    public string AccountBalanceText => Adjustment.AccountBalanceAfter.HasValue
        ? $"Account Balance: {Adjustment.AccountBalanceAfter.Value:N2} {_owner.Document.Settings.AccountCurrency}"
        : "Account Balance: -";
    /// <summary>
    /// A new brush is built on every read: one colour for deposits, another for every other kind.
    /// </summary>
    public IBrush AmountBrush => Adjustment.Kind == BalanceAdjustmentKind.Deposit
        ? new SolidColorBrush(Avalonia.Media.Color.Parse("#89D185"))
        : new SolidColorBrush(Avalonia.Media.Color.Parse("#F14C4C"));

    /// <summary>
    /// Any kind other than Deposit is treated as a withdrawal here, matching KindText.
    /// </summary>
    private string SignedAmountPrefix => Adjustment.Kind == BalanceAdjustmentKind.Deposit ? "+" : "-";

    [RelayCommand]
    private Task DeleteAsync() => _owner.DeleteBalanceAdjustmentAsync(this);
}
