/*
 * Builds and shows a modal dialog that collects a journal entry and returns its values as an
 * EntryDialogResult, or null when the dialog closes without a completed Save. The entry has a
 * timestamp, an optional symbol and direction, a description, an exit balance, a drawdown-recovery
 * flag and attachments. Every control is a local captured by event-handler lambdas, so the
 * handlers share state through these closures rather than through fields. For exits on a given
 * trade with the MT5 connector enabled, an export file can prefill the form, or an offered export
 * can be dismissed. The Save handler validates the input and may open a nested recovery-mode
 * window and a further recovery-choice dialog before setting the result and closing.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Avalonia.Media;
using TradeJournal.Models;
using TradeJournal.Services;

namespace TradeJournal.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Outcome of the recovery-mode question: Partial becomes PartialRecovery = true on the result,
    /// and FullReset becomes false. ShowRecoveryChoiceDialogAsync also returns this type.
    /// </summary>
    private enum RecoveryChoice
    {
        Partial,
        FullReset
    }

    /// <summary>
    /// The result stays null if there is no main window, on Cancel, after "Ignore export", or when
    /// the window is closed any other way. showDirection decides whether the symbol/direction row
    /// is shown and required. initialEntry supplies the attachments, IncludeInRecoveryDebt and
    /// PartialRecovery, and is passed on to CalculateRecoveryStateBefore.
    /// </summary>
    private async Task<EntryDialogResult?> ShowEntryDialogAsync(
        string title,
        TradeEntryKind kind,
        bool showDirection = false,
        DateTime? initialTimestamp = null,
        string? initialDescription = null,
        decimal? initialAccountBalance = null,
        bool initialRecoveryDrawdown = false,
        TradeEntry? initialEntry = null,
        Trade? trade = null,
        Mt5Import? mt5Import = null)
    {
        // Copies the parameters into locals under the names the rest of the method and its lambdas
        // use; requireSymbol is simply showDirection.
        var (requireSymbol, ignoredEntry, initialRecoverDrawdown, targetTrade) = (showDirection, initialEntry, initialRecoveryDrawdown, trade);
        var selectedImport = mt5Import;
        var window = GetMainWindow();
        if (window is null)
        {
            return null;
        }

        var timestampBox = new TextBox
        {
            Text = (initialTimestamp ?? DateTime.Now).ToString("yyyy-MM-dd HH:mm:ss"),
            PlaceholderText = "yyyy-MM-dd HH:mm:ss"
        };
        var symbolBox = new TextBox { PlaceholderText = "EUR/USD" };
        var symbolComboBox = new ComboBox { PlaceholderText = "Select pair" };
        var separatorText = "────────────";
        // Only visible pairs, sorted by symbol and split into favorites and the rest. For example,
        // EURUSD (favorite), GBPUSD and AUDUSD (favorite) give AUDUSD, EURUSD, separator, GBPUSD.
        var visiblePairs = Document.Settings.TradePairs.Where(pair => pair.IsVisible).OrderBy(pair => pair.Symbol).ToList();
        var favoritePairs = visiblePairs.Where(pair => pair.IsFavorite).Select(pair => pair.Symbol).ToList();
        var regularPairs = visiblePairs.Where(pair => !pair.IsFavorite).Select(pair => pair.Symbol).ToList();
        // The separator is inserted only when at least one favorite exists. It is an ordinary
        // string item, so Save must reject it as a symbol.
        var symbolItems = favoritePairs.Count > 0
            ? favoritePairs.Concat([separatorText]).Concat(regularPairs).ToList()
            : regularPairs;
        symbolComboBox.ItemsSource = symbolItems;
        // Preselects the first pair, or no selection when the list is empty; in that case the
        // free-text symbolBox is shown instead of the combo box.
        symbolComboBox.SelectedIndex = symbolItems.Count > 0 ? 0 : -1;
        var directionComboBox = new ComboBox
        {
            ItemsSource = new[] { "Long", "Short" },
            SelectedIndex = 0,
            MinWidth = 110
        };
        var descriptionBox = new TextBox
        {
            AcceptsReturn = true,
            MinHeight = 120,
            TextWrapping = TextWrapping.Wrap,
            Text = initialDescription,
            PlaceholderText = kind == TradeEntryKind.BuyIn ? "Setup, risk, entry rationale..." : "Describe the change..."
        };
        // The template picker is hidden when the entry kind has no templates.
        var descriptionTemplates = GetDescriptionTemplates(kind);
        var descriptionTemplateComboBox = new ComboBox
        {
            PlaceholderText = "Select template",
            ItemsSource = descriptionTemplates,
            IsVisible = descriptionTemplates.Count > 0
        };
        // Choosing a template replaces the whole description rather than appending, then puts the
        // caret at the end of the new text.
        descriptionTemplateComboBox.SelectionChanged += (_, _) =>
        {
            if (descriptionTemplateComboBox.SelectedItem is string description)
            {
                descriptionBox.Text = description;
                descriptionBox.CaretIndex = descriptionBox.Text?.Length ?? 0;
            }
        };
        var errorBlock = new TextBlock { Foreground = Brushes.Firebrick };
        // The initial balance is formatted in the current culture. The right padding of 54 keeps
        // typed text clear of the currency label that overlays the same grid cell.
        var accountBalanceBox = new TextBox
        {
            Text = initialAccountBalance?.ToString(CultureInfo.CurrentCulture) ?? string.Empty,
            PlaceholderText = "0,00",
            Height = 38,
            Padding = new Thickness(8, 0, 54, 0),
            VerticalContentAlignment = VerticalAlignment.Center
        };
        var accountBalanceCurrencyText = new TextBlock
        {
            Text = Document.Settings.AccountCurrency,
            Foreground = Brushes.Gray,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 0, 10, 0)
        };
        var accountBalanceErrorBlock = new TextBlock
        {
            Foreground = Brushes.Firebrick,
            FontSize = 12
        };
        // Recovery is offered only when the journal enables recovery debt and the edited entry is
        // not explicitly excluded. A new entry (null) or IncludeInRecoveryDebt true both count as
        // available.
        var recoveryAvailable = Document.Settings.RecoveryDebtEnabled && ignoredEntry?.IncludeInRecoveryDebt != false;
        var recoverDrawdownCheckBox = new CheckBox
        {
            Content = "Recover Drawdown",
            IsVisible = recoveryAvailable,
            IsChecked = ignoredEntry is not null ? initialRecoverDrawdown : kind == TradeEntryKind.Exit && recoveryAvailable
        };
        // The hint appears only when an entry saved with partial recovery is reopened. Any toggle
        // of the checkbox hides it for the rest of the dialog.
        var initialPartialRecovery = ignoredEntry?.PartialRecovery ?? false;
        var recoveryModeHint = new TextBlock
        {
            Text = "Saved recovery: Partial Recovery. Save to review the recovery choice.",
            TextWrapping = TextWrapping.Wrap,
            IsVisible = recoveryAvailable && initialRecoverDrawdown && initialPartialRecovery
        };
        recoverDrawdownCheckBox.IsCheckedChanged += (_, _) => recoveryModeHint.IsVisible = false;
        var saveButton = new Button { Content = "Save", IsDefault = true };
        var cancelButton = new Button { Content = "Cancel", IsCancel = true };

        // Switches the shell to a fixed, resizable 620-pixel height so the two-column layout with
        // the attachments panel has room.
        var dialog = CreateDialogShell(title, 800);
        dialog.SizeToContent = SizeToContent.Manual;
        dialog.Height = 620;
        dialog.MinWidth = 720;
        dialog.MinHeight = 420;
        dialog.CanResize = true;
        // A new collection holding the entry's attachments; the attachments panel works on it, and
        // Save passes a ToList snapshot of it in the result.
        var attachments = new ObservableCollection<JournalAttachment>(ignoredEntry?.Attachments ?? []);
        // Set only by the Save handler's success path; the method returns it after the dialog
        // closes.
        EntryDialogResult? result = null;

        cancelButton.Click += (_, _) => dialog.Close();

        var form = new StackPanel { Spacing = 10 };
        // The MT5 import controls exist only for exits on a given trade while the connector is
        // enabled.
        if (kind == TradeEntryKind.Exit && targetTrade is not null && Document.Settings.Mt5Connector.Enabled)
        {
            var importInfo = new TextBlock { TextWrapping = TextWrapping.Wrap };
            var importButton = new Button { Content = "Import from MT5" };
            var ignoreImportButton = new Button { Content = "Ignore export", IsVisible = mt5Import is not null };

            // Records the import so Save passes it in the result, then overwrites symbol,
            // direction, timestamp and balance with the export's data.
            void ShowImport(Mt5Import import)
            {
                selectedImport = import;
                symbolBox.Text = import.Data.Symbol;
                // Matches the export symbol case-insensitively against the pair list. Without a
                // match the current selection stays, and an empty selection falls back to the
                // first item.
                foreach (var item in symbolItems)
                {
                    if (string.Equals(item, import.Data.Symbol, StringComparison.OrdinalIgnoreCase))
                    {
                        symbolComboBox.SelectedItem = item;
                        break;
                    }
                }

                symbolComboBox.SelectedIndex = symbolComboBox.SelectedItem is null ? 0 : symbolComboBox.SelectedIndex;
                // Only the exact text "Short" selects Short; any other direction becomes Long.
                directionComboBox.SelectedIndex = import.Data.Direction == nameof(TradeDirection.Short) ? 1 : 0;
                // Shifts the exit time by the configured correction, so 14:00 with -60 minutes
                // becomes 13:00. The info text below shows the uncorrected time.
                timestampBox.Text = import.Data.ExitTime.AddMinutes(Document.Settings.Mt5Connector.TimeCorrectionMinutes).ToString("yyyy-MM-dd HH:mm:ss");
                // Written with the invariant culture, so the decimal separator is a point
                // regardless of the user's locale.
                accountBalanceBox.Text = import.Data.AccountBalance
                    .ToString(CultureInfo.InvariantCulture);
                importInfo.Text = $"Imported position #{import.Data.PositionId}: {import.Data.Symbol} {import.Data.Direction}, closed {import.Data.ExitTime:yyyy-MM-dd HH:mm}, account balance {import.Data.AccountBalance} {import.Data.Currency}.";
            }

            // Opens a picker limited to *.mt5.json and accepts only a file with a local path.
            // Cancelling or a non-local file does nothing.
            importButton.Click += async (_, _) =>
            {
                var picker = dialog.StorageProvider;
                if (picker is null)
                {
                    return;
                }

                var files = await picker.OpenFilePickerAsync(new FilePickerOpenOptions
                {
                    Title = "Select MT5 trade export",
                    FileTypeFilter = [new FilePickerFileType("MT5 exports") { Patterns = ["*.mt5.json"] }]
                });
                if (files.Count == 0 || files[0].TryGetLocalPath() is not { } selectedImportPath)
                {
                    return;
                }

                try
                {
                    var import = Mt5ImportService.Read(selectedImportPath);
                    // An export whose Key is already in ProcessedMt5Exports is refused and leaves
                    // the form unchanged.
                    if (Document.ProcessedMt5Exports.Contains(import.Data.Key))
                    {
                        errorBlock.Text = $"This export is already imported: position #{import.Data.PositionId}, {import.Data.Symbol}.";
                        return;
                    }
                    ShowImport(import);
                    errorBlock.Text = null;
                }
                catch (Exception ex)
                {
                    // Any read failure is shown in the dialog instead of propagating out of the
                    // handler.
                    errorBlock.Text = $"Could not read MT5 export: {ex.Message}";
                }
            };

            // Acts only on the export passed into the method, not on one picked from a file. It
            // dismisses that export and closes the dialog with a null result.
            ignoreImportButton.Click += async (_, _) =>
            {
                if (mt5Import is null)
                {
                    return;
                }

                await DismissMt5Async(mt5Import);
                dialog.Close();
            };
            form.Children.Add(importButton);
            form.Children.Add(importInfo);
            form.Children.Add(ignoreImportButton);
            // A passed-in export is applied at once, so the dialog opens prefilled.
            if (mt5Import is not null)
            {
                ShowImport(mt5Import);
            }
        }
        form.Children.Add(new TextBlock { Text = "Timestamp" });
        form.Children.Add(timestampBox);
        // The symbol row uses the pair combo box when pairs exist, otherwise the free-text box.
        if (requireSymbol)
        {
            form.Children.Add(new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,120"),
                ColumnSpacing = 10,
                Children =
                {
                    new TextBlock { Text = "Symbol" },
                    new TextBlock
                    {
                        Text = "Direction",
                        [Grid.ColumnProperty] = 1
                    }
                }
            });
            // Puts the direction picker in the second column; the symbol control has no column
            // set, so it stays in column 0.
            directionComboBox[Grid.ColumnProperty] = 1;
            form.Children.Add(new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,120"),
                ColumnSpacing = 10,
                Children =
                {
                    symbolItems.Count > 0 ? symbolComboBox : symbolBox,
                    directionComboBox
                }
            });
        }
        form.Children.Add(new TextBlock { Text = "Description" });
        form.Children.Add(descriptionTemplateComboBox);
        form.Children.Add(descriptionBox);
        if (kind == TradeEntryKind.Exit)
        {
            // This is the only place that re-enables Save after an invalid balance disabled it.
            // Any parseable text, even a negative one, re-enables it, and Save then checks the
            // sign again.
            accountBalanceBox.PropertyChanged += (_, eventArgs) =>
            {
                if (string.Equals(eventArgs.Property.Name, nameof(accountBalanceBox.Text), StringComparison.Ordinal)
                    && TryParseAmount(accountBalanceBox.Text, out var _))
                {
                    accountBalanceErrorBlock.Text = null;
                    accountBalanceBox.BorderBrush = null;
                    accountBalanceBox.BorderThickness = new Thickness();
                    saveButton.IsEnabled = true;
                }
            };
            form.Children.Add(new TextBlock { Text = "Account Balance" });
            form.Children.Add(new Grid
            {
                Children =
                {
                    accountBalanceBox,
                    accountBalanceCurrencyText
                }
            });
            form.Children.Add(accountBalanceErrorBlock);
            form.Children.Add(recoverDrawdownCheckBox);
            form.Children.Add(recoveryModeHint);
        }
        form.Children.Add(errorBlock);
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Children = { cancelButton, saveButton }
        };
        // While the attachments panel reports itself busy, the whole Cancel/Save row is disabled.
        var attachmentsPanel = CreateEntryAttachmentsPanel(dialog, attachments, isBusy => actions.IsEnabled = !isBusy);

        saveButton.Click += async (_, _) =>
        {
            var timestampText = timestampBox.Text ?? string.Empty;
            // Takes the selected pair when the combo box has one, otherwise the typed symbol.
            // Without the symbol row the symbol is empty.
            var symbolText = requireSymbol
                ? ((symbolComboBox.SelectedItem as string)?.Trim() ?? symbolBox.Text?.Trim() ?? string.Empty)
                : string.Empty;
            // Index 1 means Short; any other index, including -1, means Long.
            var directionText = directionComboBox.SelectedIndex == 1 ? "Short" : "Long";
            // Parses the timestamp with the current culture and treats it as local time. The
            // checks run in order, and the first failure stops Save with its message.
            if (!DateTime.TryParse(timestampText.Trim(), CultureInfo.CurrentCulture, DateTimeStyles.AssumeLocal, out var parsedTimestamp))
            {
                errorBlock.Text = "Invalid timestamp.";
                return;
            }

            // The separator item counts as no symbol.
            if (requireSymbol && (string.IsNullOrWhiteSpace(symbolText) || symbolText == separatorText))
            {
                errorBlock.Text = "Symbol is required.";
                return;
            }

            decimal? parsedAccountBalance = null;
            if (kind == TradeEntryKind.Exit)
            {
                // An exit needs a parseable balance of zero or more. On failure the box is marked
                // and Save is disabled until the text parses again.
                if (!TryParseAmount(accountBalanceBox.Text, out var balance) || balance < 0)
                {
                    accountBalanceErrorBlock.Text = "Account balance is required.";
                    accountBalanceBox.BorderBrush = Brushes.Firebrick;
                    accountBalanceBox.BorderThickness = new Thickness(1);
                    saveButton.IsEnabled = false;
                    return;
                }

                parsedAccountBalance = balance;
            }

            errorBlock.Text = null;
            // RecoverDrawdown is true only for an exit with recovery available and the box
            // checked. PartialRecovery starts as the saved value and is replaced below when
            // recovery applies.
            var entryResult = new EntryDialogResult(parsedTimestamp, symbolText, directionText, descriptionBox.Text ?? string.Empty, parsedAccountBalance, kind == TradeEntryKind.Exit && recoveryAvailable && recoverDrawdownCheckBox.IsChecked == true, initialPartialRecovery, attachments.ToList(), selectedImport);
            if (entryResult.RecoverDrawdown)
            {
                var recoveryChoicePanel = new Grid { RowSpacing = 8 };
                const int margin = 20;
                // A unique group name keeps these two radio buttons grouped only with each other.
                var radioGroupName = $"recovery-mode-{Guid.NewGuid():N}";
                var partialRecoverySelected = initialPartialRecovery;
                var partialRecoveryOption = new RadioButton
                {
                    Content = "Partial Recovery",
                    GroupName = radioGroupName,
                    IsChecked = partialRecoverySelected
                };
                var fullResetOption = new RadioButton
                {
                    Content = "Full Reset",
                    GroupName = radioGroupName,
                    IsChecked = !partialRecoverySelected
                };
                var decision = RecoveryChoice.Partial;
                var decisionRequested = false;
                var recoveryChoiceWindow = new Window
                {
                    Content = recoveryChoicePanel,
                    Title = "Recovery Mode",
                    Width = 400,
                    SizeToContent = SizeToContent.Height,
                    MinWidth = 360,
                    CanMinimize = false,
                    CanMaximize = false,
                    ShowInTaskbar = false
                };
                var recoveryTitle = new TextBlock
                {
                    Text = "Recovery mode",
                    FontSize = 18,
                    FontWeight = FontWeight.SemiBold,
                    TextWrapping = TextWrapping.Wrap
                };
                // When the entry was saved as partial recovery, Full Reset is disabled, so it can
                // only be confirmed as partial here.
                if (partialRecoverySelected)
                {
                    fullResetOption.IsEnabled = false;
                }
                var confirmButton = new Button
                {
                    Content = "Confirm",
                    MinWidth = 96
                };
                var recoveryCancelButton = new Button
                {
                    Content = "Cancel",
                    MinWidth = 96
                };
                // Only Confirm sets decisionRequested. Cancel or closing the window leaves it
                // false, and Save then returns with the entry dialog still open.
                confirmButton.Click += (_, _) =>
                {
                    decision = partialRecoveryOption.IsChecked == true ? RecoveryChoice.Partial : RecoveryChoice.FullReset;
                    decisionRequested = true;
                    recoveryChoiceWindow.Close();
                };
                recoveryCancelButton.Click += (_, _) => recoveryChoiceWindow.Close();
                var recoveryActions = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8,
                    Children = { recoveryCancelButton, confirmButton }
                };
                // Rows are title (0), separator (1), options (2, stretching) and actions (3). The
                // separator's negative margin stretches it over the panel's 20-pixel padding.
                Grid.SetRow(recoveryActions, 3);
                var titleSeparator = new Separator { Margin = new Thickness(-margin, 0), [Grid.RowProperty] = 1 };
                recoveryChoicePanel.RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto");
                var recoveryChoiceButtons = new StackPanel { Spacing = 8, [Grid.RowProperty] = 2 };
                recoveryChoiceButtons.Children.Add(partialRecoveryOption);
                recoveryChoiceButtons.Children.Add(fullResetOption);
                recoveryChoicePanel.Children.Add(recoveryTitle);
                recoveryChoicePanel.Children.Add(titleSeparator);
                recoveryChoicePanel.Children.Add(recoveryChoiceButtons);
                recoveryChoicePanel.Children.Add(recoveryActions);
                recoveryChoicePanel.Margin = new Thickness(margin);
                recoveryChoicePanel.ColumnDefinitions = new ColumnDefinitions("*");
                recoveryChoicePanel.RowSpacing = 16;
                // Blocks the entry dialog while the child is open; the Closed handler re-enables
                // it and detaches the content.
                dialog.IsEnabled = false;
                recoveryChoiceWindow.Closed += (_, _) =>
                {
                    recoveryChoiceWindow.Content = null;
                    dialog.IsEnabled = true;
                };
                await recoveryChoiceWindow.ShowDialog(dialog);
                if (!decisionRequested)
                {
                    return;
                }

                entryResult = entryResult with { PartialRecovery = decision == RecoveryChoice.Partial };
                // For a full reset, compares the balance gain against the debt before this
                // timestamp, excluding the edited entry. With balanceBefore 1000 and debt 300, a
                // new balance of 1200 gains 200 < 300, so the user is asked again; 1400 gains 400,
                // so the full reset stands. No prior balance means no second question.
                if (decision == RecoveryChoice.FullReset && CalculateRecoveryStateBefore(parsedTimestamp, ignoredEntry) is ({ } balanceBefore, var debt) && parsedAccountBalance - balanceBefore < debt)
                {
                    // A null answer from the second dialog abandons this Save and keeps the entry
                    // dialog open.
                    if (await ShowRecoveryChoiceDialogAsync(parsedAccountBalance!.Value - balanceBefore, debt, dialog) is not { } choice) return;
                    entryResult = entryResult with { PartialRecovery = choice == RecoveryChoice.Partial };
                }
            }
            result = entryResult;
            dialog.Close();
        };

        // Layout: the scrolling form takes column 0, attachments take the 300-pixel column 1, and
        // the action row spans both columns in row 1.
        Grid.SetColumn(attachmentsPanel, 1);
        var contentGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,300"),
            RowDefinitions = new RowDefinitions("*,Auto"),
            ColumnSpacing = 18,
            RowSpacing = 16,
            Margin = new Thickness(18),
            Children =
            {
                new ScrollViewer { Content = form },
                attachmentsPanel
            }
        };
        Grid.SetRow(actions, 1);
        Grid.SetColumnSpan(actions, 2);
        contentGrid.Children.Add(actions);
        dialog.Content = contentGrid;

        // Returns only after the dialog has closed, so result holds whatever the last completed
        // Save set.
        await dialog.ShowDialog(window);
        return result;
    }
}
