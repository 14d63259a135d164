/*
 * Headless UI tests for attachments. They write files to disk, raise drag-over and drop events on
 * the journal's targets, then check which model object received the files. They also check that
 * removal asks first, that the package zip holds the kept file, and that imports refuse a removed
 * target and an overlapping import. Other tests check the calendar grid and its navigation, bold
 * note runs across save and reopen, and Ctrl+click on an inserted attachment link. Commands that
 * show modal dialogs are started without await, driven through the dialog, and then awaited.
 */
using System.IO.Compression;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TradeJournal.Models;
using TradeJournal.ViewModels;
using TradeJournal.Views;

namespace TradeJournal.Tests;

public class AttachmentTests
{
    private static readonly DateTime Day = new(2026, 5, 4, 9, 30, 0);

    /// <summary>
    /// Writes the text to a named file in a temporary folder and returns it through the window's
    /// StorageProvider; the null-forgiving operator assumes the lookup finds the file just written.
    /// </summary>
    private static async Task<IStorageFile> FileAsync(Window window, string name, string content)
    {
        var path = Path.Combine(Ui.TempFolder(), name);
        await File.WriteAllTextAsync(path, content);
        return (await window.StorageProvider.TryGetFileFromPathAsync(path))!;
    }

    /// <summary>Drops files on target as a drag from the desktop would.</summary>
    private static async Task DropAsync(Window window, Interactive target, params IStorageFile[] files)
    {
        // Every file goes into one DataTransfer, and the same transfer is raised first as DragOver
        // and then as Drop, the order a real drag produces.
        var transfer = new DataTransfer();
        foreach (var file in files) transfer.Add(DataTransferItem.CreateFile(file));
        target.RaiseEvent(new DragEventArgs(DragDrop.DragOverEvent, transfer, target, new Point(), KeyModifiers.None));
        target.RaiseEvent(new DragEventArgs(DragDrop.DropEvent, transfer, target, new Point(), KeyModifiers.None));
        // The drop handlers import asynchronously, so this pause only lets them start; callers
        // still check for the finished state afterwards.
        await Task.Delay(50);
    }

    /// <summary>
    /// Opens a journal with a 1000 balance and one EUR/USD trade, which the views below show as
    /// T001.
    /// </summary>
    private static async Task<(Window Window, MainWindowViewModel Vm, string Path)> StartAsync()
    {
        var (window, vm) = Ui.Start();
        var document = new TradeJournalDocument { InitialBalance = 1000m };
        document.Trades.Add(Ui.Trade(1, "EUR/USD", Day));
        var path = await Ui.OpenAsync(vm, document);
        return (window, vm, path);
    }

    [AvaloniaFact]
    public async Task AttachmentsWindowAddsToTheEntryRemovesAfterAskingAndTheFilesTravelInThePackage()
    {
        var (window, vm, path) = await StartAsync();
        // Not awaited yet: the command stays pending while the Attachments dialog is open and is
        // awaited only after Close.
        var open = vm.OpenTrades[0].OpenAttachmentsCommand.ExecuteAsync(null);
        var attachments = await Ui.Dialog(window, "Attachments · T001");
        // The Buy-In section is found through its header text. Dropping on its Border attaches the
        // files to the trade's first entry, not the trade itself, which the empty trade list then
        // confirms.
        var buyInSection = Ui.All<TextBlock>(attachments).Single(t => t.Text?.StartsWith("Buy-In · ") == true).FindLogicalAncestorOfType<Border>()!;
        await DropAsync(window, buyInSection, await FileAsync(window, "chart.png", "one"), await FileAsync(window, "notes.txt", "two"));
        var entry = vm.Document.Trades[0].Entries[0];
        await Ui.Until(() => entry.Attachments.Count == 2 && Ui.Shows(attachments, "notes.txt") && !vm.IsImportingAttachments, "dropped files");
        Assert.Empty(vm.Document.Trades[0].Attachments);

        // The last Remove button is used, and a nested confirmation must be accepted before
        // anything is removed.
        Ui.Click(Ui.All<Button>(attachments).Last(b => b.Content as string == "Remove"));
        Ui.Click(Ui.Button(await Ui.Dialog(attachments, "Remove Attachment?"), "Remove"));
        // Close is clicked only once it is effectively enabled and the entry holds one attachment.
        await Ui.Until(() => entry.Attachments.Count == 1 && Ui.Button(attachments, "Close").IsEffectivelyEnabled, "removal");
        Ui.Click(Ui.Button(attachments, "Close"));
        await open;

        Assert.True(await vm.SavePackageAsync());
        using var zip = ZipFile.OpenRead(path);
        var kept = Assert.Single(entry.Attachments);
        // Attachments are stored in the zip under attachments/ plus the Id in "N" format, which is
        // 32 hex digits without hyphens.
        Assert.NotNull(zip.GetEntry($"attachments/{kept.Id:N}"));
        Assert.True(await vm.PrepareToCloseAsync());
    }

    [AvaloniaFact]
    public async Task FilesDroppedOnATradeCardOrACalendarDayLandThere()
    {
        var (window, vm, _) = await StartAsync();
        vm.ShowOpenPositionsCommand.Execute(null);
        // The drop targets the number TextBlock; DragOver and Drop are bubbling routed events, so
        // the card around it receives them.
        var number = await Ui.Until(() => Ui.All<TextBlock>(window).FirstOrDefault(t => t.Text == "T001" && t.IsEffectivelyVisible), "card");
        await DropAsync(window, number, await FileAsync(window, "plan.txt", "plan"));
        await Ui.Until(() => vm.Document.Trades[0].Attachments.Count == 1 && !vm.IsImportingAttachments, "trade attachment");

        vm.ShowCalendarCommand.Execute(null);
        // Today's cell is the Border with the calendar-day class whose CalendarDayViewModel has
        // IsToday set.
        var today = await Ui.Until(() => window.GetVisualDescendants().OfType<Border>()
            .FirstOrDefault(b => b.Classes.Contains("calendar-day") && b.DataContext is CalendarDayViewModel { IsToday: true }), "today");
        await DropAsync(window, today, await FileAsync(window, "day.txt", "day"));
        // The day record is looked up by today's DateOnly after the drop, so the drop itself must
        // create or reuse that day.
        await Ui.Until(() => vm.Document.Days.SingleOrDefault(d => d.Date == DateOnly.FromDateTime(DateTime.Today))?.Attachments.Count == 1 && !vm.IsImportingAttachments, "day attachment");
        // The day's attachment button text carries the attachment count.
        Assert.Contains("1", vm.CalendarDays.Single(d => d.IsToday).AttachmentButtonText);
        Assert.True(await vm.PrepareToCloseAsync());
    }

    [AvaloniaFact]
    public async Task EntryDialogTakesDroppedFilesIntoTheNewEntry()
    {
        var (window, vm, _) = await StartAsync();
        var command = vm.OpenTrades[0].AddWhileCommand.ExecuteAsync(null);
        var dialog = await Ui.Dialog(window, "Add While");
        // The drop goes to the dialog's EntryAttachmentsPanel while the entry is still unsaved;
        // the heading count shows the dialog holds the file before Save.
        var panel = Ui.All<Border>(dialog).Single(b => b.Name == "EntryAttachmentsPanel");
        await DropAsync(dialog, panel, await FileAsync(window, "scale-in.png", "img"));
        await Ui.Until(() => Ui.Shows(dialog, "Attachments (1)"), "panel heading");
        Ui.Click(Ui.Button(dialog, "Save"));
        await command;
        // After Save, the new While entry holds the file under its original name.
        var added = vm.Document.Trades[0].Entries.Single(e => e.Kind == TradeEntryKind.While);
        Assert.Equal("scale-in.png", Assert.Single(added.Attachments).FileName);
        Assert.True(await vm.PrepareToCloseAsync());
    }

    [AvaloniaFact]
    public async Task ImportRefusesARemovedTargetAndASecondImportWhileOneRuns()
    {
        var (window, vm, _) = await StartAsync();
        var removed = Ui.Trade(9, "EUR/USD", Day);
        var file = await FileAsync(window, "a.txt", "a");
        // This trade was never added to the document, so the import throws
        // InvalidOperationException and leaves its Attachments empty.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => vm.AddAttachmentsAsync(removed, null, [file]));
        Assert.Contains("removed during import", error.Message);
        Assert.Empty(removed.Attachments);

        // 1 << 20 is 1,048,576 characters, a file large enough that the first import is still
        // running when the next call is made.
        var big = await FileAsync(window, "b.txt", new string('b', 1 << 20));
        var first = vm.AddAttachmentsAsync(vm.Document.Trades[0], null, [big]);
        // The flag is already set when AddAttachmentsAsync hands back its unfinished task.
        Assert.True(vm.IsImportingAttachments);
        // A second import while one runs is refused, and afterwards only the large file is
        // attached.
        await Assert.ThrowsAsync<InvalidOperationException>(() => vm.AddAttachmentsAsync(vm.Document.Trades[0], null, [file]));
        await first;
        Assert.Single(vm.Document.Trades[0].Attachments);
        Assert.True(await vm.PrepareToCloseAsync());
    }

    [AvaloniaFact]
    public void CalendarStartsOnMondayMarksTodayAndMovesByMonth()
    {
        // Runs without opening a journal; the grid is built around today's date.
        var (_, vm) = Ui.Start();
        vm.ShowCalendarCommand.Execute(null);
        var first = new DateOnly(DateTime.Today.Year, DateTime.Today.Month, 1);
        // The grid starts on a Monday and holds whole weeks. Days before the 1st belong to the
        // previous month and are flagged IsOutsideMonth.
        Assert.Equal(DayOfWeek.Monday, vm.CalendarDays[0].Date.DayOfWeek);
        Assert.Equal(0, vm.CalendarDays.Count % 7);
        Assert.All(vm.CalendarDays.Where(d => d.Date < first), d => Assert.True(d.IsOutsideMonth));
        Assert.Single(vm.CalendarDays, d => d.IsToday);
        vm.NextMonthCommand.Execute(null);
        // Titles use "MMMM yyyy" in the invariant culture. One Next and then two Previous land one
        // month before the current one.
        Assert.Equal(first.AddMonths(1).ToString("MMMM yyyy", System.Globalization.CultureInfo.InvariantCulture), vm.CalendarMonthTitle);
        vm.PreviousMonthCommand.Execute(null);
        vm.PreviousMonthCommand.Execute(null);
        Assert.Equal(first.AddMonths(-1).ToString("MMMM yyyy", System.Globalization.CultureInfo.InvariantCulture), vm.CalendarMonthTitle);
        vm.CurrentMonthCommand.Execute(null);
        // CurrentMonth returns to a grid that contains today.
        Assert.Contains(vm.CalendarDays, d => d.IsToday);
    }

    [AvaloniaFact]
    public async Task DailyNoteKeepsItsFormattedRunsAcrossSaveAndReopen()
    {
        var (window, vm, path) = await StartAsync();
        vm.ShowCalendarCommand.Execute(null);
        var day = vm.CalendarDays.Single(d => d.IsToday);
        var edit = day.EditNotesCommand.ExecuteAsync(null);
        var notes = await Ui.Until(() => window.OwnedWindows.OfType<DailyNotesWindow>().FirstOrDefault(), "notes window");
        // The editor's runs must cover all 14 characters of "Plan held firm" before a selection is
        // made.
        notes.Editor.Text = "Plan held firm";
        await Ui.Until(() => notes.Editor.Runs().Sum(run => run.Length) == 14, "typed text");
        // Selecting offsets 0 to 4 and formatting bold marks the word "Plan".
        notes.Editor.SelectionStart = 0;
        notes.Editor.SelectionEnd = 4;
        notes.Editor.Format(bold: true);
        Ui.Click(Ui.Button(notes, "Save"));
        await edit;
        // The calendar preview prefixes the plain text with ✎.
        Assert.Equal("✎ Plan held firm", vm.CalendarDays.Single(d => d.IsToday).NotesPreview);
        Assert.True(await vm.SavePackageAsync());
        Assert.True(await vm.PrepareToCloseAsync());

        var (_, reopened) = Ui.Start();
        reopened.RecentJournalPath = path;
        await reopened.OpenRecentJournalCommand.ExecuteAsync(null);
        var saved = reopened.Document.Days.Single(d => d.Date == DateOnly.FromDateTime(DateTime.Today));
        // After reopening, the plain text, NoteFormatVersion 2 and a bold run starting at 0 with
        // length 4 all survive.
        Assert.Equal(("Plan held firm", 2), (saved.Notes, saved.NoteFormatVersion));
        Assert.Contains(saved.NoteRuns, run => run.Start == 0 && run.Length == 4 && run.Style.Bold);
        Assert.True(await reopened.PrepareToCloseAsync());
    }

    [AvaloniaFact]
    public async Task CtrlClickOnALinkInTheNotesOpensTheAttachment()
    {
        var (window, vm, _) = await StartAsync();
        // The attachment goes to today's day record; the trade argument is null! because the day
        // argument is the target.
        var day = vm.GetOrCreateDay(DateOnly.FromDateTime(DateTime.Today));
        await vm.AddAttachmentsAsync(null!, null, [await FileAsync(window, "green.png", "png")], day);
        vm.ShowCalendarCommand.Execute(null);
        var edit = vm.CalendarDays.Single(d => d.IsToday).EditNotesCommand.ExecuteAsync(null);
        var notes = await Ui.Until(() => window.OwnedWindows.OfType<DailyNotesWindow>().FirstOrDefault(), "notes window");
        notes.Editor.InsertAttachment(day.Attachments[0], 0);
        // Runs pending dispatcher jobs so the inserted link is laid out before the click is
        // placed.
        Dispatcher.UIThread.RunJobs();
        // Point (22, 22) in editor coordinates lies near the start, where the link went in at
        // offset 0. It is translated into window coordinates for the mouse events.
        var link = notes.Editor.TranslatePoint(new Point(22, 22), notes)!.Value;
        // A press and release with Control held make a Ctrl+click. This opens a dialog titled with
        // the file name, which is closed before the notes window.
        notes.MouseDown(link, MouseButton.Left, RawInputModifiers.Control);
        notes.MouseUp(link, MouseButton.Left, RawInputModifiers.Control);
        (await Ui.Dialog(notes, "green.png")).Close();
        notes.Close();
        await edit;
        Assert.True(await vm.PrepareToCloseAsync());
    }
}
