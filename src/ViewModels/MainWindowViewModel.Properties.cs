/*
 * Holds the view model's observable state for the journal path, recent path, selected tab and
 * unsaved-change flag, plus a required-amount parser and the settings dialog's shared state
 * record.
 */
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using TradeJournal.Models;

namespace TradeJournal.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// The toolkit's source generator turns these fields into public properties that raise change
    /// notifications.
    /// </summary>
    [ObservableProperty] private string? _journalPath;
    [ObservableProperty] private string? _recentJournalPath;
    [ObservableProperty] private int _selectedTabIndex;
    [ObservableProperty] private bool _hasUnsavedChanges;

    /// <summary>A required amount, read like an optional one (TryParseOptionalDecimal) but never empty.</summary>
    private static bool TryParseAmount(string? text, out decimal value)
    {
        // Succeeds only when the optional parse succeeds and yields a value; otherwise it returns
        // false with value 0.
        var parsed = TryParseOptionalDecimal(text, out var amount) && amount.HasValue;
        value = amount ?? 0;
        return parsed;
    }

    /// <summary>The settings dialog's state, which its Save and Reset Debt handlers work on.</summary>
    private sealed partial class SettingsDialogState
    {
        public MainWindowViewModel _main;
        public Window dialog;
        public Button accountButton, namingButton, tradeButton, templatesButton, filesButton, resetDebtButton;
        public ContentControl contentHost;
        public Control accountPage, templatesPage, filesPage;
        public TextBox prefixBox;
        public NumericUpDown digitsBox, autosaveIntervalBox;
        public TextBlock errorBlock, resetDebtStatus;
        public ComboBox accountCurrencyComboBox;
        public CheckBox recoveryDebtCheckBox, autosaveCheckBox;
        public List<TradePairSetting> pairSettings;
        public List<TextBox> buyInTemplateBoxes, whileTemplateBoxes, exitTemplateBoxes;
        public Mt5ConnectorSettings mt5Draft;
        public bool resetDebtPending;
        public SettingsDialogResult? result;
    }
}
