/*
 * Handles closing, saving the journal under a new path, and importing MT5 exit exports into
 * trades. Save As writes the document through the current file service, then reloads the new file
 * with a fresh JournalFileService. It swaps that service in only if the reload does not report a
 * recovered session. The MT5 part polls an export folder on a 3-second timer and keeps unhandled
 * exports in a pending map shown in a notification panel. When exactly one trade matches a newly
 * seen export, it opens the exit dialog for that trade. The shared _mt5Busy flag keeps scans and
 * manual imports from overlapping, and the document's ProcessedMt5Exports and IgnoredMt5Exports
 * lists record which export keys are finished.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using TradeJournal.Models;
using TradeJournal.Services;

namespace TradeJournal.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Returns true only when PrepareToSwitchAsync succeeds, after stopping both timers and closing
    /// the file service. Otherwise it offers Save As and still returns false, so the window stays
    /// open even after a successful Save As.
    /// </summary>
    public async Task<bool> PrepareToCloseAsync()
    {
        if (await PrepareToSwitchAsync()) { _autosaveTimer?.Stop(); _mt5Timer?.Stop(); _fileService.CloseClean(); return true; }
        if (GetMainWindow() is { } owner)
        {
            // The dialog uses the recorded file error, or the import-running text when no error is
            // stored.
            var saveAs = await ShowConfirmationDialogAsync("Journal Not Saved", (_fileError ?? "An attachment import is still running.") + "\n\nThe application will stay open. You can retry with Save Now in Settings → Files, or save to a new location.", "Save As", owner);
            if (saveAs && !IsImportingAttachments) await SaveAsAsync(owner);
        }
        return false;
    }

    /// <summary>
    /// Disables the windows, waits for any pending save and writes the document to the chosen path.
    /// It then adopts a new file service bound to that path, so later saves go there.
    /// </summary>
    private async Task SaveAsAsync(Window owner)
    {
        if (!HasJournal || IsImportingAttachments) return;
        var file = await owner.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions { Title = "Save Journal As", SuggestedFileName = Path.GetFileName(JournalPath), DefaultExtension = "njrnl", FileTypeChoices = [new FilePickerFileType("Velvitro Journal") { Patterns = ["*.njrnl"] }] });
        if (file?.TryGetLocalPath() is not { } path) return;
        // The chosen path matches the current one if the full paths are equal ignoring case. In
        // that case it saves in place and no service swap is needed.
        if (string.Equals(Path.GetFullPath(path), Path.GetFullPath(JournalPath!), StringComparison.OrdinalIgnoreCase)) { await SavePackageAsync(); return; }
        // Disabled windows block edits during the switch, and ScanMt5Async also skips its work
        // while the main window is disabled.
        owner.IsEnabled = false;
        var main = GetMainWindow();
        if (main is not null) main.IsEnabled = false;
        // Created before the try block so the catch block can dispose it if it is never adopted.
        var replacement = new JournalFileService(null);
        try
        {
            // An in-flight save must finish before the checkpoint, or the two could write at the
            // same time.
            if (_saveTask is not null) await _saveTask;
            _autosaveTimer?.Stop();
            await _fileService.CheckpointAsync(Document);
            await _fileService.SaveAsync(path, Document);
            // Loading the written file shows that it can be read, and gives a service that is
            // already bound to the new path.
            await replacement.LoadAsync(path);
            // The throw happens before the swap, so the old service and path stay in use.
            if (replacement.WasRecovered) throw new IOException("The chosen name has a recoverable session. Choose a different file name.");
            // The old working copy is discarded only once the new file has loaded successfully.
            _fileService.DiscardSavedWorkingCopy();
            _fileService = replacement;
            JournalPath = path;
            HasUnsavedChanges = false;
            LastSavedAt = DateTime.Now;
            _fileError = null;
            await SaveLastJournalPathAsync(path);
        }
        catch (Exception ex)
        {
            // After the swap, _fileService is the replacement, so a later failure such as in
            // SaveLastJournalPathAsync leaves it undisposed.
            if (replacement != _fileService) replacement.Dispose();
            _fileError = "Save As failed: " + ex.Message;
        }
        finally
        {
            owner.IsEnabled = true;
            if (main is not null) main.IsEnabled = true;
            // Autosave was stopped before the checkpoint, so it is reconfigured here on both
            // success and failure.
            ConfigureAutosave();
            UpdateFileStatus();
        }
    }

    /// <summary>
    /// The two text blocks bind to this view model, so the path and status text follow property
    /// changes. The caller supplies the autosave checkbox and the interval box.
    /// </summary>
    private Control CreateFilesPanel(Window owner, CheckBox autosave, NumericUpDown interval)
    {
        var fileDetail = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        fileDetail.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding(nameof(FileStatusText)) { Source = this });
        var path = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        path.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding(nameof(JournalPath)) { Source = this });
        var save = new Button { Content = "Save Now" };
        var saveAs = new Button { Content = "Save As..." };
        save.Click += async (_, _) => await SavePackageAsync();
        saveAs.Click += async (_, _) => await SaveAsAsync(owner);
        interval.Width = 130; interval.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left;
        var autosavePanel = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 18 };
        autosavePanel.Children.Add(autosave);
        var intervalPanel = new StackPanel { Spacing = 6, Children = { SettingsHint("Interval · minutes"), interval } };
        Grid.SetColumn(intervalPanel, 1);
        autosavePanel.Children.Add(intervalPanel);
        return new StackPanel { Spacing = 14, Children = {
            SettingsCard("Journal file", "Your journal and attachments travel together in one .njrnl file.", path, new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 10, Children = { save, saveAs } }, fileDetail),
            SettingsCard("Autosave", "Save pending changes at regular intervals. Closing also saves your journal.", autosavePanel)
        } };
    }

    /// <summary>
    /// Raised through OnPropertyChanged wherever the pending map changes, so the count stays
    /// current.
    /// </summary>
    public string Mt5NotificationLabel => $"ⓘ  {_mt5Pending.Count}";

    /// <summary>
    /// Fills in missing connector collections and clamps the numeric settings. It creates the timer
    /// once and runs it only while a journal is open and both Enabled and AutoImport are set.
    /// </summary>
    private void ConfigureMt5()
    {
        Document.Settings.Mt5Connector ??= new();
        Document.Settings.Mt5Connector.Symbols ??= [];
        // For example, a tolerance of 2000 becomes 1440, and a correction of -2000 becomes -1440.
        Document.Settings.Mt5Connector.MatchToleranceMinutes = Math.Clamp(Document.Settings.Mt5Connector.MatchToleranceMinutes, 0, 1440);
        Document.Settings.Mt5Connector.TimeCorrectionMinutes = Math.Clamp(Document.Settings.Mt5Connector.TimeCorrectionMinutes, -1440, 1440);
        Document.ProcessedMt5Exports ??= [];
        Document.IgnoredMt5Exports ??= [];
        // Pending and offered keys belong to one document, so a new document clears both sets.
        if (_mt5Document != Document) { _mt5Document = Document; _mt5Pending.Clear(); _mt5Offered.Clear(); OnPropertyChanged(nameof(Mt5NotificationLabel)); }
        if (_mt5Timer is null)
        {
            // The timer is built only once, so the Tick handler is never attached twice.
            _mt5Timer = new() { Interval = TimeSpan.FromSeconds(3) };
            _mt5Timer.Tick += async (_, _) => await ScanMt5Async();
        }
        if (HasJournal && Document.Settings.Mt5Connector.Enabled && Document.Settings.Mt5Connector.AutoImport) _mt5Timer.Start(); else _mt5Timer.Stop();
    }

    private async Task ScanMt5Async()
    {
        // Skips the scan while a dialog is open (an owned window), while the window is disabled,
        // or while another scan or manual import holds _mt5Busy.
        if (GetMainWindow() is not { } owner || _mt5Busy || !owner.IsEnabled || owner.OwnedWindows.Any()) return;
        var settings = Document.Settings.Mt5Connector;
        if (!settings.Enabled || !settings.AutoImport || IsImportingAttachments) return;
        // A missing folder sets this message again on every tick.
        if (!Directory.Exists(settings.ExportFolder)) { StatusMessage = "MT5 export folder is unavailable. Check Settings → Files → MT5 Connector."; return; }
        _mt5Busy = true;
        // Captured so the code can tell whether the document was switched during the background
        // read.
        var document = Document;
        try
        {
            // Files are read on the thread pool, and any file that fails to read becomes null and
            // is dropped. One bad file therefore does not stop the scan.
            var paths = await Task.Run(() => Directory.EnumerateFiles(settings.ExportFolder, "*.mt5.json").Select(path =>
            {
                try { return Mt5ImportService.Read(path); }
                catch { return null; }
            }).Where(x => x is not null).ToArray()!);
            // State may have changed during the await, so the scan stops if the document or
            // settings object was replaced or a dialog opened.
            if (document != Document || owner.OwnedWindows.Any() || !owner.IsEnabled || settings != Document.Settings.Mt5Connector) return;
            // Exports are handled oldest exit first.
            foreach (var export in paths.OrderBy(x => x!.Data.ExitTime))
            {
                if (document.ProcessedMt5Exports.Contains(export!.Data.Key) || document.IgnoredMt5Exports.Contains(export.Data.Key)) continue;
                _mt5Pending[export.Data.Key] = export;
                // Add returns false for a key already seen, so auto-matching is tried once per key
                // per document. Later scans only keep the key pending.
                if (_mt5Offered.Add(export.Data.Key))
                {
                    var matches = document.Trades.Where(t => Mt5ImportService.Matches(t, export.Data, settings)).ToArray();
                    // Exactly one match opens the dialog, and the return limits each tick to one
                    // dialog. With zero matches or several, the export is left for manual import.
                    if (matches.Length == 1) { await ImportMt5IntoTradeAsync(matches[0], export); return; }
                }
            }
        }
        catch (Exception ex) { StatusMessage = "MT5 folder could not be read: " + ex.Message; }
        finally { _mt5Busy = false; OnPropertyChanged(nameof(Mt5NotificationLabel)); }
    }

    /// <summary>
    /// Builds a one-time snapshot of the pending exports, and rows are removed in place as they are
    /// handled.
    /// </summary>
    public Control CreateMt5Notifications()
    {
        var panel = new StackPanel { Spacing = 12, Width = 390, Margin = new Thickness(12) };
        panel.Children.Add(new TextBlock { Text = "MT5 exports", FontSize = 18 });
        if (_mt5Pending.Count == 0) panel.Children.Add(new TextBlock { Text = "No pending MT5 exports." });
        foreach (var export in _mt5Pending.Values.ToArray())
        {
            // The match count only picks the heading text; two matches count as unmatched, the
            // same as none.
            var exactMatches = Document.Trades.Count(t => Mt5ImportService.Matches(t, export.Data, Document.Settings.Mt5Connector));
            var row = new StackPanel { Spacing = 6 };
            row.Children.Add(new TextBlock { Text = exactMatches == 1 ? "New MT5 export — awaiting confirmation" : "New MT5 export which can't be matched", TextWrapping = Avalonia.Media.TextWrapping.Wrap });
            row.Children.Add(new TextBlock { Text = $"{export.Data.Symbol} · {export.Data.Direction} · {export.Data.ExitTime:yyyy-MM-dd HH:mm}", TextWrapping = Avalonia.Media.TextWrapping.Wrap });
            var import = new Button { Content = "Manual import", IsEnabled = Document.Settings.Mt5Connector.Enabled };
            var delete = new Button { Content = "Delete" };
            import.Click += async (_, _) =>
            {
                // Shares _mt5Busy with the scan, so a timer tick cannot open a second dialog
                // during a manual import.
                if (_mt5Busy) return;
                _mt5Busy = true;
                try
                {
                    var selected = await SelectMt5TradeAsync();
                    if (selected is not null) await ImportMt5IntoTradeAsync(selected, export);
                    // The row is removed only if the commit took the key out of the pending map. A
                    // cancelled dialog keeps the row.
                    if (!_mt5Pending.ContainsKey(export.Data.Key)) panel.Children.Remove(row);
                }
                finally { _mt5Busy = false; }
            };
            delete.Click += async (_, _) => { await DismissMt5Async(export); panel.Children.Remove(row); };
            row.Children.Add(new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8, Children = { import, delete } });
            panel.Children.Add(row);
        }
        return new ScrollViewer { MaxHeight = 450, Content = panel };
    }

    private async Task<Trade?> SelectMt5TradeAsync()
    {
        if (GetMainWindow() is not { } owner) return null;
        // Only trades with no exit entry are offered; the result is null on Cancel or when the
        // dialog is closed.
        var trades = Document.Trades.Where(t => !t.Entries.Any(e => e.Kind == TradeEntryKind.Exit)).ToArray();
        var dialog = CreateDialogShell("Select open trade", 460);
        var combo = new ComboBox { ItemsSource = trades.Select(t => $"{FormatTradeNumber(t.SequenceNumber)} · {t.Symbol} · {t.Direction}").ToArray(), SelectedIndex = trades.Length == 0 ? -1 : 0 };
        Trade? result = null;
        // With no open trades the combo has no selection, so the Import button is disabled.
        var import = new Button { Content = "Import", IsEnabled = trades.Length > 0 };
        import.Click += (_, _) => { if (combo.SelectedIndex >= 0) { result = trades[combo.SelectedIndex]; dialog.Close(); } };
        var cancel = new Button { Content = "Cancel" };
        cancel.Click += (_, _) => dialog.Close();
        dialog.Content = new StackPanel { Margin = new Thickness(18), Spacing = 12, Children = { combo, import, cancel } };
        await dialog.ShowDialog(owner);
        return result;
    }

    private async Task DismissMt5Async(Mt5Import export)
    {
        // Recording the key as ignored stops later scans from adding it back to the pending map,
        // and the change is saved at once.
        Document.IgnoredMt5Exports.Add(export.Data.Key);
        _mt5Pending.Remove(export.Data.Key);
        OnPropertyChanged(nameof(Mt5NotificationLabel));
        await SaveAsync();
    }

    private async Task ImportMt5IntoTradeAsync(Trade trade, Mt5Import export)
    {
        // Skips exports that are already processed, trades that have been removed, and trades that
        // already have an exit.
        if (Document.ProcessedMt5Exports.Contains(export.Data.Key) || !Document.Trades.Contains(trade) || trade.Entries.Any(e => e.Kind == TradeEntryKind.Exit)) return;
        var result = await ShowEntryDialogAsync("New MT5 export", TradeEntryKind.Exit, mt5Import: export, trade: trade);
        // A null result means the dialog was cancelled, so the export stays pending.
        if (result is null) return;
        await CommitMt5ExitAsync(trade, result);
    }

    private async Task CommitMt5ExitAsync(Trade trade, EntryDialogResult result)
    {
        // The dialog was awaited, so these checks are repeated against the current state.
        if (!Document.Trades.Contains(trade) || trade.Entries.Any(e => e.Kind == TradeEntryKind.Exit)) return;
        var export = result.Mt5Import;
        if (export is not null && Document.ProcessedMt5Exports.Contains(export.Data.Key)) return;
        // While this flag is set, Save As, the close prompt and the scan all step back.
        IsImportingAttachments = true;
        try
        {
            var entry = new TradeEntry
            {
                Kind = TradeEntryKind.Exit,
                Timestamp = result.Timestamp,
                Description = result.Description.Trim(),
                AccountBalance = result.AccountBalance,
                RecoverDrawdown = result.RecoverDrawdown,
                PartialRecovery = result.PartialRecovery,
                Attachments = new ObservableCollection<JournalAttachment>(result.Attachments),
                IncludeInRecoveryDebt = Document.Settings.RecoveryDebtEnabled
            };
            // The export bytes are stored as one more attachment, next to those chosen in the
            // dialog.
            if (export is not null) using (var stream = new MemoryStream(export.Bytes, false)) entry.Attachments.Add(await _fileService.ImportAsync(stream, export.FileName));
            // The entry is added only after the attachment import succeeds, so a thrown import
            // leaves the trade unchanged.
            trade.Entries.Add(entry);
            if (export is not null)
            {
                // Moves the key into the processed list and out of the ignored list and the
                // pending map, so it is never offered again.
                Document.ProcessedMt5Exports.Add(export.Data.Key);
                Document.IgnoredMt5Exports.Remove(export.Data.Key);
                _mt5Pending.Remove(export.Data.Key);
                OnPropertyChanged(nameof(Mt5NotificationLabel));
            }
            // Recovery is recalculated before the lists refresh and the document saves, so both
            // use the new exit.
            RecalculateRecovery(); RefreshTradeLists(); await SaveAsync(); ShowHistory();
            StatusMessage = "Exit saved.";
        }
        catch (Exception ex) { StatusMessage = "MT5 import failed: " + ex.Message; }
        finally { IsImportingAttachments = false; }
    }
}
