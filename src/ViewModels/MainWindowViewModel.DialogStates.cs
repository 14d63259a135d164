/*
 * Holds the handlers and control references behind the main view model's code-built dialogs. The
 * settings dialog part covers page switching, saving and marking the recovery debt for reset. The
 * template list editor keeps its text boxes in step with its visible rows. The entry attachments
 * panel imports files from a picker, the clipboard or a drag-and-drop. Save only stores a
 * SettingsDialogResult and closes the dialog. Attachment imports are gated by the panel's busy
 * flag and the main view model's IsImportingAttachments, so a new import does not start while
 * either is set.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media.Imaging;
using TradeJournal.Models;
using TradeJournal.Services;

namespace TradeJournal.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    private sealed partial class SettingsDialogState
    {
        /// <summary>
        /// Each page switch gives the secondary class to its own button alone, clears it from the
        /// other four, and then swaps the content host to that page.
        /// </summary>
        internal void OpenAccountPage(object _, Avalonia.Interactivity.RoutedEventArgs __)
        {
            filesButton.Classes.Set("secondary", false);
            namingButton.Classes.Set("secondary", false);
            tradeButton.Classes.Set("secondary", false);
            accountButton.Classes.Set("secondary", true);
            templatesButton.Classes.Set("secondary", false);
            contentHost.Content = accountPage;
        }

        internal void OpenTemplatesPage(object _, Avalonia.Interactivity.RoutedEventArgs __)
        {
            filesButton.Classes.Set("secondary", false);
            namingButton.Classes.Set("secondary", false);
            tradeButton.Classes.Set("secondary", false);
            accountButton.Classes.Set("secondary", false);
            templatesButton.Classes.Set("secondary", true);
            contentHost.Content = templatesPage;
        }

        /// <summary>
        /// The order of the Set calls differs from the other pages, but the outcome is the same:
        /// only the files button carries secondary.
        /// </summary>
        internal void OpenFilesPage(object _, Avalonia.Interactivity.RoutedEventArgs __)
        {
            namingButton.Classes.Set("secondary", false);
            tradeButton.Classes.Set("secondary", false);
            accountButton.Classes.Set("secondary", false);
            templatesButton.Classes.Set("secondary", false);
            filesButton.Classes.Set("secondary", true);
            contentHost.Content = filesPage;
        }

        internal void Save(object _, Avalonia.Interactivity.RoutedEventArgs __)
        {
            // An empty or whitespace prefix keeps the dialog open with an error and stores no
            // result.
            var prefix = prefixBox.Text ?? string.Empty;
            if (string.IsNullOrWhiteSpace(prefix))
            {
                errorBlock.Text = "Enter a prefix.";
                return;
            }

            // Values are clamped rather than rejected. A missing digit count becomes 1 and a
            // missing autosave interval becomes 5, then they are held to 1–12 and 1–60. The
            // currency falls back to EUR when none is selected. Each template list is trimmed,
            // cleared of blanks and de-duplicated.
            result = new SettingsDialogResult(
                prefix.Trim(), Math.Clamp((int)(digitsBox.Value ?? 1), 1, 12), pairSettings, accountCurrencyComboBox.SelectedItem?.ToString() ?? "EUR",
                NormalizeTemplateList(buyInTemplateBoxes.Select(box => box.Text ?? string.Empty)),
                NormalizeTemplateList(whileTemplateBoxes.Select(box => box.Text ?? string.Empty)),
                NormalizeTemplateList(exitTemplateBoxes.Select(box => box.Text ?? string.Empty)), recoveryDebtCheckBox.IsChecked ?? false, resetDebtPending, autosaveCheckBox.IsChecked ?? false, Math.Clamp((int)(autosaveIntervalBox.Value ?? 5), 1, 60), mt5Draft);
            dialog.Close();
        }

        /// <summary>
        /// This is an async void click handler. It only marks the reset as pending and locks the
        /// button; nothing in the document changes here, and the flag travels in the result built
        /// by Save.
        /// </summary>
        internal async void ResetDebt(object _, Avalonia.Interactivity.RoutedEventArgs __)
        {
            // The settings dialog is passed as owner so that the confirmation appears over it
            // rather than over the main window.
            if (!await _main.ShowConfirmationDialogAsync("Reset Recovery Debt?", "Recovery debt will be set to 0. All existing exits will be permanently excluded from debt calculations. Trades, account balance and P&L will be preserved.\n\nOnce saved, this reset cannot be undone. It will only take effect when you save settings.\n\nMark debt for reset?", "Reset Debt", dialog))
                return;
            resetDebtPending = true;
            resetDebtStatus.IsVisible = true;
            resetDebtButton.IsEnabled = false;
        }
    }

    /// <summary>
    /// Keeps a list of text boxes parallel to the visible rows, so each add or remove is applied to
    /// both.
    /// </summary>
    private sealed class TemplateListState
    {
        public Avalonia.Controls.StackPanel rowsPanel;

        public List<Avalonia.Controls.TextBox> textBoxes;

        public Avalonia.Controls.TextBox newTemplateBox;

        /// <summary>
        /// The remove handler captures this row and text box, so it deletes exactly this pair from
        /// both collections, whatever its position.
        /// </summary>
        internal void AddTemplateRow(string text)
        {
            var templateBox = new Avalonia.Controls.TextBox
            {
                Text = text,
                AcceptsReturn = true,
                MinHeight = 58,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap
            };
            var removeButton = new Avalonia.Controls.Button { Content = "Remove" };
            var row = new Avalonia.Controls.Grid
            {
                ColumnDefinitions = new Avalonia.Controls.ColumnDefinitions("*,Auto"),
                ColumnSpacing = 8,
                Children = { templateBox, removeButton }
            };
            Avalonia.Controls.Grid.SetColumn(removeButton, 1);
            removeButton.Click += (_, _) =>
            {
                rowsPanel.Children.Remove(row);
                textBoxes.Remove(templateBox);
            };
            textBoxes.Add(templateBox);
            rowsPanel.Children.Add(row);
        }

        internal void AddNewTemplateRow(object _, Avalonia.Interactivity.RoutedEventArgs __)
        {
            // The typed text is added as is, blank included, and the box is cleared for the next
            // template.
            AddTemplateRow(newTemplateBox.Text ?? string.Empty);
            newTemplateBox.Text = string.Empty;
        }
    }

    /// <summary>
    /// Drives an entry dialog's attachments panel over the attachments collection, with status and
    /// busy feedback.
    /// </summary>
    private sealed class EntryAttachmentsState
    {
        public Avalonia.Controls.TextBlock heading;

        public ObservableCollection<JournalAttachment> attachments;

        public Avalonia.Controls.StackPanel rows;

        public bool busy;

        public MainWindowViewModel _main;

        public Action<bool> setBusy;

        public Avalonia.Controls.Grid buttons;

        public Avalonia.Controls.TextBlock status;

        public Avalonia.Controls.Window dialog;

        /// <summary>
        /// Rebuilds every row from scratch and shows a placeholder when the list is empty; sizes
        /// show in KB to one decimal, so 1536 bytes becomes 1.5 KB.
        /// </summary>
        internal void RefreshAttachmentRows()
        {
            heading.Text = $"Attachments ({attachments.Count})";
            rows.Children.Clear();
            if (attachments.Count == 0)
            {
                rows.Children.Add(new Avalonia.Controls.TextBlock
                {
                    Text = "No attachments for this entry. Add files, paste an image or drop files here.",
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                    Opacity = 0.65
                });
            }
            foreach (var item in attachments)
            {
                rows.Children.Add(new Avalonia.Controls.StackPanel
                {
                    Spacing = 3,
                    Children =
                    {
                        new Avalonia.Controls.TextBlock { Text = item.FileName, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                        new Avalonia.Controls.TextBlock { Text = $"{item.Size / 1024.0:N1} KB", FontSize = 12, Opacity = 0.65 }
                    }
                });
            }
        }

        internal async Task ImportAttachmentsAsync(Func<Task<IEnumerable<JournalAttachment>>> import)
        {
            // Returns at once if this panel or any other is already importing.
            if (busy || _main.IsImportingAttachments)
                return;
            busy = true;
            _main.IsImportingAttachments = true;
            setBusy(true);
            buttons.IsEnabled = false;
            status.Text = string.Empty;
            try
            {
                // Items are added only after the import delegate has finished, so if it fails
                // partway, nothing from that batch is added and the message appears in the status
                // line.
                foreach (var item in await import())
                {
                    attachments.Add(item);
                }

                RefreshAttachmentRows();
            }
            catch (Exception ex)
            {
                status.Text = "Could not add attachments: " + ex.Message;
            }
            finally
            {
                // The finally block clears both flags and re-enables the buttons, whether the
                // import succeeded or failed.
                busy = false;
                _main.IsImportingAttachments = false;
                setBusy(false);
                buttons.IsEnabled = true;
            }
        }

        internal Task ImportSelectedFilesAsync(Func<Task<IEnumerable<Avalonia.Platform.Storage.IStorageFile>>> selectFiles)
        {
            // Selection and reading both run inside the delegate, so the picker or drop is
            // processed only after the busy guard has passed.
            return ImportAttachmentsAsync(async () =>
            {
                var files = await selectFiles();
                var imported = new List<JournalAttachment>();
                foreach (var file in files)
                {
                    // Files are imported one at a time, and each stream is disposed after its own
                    // import.
                    await using var input = await file.OpenReadAsync();
                    imported.Add(await _main._fileService.ImportAsync(input, file.Name));
                }

                return imported;
            });
        }

        internal async void PasteImage(object _, Avalonia.Interactivity.RoutedEventArgs __)
        {
            // A missing clipboard or a clipboard with no image throws inside the delegate, and
            // ImportAttachmentsAsync turns that into a status message.
            await ImportAttachmentsAsync(async () =>
            {
                var clipboard = dialog.Clipboard ?? throw new InvalidOperationException("The clipboard is not available.");
                var image = await clipboard.TryGetBitmapAsync();
                if (image == null)
                {
                    throw new InvalidOperationException("The clipboard does not contain an image.");
                }

                using (image)
                {
                    using var stream = new MemoryStream();
                    // The bitmap is encoded into memory and rewound so that ImportAsync reads from
                    // the start; the file name carries the local time to the second.
                    image.Save(stream);
                    stream.Position = 0;
                    var attachment = await _main._fileService.ImportAsync(
                        stream, $"Screenshot-{DateTime.Now:yyyyMMdd-HHmmss}.png");
                    return (IEnumerable<JournalAttachment>)new[] { attachment };
                }
            });
        }

        internal async void AddFilesFromDialog(object _, Avalonia.Interactivity.RoutedEventArgs __)
        {
            await ImportSelectedFilesAsync(async () =>
                await dialog.StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
                {
                    Title = "Add Entry Attachments",
                    AllowMultiple = true
                }));
        }

        internal void DragAttachmentFiles(object _, Avalonia.Input.DragEventArgs e)
        {
            e.Handled = true;
            // The copy effect is offered only when no import is running and the dragged data holds
            // files, which gives feedback before the drop.
            e.DragEffects = !busy && !_main.IsImportingAttachments && e.DataTransfer.Contains(Avalonia.Input.DataFormat.File)
                ? Avalonia.Input.DragDropEffects.Copy : Avalonia.Input.DragDropEffects.None;
        }

        internal async void DropAttachmentFiles(object _, Avalonia.Input.DragEventArgs e)
        {
            e.Handled = true;
            // The IStorageFile filter drops folders; if no files remain, the method returns
            // without touching the busy state.
            var files = e.DataTransfer.TryGetFiles()?.OfType<Avalonia.Platform.Storage.IStorageFile>().ToArray()
                ?? Array.Empty<Avalonia.Platform.Storage.IStorageFile>();
            if (files.Length == 0)
                return;
            await ImportSelectedFilesAsync(() => Task.FromResult(
                (IEnumerable<Avalonia.Platform.Storage.IStorageFile>)files));
        }

        internal void PreventClosingWhileImporting(object _, Avalonia.Controls.WindowClosingEventArgs e)
        {
            // Closing is cancelled only while this panel's own import runs, and the status line
            // tells the user why.
            if (!busy)
                return;
            e.Cancel = true;
            status.Text = "Please wait for the attachments to finish importing.";
        }
    }
}
