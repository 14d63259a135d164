/*
 * Drives trade, exit, deposit and recovery-debt workflows through the real main window and its
 * dialogs. Most tests open a journal that starts at 1000 EUR. They start a view-model command
 * without awaiting it, find its dialog with Ui.Dialog, fill it in and click a button, and only
 * then await the command. The asserts work the PnL and recovery debt through by hand from the exit
 * balances and the timeline. Each test ends by requiring PrepareToCloseAsync to return true.
 */
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using TradeJournal.Models;
using TradeJournal.Services;
using TradeJournal.ViewModels;

namespace TradeJournal.Tests;

public class TradeTests
{
    private static readonly DateTime Day = new(2026, 3, 2, 9, 0, 0);

    private static async Task<(Window Window, MainWindowViewModel Vm)> StartWithJournalAsync(params Trade[] trades)
    {
        var (window, vm) = Ui.Start();
        // A starting balance of 1000 is the baseline for every worked PnL below. For example, an
        // exit at 900 gives -100.
        var document = new TradeJournalDocument { InitialBalance = 1000m, PreviousBalance = 1000m };
        foreach (var trade in trades) document.Trades.Add(trade);
        await Ui.OpenAsync(vm, document);
        return (window, vm);
    }

    /// <summary>
    /// Returns the dialog rather than waiting for it to close, so callers can look for validation
    /// errors or nested dialogs after Save.
    /// </summary>
    private static async Task<Window> SaveExitAsync(Window window, Task command, string balance, bool recover)
    {
        var dialog = await Ui.Dialog(window, "Add Exit");
        Ui.Box(dialog, "0,00").Text = balance;
        Ui.All<CheckBox>(dialog).Single(c => c.Content as string == "Recover Drawdown").IsChecked = recover;
        Ui.Click(Ui.Button(dialog, "Save"));
        return dialog;
    }

    [AvaloniaFact]
    public async Task NewTradeGetsTheNextNumberAndShowsUnderOpenPositions()
    {
        var (window, vm) = await StartWithJournalAsync();
        // Marking GBP/USD as a favourite is what the later assert relies on for the pair being
        // preselected in the new-trade dialog.
        vm.Document.Settings.TradePairs.Single(p => p.Symbol == "GBP/USD").IsFavorite = true;
        vm.Document.Settings.BuyInDescriptionTemplates.Add("Breakout above range");
        var command = vm.AddTradeCommand.ExecuteAsync(null);
        var dialog = await Ui.Dialog(window, "New Trade");
        // Index 0 picks the template added above, and the assert on Notes shows the template text
        // is copied into the trade's notes.
        Ui.All<ComboBox>(dialog).Single(c => c.PlaceholderText == "Select template").SelectedIndex = 0;
        var pairs = Ui.All<ComboBox>(dialog).First(c => c.PlaceholderText == "Select pair");
        Assert.Equal("GBP/USD", pairs.SelectedItem);
        // The direction box is found by its items; index 1 is asserted below to be Short.
        Ui.All<ComboBox>(dialog).Single(c => c.Items.Contains("Short")).SelectedIndex = 1;
        Ui.Click(Ui.Button(dialog, "Save"));
        await command;

        var trade = Assert.Single(vm.OpenTrades);
        // The first trade gets number 1, formatted with the default prefix and padding;
        // TradeNumbersFollowPrefixAndDigits shows the same format for 42 giving "T042".
        Assert.Equal("T001", trade.DisplayNumber);
        Assert.Equal("Short", trade.Direction);
        Assert.Equal("Breakout above range", trade.Notes);
        Assert.True(vm.IsOpenPositionsViewVisible);
        await Ui.Until(() => Ui.Shows(window, "T001") && Ui.Shows(window, "GBP/USD"), "open card");
        Assert.True(await vm.PrepareToCloseAsync());
    }

    [AvaloniaFact]
    public async Task AddWhileAndExitMoveTheTradeToHistoryWithItsPnL()
    {
        var (window, vm) = await StartWithJournalAsync(Ui.Trade(1, "EUR/USD", Day));
        var open = Assert.Single(vm.OpenTrades);
        var whileCommand = open.AddWhileCommand.ExecuteAsync(null);
        Ui.Click(Ui.Button(await Ui.Dialog(window, "Add While"), "Save"));
        await whileCommand;
        // Two entries: the buy-in plus the saved while entry, with no exit yet, so the trade stays
        // open.
        Assert.Equal(2, vm.Document.Trades[0].Entries.Count);

        var exit = vm.OpenTrades[0].AddExitCommand.ExecuteAsync(null);
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE"); // a dot typed as the decimal point is not read as a group separator
        await SaveExitAsync(window, exit, "900.00", recover: false);
        // The culture is restored right after Save, so only the parsing of the typed balance runs
        // under de-DE.
        CultureInfo.CurrentCulture = culture;
        await exit;

        Assert.Empty(vm.OpenTrades);
        var closed = Assert.Single(vm.HistoryTrades);
        // The exit balance 900 against the starting 1000 gives -100. Expected strings use N2 in
        // the current culture so they match whatever culture the tests run under.
        Assert.Equal($"{-100m:N2} EUR", closed.PnlText);
        // An unrecovered loss of 100 becomes recovery debt of 100.
        Assert.Equal(100m, vm.Document.RecoveryDebt);
        Assert.Contains($"Recovery Debt: {100m:N2} EUR", vm.RecoveryDebtText);
        vm.ShowHistoryCommand.Execute(null);
        await Ui.Until(() => Ui.Shows(window, $"{-100m:N2} EUR"), "history card");
        Assert.True(await vm.PrepareToCloseAsync());
    }

    [AvaloniaFact]
    public async Task ExitDialogRefusesAMissingOrNegativeBalance()
    {
        var (window, vm) = await StartWithJournalAsync(Ui.Trade(1, "EUR/USD", Day));
        var command = vm.OpenTrades[0].AddExitCommand.ExecuteAsync(null);
        // Both an empty and a negative balance show the same required message and disable Save.
        // The dialog stays open, so the second round finds the same "Add Exit" window again.
        foreach (var balance in new[] { "", "-5" })
        {
            var dialog = await SaveExitAsync(window, command, balance, recover: false);
            await Ui.Until(() => Ui.Shows(dialog, "Account balance is required."), "balance error");
            Assert.False(Ui.Button(dialog, "Save").IsEnabled);
        }
        Ui.Click(Ui.Button(await Ui.Dialog(window, "Add Exit"), "Cancel"));
        await command;
        // Cancelling adds no exit, so the trade remains the only open one.
        Assert.Single(vm.OpenTrades);
        Assert.True(await vm.PrepareToCloseAsync());
    }

    [AvaloniaFact]
    public async Task RecoverDrawdownAsksForPartialRecovery()
    {
        // Trade 1 closes at 900, a loss of 100, which leaves debt 100; only trade 2 is open, so
        // OpenTrades[0] is trade 2.
        var loss = Ui.Trade(1, "EUR/USD", Day, (Day.AddHours(1), 900m, false, false));
        var (window, vm) = await StartWithJournalAsync(loss, Ui.Trade(2, "EUR/USD", Day.AddHours(2)));
        var command = vm.OpenTrades[0].AddExitCommand.ExecuteAsync(null);
        var dialog = await SaveExitAsync(window, command, "950", recover: true);
        // The recovery-mode choice opens as a window owned by the exit dialog, not by the main
        // window.
        var choice = await Ui.Dialog(dialog, "Recovery Mode");
        Ui.All<RadioButton>(choice).Single(r => r.Content as string == "Partial Recovery").IsChecked = true;
        Ui.Click(Ui.Button(choice, "Confirm"));
        await command;

        var exit = vm.Document.Trades[1].Entries.Single(e => e.Kind == TradeEntryKind.Exit);
        Assert.True(exit.RecoverDrawdown && exit.PartialRecovery);
        // Exiting at 950 after the 900 balance is +50. Partial recovery takes that off the debt:
        // 100 - 50 = 50.
        Assert.Equal(50m, vm.Document.RecoveryDebt);
        Assert.True(await vm.PrepareToCloseAsync());
    }

    [AvaloniaFact]
    public async Task AFullResetThatDoesNotCoverTheDebtAsksFirst()
    {
        // A 950 exit from 1000 leaves debt 50, and trade 2 later exits at 990, a profit of 40.
        var loss = Ui.Trade(1, "EUR/USD", Day, (Day.AddHours(1), 950m, false, false));
        var (window, vm) = await StartWithJournalAsync(loss, Ui.Trade(2, "EUR/USD", Day.AddHours(2)));
        var command = vm.OpenTrades[0].AddExitCommand.ExecuteAsync(null);
        var dialog = await SaveExitAsync(window, command, "990", recover: true);
        async Task AnswerAsync(string answer)
        {
            // Confirming the default mode, the full reset this test is about, asks first because
            // 40 does not cover the debt of 50.
            Ui.Click(Ui.Button(await Ui.Dialog(dialog, "Recovery Mode"), "Confirm"));
            var question = await Ui.Dialog(dialog, "Recovery Debt Not Fully Covered");
            Assert.True(Ui.Shows(question, $"Profit of {40m:N2} EUR is less than the recovery debt of {50m:N2} EUR."));
            Ui.Click(Ui.Button(question, answer));
        }
        await AnswerAsync("Cancel");
        // After Cancel the test waits until the nested dialogs are gone and Save is enabled again,
        // which shows the form came back for another try.
        await Ui.Until(() => !dialog.OwnedWindows.Any() && Ui.Button(dialog, "Save").IsEffectivelyEnabled, "back to the form");
        Assert.True(dialog.IsVisible);
        // Only the buy-in is present, so cancelling the question saved no exit.
        Assert.Single(vm.Document.Trades[1].Entries);
        Ui.Click(Ui.Button(dialog, "Save"));
        await AnswerAsync("Partial Recovery");
        await command;
        // The second answer switches to partial recovery: 50 - 40 leaves a debt of 10.
        Assert.Equal(10m, vm.Document.RecoveryDebt);
        Assert.True(vm.Document.Trades[1].Entries.Single(e => e.Kind == TradeEntryKind.Exit).PartialRecovery);
        Assert.True(await vm.PrepareToCloseAsync());
    }

    [AvaloniaFact]
    public async Task EditAndDeleteEntriesAndTradesAskFirst()
    {
        var (window, vm) = await StartWithJournalAsync(
            Ui.Trade(1, "EUR/USD", Day, (Day.AddHours(1), 900m, false, false)),
            Ui.Trade(2, "EUR/USD", Day.AddHours(2)));
        // Trade 1 has an exit and sits in history, while trade 2 is still open.
        var history = vm.HistoryTrades[0];
        Assert.False(history.IsExpanded);
        history.ToggleExpandCommand.Execute(null);
        Assert.True(history.IsExpanded);

        var exitRow = history.Entries.Single(e => e.Entry.Kind == TradeEntryKind.Exit);
        var edit = exitRow.EditCommand.ExecuteAsync(null);
        var dialog = await Ui.Dialog(window, "Edit Exit");
        Ui.Box(dialog, "0,00").Text = "1100";
        Ui.Click(Ui.Button(dialog, "Save"));
        await edit;
        // Editing the exit balance to 1100 turns the PnL into +100, shown with an explicit plus
        // sign.
        Assert.Equal($"+{100m:N2} EUR", vm.HistoryTrades[0].PnlText);

        var deleteEntry = vm.HistoryTrades[0].Entries.Single(e => e.Entry.Kind == TradeEntryKind.Exit).DeleteCommand.ExecuteAsync(null);
        Ui.Click(Ui.Button(await Ui.Dialog(window, "Delete Entry"), "Delete"));
        await deleteEntry;
        // Deleting the only exit reopens trade 1, so both trades are open again.
        Assert.Equal(2, vm.OpenTrades.Count);

        // OpenTrades[1] is trade 2, as the final assert shows only sequence number 1 left; the
        // first Cancel proves nothing is deleted without confirmation.
        var deleteTrade = vm.OpenTrades[1].DeleteCommand.ExecuteAsync(null);
        Ui.Click(Ui.Button(await Ui.Dialog(window, "Delete Trade"), "Cancel"));
        await deleteTrade;
        Assert.Equal(2, vm.Document.Trades.Count);
        deleteTrade = vm.OpenTrades[1].DeleteCommand.ExecuteAsync(null);
        Ui.Click(Ui.Button(await Ui.Dialog(window, "Delete Trade"), "Delete"));
        await deleteTrade;
        Assert.Equal(1, Assert.Single(vm.Document.Trades).SequenceNumber);
        Assert.True(await vm.PrepareToCloseAsync());
    }

    [AvaloniaFact]
    public async Task DepositShowsInHistoryWithTheBalanceAfterItAndCanBeDeleted()
    {
        var (window, vm) = await StartWithJournalAsync();
        var command = vm.AddBalanceAdjustmentCommand.ExecuteAsync(null);
        var dialog = await Ui.Dialog(window, "Deposit / Withdrawal");
        Ui.Box(dialog, "0,00").Text = "0";
        Ui.Click(Ui.Button(dialog, "Save"));
        // An amount of 0 is rejected with the error shown in the dialog, which stays open for a
        // corrected value.
        await Ui.Until(() => Ui.Shows(dialog, "Enter a valid amount greater than 0."), "amount error");
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        // Under de-DE, "250.00" still has to be read as 250, as in the exit test.
        Ui.Box(dialog, "0,00").Text = "250.00";
        Ui.Click(Ui.Button(dialog, "Save"));
        CultureInfo.CurrentCulture = culture;
        await command;

        var deposit = Assert.IsType<BalanceAdjustmentViewModel>(Assert.Single(vm.HistoryItems));
        // The balance after the deposit is 1000 + 250 = 1250.
        Assert.Equal($"Account Balance: {1250m:N2} EUR", deposit.AccountBalanceText);
        await Ui.Until(() => Ui.Shows(window, $"Account Balance: {1250m:N2} EUR") && Ui.Shows(window, "Deposit"), "deposit card");
        var delete = deposit.DeleteCommand.ExecuteAsync(null);
        Ui.Click(Ui.Button(await Ui.Dialog(window, "Delete Balance Entry"), "Delete"));
        await delete;
        Assert.Empty(vm.HistoryItems);
        // Deleting the deposit restores the previous balance to the starting 1000.
        Assert.Equal(1000m, vm.Document.PreviousBalance);
        Assert.True(await vm.PrepareToCloseAsync());
    }

    [AvaloniaFact]
    public async Task PnLAndRecoveryDebtFollowTheTimelineOfExitsDepositsAndWithdrawals()
    {
        var (_, vm) = Ui.Start();
        // Worked timeline from 1000. Trade 1 exits at 900 for -100, debt 100. A deposit of 200
        // raises the balance to 1100. Trade 2 exits at 1150 for +50 with partial recovery, debt
        // 50. A withdrawal of 100 lowers the balance to 1050. Trade 3 exits at 1000 for -50, debt
        // 100. Trade 4 exits at 1200 for +200 with a full reset, debt 0.
        var document = new TradeJournalDocument { InitialBalance = 1000m };
        document.Trades.Add(Ui.Trade(1, "EUR/USD", Day, (Day.AddDays(1), 900m, false, false)));
        document.BalanceAdjustments.Add(new BalanceAdjustment { Kind = BalanceAdjustmentKind.Deposit, Amount = 200m, Timestamp = Day.AddDays(2) });
        document.Trades.Add(Ui.Trade(2, "EUR/USD", Day, (Day.AddDays(3), 1150m, true, true)));
        document.BalanceAdjustments.Add(new BalanceAdjustment { Kind = BalanceAdjustmentKind.Withdrawal, Amount = 100m, Timestamp = Day.AddDays(4) });
        document.Trades.Add(Ui.Trade(3, "EUR/USD", Day, (Day.AddDays(5), 1000m, false, false)));
        document.Trades.Add(Ui.Trade(4, "EUR/USD", Day, (Day.AddDays(6), 1200m, true, false)));
        await Ui.OpenAsync(vm, document);

        // Exits are taken in trade order, which here matches their timestamps; all the buy-ins
        // share the same time.
        var exits = vm.Document.Trades.Select(t => t.Entries.Single(e => e.Kind == TradeEntryKind.Exit)).ToArray();
        Assert.Equal(new decimal?[] { -100m, 50m, -50m, 200m }, exits.Select(e => e.CalculatedPnL));
        Assert.Equal(new decimal?[] { 100m, 50m, 100m, 0m }, exits.Select(e => e.RecoveryDebtAfter));
        // The previous balance is the last exit's balance, 1200, after the deposit and the
        // withdrawal.
        Assert.Equal(1200m, vm.Document.PreviousBalance);
        Assert.Equal(0m, vm.Document.RecoveryDebt);
        Assert.Equal($"Account Balance: {1200m:N2} EUR    Recovery Debt: {0m:N2} EUR", vm.RecoveryDebtText);
        Assert.True(await vm.PrepareToCloseAsync());
    }

    [AvaloniaFact]
    public async Task ExitsExcludedFromTheDebtOrWithRecoveryDisabledAddNoDebt()
    {
        var (_, vm) = Ui.Start();
        var document = new TradeJournalDocument { InitialBalance = 1000m };
        document.Trades.Add(Ui.Trade(1, "EUR/USD", Day, (Day.AddDays(1), 900m, false, false)));
        // Entries[1] is trade 1's exit. It still shows its -100 PnL but adds no debt, so only
        // trade 2's -50 from 900 to 850 counts.
        document.Trades[0].Entries[1].IncludeInRecoveryDebt = false;
        document.Trades.Add(Ui.Trade(2, "EUR/USD", Day, (Day.AddDays(2), 850m, false, false)));
        await Ui.OpenAsync(vm, document);
        Assert.Equal(50m, vm.Document.RecoveryDebt);
        Assert.Equal(-100m, vm.Document.Trades[0].Entries[1].CalculatedPnL);
        Assert.True(await vm.PrepareToCloseAsync());

        var (_, disabled) = Ui.Start();
        // The same in-memory document is written again with recovery debt disabled, the debt reset
        // and the exclusion removed, to show that disabling alone keeps the debt at 0.
        document.Settings.RecoveryDebtEnabled = false;
        document.RecoveryDebt = 0m;
        document.Trades[0].Entries[1].IncludeInRecoveryDebt = true;
        await Ui.OpenAsync(disabled, document);
        Assert.Equal(0m, disabled.Document.RecoveryDebt);
        // With recovery disabled the status text shows only the balance, 850, and no debt part.
        Assert.Equal($"Account Balance: {850m:N2} EUR", disabled.RecoveryDebtText);
        Assert.True(await disabled.PrepareToCloseAsync());
    }

    [AvaloniaFact]
    public void TradeNumbersFollowPrefixAndDigits()
    {
        var (_, vm) = Ui.Start();
        Assert.Equal("T042", new TradeNumberGenerator(TradeNumberGenerator.DefaultPrefix, TradeNumberGenerator.DefaultMinimumDigits).Format(42));
        Assert.Equal("T042", vm.FormatTradeNumber(42));
        // A minimum of 2 digits never truncates a longer number, so 1234 keeps all four digits.
        Assert.Equal("X1234", new TradeNumberGenerator("X", 2).Format(1234));
        // Both 13 and 0 digits are refused.
        Assert.Throws<ArgumentException>(() => new TradeNumberGenerator("T", 13));
        Assert.Throws<ArgumentException>(() => new TradeNumberGenerator("T", 0));
    }
}
