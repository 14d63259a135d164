/*
 * Shows two modal dialogs. One collects a new journal's name, folder, account currency, starting
 * balance and recovery-debt setting; the other collects a deposit or withdrawal amount. Each
 * method builds its controls as locals and updates an error line as the amount text changes. The
 * Create or Save handler runs the final checks in order, sets a result record and closes the
 * dialog. The method returns that record, or null when there is no main window or the dialog
 * closes otherwise.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TradeJournal.Models;
using TradeJournal.Services;

namespace TradeJournal.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Validation order on Create: name present, name free of invalid file-name characters, folder
    /// present, balance parsed with a value, folder existing or created on confirmation, and no
    /// existing file of that name. The first failure shows its message and keeps the dialog open.
    /// </summary>
    private async Task<CreateJournalDialogResult?> ShowCreateJournalDialogAsync()
    {
        var owner = GetMainWindow();
        if (owner == null)
        {
            return null;
        }

        var startLocation = await GetDefaultJournalStartLocationAsync(owner);
        // Falls back to DefaultJournalFolder when no default start location is available.
        var initialFolder = startLocation?.Path.LocalPath ?? DefaultJournalFolder;

        var nameBox = new TextBox
        {
            Text = "trade-journal",
            PlaceholderText = "Journal name"
        };
        var folderBox = new TextBox
        {
            Text = initialFolder,
            PlaceholderText = "Save location"
        };
        var browseButton = new Button
        {
            Content = "..."
        };
        var currencyComboBox = new ComboBox
        {
            ItemsSource = new[] { "EUR", "USD", "CHF", "GBP", "PLN", "JPY", "CAD", "AUD", "NZD" },
            SelectedItem = "EUR",
            MinWidth = 160
        };
        var initialBalanceBox = new TextBox
        {
            PlaceholderText = "0,00",
            Height = 38,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        var recoveryDebtCheckBox = new CheckBox
        {
            Content = "Enable Recovery Debt",
            IsChecked = new JournalSettings().RecoveryDebtEnabled
        };
        var errorBlock = new TextBlock
        {
            Foreground = Brushes.Firebrick,
            TextWrapping = TextWrapping.Wrap
        };
        var createButton = new Button
        {
            Content = "Create",
            IsDefault = true
        };
        createButton.Classes.Add("primary");
        var cancelButton = new Button
        {
            Content = "Cancel",
            IsCancel = true
        };

        var dialog = CreateDialogShell("New Journal", 520);
        CreateJournalDialogResult? result = null;

        // The picker starts at the same default location; the box changes only if a folder with a
        // local path is chosen.
        browseButton.Click += async (_, _) =>
        {
            var folders = await owner.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = "Select Journal Folder",
                AllowMultiple = false,
                SuggestedStartLocation = startLocation
            });
            var selectedFolder = folders.FirstOrDefault();
            if (selectedFolder?.Path.LocalPath is { } folderPath)
            {
                folderBox.Text = folderPath;
            }
        };

        // Runs on every text change and overwrites any message currently in the error line. Create
        // still rejects a parse that yields no value.
        initialBalanceBox.PropertyChanged += (_, args) =>
        {
            if (args.Property == TextBox.TextProperty)
            {
                errorBlock.Text = TryParseOptionalDecimal(initialBalanceBox.Text, out var _) ? string.Empty : "Enter a valid initial balance.";
            }
        };

        cancelButton.Click += (_, _) => dialog.Close();
        createButton.Click += async (_, _) =>
        {
            var journalName = (nameBox.Text ?? string.Empty).Trim();
            var folderPath = (folderBox.Text ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(journalName))
            {
                errorBlock.Text = "Enter a journal name.";
                return;
            }

            // Uses the platform's invalid file-name characters, because the name becomes a file
            // name.
            if (journalName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                errorBlock.Text = "The journal name contains invalid characters.";
                return;
            }

            if (string.IsNullOrWhiteSpace(folderPath))
            {
                errorBlock.Text = "Select a save location.";
                return;
            }

            if (!TryParseOptionalDecimal(initialBalanceBox.Text, out var initialBalance) || initialBalance == null)
            {
                errorBlock.Text = "Enter a valid initial balance.";
                return;
            }

            // A missing folder is created only after confirmation. Declining or a creation failure
            // leaves the dialog open.
            if (!Directory.Exists(folderPath))
            {
                var confirmCreateFolder = await ShowConfirmationDialogAsync(
                    "Create Folder",
                    $"The save folder does not exist yet:\n{folderPath}\n\nWould you like to create it?",
                    "Create");
                if (!confirmCreateFolder)
                {
                    return;
                }

                try
                {
                    Directory.CreateDirectory(folderPath);
                }
                catch (Exception ex)
                {
                    errorBlock.Text = $"Could not create folder: {ex.Message}";
                    return;
                }
            }

            // For example, the name "trade-journal" in folder Journals gives
            // Journals/trade-journal.njrnl. An existing file there blocks creation rather than
            // being overwritten.
            var fullPath = Path.Combine(folderPath, $"{journalName}.njrnl");
            if (File.Exists(fullPath))
            {
                errorBlock.Text = "A journal file with this name already exists.";
                return;
            }

            result = new CreateJournalDialogResult(
                journalName,
                folderPath,
                currencyComboBox.SelectedItem?.ToString() ?? "EUR",
                initialBalance.Value,
                recoveryDebtCheckBox.IsChecked == true);
            dialog.Close();
        };

        var folderRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 8
        };
        folderRow.Children.Add(folderBox);
        folderRow.Children.Add(browseButton);
        // The browse button sits in the Auto column, and the folder box fills the star column 0.
        Grid.SetColumn(browseButton, 1);

        dialog.Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(18),
            Spacing = 10,
            Children =
            {
                new TextBlock { Text = "Name", Foreground = Brushes.LightGray },
                nameBox,
                new TextBlock { Text = "Save location", Foreground = Brushes.LightGray },
                folderRow,
                new TextBlock { Text = "Account Currency", Foreground = Brushes.LightGray },
                currencyComboBox,
                new TextBlock { Text = "Initial Balance", Foreground = Brushes.LightGray },
                initialBalanceBox,
                recoveryDebtCheckBox,
                errorBlock,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8,
                    Children =
                    {
                        cancelButton,
                        createButton
                    }
                }
            }
        };

        await dialog.ShowDialog(owner);
        return result;
    }

    /// <summary>
    /// Asks for a deposit or withdrawal. The amount must parse, have a value and be greater than
    /// zero; the kind carries the direction, so the amount stays positive.
    /// </summary>
    private async Task<BalanceAdjustmentDialogResult?> ShowBalanceAdjustmentDialogAsync()
    {
        var owner = GetMainWindow();
        if (owner == null)
        {
            return null;
        }

        var kindComboBox = new ComboBox
        {
            ItemsSource = new[] { "Deposit", "Withdrawal" },
            SelectedIndex = 0,
            MinWidth = 180
        };
        // The right padding keeps typed text clear of the currency badge that overlays the same
        // grid cell.
        var amountBox = new TextBox
        {
            PlaceholderText = "0,00",
            Height = 38,
            VerticalContentAlignment = VerticalAlignment.Center,
            Padding = new Avalonia.Thickness(8, 0, 54, 0)
        };
        var currencyBadge = new TextBlock
        {
            Text = Document.Settings.AccountCurrency,
            Foreground = Brushes.Gray,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Avalonia.Thickness(0, 0, 10, 0)
        };
        var errorBlock = new TextBlock
        {
            Foreground = Brushes.Firebrick,
            TextWrapping = TextWrapping.Wrap
        };
        var saveButton = new Button
        {
            Content = "Save",
            IsDefault = true
        };
        saveButton.Classes.Add("primary");
        var cancelButton = new Button
        {
            Content = "Cancel",
            IsCancel = true
        };

        var dialog = CreateDialogShell("Deposit / Withdrawal", 420);
        BalanceAdjustmentDialogResult? result = null;

        amountBox.PropertyChanged += (_, args) =>
        {
            if (args.Property == TextBox.TextProperty)
            {
                errorBlock.Text = TryParseOptionalDecimal(amountBox.Text, out var _) ? string.Empty : "Enter a valid amount.";
            }
        };
        cancelButton.Click += (_, _) => dialog.Close();
        saveButton.Click += (_, _) =>
        {
            if (!TryParseOptionalDecimal(amountBox.Text, out var amount) || amount == null || amount <= 0)
            {
                errorBlock.Text = "Enter a valid amount greater than 0.";
                return;
            }

            result = new BalanceAdjustmentDialogResult(
                kindComboBox.SelectedItem?.ToString() == "Withdrawal" ? BalanceAdjustmentKind.Withdrawal : BalanceAdjustmentKind.Deposit,
                amount.Value);
            dialog.Close();
        };

        dialog.Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(18),
            Spacing = 10,
            Children =
            {
                new TextBlock { Text = "Type", Foreground = Brushes.LightGray },
                kindComboBox,
                new TextBlock { Text = "Amount", Foreground = Brushes.LightGray },
                new Grid
                {
                    Children =
                    {
                        amountBox,
                        currencyBadge
                    }
                },
                errorBlock,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8,
                    Children =
                    {
                        cancelButton,
                        saveButton
                    }
                }
            }
        };

        await dialog.ShowDialog(owner);
        return result;
    }
}
