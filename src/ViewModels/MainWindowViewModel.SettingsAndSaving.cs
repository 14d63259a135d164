/*
 * Builds the settings dialog and runs the journal save path, including autosave.
 * ShowSettingsDialogAsync assembles every settings page from the shared styling helpers, keeps the
 * current values in a SettingsDialogState, and returns whatever that state holds after the modal
 * window closes. Saving goes through SavePackageAsync, which lets only one SavePackageCoreAsync
 * run at a time. The autosave timer and PrepareToSwitchAsync both call into it. The save code
 * shares HasUnsavedChanges, _revision, _fileError and LastSavedAt, and UpdateFileStatus turns that
 * state into the status text.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using TradeJournal.Models;
using TradeJournal.Services;

namespace TradeJournal.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Returns null at once when there is no main window to own the modal dialog; otherwise the
    /// result comes from the dialog state after the window closes.
    /// </summary>
    private async Task<SettingsDialogResult?> ShowSettingsDialogAsync()
    {
        var owner = GetMainWindow();
        if (owner is null)
        {
            return null;
        }

        var prefixBox = new TextBox
        {
            Text = Document.Settings.TradeNumberPrefix,
            PlaceholderText = "T"
        };
        var digitsBox = new NumericUpDown
        {
            Value = Document.Settings.MinimumDigits,
            Minimum = 1,
            Maximum = 12,
            Increment = 1
        };
        var previewBlock = new TextBlock { Foreground = Avalonia.Media.Brushes.LightGray };
        var errorBlock = new TextBlock { Foreground = Avalonia.Media.Brushes.Firebrick };
        // Copies each pair into a new TradePairSetting, so toggling visibility or favorite in the
        // dialog changes these copies and not the document's own pair objects.
        var pairSettings = Document.Settings.TradePairs.Select(pair => new TradePairSetting
        {
            Symbol = pair.Symbol,
            IsVisible = pair.IsVisible,
            IsFavorite = pair.IsFavorite
        }).ToList();
        // These three lists start empty and are filled by CreateDescriptionTemplatesPanel with one
        // TextBox per template row; the dialog state reads the edited texts back from them.
        var buyInTemplateBoxes = new List<TextBox>();
        var whileTemplateBoxes = new List<TextBox>();
        var exitTemplateBoxes = new List<TextBox>();
        var okButton = new Button
        {
            Content = "Save",
            IsDefault = true
        };
        okButton.Classes.Add("primary");
        var cancelButton = new Button
        {
            Content = "Cancel",
            IsCancel = true
        };
        // The shell starts at a fixed width with height fitted to content; the next lines switch
        // it to a manual 1040×720 size with matching minimums, and StyleSettings then makes it
        // resizable.
        var dialog = CreateDialogShell("Settings", 1040);
        dialog.Height = 720;
        dialog.MinWidth = 1040;
        dialog.MinHeight = 720;
        dialog.SizeToContent = SizeToContent.Manual;
        StyleSettings(dialog);
        SettingsDialogResult? result = null;
        // Cancel only closes the window; it never runs the Save handler.
        cancelButton.Click += (_, _) => dialog.Close();
        // PropertyChanged fires for any property of the box, not just Text or Value, so the
        // preview is rebuilt on every change and always matches the current inputs.
        prefixBox.PropertyChanged += (_, args) => UpdatePreview();
        digitsBox.PropertyChanged += (_, args) => UpdatePreview();

        // A blank prefix falls back to TradeNumberGenerator.DefaultPrefix and an empty digit box
        // falls back to its default minimum. If constructing or formatting throws, the preview is
        // cleared, the exception message is shown and Save is disabled until the inputs are valid
        // again.
        void UpdatePreview()
        {
            var prefix = string.IsNullOrWhiteSpace(prefixBox.Text)
                ? TradeNumberGenerator.DefaultPrefix
                : prefixBox.Text!.Trim();
            var digits = (int)(digitsBox.Value ?? TradeNumberGenerator.DefaultMinimumDigits);
            try
            {
                previewBlock.Text = "Example: " + new TradeNumberGenerator(prefix, digits).Format(42);
                errorBlock.Text = "";
                okButton.IsEnabled = true;
            }
            catch (Exception exception)
            {
                previewBlock.Text = "";
                errorBlock.Text = exception.Message;
                okButton.IsEnabled = false;
            }
        }

        // Runs once before the dialog is shown so the preview and the Save button's enabled state
        // match the starting values.
        UpdatePreview();

        var prefixPanel = new StackPanel { Spacing = 10 };
        prefixPanel.Children.Add(new TextBlock { Text = "Trade Prefix", Foreground = Avalonia.Media.Brushes.LightGray });
        prefixPanel.Children.Add(prefixBox);
        prefixPanel.Children.Add(new TextBlock { Text = "Minimum Number of Digits", Foreground = Avalonia.Media.Brushes.LightGray });
        prefixPanel.Children.Add(digitsBox);
        prefixPanel.Children.Add(previewBlock);
        prefixPanel.Children.Add(errorBlock);
        // The selected currency comes from the document; a stored value missing from this fixed
        // list leaves nothing selected.
        var accountCurrencyComboBox = new ComboBox
        {
            ItemsSource = new[] { "EUR", "USD", "CHF", "GBP", "PLN", "JPY", "CAD", "AUD", "NZD" },
            SelectedItem = Document.Settings.AccountCurrency,
            MinWidth = 160
        };
        var recoveryDebtCheckBox = new CheckBox { Content = "Enable Recovery Debt", IsChecked = Document.Settings.RecoveryDebtEnabled };
        var resetDebtPending = false;
        var resetDebtButton = new Button { Content = "Reset Debt" };
        var resetDebtStatus = new TextBlock { IsVisible = false, Text = "Reset pending. Save settings to apply.", TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        var recoveryDebtPanel = new Avalonia.Controls.Border
        {
            BorderBrush = Avalonia.Media.Brush.Parse("#3C3C3C"),
            BorderThickness = new Avalonia.Thickness(1),
            CornerRadius = new Avalonia.CornerRadius(6),
            Padding = new Avalonia.Thickness(16),
            Margin = new Avalonia.Thickness(0, 16, 0, 0),
            Child = new StackPanel
            {
                Spacing = 12,
                Children =
                {
                    new TextBlock { Text = "Recovery Debt", FontSize = 18, FontWeight = Avalonia.Media.FontWeight.SemiBold },
                    recoveryDebtCheckBox,
                    new TextBlock
                    {
                        Text = "When disabled, calculations are paused and recovery information is hidden. Exits recorded while disabled will remain excluded after re-enabling.",
                        TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                        Foreground = Avalonia.Media.Brushes.LightGray
                    },
                    resetDebtButton,
                    resetDebtStatus
                }
            }
        };
        var accountPanel = new StackPanel
        {
            Spacing = 10,
            Children =
            {
                new TextBlock { Text = "Account Currency", Foreground = Avalonia.Media.Brushes.LightGray },
                accountCurrencyComboBox,
                recoveryDebtPanel
            }
        };
        var symbolPanel = CreateSymbolSettings(pairSettings);
        var templatePanel = new StackPanel
        {
            Spacing = 0,
            Children =
            {
                CreateDescriptionTemplatesPanel("Buy-In", Document.Settings.BuyInDescriptionTemplates, buyInTemplateBoxes),
                CreateDescriptionTemplatesPanel("While", Document.Settings.WhileDescriptionTemplates, whileTemplateBoxes),
                CreateDescriptionTemplatesPanel("Exit", Document.Settings.ExitDescriptionTemplates, exitTemplateBoxes)
            }
        };
        var templateScroll = new ScrollViewer
        {
            Content = templatePanel,
            MaxHeight = 560
        };
        var autosaveCheckBox = new CheckBox
        {
            Content = "Enable Autosave",
            IsChecked = Document.Settings.AutosaveEnabled
        };
        var autosaveIntervalBox = new NumericUpDown
        {
            Minimum = 1,
            Maximum = 60,
            Increment = 1,
            Value = Document.Settings.AutosaveIntervalMinutes
        };
        Avalonia.Controls.Control filesPanel = CreateFilesPanel(dialog, autosaveCheckBox, autosaveIntervalBox);

        // Settings edits a deep copy while dialog is open.
        var mt5Draft = JsonSerializer.Deserialize<Mt5ConnectorSettings>(
            JsonSerializer.Serialize(Document.Settings.Mt5Connector))!;
        var mt5Panel = CreateMt5SettingsPanel(dialog, mt5Draft, pairSettings);
        // Puts the file settings panel and the connector panel into one scrollable stack, and the
        // Files page shows that stack in place of the original panel.
        filesPanel = new ScrollViewer
        {
            Content = new StackPanel
            {
                Spacing = 18,
                Margin = new Avalonia.Thickness(0, 0, 12, 12),
                Children = { filesPanel, mt5Panel }
            }
        };

        var filesButton = new Button
        {
            Content = "Files",
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        var accountPage = SettingsPage("Account", "Currency and recovery settings for this journal.", SettingsCard("Account preferences", "Changes apply to the current journal.", accountPanel));
        var namingPage = SettingsPage("Naming", "Choose how your trades are numbered.", SettingsCard("Trade numbering", "A consistent prefix keeps your journal easy to scan.", prefixPanel));
        var symbolsPage = SettingsPage("Symbols", "Choose the pairs available when creating a trade.", symbolPanel);
        var templatesPage = SettingsPage("Description templates", "Reusable notes for each stage of a trade.", templateScroll);
        var filesPage = SettingsPage("Files", "Save your journal and connect your MT5 exports.", filesPanel);
        // The Account page is shown first, which is why only accountButton starts with the
        // "secondary" class that marks the selected navigation entry.
        var contentHost = new ContentControl
        {
            Content = accountPage,
            MinWidth = 620,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        var accountButton = new Button { Content = "Account", HorizontalAlignment = HorizontalAlignment.Stretch };
        accountButton.Classes.Add("secondary");
        var namingButton = new Button { Content = "Naming", HorizontalAlignment = HorizontalAlignment.Stretch };
        var tradeButton = new Button { Content = "Symbols", HorizontalAlignment = HorizontalAlignment.Stretch };
        var templatesButton = new Button { Content = "Description Templates", HorizontalAlignment = HorizontalAlignment.Stretch };
        namingButton.Click += (_, _) => ShowSettingsPage(namingPage);
        tradeButton.Click += (_, _) => ShowSettingsPage(symbolsPage);
        accountButton.Click += (_, _) => ShowSettingsPage(accountPage);
        templatesButton.Click += (_, _) => ShowSettingsPage(templatesPage);
        filesButton.Click += (_, _) => ShowSettingsPage(filesPage);
        var navigation = new StackPanel
        {
            Spacing = 8,
            Margin = new Avalonia.Thickness(0, 0, 16, 0),
            Children =
            {
                new TextBlock
                {
                    Text = "JOURNAL SETTINGS",
                    FontSize = 11,
                    Foreground = Avalonia.Media.Brush.Parse("#909090"),
                    Margin = new Avalonia.Thickness(14, 8, 0, 18)
                },
                accountButton,
                namingButton,
                tradeButton,
                templatesButton,
                filesButton
            }
        };
        foreach (var navButton in new[] { accountButton, namingButton, tradeButton, templatesButton, filesButton })
        {
            navButton.Classes.Add("settings-nav");
        }
        var footer = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            Margin = new Avalonia.Thickness(0, 16, 0, 0),
            Spacing = 8,
            Children = { cancelButton, okButton }
        };
        // Grid layout: navigation sits in the 220-pixel first column, while the page host and the
        // footer share the star-sized second column; the footer sits in the Auto-height second
        // row, below the page.
        Grid.SetColumn(contentHost, 1);
        Grid.SetColumn(footer, 1);
        Grid.SetRow(footer, 1);
        dialog.Content = new Grid
        {
            Margin = new Avalonia.Thickness(24),
            ColumnDefinitions = new ColumnDefinitions("220,*"),
            RowDefinitions = new RowDefinitions("*,Auto"),
            Children = { navigation, contentHost, footer }
        };
        // Collects every control and draft the Save and Reset Debt handlers need, so those
        // handlers can read the edited values when they are clicked.
        var state = new SettingsDialogState
        {
            _main = this, dialog = dialog, accountButton = accountButton, namingButton = namingButton, tradeButton = tradeButton,
            templatesButton = templatesButton, filesButton = filesButton, resetDebtButton = resetDebtButton, contentHost = contentHost,
            accountPage = accountPage, templatesPage = templatesPage, filesPage = filesPage, prefixBox = prefixBox, digitsBox = digitsBox,
            autosaveIntervalBox = autosaveIntervalBox, errorBlock = errorBlock, resetDebtStatus = resetDebtStatus,
            accountCurrencyComboBox = accountCurrencyComboBox, recoveryDebtCheckBox = recoveryDebtCheckBox, autosaveCheckBox = autosaveCheckBox,
            pairSettings = pairSettings, buyInTemplateBoxes = buyInTemplateBoxes, whileTemplateBoxes = whileTemplateBoxes,
            exitTemplateBoxes = exitTemplateBoxes, mt5Draft = mt5Draft
        };
        okButton.Click += state.Save;
        resetDebtButton.Click += state.ResetDebt;

        // Marks exactly the button whose page matches with "secondary"; the selected style in
        // StyleSettings keys on that class. The pages and navButtons arrays must stay in the same
        // order.
        void ShowSettingsPage(Avalonia.Controls.Control page)
        {
            var pages = new[] { accountPage, namingPage, symbolsPage, templatesPage, filesPage };
            var navButtons = new[] { accountButton, namingButton, tradeButton, templatesButton, filesButton };
            for (var index = 0; index < pages.Length; index++)
                navButtons[index].Classes.Set("secondary", pages[index] == page);
            contentHost.Content = page;
        }

        // Blocks until the window closes; the value read afterwards is whatever the state's Save
        // handler stored, so closing without saving returns what state.result held at that point.
        await dialog.ShowDialog(owner);
        result = state.result;
        return result;
    }

    /// <summary>
    /// Dialog windows open centered on their owner, can't be resized, and size their height to
    /// content unless the caller changes that.
    /// </summary>
    private static Avalonia.Controls.Window CreateDialogShell(string title, double width) => new()
    {
        Title = title,
        Width = width,
        SizeToContent = SizeToContent.Height,
        WindowStartupLocation = WindowStartupLocation.CenterOwner,
        CanResize = false
    };

    /// <summary>
    /// Builds the attachments box for an entry dialog. Adding, pasting, drag-and-drop and
    /// close-blocking are all handled by one EntryAttachmentsState that works on the same
    /// attachments collection and rows panel.
    /// </summary>
    private Avalonia.Controls.Control CreateEntryAttachmentsPanel(
        Avalonia.Controls.Window dialog,
        ObservableCollection<JournalAttachment> attachments,
        Action<bool> setBusy)
    {
        var heading = new TextBlock { FontSize = 17, FontWeight = Avalonia.Media.FontWeight.SemiBold };
        var addButton = new Button { Content = "Add Attachment", HorizontalAlignment = HorizontalAlignment.Stretch };
        var pasteButton = new Button { Content = "Paste Clipboard", HorizontalAlignment = HorizontalAlignment.Stretch };
        Avalonia.Controls.ToolTip.SetTip(pasteButton, "Paste an image from the clipboard");
        var buttons = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            ColumnSpacing = 8,
            Children = { addButton, pasteButton }
        };
        Grid.SetColumn(pasteButton, 1);
        var rows = new StackPanel { Spacing = 12 };
        var status = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontSize = 12 };
        // Four rows: heading, the two buttons, the scrollable attachment list that takes the
        // remaining height, then the status line.
        var content = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto"),
            RowSpacing = 12,
            Children = { heading, buttons }
        };
        Grid.SetRow(buttons, 1);
        var rowsScroll = new ScrollViewer { Content = rows };
        Grid.SetRow(rowsScroll, 2);
        content.Children.Add(rowsScroll);
        Grid.SetRow(status, 3);
        content.Children.Add(status);
        var panel = new Avalonia.Controls.Border
        {
            Name = "EntryAttachmentsPanel",
            Background = Avalonia.Media.Brush.Parse("#252526"),
            BorderBrush = Avalonia.Media.Brush.Parse("#444444"),
            BorderThickness = new Avalonia.Thickness(1),
            CornerRadius = new Avalonia.CornerRadius(6),
            Padding = new Avalonia.Thickness(14),
            Child = content
        };

        var state = new EntryAttachmentsState
        {
            heading = heading, attachments = attachments, rows = rows, _main = this, setBusy = setBusy,
            buttons = buttons, status = status, dialog = dialog
        };
        addButton.Click += state.AddFilesFromDialog;
        pasteButton.Click += state.PasteImage;
        // Drops are accepted anywhere on the bordered panel, not only on the list.
        Avalonia.Input.DragDrop.SetAllowDrop(panel, true);
        panel.AddHandler(Avalonia.Input.DragDrop.DragOverEvent, state.DragAttachmentFiles);
        panel.AddHandler(Avalonia.Input.DragDrop.DropEvent, state.DropAttachmentFiles);
        // Hooks the owning dialog's Closing event so the state can stop the window from closing
        // while an import is running.
        dialog.Closing += state.PreventClosingWhileImporting;
        // Fills the rows from the existing attachments before the panel is returned.
        state.RefreshAttachmentRows();
        return panel;
    }

    public DateTime? LastSavedAt { get; private set; }
    /// <summary>
    /// Checked by the autosave tick and by PrepareToSwitchAsync, so neither saves nor switches
    /// journals while attachments are being imported.
    /// </summary>
    public bool IsImportingAttachments { get; private set; }

    /// <summary>
    /// A stored save error replaces the whole status. Otherwise, with unsaved changes and no save
    /// yet, the text reads "Unsaved changes · Last saved: Not yet".
    /// </summary>
    private void UpdateFileStatus()
        => FileStatusText = (_fileError ?? ((HasUnsavedChanges ? "Unsaved changes" : "All changes saved") + " · Last saved: " + (LastSavedAt?.ToString("yyyy-MM-dd HH:mm:ss") ?? "Not yet")));


    /// <summary>
    /// Reconfigures the connector first, then the timer. An out-of-range interval is written back
    /// clamped into the document: 0 becomes 1 and 90 becomes 60.
    /// </summary>
    private void ConfigureAutosave()
    {
        ConfigureMt5();
        Document.Settings.AutosaveIntervalMinutes = Math.Clamp(Document.Settings.AutosaveIntervalMinutes, 1, 60);
        // The timer and its Tick handler are created only once, so calling this again does not
        // stack more handlers.
        if (_autosaveTimer is null)
        {
            _autosaveTimer = new DispatcherTimer();
            // A tick saves only when there are unsaved changes and no attachment import is
            // running.
            _autosaveTimer.Tick += async (_, _) => { if (HasUnsavedChanges && !IsImportingAttachments) await SavePackageAsync(); };
        }
        var interval = TimeSpan.FromMinutes(Document.Settings.AutosaveIntervalMinutes);
        // Only assigns the interval when it actually changed.
        if (_autosaveTimer.Interval != interval)
            _autosaveTimer.Interval = interval;
        // The timer runs only while a journal is open and autosave is enabled; in every other case
        // it is stopped.
        if (HasJournal && Document.Settings.AutosaveEnabled)
            _autosaveTimer.Start();
        else
            _autosaveTimer.Stop();
    }

    [RelayCommand]
    private async Task SaveNowAsync() => await SavePackageAsync();

    /// <summary>
    /// Joins a save that is already running instead of starting a second one, so the autosave tick
    /// and a manual save never write at the same time. With no journal open there is nothing to
    /// save, and it reports success.
    /// </summary>
    public async Task<bool> SavePackageAsync()
    {
        if (_saveTask is not null) return await _saveTask;
        if (!HasJournal) return true;
        _saveTask = SavePackageCoreAsync();
        // Clearing _saveTask in finally lets the next call start a fresh save even if this one
        // failed.
        try { return await _saveTask; }
        finally { _saveTask = null; }
    }

    /// <summary>
    /// Writes a checkpoint first and then the journal file, in that order. Any exception marks the
    /// document unsaved, stores the message for the status text and returns false; the status is
    /// refreshed in every case.
    /// </summary>
    private async Task<bool> SavePackageCoreAsync()
    {
        // The revision is captured before saving. If an edit changes _revision while the awaits
        // are running (for example 5 becomes 6), the unsaved flag stays set, so the edit is
        // written by a later save.
        var revision = _revision;
        try
        {
            FileStatusText = "Saving journal and attachments...";
            await _fileService.CheckpointAsync(Document);
            await _fileService.SaveAsync(JournalPath, Document);
            if (_revision == revision) HasUnsavedChanges = false;
            LastSavedAt = DateTime.Now;
            _fileError = null;
            return true;
        }
        catch (Exception exception)
        {
            HasUnsavedChanges = true;
            _fileError = "Save failed: " + exception.Message;
            return false;
        }
        finally { UpdateFileStatus(); }
    }

    /// <summary>
    /// Returns true only when it is fine to leave the current journal. It refuses while attachments
    /// import, fails if a save already running fails, and saves pending changes first when a
    /// journal is open.
    /// </summary>
    private async Task<bool> PrepareToSwitchAsync()
    {
        if (IsImportingAttachments)
        {
            StatusMessage = "Please wait for the attachment import to finish.";
            return false;
        }
        if (_saveTask is not null && !await _saveTask) return false;
        return !HasJournal || !HasUnsavedChanges || await SavePackageAsync();
    }
}
