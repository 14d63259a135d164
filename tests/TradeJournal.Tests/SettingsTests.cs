/*
 * Headless UI tests for the Settings dialog on a journal with a closed trade 7 and an open trade
 * 8. They change values on each page and check them on the view model and again after a save and
 * reopen. They check that a blank prefix blocks saving and that Cancel discards edits. They also
 * check that Reset Debt needs confirmation and applies only when the dialog is saved.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using TradeJournal.Models;
using TradeJournal.ViewModels;

namespace TradeJournal.Tests;

public class SettingsTests
{
    private static readonly DateTime Day = new(2026, 4, 1, 10, 0, 0);

    private static async Task<(Window Window, MainWindowViewModel Vm, string Path)> StartAsync()
    {
        var (window, vm) = Ui.Start();
        var document = new TradeJournalDocument { InitialBalance = 1000m };
        // Trade 7 exits at a 900 balance against the 1000 start, which gives the recovery debt of
        // 100 checked later.
        document.Trades.Add(Ui.Trade(7, "EUR/USD", Day, (Day.AddHours(1), 900m, false, false)));
        document.Trades.Add(Ui.Trade(8, "EUR/USD", Day.AddHours(2)));
        var path = await Ui.OpenAsync(vm, document);
        return (window, vm, path);
    }

    /// <summary>Opens a page of the dialog and waits until its controls are laid out.</summary>
    private static async Task<Window> Page(Window dialog, string page, string title)
    {
        Ui.Click(Ui.Button(dialog, page));
        await Ui.Until(() => Ui.All<TextBlock>(dialog).Any(t => t.Text == title && t.IsArrangeValid), "page " + title);
        return dialog;
    }

    [AvaloniaFact]
    public async Task SavedSettingsApplyAndSurviveASaveAndReopen()
    {
        var (window, vm, path) = await StartAsync();
        var command = vm.OpenSettingsCommand.ExecuteAsync(null);
        var dialog = await Ui.Dialog(window, "Settings");

        Ui.All<ComboBox>((await Page(dialog, "Account", "Account"))).First().SelectedItem = "USD";
        Ui.Box((await Page(dialog, "Naming", "Naming")), "T").Text = "X";
        // Prefix X with at least 4 digits gives the preview X0042.
        Ui.All<NumericUpDown>(dialog).Single().Value = 4;
        Assert.True(Ui.Shows(dialog, "Example: X0042"));
        // The symbol controls are found by their tooltips.
        Ui.All<ToggleButton>((await Page(dialog, "Symbols", "Symbols"))).Single(t => ToolTip.GetTip(t) as string == "Favorite USD/JPY").IsChecked = true;
        Ui.All<CheckBox>(dialog).Single(c => ToolTip.GetTip(c) as string == "Show EUR/TRY when creating a trade").IsChecked = false;
        Ui.Box((await Page(dialog, "Description Templates", "Description templates")), "New template").Text = "Breakout";
        // The + button adds the typed text as a template.
        Ui.Click(Ui.All<Button>(dialog).First(b => b.Content as string == "+"));
        await Page(dialog, "Files", "Files");
        Ui.All<CheckBox>(dialog).Single(c => c.Content as string == "Enable Autosave").IsChecked = false;
        Ui.All<CheckBox>(dialog).Single(c => c.Content as string == "Use MT5 Connector").IsChecked = true;
        Ui.Box(dialog, "MT5 export folder").Text = "/tmp/exports";
        Ui.Click(Ui.Button(dialog, "Save"));
        await command;

        // Trade 8 is now shown as X0008.
        Assert.Equal("X0008", vm.OpenTrades[0].DisplayNumber);
        // The recovery debt text now uses USD.
        Assert.Contains($"{900m:N2} USD", vm.RecoveryDebtText);
        Assert.True(await vm.SavePackageAsync());
        Assert.True(await vm.PrepareToCloseAsync());

        var (_, reopened) = Ui.Start();
        reopened.RecentJournalPath = path;
        await reopened.OpenRecentJournalCommand.ExecuteAsync(null);
        var settings = reopened.Document.Settings;
        // Every changed setting is read back from the reopened package.
        Assert.Equal(("X", 4, "USD"), (settings.TradeNumberPrefix, settings.MinimumDigits, settings.AccountCurrency));
        Assert.True(settings.TradePairs.Single(p => p.Symbol == "USD/JPY").IsFavorite);
        Assert.False(settings.TradePairs.Single(p => p.Symbol == "EUR/TRY").IsVisible);
        Assert.Equal(["Breakout"], settings.BuyInDescriptionTemplates);
        Assert.False(settings.AutosaveEnabled);
        Assert.True(settings.Mt5Connector.Enabled);
        Assert.Equal("/tmp/exports", settings.Mt5Connector.ExportFolder);
        Assert.True(await reopened.PrepareToCloseAsync());
    }

    [AvaloniaFact]
    public async Task EmptyPrefixIsRefusedAndCancelChangesNothing()
    {
        var (window, vm, _) = await StartAsync();
        var command = vm.OpenSettingsCommand.ExecuteAsync(null);
        var dialog = await Ui.Dialog(window, "Settings");
        // A blank prefix still leaves the preview at T042, but Save refuses it and the dialog
        // stays open.
        Ui.Box((await Page(dialog, "Naming", "Naming")), "T").Text = " ";
        await Ui.Until(() => Ui.Shows(dialog, "Example: T042"), "preview");
        Ui.Click(Ui.Button(dialog, "Save"));
        Assert.True(Ui.Shows(dialog, "Enter a prefix."));
        Assert.False(command.IsCompleted);
        // Changing the currency and then pressing Cancel leaves prefix T, currency EUR and no
        // unsaved changes.
        Ui.All<ComboBox>((await Page(dialog, "Account", "Account"))).First().SelectedItem = "CHF";
        Ui.Click(Ui.Button(dialog, "Cancel"));
        await command;
        Assert.Equal(("T", "EUR"), (vm.Document.Settings.TradeNumberPrefix, vm.Document.Settings.AccountCurrency));
        Assert.False(vm.HasUnsavedChanges);
        Assert.True(await vm.PrepareToCloseAsync());
    }

    [AvaloniaFact]
    public async Task ResetDebtAsksFirstAndAppliesOnSave()
    {
        var (window, vm, _) = await StartAsync();
        Assert.Equal(100m, vm.Document.RecoveryDebt);
        var command = vm.OpenSettingsCommand.ExecuteAsync(null);
        var dialog = await Ui.Dialog(window, "Settings");
        // Reset Debt asks in a nested dialog. After confirming, the debt is still 100 until Save.
        Ui.Click(Ui.Button(dialog, "Reset Debt"));
        Ui.Click(Ui.Button(await Ui.Dialog(dialog, "Reset Recovery Debt?"), "Reset Debt"));
        await Ui.Until(() => Ui.All<TextBlock>(dialog).Any(t => t.Text == "Reset pending. Save settings to apply." && t.IsVisible), "reset pending");
        Assert.Equal(100m, vm.Document.RecoveryDebt);
        Ui.Click(Ui.Button(dialog, "Save"));
        await command;
        // Saving zeroes the debt and takes the exit out of the recovery debt.
        Assert.Equal(0m, vm.Document.RecoveryDebt);
        Assert.False(vm.Document.Trades[0].Entries.Single(e => e.Kind == TradeEntryKind.Exit).IncludeInRecoveryDebt);
        Assert.True(await vm.PrepareToCloseAsync());
    }
}
