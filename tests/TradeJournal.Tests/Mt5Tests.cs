/*
 * Tests the MT5 connector, which reads JSON export files of closed positions from a folder. UI
 * tests open journals that enable auto-import on a temporary folder. They check that a matching
 * export opens a prefilled exit dialog, that unmatched exports are counted in the notification
 * label, and that such exports can be deleted, imported into a chosen trade or ignored. They also
 * check that processed and ignored keys survive a reopen. Unit tests check which exports Read
 * rejects and how Matches applies the symbol table, direction, tolerance and time correction.
 */
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using TradeJournal.Models;
using TradeJournal.Services;
using TradeJournal.ViewModels;

namespace TradeJournal.Tests;

public class Mt5Tests
{
    private static readonly DateTime BuyIn = new(2026, 6, 1, 9, 0, 0);

    /// <summary>
    /// Writes an export file. The defaults describe a fully closed Long position entered at BuyIn
    /// and exited two hours later, with a balance of 1050 and Version 1; each parameter lets a test
    /// break one of these.
    /// </summary>
    private static string Export(string folder, string name, string symbol, string positionId, decimal balance = 1050m,
        string direction = "Long", DateTime? entry = null, bool fullyClosed = true, int version = 1)
    {
        var path = Path.Combine(folder, name);
        File.WriteAllText(path, JsonSerializer.Serialize(new
        {
            Version = version, Server = "Demo", Account = "1", PositionId = positionId, Symbol = symbol, Direction = direction,
            EntryTime = entry ?? BuyIn, ExitTime = BuyIn.AddHours(2), Currency = "EUR", FullyClosed = fullyClosed,
            AccountBalance = balance, HistoricalBalance = false
        }));
        return path;
    }

    /// <summary>
    /// Maps the journal symbol EUR/USD to the broker symbol EURUSD.pro and turns on auto-import for
    /// the given folder.
    /// </summary>
    private static async Task<(Window Window, MainWindowViewModel Vm, string Path)> StartAsync(string folder, params Trade[] trades)
    {
        var (window, vm) = Ui.Start();
        var document = new TradeJournalDocument { InitialBalance = 1000m };
        document.Settings.Mt5Connector = new Mt5ConnectorSettings { Enabled = true, AutoImport = true, ExportFolder = folder, Symbols = { ["EUR/USD"] = "EURUSD.pro" } };
        foreach (var trade in trades) document.Trades.Add(trade);
        return (window, vm, await Ui.OpenAsync(vm, document));
    }

    [AvaloniaFact]
    public async Task AutoImportOffersTheMatchingExportPrefilledAndMarksItProcessed()
    {
        var folder = Ui.TempFolder();
        // The folder holds one export that matches the EUR/USD trade, one on a symbol no trade
        // uses, and one file that is not JSON.
        var matching = Mt5ImportService.Read(Export(folder, "a.mt5.json", "EURUSD.pro", "100"));
        var other = Mt5ImportService.Read(Export(folder, "b.mt5.json", "GBPUSD.pro", "200"));
        File.WriteAllText(Path.Combine(folder, "c.mt5.json"), "{ not json");
        var (window, vm, path) = await StartAsync(folder, Ui.Trade(1, "EUR/USD", BuyIn));

        // No command is run here: opening the journal is enough for auto-import to show this
        // dialog.
        var dialog = await Ui.Dialog(window, "New MT5 export");
        // The exit time comes from the export's ExitTime, two hours after BuyIn, and the balance
        // comes from AccountBalance.
        Assert.Equal(BuyIn.AddHours(2).ToString("yyyy-MM-dd HH:mm:ss"), Ui.Box(dialog, "yyyy-MM-dd HH:mm:ss").Text);
        Assert.Equal("1050", Ui.Box(dialog, "0,00").Text);
        Assert.True(Ui.Shows(dialog, "Imported position #100"));
        // Recover Drawdown is unchecked before the exit is saved.
        Ui.All<CheckBox>(dialog).Single(c => c.Content as string == "Recover Drawdown").IsChecked = false;
        Ui.Click(Ui.Button(dialog, "Save"));

        await Ui.Until(() => vm.HistoryTrades.Count == 1 && !vm.IsImportingAttachments, "imported exit");
        var exit = vm.Document.Trades[0].Entries.Single(e => e.Kind == TradeEntryKind.Exit);
        // The exit keeps the export file as an attachment and records its balance.
        Assert.Equal(("a.mt5.json", 1050m), (Assert.Single(exit.Attachments).FileName, exit.AccountBalance!.Value));
        // The export's key is kept as processed, so it is not offered again.
        Assert.Contains(matching.Data.Key, vm.Document.ProcessedMt5Exports);
        // The GBPUSD export stays pending, so the label counts one; the malformed file is not
        // counted.
        await Ui.Until(() => vm.Mt5NotificationLabel == "ⓘ  1", "pending export");

        var notifications = vm.CreateMt5Notifications();
        Assert.True(Ui.Shows(notifications, "New MT5 export which can't be matched"));
        // Delete moves that key into IgnoredMt5Exports, and the count drops to zero.
        Ui.Click(Ui.Button(notifications, "Delete"));
        await Ui.Until(() => vm.Document.IgnoredMt5Exports.Contains(other.Data.Key), "ignored export");
        Assert.Equal("ⓘ  0", vm.Mt5NotificationLabel);
        Assert.True(await vm.SavePackageAsync());
        Assert.True(await vm.PrepareToCloseAsync());

        var (reopenedWindow, reopened) = Ui.Start();
        reopened.RecentJournalPath = path;
        await reopened.OpenRecentJournalCommand.ExecuteAsync(null);
        // After reopening, the test waits 3.5 seconds so an auto-import scan can run. No dialog
        // opens and the label stays at zero, because both keys were saved in the package.
        await Task.Delay(3500);
        await Ui.Until(() => true, "a scan");
        Assert.Empty(reopenedWindow.OwnedWindows);
        Assert.Equal("ⓘ  0", reopened.Mt5NotificationLabel);
        Assert.True(await reopened.PrepareToCloseAsync());
    }

    [AvaloniaFact]
    public async Task ManualImportPutsAnUnmatchedExportIntoTheChosenTrade()
    {
        var folder = Ui.TempFolder();
        // XAUUSD matches no trade, so this export waits as pending with a balance of 980.
        Export(folder, "x.mt5.json", "XAUUSD", "300", balance: 980m);
        var (window, vm, _) = await StartAsync(folder, Ui.Trade(1, "EUR/USD", BuyIn), Ui.Trade(2, "GBP/USD", BuyIn));
        await Ui.Until(() => vm.Mt5NotificationLabel == "ⓘ  1", "pending export");

        Ui.Click(Ui.Button(vm.CreateMt5Notifications(), "Manual import"));
        var select = await Ui.Dialog(window, "Select open trade");
        // Index 1 picks the second open trade, the GBP/USD one.
        Ui.All<ComboBox>(select).Single().SelectedIndex = 1;
        Ui.Click(Ui.Button(select, "Import"));
        var exitDialog = await Ui.Dialog(window, "New MT5 export");
        Ui.All<CheckBox>(exitDialog).Single(c => c.Content as string == "Recover Drawdown").IsChecked = false;
        Ui.Click(Ui.Button(exitDialog, "Save"));
        await Ui.Until(() => vm.Document.Trades[1].Entries.Any(e => e.Kind == TradeEntryKind.Exit) && !vm.IsImportingAttachments, "manual exit");
        // The exit lands on that trade with the export's 980 balance, which leaves only the
        // EUR/USD trade open.
        Assert.Equal(980m, vm.Document.Trades[1].Entries.Single(e => e.Kind == TradeEntryKind.Exit).AccountBalance);
        Assert.Single(vm.OpenTrades);
        Assert.True(await vm.PrepareToCloseAsync());
    }

    [AvaloniaFact]
    public async Task IgnoreExportInTheExitDialogDismissesIt()
    {
        var folder = Ui.TempFolder();
        var export = Mt5ImportService.Read(Export(folder, "a.mt5.json", "EURUSD.pro", "100"));
        var (window, vm, _) = await StartAsync(folder, Ui.Trade(1, "EUR/USD", BuyIn));
        // Ignore export records the key without adding an exit, so the trade stays open.
        Ui.Click(Ui.Button(await Ui.Dialog(window, "New MT5 export"), "Ignore export"));
        await Ui.Until(() => vm.Document.IgnoredMt5Exports.Contains(export.Data.Key), "ignored");
        Assert.Single(vm.OpenTrades);
        Assert.True(await vm.PrepareToCloseAsync());
    }

    [Fact]
    public void ReadRefusesOpenPositionsOtherVersionsAndMalformedExports()
    {
        var folder = Ui.TempFolder();
        // Read accepts a well-formed, closed Version 1 export. It throws InvalidDataException for
        // a position still open, for Version 2, and for a direction other than Long or Short.
        Assert.Equal("EURUSD.pro", Mt5ImportService.Read(Export(folder, "ok.mt5.json", "EURUSD.pro", "1")).Data.Symbol);
        Assert.Throws<InvalidDataException>(() => Mt5ImportService.Read(Export(folder, "open.mt5.json", "EURUSD.pro", "2", fullyClosed: false)));
        Assert.Throws<InvalidDataException>(() => Mt5ImportService.Read(Export(folder, "v2.mt5.json", "EURUSD.pro", "3", version: 2)));
        Assert.Throws<InvalidDataException>(() => Mt5ImportService.Read(Export(folder, "dir.mt5.json", "EURUSD.pro", "4", direction: "Up")));
        // Truncated JSON and a file missing the remaining fields both throw JsonException instead.
        File.WriteAllText(Path.Combine(folder, "bad.mt5.json"), "{ \"Version\": 1 ");
        Assert.Throws<JsonException>(() => Mt5ImportService.Read(Path.Combine(folder, "bad.mt5.json")));
        File.WriteAllText(Path.Combine(folder, "nobalance.mt5.json"), "{ \"Version\": 1, \"HistoricalBalance\": false }");
        Assert.Throws<JsonException>(() => Mt5ImportService.Read(Path.Combine(folder, "nobalance.mt5.json")));
    }

    [Fact]
    public void MatchesUsesTheSymbolTableDirectionToleranceAndTimeCorrection()
    {
        // Only GBP/USD has a symbol table entry; EUR/USD has none.
        var settings = new Mt5ConnectorSettings { MatchToleranceMinutes = 15, Symbols = { ["GBP/USD"] = "GBPUSD.x" } };
        // This local Export hides the static file-writing helper and builds an Mt5Export in
        // memory.
        Mt5Export Export(string symbol, DateTime entry, string direction = "Long") => new() { Symbol = symbol, EntryTime = entry, Direction = direction };
        var eur = Ui.Trade(1, "EUR/USD", BuyIn);
        var gbp = Ui.Trade(2, "GBP/USD", BuyIn);

        // Without a table entry, EUR/USD matches EUR/USD.pro but not EURUSD.pro. Entries 15
        // minutes apart are inside the tolerance and 16 minutes apart are outside it, and a Short
        // export does not match.
        Assert.True(Mt5ImportService.Matches(eur, Export("EURUSD.pro", BuyIn), settings) is false);
        Assert.True(Mt5ImportService.Matches(eur, Export("EUR/USD.pro", BuyIn.AddMinutes(15)), settings));
        Assert.False(Mt5ImportService.Matches(eur, Export("EUR/USD.pro", BuyIn.AddMinutes(16)), settings));
        Assert.False(Mt5ImportService.Matches(eur, Export("EUR/USD.pro", BuyIn, "Short"), settings));
        // With the table entry GBPUSD.x, GBP/USD.pro no longer matches.
        Assert.True(Mt5ImportService.Matches(gbp, Export("GBPUSD.x", BuyIn), settings));
        Assert.False(Mt5ImportService.Matches(gbp, Export("GBP/USD.pro", BuyIn), settings));

        // A 60-minute correction makes an export entered one hour before BuyIn match. An export at
        // BuyIn is now 60 minutes off, past the 15-minute tolerance.
        settings.TimeCorrectionMinutes = 60;
        Assert.True(Mt5ImportService.Matches(eur, Export("EUR/USD.pro", BuyIn.AddHours(-1)), settings));
        Assert.False(Mt5ImportService.Matches(eur, Export("EUR/USD.pro", BuyIn), settings));

        // The trade named closed, built with an extra exit tuple, does not match even at the
        // corrected time.
        var closed = Ui.Trade(3, "EUR/USD", BuyIn, (BuyIn.AddHours(1), 900m, false, false));
        Assert.False(Mt5ImportService.Matches(closed, Export("EUR/USD.pro", BuyIn.AddHours(-1)), settings));
    }
}
