/*
 * Tests journal packages from two sides. UI tests drive the New Journal dialog through the view
 * model and check its validation messages. They also reopen the last journal from config and check
 * that a failed save on close keeps the window open. Service tests share a sessions folder between
 * JournalFileService instances. They check that attachments travel in the package, that an unsaved
 * checkpoint is recovered after Dispose without CloseClean, that a second open is locked out, and
 * that saves refuse existing or outside-changed files.
 */
using System.IO.Compression;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using TradeJournal.Models;
using TradeJournal.Services;

namespace TradeJournal.Tests;

public class JournalFileTests
{
    /// <summary>
    /// The create command waits on the modal dialog, so it must still be pending while the dialog
    /// is shown.
    /// </summary>
    private static async Task<Window> OpenCreateDialogAsync(Window window, Task command)
    {
        var dialog = await Ui.Dialog(window, "New Journal");
        Assert.False(command.IsCompleted);
        return dialog;
    }

    /// <summary>Creates a journal through the start view's Create New Journal dialog.</summary>
    private static async Task CreateJournalAsync(Window window, TradeJournal.ViewModels.MainWindowViewModel vm, string folder, string name, string balance)
    {
        // Started without await; the command finishes only after Create closes the dialog.
        var command = vm.CreateJournalCommand.ExecuteAsync(null);
        var dialog = await OpenCreateDialogAsync(window, command);
        Ui.Box(dialog, "Journal name").Text = name;
        Ui.Box(dialog, "Save location").Text = folder;
        Ui.Box(dialog, "0,00").Text = balance;
        Ui.Click(Ui.Button(dialog, "Create"));
        await command;
    }

    [AvaloniaFact]
    public async Task CreateNewJournalWritesThePackageRemembersItAndShowsTheCalendar()
    {
        var (window, vm) = Ui.Start();
        var folder = Ui.TempFolder();
        await CreateJournalAsync(window, vm, folder, "main", "1000");

        // The package path is the folder plus the name and the .njrnl extension.
        var path = Path.Combine(folder, "main.njrnl");
        Assert.Equal(path, vm.JournalPath);
        Assert.True(vm.IsCalendarViewVisible);
        // The package is a zip that contains journal.json.
        using (var zip = ZipFile.OpenRead(path))
            Assert.NotNull(zip.GetEntry("journal.json"));
        // A fresh AppConfigService reads the new path back as LastJournalPath.
        Assert.Equal(path, (await new AppConfigService().LoadAsync()).LastJournalPath);
        // In the new journal, the previous balance equals the 1000 entered in the dialog.
        Assert.Equal(1000m, vm.Document.PreviousBalance);
        Assert.True(await vm.PrepareToCloseAsync());
    }

    [AvaloniaFact]
    public async Task CreateDialogRefusesMissingNameBadCharactersBadBalanceAndAnExistingFile()
    {
        var (window, vm) = Ui.Start();
        var folder = Ui.TempFolder();
        // A file already named taken.njrnl makes the name taken collide.
        File.WriteAllText(Path.Combine(folder, "taken.njrnl"), "x");
        var command = vm.CreateJournalCommand.ExecuteAsync(null);
        var dialog = await OpenCreateDialogAsync(window, command);
        Ui.Box(dialog, "Save location").Text = folder;
        Ui.Box(dialog, "0,00").Text = "500";
        // Each bad name in turn shows its message while the dialog stays open; a/b is refused for
        // its slash.
        foreach (var (name, message) in new[]
                 {
                     ("", "Enter a journal name."),
                     ("a/b", "The journal name contains invalid characters."),
                     ("taken", "A journal file with this name already exists.")
                 })
        {
            Ui.Box(dialog, "Journal name").Text = name;
            Ui.Click(Ui.Button(dialog, "Create"));
            await Ui.Until(() => Ui.Shows(dialog, message), message);
        }
        Ui.Box(dialog, "Journal name").Text = "fresh";
        // A valid name with a non-numeric balance is checked last.
        Ui.Box(dialog, "0,00").Text = "abc";
        Ui.Click(Ui.Button(dialog, "Create"));
        await Ui.Until(() => Ui.Shows(dialog, "Enter a valid initial balance."), "balance message");
        Ui.Click(Ui.Button(dialog, "Cancel"));
        await command;
        // Cancel after the failures leaves no journal open.
        Assert.False(vm.HasJournal);
    }

    [AvaloniaFact]
    public async Task OpenRecentAfterCloseBringsTheJournalBack()
    {
        var (_, vm) = Ui.Start();
        var document = new TradeJournalDocument { InitialBalance = 100m };
        document.BalanceAdjustments.Add(new BalanceAdjustment { Kind = BalanceAdjustmentKind.Deposit, Amount = 50m, Timestamp = new DateTime(2026, 1, 2) });
        var path = await Ui.OpenAsync(vm, document);
        Assert.True(await vm.SavePackageAsync());
        Assert.True(await vm.PrepareToCloseAsync());

        var (_, second) = Ui.Start();
        // InitializeAsync picks up the journal closed above as the recent one.
        await second.InitializeAsync();
        Assert.True(second.HasRecentJournal);
        await second.OpenRecentJournalCommand.ExecuteAsync(null);
        Assert.Equal(path, second.JournalPath);
        // The previous balance is the 100 initial balance plus the 50 deposit, which gives 150.
        Assert.Equal(150m, second.Document.PreviousBalance);
        Assert.Contains("Open journal", second.RecentJournalOpenButtonText);
        Assert.True(await second.PrepareToCloseAsync());
    }

    [AvaloniaFact]
    public async Task ClosingWhenTheSaveFailsKeepsTheWindowOpenAndOffersSaveAs()
    {
        var (window, vm) = Ui.Start();
        await CreateJournalAsync(window, vm, Ui.TempFolder(), "trade-journal", "10");
        vm.ShowHistoryCommand.Execute(null);
        // Saving a deposit gives the journal unsaved changes.
        var add = vm.AddBalanceAdjustmentCommand.ExecuteAsync(null);
        var deposit = await Ui.Dialog(window, "Deposit / Withdrawal");
        Ui.Box(deposit, "0,00").Text = "5";
        Ui.Click(Ui.Button(deposit, "Save"));
        await add;
        // Appending bytes makes the package differ from what was last written, so the save on
        // close fails.
        File.AppendAllText(vm.JournalPath!, "changed elsewhere");

        // Not awaited: closing first tries to save and then waits on the Journal Not Saved dialog.
        var close = vm.PrepareToCloseAsync();
        var notSaved = await Ui.Dialog(window, "Journal Not Saved");
        Assert.True(Ui.Shows(notSaved, "outside this application"));
        Assert.NotNull(Ui.Button(notSaved, "Save As"));
        // Cancelling that dialog keeps the window open. Close returns false, the changes stay
        // unsaved and the status text reports the failure.
        Ui.Click(Ui.Button(notSaved, "Cancel"));
        Assert.False(await close);
        Assert.True(vm.HasUnsavedChanges);
        Assert.Contains("Save failed", vm.FileStatusText);
    }

    /// <summary>
    /// Creates an empty package named p.njrnl with a service whose sessions live in the given
    /// folder.
    /// </summary>
    private static async Task<(JournalFileService Service, string Path, TradeJournalDocument Document)> CreatePackageAsync(string sessions)
    {
        var path = Path.Combine(Ui.TempFolder(), "p.njrnl");
        var service = new JournalFileService(sessions);
        var document = new TradeJournalDocument();
        await service.CreateAsync(path, document);
        return (service, path, document);
    }

    [Fact]
    public async Task PackageCarriesAttachmentsAndReadsThemBack()
    {
        var sessions = Ui.TempFolder();
        var (service, path, document) = await CreatePackageAsync(sessions);
        var trade = Ui.Trade(1, "EUR/USD", new DateTime(2026, 1, 1));
        document.Trades.Add(trade);
        // ImportAsync takes a stream and a file name and returns the attachment record, which the
        // test adds to the trade itself.
        trade.Attachments.Add(await service.ImportAsync(new MemoryStream([1, 2, 3]), "chart.png"));
        // A checkpoint and then a save write the document, with its attachment, into the package.
        await service.CheckpointAsync(document);
        await service.SaveAsync(path, document);
        // CloseClean ends the session, so the reader below opens the package normally and
        // WasRecovered stays false.
        service.CloseClean();

        var reader = new JournalFileService(sessions);
        var loaded = await reader.LoadAsync(path);
        var attachment = Assert.Single(loaded.Trades[0].Attachments);
        Assert.Equal("chart.png", attachment.FileName);
        // GetAttachmentPath leads to a file holding the original three bytes.
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(reader.GetAttachmentPath(attachment)));
        Assert.False(reader.WasRecovered);
        reader.CloseClean();
    }

    [Fact]
    public async Task UnsavedCheckpointIsRecoveredAfterACrash()
    {
        var sessions = Ui.TempFolder();
        var (service, path, document) = await CreatePackageAsync(sessions);
        await service.SaveAsync(path, document);
        // The debt changes after the save, so the change reaches only the checkpoint. Dispose
        // without CloseClean leaves that checkpoint behind, as a crash would.
        document.RecoveryDebt = 42m;
        await service.CheckpointAsync(document);
        service.Dispose();

        var reader = new JournalFileService(sessions);
        // A new service on the same sessions folder loads the checkpoint instead of the saved
        // package, so WasRecovered is true and the debt is 42.
        var recovered = await reader.LoadAsync(path);
        Assert.True(reader.WasRecovered);
        Assert.Equal(42m, recovered.RecoveryDebt);
        reader.Dispose();
    }

    [Fact]
    public async Task SessionLockRefusesASecondOpen()
    {
        var sessions = Ui.TempFolder();
        var (service, path, document) = await CreatePackageAsync(sessions);
        await service.SaveAsync(path, document);

        // The first service is still open on the package, so a second LoadAsync with the same
        // sessions folder throws an IOException saying the journal is already open.
        var second = new JournalFileService(sessions);
        var error = await Assert.ThrowsAsync<IOException>(() => second.LoadAsync(path));
        Assert.Contains("already open", error.Message);
        service.Dispose();
    }

    [Fact]
    public async Task SaveRefusesAJournalChangedOutsideAndSaveAsRefusesAnExistingFile()
    {
        var sessions = Ui.TempFolder();
        var (service, path, document) = await CreatePackageAsync(sessions);
        await service.SaveAsync(path, document);
        var other = Path.Combine(Path.GetDirectoryName(path)!, "other.njrnl");
        // Saving to a different path that already exists is refused with a message asking for a
        // new file name.
        File.WriteAllText(other, "x");
        Assert.Contains("new file name", (await Assert.ThrowsAsync<IOException>(() => service.SaveAsync(other, document))).Message);

        // After outside bytes are appended, saving to the package's own path is refused as well.
        File.AppendAllText(path, "changed elsewhere");
        Assert.Contains("outside", (await Assert.ThrowsAsync<IOException>(() => service.SaveAsync(path, document))).Message);
        service.Dispose();
    }
}
