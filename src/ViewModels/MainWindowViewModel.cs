/*
 * Backs the main journal window: it opens, creates and switches journal files, edits trades, their
 * entries and balance adjustments, applies settings, drives a month calendar and manages
 * attachments. Most edits follow the same sequence: change `Document`, recalculate recovery when
 * money or trades are affected, rebuild the bound lists, then save. Switching journals first calls
 * `PrepareToSwitchAsync`, then loads or creates the file through a fresh `JournalFileService`. The
 * old service is closed and replaced only after that succeeds. `Document`, `_fileService`,
 * `JournalPath` and `SelectedTabIndex` are the shared state that every command and computed
 * property reads.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TradeJournal.Models;
using TradeJournal.Services;
using TradeJournal.Views;

namespace TradeJournal.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    private DispatcherTimer? _autosaveTimer;
    private Task<bool>? _saveTask;
    /// <summary>
    /// Incremented whenever a journal is loaded from disk.
    /// </summary>
    private long _revision;
    private string? _fileError;
    private DispatcherTimer? _mt5Timer;
    private bool _mt5Busy;
    private TradeJournalDocument? _mt5Document;

    /// <summary>
    /// A journal counts as loaded only when `JournalPath` has non-whitespace text; the
    /// journal-editing commands use this as their CanExecute.
    /// </summary>
    public bool HasJournal => !string.IsNullOrWhiteSpace(JournalPath);
    /// <summary>
    /// The start view shows only when no journal is loaded and the tab index is still 0.
    /// </summary>
    public bool IsStartViewVisible => !HasJournal && SelectedTabIndex == 0;
    public bool IsOpenPositionsViewVisible => SelectedTabIndex == 1;
    public bool IsHistoryViewVisible => SelectedTabIndex == 2;
    public bool IsCalendarViewVisible => HasJournal && SelectedTabIndex == 3;
    public bool HasOpenTrades => OpenTrades.Count > 0;
    public bool HasHistoryTrades => HistoryItems.Count > 0;
    public bool IsOpenPositionsNavSelected => HasJournal && SelectedTabIndex == 1;
    public bool IsHistoryNavSelected => HasJournal && SelectedTabIndex == 2;
    public bool IsCalendarNavSelected => IsCalendarViewVisible;
    /// <summary>
    /// Checks the disk with `File.Exists` on every read, so a recent journal that was deleted or
    /// moved stops counting as available.
    /// </summary>
    public bool HasRecentJournal => !string.IsNullOrWhiteSpace(RecentJournalPath) && File.Exists(RecentJournalPath);
    public string RecentJournalFileName => HasRecentJournal ? GetJournalDisplayName(RecentJournalPath!) : "No recent journal";
    public string RecentJournalOpenButtonText => HasRecentJournal ? $"Open {GetJournalDisplayName(RecentJournalPath!)}" : "Open recent journal";
    public string CurrentJournalName => HasJournal ? GetJournalDisplayName(JournalPath!) : "No journal loaded";
    public string WindowTitle => HasJournal ? $"Trade Journal - {GetJournalDisplayName(JournalPath!)}" : "Trade Journal";
    /// <summary>
    /// The debt part is appended only when recovery debt is enabled in the journal settings;
    /// otherwise only the balance is shown.
    /// </summary>
    public string RecoveryDebtText => Document.Settings.RecoveryDebtEnabled
        ? $"Account Balance: {CurrentAccountBalanceText}    Recovery Debt: {Document.RecoveryDebt:N2} {Document.Settings.AccountCurrency}"
        : $"Account Balance: {CurrentAccountBalanceText}";
    /// <summary>
    /// A null `PreviousBalance` renders as a dash followed by the currency instead of a number.
    /// </summary>
    public string CurrentAccountBalanceText => Document.PreviousBalance is decimal balance
        ? $"{balance:N2} {Document.Settings.AccountCurrency}" : $"- {Document.Settings.AccountCurrency}";
    public string EmptyOpenText => HasJournal ? "No open positions." : "No journal loaded.";
    public string EmptyHistoryText => HasJournal ? "No trades in history yet." : "No journal loaded.";

    /// <summary>
    /// Replaces `_config` with the stored configuration; `SaveLastJournalPathAsync` later mutates
    /// and writes back this same object.
    /// </summary>
    public async Task InitializeAsync()
    {
        _config = await _configService.LoadAsync();
        RecentJournalPath = _config.LastJournalPath;

        if (HasRecentJournal)
        {
            StatusMessage = $"Last used: {RecentJournalPath}";
        }
    }

    /// <summary>
    /// Zero-pads the number to the configured width. Example: prefix "T", `MinimumDigits` 4, number
    /// 7 gives "T0007". A width of 0 is clamped to 1 and gives "T7". Numbers longer than the width
    /// are never truncated: 12345 gives "T12345".
    /// </summary>
    public string FormatTradeNumber(int sequenceNumber)
    {
        var digits = Math.Clamp(Document.Settings.MinimumDigits, 1, 12);
        return $"{Document.Settings.TradeNumberPrefix}{sequenceNumber.ToString(new string('0', digits))}";
    }

    [RelayCommand]
    private Task OpenRecentJournalAsync()
    {
        // `HasRecentJournal` already covers null and a missing file; the explicit null test also
        // narrows the type for the call below.
        if (!HasRecentJournal || RecentJournalPath is null)
        {
            return Task.CompletedTask;
        }

        return LoadJournalFromPathAsync(RecentJournalPath);
    }

    [RelayCommand]
    private void ShowOpenPositions()
    {
        SelectedTabIndex = 1;
    }

    [RelayCommand]
    private void ShowHistory()
    {
        SelectedTabIndex = 2;
    }

    [RelayCommand]
    private async Task OpenJournalAsync()
    {
        // Without a main window there is nothing to own the picker, so the command does nothing.
        var owner = GetMainWindow();
        if (owner is null)
        {
            return;
        }

        var startLocation = await GetDefaultJournalStartLocationAsync(owner);
        var storageProvider = owner.StorageProvider;
        var files = await storageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Open Journal",
            AllowMultiple = false,
            SuggestedStartLocation = startLocation,
            FileTypeFilter =
            [
                new FilePickerFileType("Velvitro Journal")
                {
                    // Two filters are offered, the current extension and legacy `.json` files;
                    // both are handed to the same loader.
                    Patterns = ["*.njrnl"],
                    MimeTypes = ["application/json"]
                },
                new FilePickerFileType("Legacy JSON Journal")
                {
                    Patterns = ["*.json"],
                    MimeTypes = ["application/json"]
                }
            ]
        });

        // Cancelling the picker yields no files, so `path` is null and the command ends without
        // touching the current journal.
        var path = files.FirstOrDefault()?.Path.LocalPath;
        if (path is null)
        {
            return;
        }

        await LoadJournalFromPathAsync(path);
    }


    [RelayCommand]
    private async Task CreateJournalAsync()
    {
        // May cancel the whole creation before any dialog appears, for example when the user
        // aborts leaving the current journal.
        if (!await PrepareToSwitchAsync())
            return;

        var result = await ShowCreateJournalDialogAsync();
        if (result is null)
            return;

        // Example: folder "C:\Journals" and name "Main" give "C:\Journals\Main.njrnl".
        var journalPath = Path.Combine(result.FolderPath, $"{result.Name}.njrnl");
        // The running balance starts equal to the initial balance, with no recovery debt.
        var newDocument = new TradeJournalDocument
        {
            InitialBalance = result.InitialBalance,
            PreviousBalance = result.InitialBalance,
            RecoveryDebt = 0m,
        };
        newDocument.Settings.AccountCurrency = result.AccountCurrency;
        newDocument.Settings.RecoveryDebtEnabled = result.RecoveryDebtEnabled;
        // The file is created with a separate service, so a failure leaves the currently open
        // journal and its service untouched.
        var newService = new JournalFileService(null);

        try
        {
            await newService.CreateAsync(journalPath, newDocument);
        }
        catch (Exception ex)
        {
            // On failure the unused service is disposed and the error text is shown; no state has
            // been switched yet.
            newService.Dispose();
            StatusMessage = ex.Message;
            return;
        }

        // The old service is closed and replaced only after the new file exists.
        _fileService.CloseClean();
        _fileService = newService;
        Document = newDocument;
        JournalPath = journalPath;
        NormalizeDocument();
        RefreshTradeLists();
        await SaveAsync();
        await SavePackageAsync();
        await SaveLastJournalPathAsync(journalPath);
        // Rebuilds the calendar and switches to the calendar tab (index 3).
        ShowCalendar();
        StatusMessage = $"New journal created: {JournalPath}";
    }

    [RelayCommand(CanExecute = nameof(HasJournal))]
    private async Task AddTradeAsync()
    {
        var result = await ShowEntryDialogAsync("New Trade", TradeEntryKind.BuyIn, showDirection: true);
        if (result is null)
        {
            return;
        }

        // Post-increment: the trade takes the current counter and the settings keep the next one.
        // Example: counter 5 gives trade 5 and leaves 6. Deleting a trade never lowers the
        // counter, so numbers are not reused.
        var sequenceNumber = Document.Settings.NextSequenceNumber++;

        var trade = new Trade
        {
            SequenceNumber = sequenceNumber,
            Symbol = result.Symbol.Trim().ToUpperInvariant(),
            Direction = result.Direction,
        };

        // Every new trade starts with exactly one BuyIn entry; the dialog's attachments are copied
        // into a new collection.
        trade.Entries.Add(new TradeEntry
        {
            Kind = TradeEntryKind.BuyIn,
            Timestamp = result.Timestamp,
            Description = result.Description.Trim(),
            Attachments = new(result.Attachments)
        });

        Document.Trades.Add(trade);
        RefreshTradeLists();
        await SaveAsync();
        ShowOpenPositions();
        StatusMessage = $"Trade {FormatTradeNumber(trade.SequenceNumber)} added.";
    }

    [RelayCommand(CanExecute = nameof(HasJournal))]
    private async Task AddBalanceAdjustmentAsync()
    {
        var result = await ShowBalanceAdjustmentDialogAsync();
        if (result is null)
        {
            return;
        }

        // The timestamp is the moment of saving, not a value chosen in the dialog.
        Document.BalanceAdjustments.Add(new BalanceAdjustment
        {
            Kind = result.Kind,
            Timestamp = DateTime.Now,
            Amount = result.Amount
        });
        // Recovery is recalculated before the lists are rebuilt so the rebuilt rows show the new
        // figures.
        RecalculateRecovery();
        RefreshTradeLists();
        await SaveAsync();
        ShowHistory();
        StatusMessage = result.Kind == BalanceAdjustmentKind.Deposit ? "Deposit saved." : "Withdrawal saved.";
    }

    [RelayCommand(CanExecute = nameof(HasJournal))]
    private async Task OpenSettingsAsync()
    {
        var result = await ShowSettingsDialogAsync();
        if (result is null)
        {
            return;
        }

        Document.Settings.TradeNumberPrefix = result.Prefix;
        Document.Settings.MinimumDigits = result.MinimumDigits;
        Document.Settings.TradePairs = result.TradePairs;
        Document.Settings.AccountCurrency = result.AccountCurrency;
        Document.Settings.BuyInDescriptionTemplates = result.BuyInDescriptionTemplates;
        Document.Settings.WhileDescriptionTemplates = result.WhileDescriptionTemplates;
        Document.Settings.ExitDescriptionTemplates = result.ExitDescriptionTemplates;
        Document.Settings.RecoveryDebtEnabled = result.RecoveryDebtEnabled;
        Document.Settings.AutosaveEnabled = result.AutosaveEnabled;
        Document.Settings.AutosaveIntervalMinutes = result.AutosaveIntervalMinutes;
        Document.Settings.Mt5Connector = result.Mt5Connector;
        // Runs right after the autosave flag and interval are copied, so the timer uses the new
        // values.
        ConfigureAutosave();

        // The reset runs before `RecalculateRecovery`, so the recalculation starts from the reset
        // state.
        if (result.ResetRecoveryDebt)
        {
            ResetRecoveryDebt();
        }

        RecalculateRecovery();
        RefreshTradeLists();
        await SaveAsync();
        StatusMessage = "Settings saved.";
    }

    /// <summary>
    /// Called from trade rows rather than bound as a command, so it repeats the `HasJournal` guard
    /// itself.
    /// </summary>
    public async Task AddEntryAsync(TradeViewModel tradeViewModel, TradeEntryKind kind)
    {
        if (!HasJournal)
        {
            return;
        }

        var result = await ShowEntryDialogAsync(kind == TradeEntryKind.Exit ? "Add Exit" : "Add While", kind, trade: tradeViewModel.Trade);
        if (result is null)
        {
            return;
        }

        // An exit that carries an MT5 import goes through `CommitMt5ExitAsync` instead of the
        // manual entry path below.
        if (kind == TradeEntryKind.Exit && result.Mt5Import != null)
        {
            await CommitMt5ExitAsync(tradeViewModel.Trade, result);
            return;
        }

        tradeViewModel.Trade.Entries.Add(new TradeEntry
        {
            Kind = kind,
            Timestamp = result.Timestamp,
            Description = result.Description.Trim(),
            AccountBalance = result.AccountBalance,
            RecoverDrawdown = result.RecoverDrawdown,
            PartialRecovery = result.PartialRecovery,
            Attachments = [.. result.Attachments],
            IncludeInRecoveryDebt = Document.Settings.RecoveryDebtEnabled,
        });

        RecalculateRecovery();
        RefreshTradeLists();
        await SaveAsync();
        StatusMessage = $"{(kind == TradeEntryKind.Exit ? "Exit" : "While")} saved.";
    }

    public async Task DeleteTradeAsync(TradeViewModel tradeViewModel)
    {
        if (!HasJournal)
        {
            return;
        }

        var confirmed = await ShowConfirmationDialogAsync(
            "Delete Trade",
            $"Are you sure you want to delete trade {tradeViewModel.DisplayNumber} ({tradeViewModel.Symbol})?",
            confirmText: "Delete");

        if (!confirmed)
        {
            return;
        }

        // Removal is by reference to the model object held by the row.
        Document.Trades.Remove(tradeViewModel.Trade);
        RecalculateRecovery();
        RefreshTradeLists();
        await SaveAsync();
        StatusMessage = $"Trade {tradeViewModel.DisplayNumber} deleted.";
    }

    public async Task EditEntryAsync(TradeViewModel tradeViewModel, TradeEntryViewModel entryViewModel)
    {
        if (!HasJournal)
        {
            return;
        }

        var result = await ShowEntryDialogAsync(
            $"Edit {entryViewModel.KindText}",
            entryViewModel.Entry.Kind,
            showDirection: false,
            initialTimestamp: entryViewModel.Entry.Timestamp,
            initialDescription: entryViewModel.Entry.Description,
            initialAccountBalance: entryViewModel.Entry.AccountBalance,
            initialRecoveryDrawdown: entryViewModel.Entry.RecoverDrawdown,
            initialEntry: entryViewModel.Entry);

        if (result is null)
        {
            return;
        }

        // The existing entry is changed in place; its Kind and `IncludeInRecoveryDebt` are not
        // changed by an edit.
        entryViewModel.Entry.Timestamp = result.Timestamp;
        entryViewModel.Entry.Description = result.Description.Trim();
        entryViewModel.Entry.AccountBalance = result.AccountBalance;
        entryViewModel.Entry.RecoverDrawdown = result.RecoverDrawdown;
        entryViewModel.Entry.PartialRecovery = result.PartialRecovery;
        entryViewModel.Entry.Attachments = [.. result.Attachments];
        RecalculateRecovery();
        tradeViewModel.Refresh();
        RefreshTradeLists();
        await SaveAsync();
        StatusMessage = $"{entryViewModel.KindText} updated.";
    }

    public async Task DeleteEntryAsync(TradeViewModel tradeViewModel, TradeEntryViewModel entryViewModel)
    {
        if (!HasJournal)
        {
            return;
        }

        var confirmed = await ShowConfirmationDialogAsync(
            "Delete Entry",
            $"Are you sure you want to delete the \"{entryViewModel.KindText}\" entry from {entryViewModel.TimestampText}?",
            confirmText: "Delete");

        if (!confirmed)
        {
            return;
        }

        // Removes the entry by reference, then recalculates because the removed entry may have
        // carried a balance or recovery value.
        tradeViewModel.Trade.Entries.Remove(entryViewModel.Entry);
        RecalculateRecovery();
        RefreshTradeLists();
        await SaveAsync();
        StatusMessage = $"{entryViewModel.KindText} deleted.";
    }

    public async Task DeleteBalanceAdjustmentAsync(BalanceAdjustmentViewModel adjustmentViewModel)
    {
        if (!HasJournal)
        {
            return;
        }

        var confirmed = await ShowConfirmationDialogAsync(
            "Delete Balance Entry",
            $"Are you sure you want to delete the {adjustmentViewModel.KindText} from {adjustmentViewModel.TimestampText}?",
            confirmText: "Delete");

        if (!confirmed)
        {
            return;
        }

        Document.BalanceAdjustments.Remove(adjustmentViewModel.Adjustment);
        RecalculateRecovery();
        RefreshTradeLists();
        await SaveAsync();
        StatusMessage = $"{adjustmentViewModel.KindText} deleted.";
    }

    private async Task LoadJournalFromPathAsync(string path)
    {
        // Reopening the already loaded file is a no-op. Paths are compared as full paths ignoring
        // case, so "journal.njrnl" and "JOURNAL.njrnl" in the same folder match.
        if (HasJournal && string.Equals(Path.GetFullPath(path), Path.GetFullPath(JournalPath!), StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (!await PrepareToSwitchAsync())
            return;

        var candidate = new JournalFileService(null);
        try
        {
            // The file is fully loaded before the current service is closed, so a failed load
            // keeps the open journal.
            var loaded = await candidate.LoadAsync(path);
            _fileService.CloseClean();
            _fileService = candidate;
            Document = loaded;
            JournalPath = path;
            NormalizeDocument();
            RefreshTradeLists();
            await SaveLastJournalPathAsync(path);
            ShowCalendar();
            // A recovered load is marked as unsaved so the user is prompted to save it.
            HasUnsavedChanges = candidate.WasRecovered;
            _revision++;
            // The file's last write time stands in as the last save time; it is null if the file
            // no longer exists.
            LastSavedAt = File.Exists(path) ? File.GetLastWriteTime(path) : null;
            ConfigureAutosave();
            UpdateFileStatus();
            StatusMessage = candidate.WasRecovered ? "Recovered unsaved changes from the previous session. Save to update the journal package." : $"Loaded: {JournalPath}";
        }
        catch (Exception ex)
        {
            // An exception thrown after the swap, for example while writing the config, leaves
            // `candidate` as the live service, so it is disposed only if it never became current.
            if (!ReferenceEquals(candidate, _fileService))
            {
                candidate.Dispose();
            }
            StatusMessage = $"Could not load journal: {ex.Message}";
        }
    }

    /// <summary>
    /// Updates the in-memory config and the recent-journal property before writing the config to
    /// disk.
    /// </summary>
    private async Task SaveLastJournalPathAsync(string path)
    {
        _config.LastJournalPath = path;
        RecentJournalPath = path;
        await _configService.SaveAsync(_config);
    }

    /// <summary>
    /// Uses the invariant culture, so the month name is always English whatever the UI culture is.
    /// </summary>
    public string CalendarMonthTitle { get => calendarMonth.ToString("MMMM yyyy", CultureInfo.InvariantCulture); }

    [RelayCommand] private void ShowCalendar() { RefreshCalendar(); SelectedTabIndex = 3; }
    /// <summary>
    /// Stops at January of year 1 because `AddMonths(-1)` would go below `DateOnly.MinValue`.
    /// </summary>
    [RelayCommand] private void PreviousMonth() { if (calendarMonth.Year == 1 && calendarMonth.Month == 1) return; calendarMonth = calendarMonth.AddMonths(-1); RefreshCalendar(); }
    /// <summary>
    /// Stops at December 9999 because `AddMonths(1)` would exceed `DateOnly.MaxValue`.
    /// </summary>
    [RelayCommand] private void NextMonth() { if (calendarMonth.Year == 9999 && calendarMonth.Month == 12) return; calendarMonth = calendarMonth.AddMonths(1); RefreshCalendar(); }
    [RelayCommand] private void CurrentMonth() { calendarMonth = new DateOnly(DateTime.Today.Year, DateTime.Today.Month, 1); RefreshCalendar(); }

    /// <summary>
    /// Builds a Monday-first grid of whole weeks, including leading and trailing days from the
    /// neighbouring months.
    /// </summary>
    private void RefreshCalendar()
    {
        CalendarDays.Clear();
        // Converts .NET's Sunday-first weekday to a Monday-first offset: Sunday (0) becomes 6 and
        // Monday (1) becomes 0.
        var firstWeekday = ((int)calendarMonth.DayOfWeek + 6) % 7;
        var firstDay = calendarMonth.DayNumber - firstWeekday;
        var daysInMonth = DateTime.DaysInMonth(calendarMonth.Year, calendarMonth.Month);
        // Rounds up to full weeks. Example: a 31-day month starting on Wednesday (offset 2) gives
        // (2+31+6)/7*7 = 35 cells.
        var cellCount = (firstWeekday + daysInMonth + 6) / 7 * 7;
        for (var index = 0; index < cellCount; index++)
        {
            var dayNumber = firstDay + index;
            // In December 9999 the trailing cells would pass the last representable date, so the
            // grid stops there.
            if (dayNumber > DateOnly.MaxValue.DayNumber) break;
            CalendarDays.Add(new CalendarDayViewModel(this, DateOnly.FromDayNumber(dayNumber), calendarMonth));
        }
        OnPropertyChanged(nameof(CalendarMonthTitle));
    }

    /// <summary>
    /// Linear search by date; a missing day is created and added to the document.
    /// </summary>
    public JournalDay GetOrCreateDay(DateOnly date)
    {
        var day = Document.Days.FirstOrDefault(day => day.Date == date);
        if (day is not null) return day;
        day = new JournalDay { Date = date };
        Document.Days.Add(day);
        return day;
    }

    public Task ShowDayAttachmentsAsync(DateOnly date)
        => GetMainWindow() is { } window ? new AttachmentsWindow(this, GetOrCreateDay(date)).ShowDialog(window) : Task.CompletedTask;

    public async Task EditDayNotesAsync(DateOnly date)
    {
        // Requires both an owner window and a loaded journal.
        if (GetMainWindow() is not { } window || !HasJournal) return;
        var dialog = new DailyNotesWindow(this, date);
        await dialog.ShowDialog(window);
        if (!dialog.Accepted) return;
        var day = GetOrCreateDay(date);
        // Stores the plain text (empty if null) alongside the formatted runs and stamps the notes
        // with format version 2.
        day.Notes = dialog.Editor.Text ?? string.Empty;
        day.NoteRuns = dialog.Editor.Runs();
        day.NoteFormatVersion = 2;
        // The calendar is rebuilt before saving so its cells reflect the new notes immediately.
        RefreshCalendar();
        await SaveAsync();
        StatusMessage = $"Daily notes updated for {date:yyyy-MM-dd}.";
    }

    public Task ShowAttachmentsAsync(Trade trade, TradeEntry? entry = null)
        => GetMainWindow() is { } window ? new AttachmentsWindow(this, trade, entry).ShowDialog(window) : Task.CompletedTask;

    public string AttachmentPath(JournalAttachment attachment) => _fileService.GetAttachmentPath(attachment);

    public async Task AddAttachmentsAsync(Trade trade, TradeEntry? entry, IEnumerable<IStorageFile> files, JournalDay? day = null)
    {
        // A second import while one is running throws instead of queuing; the flag is always
        // cleared in the finally block.
        if (IsImportingAttachments) throw new InvalidOperationException("Please wait for the current import to finish.");
        IsImportingAttachments = true;
        var imported = new List<JournalAttachment>();
        try
        {
            foreach (var file in files)
            {
                await using var input = await file.OpenReadAsync();
                imported.Add(await _fileService.ImportAsync(input, file.Name));
            }
            // After the awaited imports, checks that the target still belongs to the document. A
            // day must still be in Days; otherwise the trade must be in Trades and any entry must
            // still be in that trade.
            if (day is not null ? !Document.Days.Contains(day) : (trade is null || !Document.Trades.Contains(trade) || (entry is not null && !trade.Entries.Contains(entry))))
                throw new InvalidOperationException("The target trade or entry was removed during import. No attachments were added.");
            // Attachments are added to the target only after every file has been imported and the
            // target has been checked.
            foreach (var attachment in imported)
                TargetAttachments(trade!, entry, day).Add(attachment);
            await AttachmentsChangedAsync();
            StatusMessage = $"Added {imported.Count} attachment(s) to {(day is not null ? day.Date.ToString("yyyy-MM-dd") : entry is null ? "the entire trade" : entry.Kind.ToString())}.";
        }
        finally { IsImportingAttachments = false; }
    }

    public async Task AddClipboardImageAsync(Trade? trade, TradeEntry? entry, Stream png, JournalDay? day = null)
    {
        if (IsImportingAttachments) throw new InvalidOperationException("Please wait for the current import to finish.");
        IsImportingAttachments = true;
        try
        {
            var attachment = await _fileService.ImportAsync(png, $"Screenshot-{DateTime.Now:yyyyMMdd-HHmmss}.png");
            // The trade may be null when a day is given, because `TargetAttachments` uses the
            // day's collection first.
            TargetAttachments(trade!, entry, day).Add(attachment);
            await AttachmentsChangedAsync();
        }
        finally { IsImportingAttachments = false; }
    }

    public async Task RemoveAttachmentAsync(Trade? trade, TradeEntry? entry, JournalAttachment attachment, JournalDay? day = null)
    {
        TargetAttachments(trade!, entry, day).Remove(attachment);
        await AttachmentsChangedAsync();
    }

    /// <summary>
    /// Precedence is day, then entry, then trade. Example: with both a day and an entry supplied,
    /// the day's collection is used.
    /// </summary>
    private static ObservableCollection<JournalAttachment> TargetAttachments(Trade trade, TradeEntry? entry, JournalDay? day)
        => day?.Attachments ?? entry?.Attachments ?? trade.Attachments;

    /// <summary>
    /// Lists and calendar are both rebuilt because attachment counts can appear in either view,
    /// then the journal is saved.
    /// </summary>
    private async Task AttachmentsChangedAsync()
    {
        RefreshTradeLists();
        RefreshCalendar();
        await SaveAsync();
    }
}
