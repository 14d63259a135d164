/*
 * Lists and manages file attachments for either a journal day or a trade, where a trade view shows
 * the whole trade plus each of its entries, or just one entry. It builds one bordered section per
 * attachment target. Each section has add, paste and drag-drop inputs, and a row per attachment
 * with a thumbnail, an Open button and a Remove button. Every user action goes through RunAsync,
 * which sets the busy flag, disables the sections and awaits the owner's call. On success it
 * rebuilds every section from the model. Thumbnails decoded during a build are kept and disposed
 * on each rebuild and when the window closes.
 */
using System.Diagnostics;
using System.IO.Compression;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using TradeJournal.Models;
using TradeJournal.ViewModels;

namespace TradeJournal.Views
{
    public sealed class AttachmentsWindow : Avalonia.Controls.Window
    {
        /// <summary>
        /// View model that performs the actual storage work and supplies attachment paths, trade
        /// numbers and status text.
        /// </summary>
        private readonly MainWindowViewModel owner;
        /// <summary>
        /// Null when the window was opened for a day; the code reads the trade's own data only on
        /// paths where day is null.
        /// </summary>
        private readonly Trade trade;
        /// <summary>
        /// When set, only this entry's section is shown, without the whole-trade section.
        /// </summary>
        private readonly TradeEntry? onlyEntry;
        /// <summary>
        /// When set, the window shows only the day's attachments, and this takes precedence over
        /// trade and entry everywhere.
        /// </summary>
        private readonly JournalDay? day;
        private readonly StackPanel sections = new() { Spacing = 16 };
        private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap };
        /// <summary>
        /// Decoded thumbnail bitmaps owned by this window; they must outlive the Image controls
        /// that show them.
        /// </summary>
        private readonly List<Avalonia.Media.Imaging.Bitmap> thumbnails = [];
        /// <summary>
        /// True while a RunAsync action is in flight; it blocks other actions, closing the window
        /// and drag acceptance.
        /// </summary>
        private bool busy;

        /// <summary>
        /// Trade mode: a null onlyEntry shows the trade-level section followed by a section for
        /// every entry.
        /// </summary>
        public AttachmentsWindow(
            MainWindowViewModel owner,
            Trade trade,
            TradeEntry? onlyEntry)
            : this(owner, trade, onlyEntry, null) { }

        public AttachmentsWindow(MainWindowViewModel owner, JournalDay day)
            : this(owner, null, null, day) { }

        /// <summary>
        /// Shared constructor that lays out the fixed shell; the attachment sections themselves are
        /// filled in by Rebuild.
        /// </summary>
        private AttachmentsWindow(
            MainWindowViewModel owner,
            Trade? trade,
            TradeEntry? onlyEntry,
            JournalDay? day)
        {
            this.owner = owner;
            this.trade = trade!;
            this.onlyEntry = onlyEntry;
            this.day = day;

            // The right side of ?? is evaluated only when day is null, which is the trade
            // constructor's case.
            Title = "Attachments · " + (day?.Date.ToString("yyyy-MM-dd")
                ?? owner.FormatTradeNumber(trade!.SequenceNumber));
            Width = 680;
            Height = 640;
            MinWidth = 500;
            MinHeight = 360;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = Avalonia.Media.Brush.Parse("#1E1E1E");

            var close = new Button
            {
                Content = "Close",
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            close.Click += (_, _) => Close();

            var scroll = new ScrollViewer { Content = sections };
            // The scrolling sections take all remaining height, while the status line and Close
            // button size to their content.
            var root = new Grid
            {
                RowDefinitions = new RowDefinitions("*,Auto,Auto"),
                Margin = new Thickness(18),
                RowSpacing = 12,
            };
            Grid.SetRow(status, 1);
            Grid.SetRow(close, 2);
            root.Children.Add(scroll);
            root.Children.Add(status);
            root.Children.Add(close);
            Content = root;

            // Refuses to close mid-operation, so an awaited owner call never finishes against a
            // closed window.
            Closing += (_, e) =>
            {
                if (busy)
                {
                    e.Cancel = true;
                    status.Text = "Please wait for the attachment operation to finish.";
                }
            };
            Closed += (_, _) => DisposeThumbnails();
            Rebuild();
        }

        private void DisposeThumbnails()
        {
            foreach (var item in thumbnails) item.Dispose();
            thumbnails.Clear();
        }

        /// <summary>
        /// Recreates every section from the current model, and is called after each successful
        /// operation so the rows match the stored data.
        /// </summary>
        private void Rebuild()
        {
            sections.Children.Clear();
            // Old Image controls are removed first, then their bitmaps are disposed, so no visible
            // image keeps a disposed source.
            DisposeThumbnails();
            if (day is not null)
            {
                AddSection(null);
                return;
            }
            if (onlyEntry is not null)
            {
                AddSection(onlyEntry);
                return;
            }

            AddSection(null);
            // Entries are ordered by the numeric order of Kind, then by timestamp, so entries of
            // the same kind appear oldest first.
            foreach (var entry in trade.Entries.OrderBy(e => e.Kind)
                .ThenBy(e => e.Timestamp))
                AddSection(entry);
        }

        /// <summary>
        /// A BuyIn entry is labelled "Buy-In · " followed by its timestamp; every other kind uses
        /// its enum name.
        /// </summary>
        private static string EntryLabel(TradeEntry entry) =>
            $"{(entry.Kind == TradeEntryKind.BuyIn ? "Buy-In" : entry.Kind.ToString())} · {entry.Timestamp:yyyy-MM-dd HH:mm:ss}";

        /// <summary>
        /// A null entry means the trade-level target, unless day is set, in which case the section
        /// belongs to the day.
        /// </summary>
        private void AddSection(TradeEntry? entry)
        {
            var title = day is not null ? "Daily Attachments · " + day.Date.ToString("yyyy-MM-dd")
                : entry is null ? "Entire Trade" : EntryLabel(entry);
            var panel = new StackPanel { Spacing = 10 };
            panel.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 17,
                FontWeight = FontWeight.SemiBold,
            });

            var add = new Button { Content = "Add Files" };
            var paste = new Button { Content = "Paste Screenshot" };
            add.Click += async (_, _) => await RunAsync(async () =>
            {
                // Cancelling the picker yields no files and no owner call, but RunAsync still
                // rebuilds the view afterwards.
                var files = await TopLevel.GetTopLevel(this)!.StorageProvider
                    .OpenFilePickerAsync(new()
                    {
                        Title = "Add Attachments · " + title,
                        AllowMultiple = true,
                    });
                if (files.Count > 0)
                    await owner.AddAttachmentsAsync(trade, entry, files, day);
            });
            paste.Click += async (_, _) => await RunAsync(async () =>
            {
                // Both failures throw, and RunAsync shows the exception message in the status
                // line.
                var clipboard = TopLevel.GetTopLevel(this)?.Clipboard
                    ?? throw new InvalidOperationException(
                        "The clipboard is not available.");
                using var image = await clipboard.TryGetBitmapAsync()
                    ?? throw new InvalidOperationException(
                        "The clipboard does not contain an image.");
                using var stream = new MemoryStream();
                // The clipboard bitmap is re-encoded into memory, and the position is rewound so
                // the owner reads the image from its start.
                image.Save(stream);
                stream.Position = 0;
                await owner.AddClipboardImageAsync(
                    trade,
                    entry,
                    stream,
                    day);
            });
            panel.Children.Add(new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children = { add, paste },
            });

            // Picks the day's list, else the entry's list, else the trade's list, matching the
            // section's target.
            var attachments = day?.Attachments ?? entry?.Attachments ?? trade.Attachments;
            if (attachments.Count == 0)
                panel.Children.Add(new TextBlock
                {
                    Text = "No attachments. Drop files here or use Add Files.",
                    Opacity = 0.65,
                    TextWrapping = TextWrapping.Wrap,
                });
            // Iterates over a snapshot, so the loop does not enumerate the live collection
            // directly.
            foreach (var attachment in attachments.ToArray())
                panel.Children.Add(CreateAttachmentRow(entry, attachment));

            var border = new Border
            {
                Child = panel,
                Background = Brushes.Transparent,
                Padding = new Thickness(14),
                BorderThickness = new Thickness(1),
                BorderBrush = Avalonia.Media.Brush.Parse("#444444"),
                CornerRadius = new CornerRadius(6),
            };
            DragDrop.SetAllowDrop(border, true);
            border.AddHandler(DragDrop.DragOverEvent, (_, e) =>
            {
                e.Handled = true;
                // Copy is offered only when no operation is running and the drag carries files,
                // and the border turns blue only in that case.
                e.DragEffects = !busy && e.DataTransfer.Contains(DataFormat.File)
                    ? DragDropEffects.Copy : DragDropEffects.None;
                border.BorderBrush = e.DragEffects == DragDropEffects.Copy
                    ? Brushes.DeepSkyBlue
                    : Avalonia.Media.Brush.Parse("#444444");
            });
            border.AddHandler(DragDrop.DragLeaveEvent, (_, _) =>
                border.BorderBrush = Avalonia.Media.Brush.Parse("#444444"));
            border.AddHandler(DragDrop.DropEvent, async (_, e) =>
            {
                e.Handled = true;
                border.BorderBrush = Avalonia.Media.Brush.Parse("#444444");
                // Dropped items that are not files, such as folders, are filtered out, and a drop
                // with no files does nothing.
                var files = e.DataTransfer.TryGetFiles()?.OfType<Avalonia.Platform.Storage.IStorageFile>().ToArray()
                    ?? [];
                if (files.Length > 0)
                    await RunAsync(() => owner.AddAttachmentsAsync(trade, entry, files, day));
            });
            sections.Children.Add(border);
        }

        /// <summary>
        /// Builds one row whose columns hold a thumbnail, the name and size text, an Open button
        /// and a Remove button.
        /// </summary>
        private Avalonia.Controls.Control CreateAttachmentRow(
            TradeEntry? entry,
            JournalAttachment attachment)
        {
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("84,*,Auto,Auto"),
                ColumnSpacing = 10,
            };
            var path = owner.AttachmentPath(attachment);
            // Lower-casing lets names like "SHOT.PNG" match the image extension list.
            var extension = System.IO.Path.GetExtension(attachment.FileName).ToLowerInvariant();
            var isImage = new[] { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".webp" }
                .Contains(extension);

            if (isImage)
            {
                // If reading or decoding fails, the file is treated as a non-image: it gets no
                // thumbnail, and Open falls back to the shell path.
                try
                {
                    using var stream = File.OpenRead(path);
                    // Decodes at 160 pixels wide rather than full size, then shows the result
                    // inside a 76 by 60 box.
                    var bitmap = Avalonia.Media.Imaging.Bitmap.DecodeToWidth(stream, 160, BitmapInterpolationMode.HighQuality);
                    thumbnails.Add(bitmap);
                    var button = new Button
                    {
                        Content = new Image
                        {
                            Source = bitmap,
                            Width = 76,
                            Height = 60,
                            Stretch = Stretch.Uniform,
                        },
                        Padding = new Thickness(2),
                    };
                    button.Click += async (_, _) => await RunAsync(() => OpenImageAsync(attachment));
                    row.Children.Add(button);
                }
                catch { isImage = false; }
            }

            var info = new TextBlock
            {
                Text = $"{attachment.FileName}\n" +
                    $"{(string.IsNullOrEmpty(extension) ? "File" : extension.TrimStart('.').ToUpperInvariant())} · {attachment.Size / 1024.0:N1} KB",
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(info, 1);
            row.Children.Add(info);

            var open = new Button
            {
                Content = "Open",
                VerticalAlignment = VerticalAlignment.Center,
            };
            open.Click += async (_, _) => await RunAsync(async () =>
            {

                // The lambda captures isImage after the catch may have cleared it, so a failed
                // decode opens the file with the shell instead.
                if (isImage)
                {
                    await OpenImageAsync(attachment);
                    return;
                }

                // The stored file is copied to open/<attachment id in 32-digit hex>/ next to it,
                // so the shell sees the attachment's own file name.
                var directory = System.IO.Path.GetDirectoryName(path)!;
                var openDirectory = System.IO.Path.Combine(
                    directory,
                    "open",
                    attachment.Id.ToString("N"));
                Directory.CreateDirectory(openDirectory);
                var openName = System.IO.Path.GetFileName(attachment.FileName);
                // Characters that are invalid in file names on this platform become '_' (on
                // Windows "a:b.txt" becomes "a_b.txt"), and empty, "." or ".." names become
                // "attachment".
                foreach (var invalid in System.IO.Path.GetInvalidFileNameChars())
                    openName = openName.Replace(invalid, '_');
                if (string.IsNullOrWhiteSpace(openName)
                    || openName == "."
                    || openName == "..")
                    openName = "attachment";
                var openPath = System.IO.Path.Combine(openDirectory, openName);
                // Overwriting refreshes the copy on each Open, and the system's default handler
                // for the file type then opens it.
                File.Copy(path, openPath, overwrite: true);
                Process.Start(new ProcessStartInfo(openPath) { UseShellExecute = true });
            });
            var remove = new Button
            {
                Content = "Remove",
                VerticalAlignment = VerticalAlignment.Center,
            };
            remove.Click += async (_, _) => await RunAsync(async () =>
            {
                // The owner call runs only when the user confirms; declining still counts as a
                // completed action and triggers a rebuild.
                if (await ConfirmRemoveAsync(attachment.FileName))
                    await owner.RemoveAttachmentAsync(trade, entry, attachment, day);
            });
            Grid.SetColumn(open, 2);
            Grid.SetColumn(remove, 3);
            row.Children.Add(open);
            row.Children.Add(remove);
            return row;
        }

        /// <summary>
        /// Loads the full-resolution image; the using keeps the bitmap alive until the modal viewer
        /// closes, because ShowDialog is awaited.
        /// </summary>
        private async Task OpenImageAsync(JournalAttachment attachment)
        {
            using var bitmap = new Avalonia.Media.Imaging.Bitmap(owner.AttachmentPath(attachment));
            var viewer = new Avalonia.Controls.Window
            {
                Title = attachment.FileName,
                Width = 1000,
                Height = 750,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Content = new Image
                {
                    Source = bitmap,
                    Stretch = Stretch.Uniform,
                    Margin = new Thickness(12),
                },
            };
            await viewer.ShowDialog(this);
        }

        /// <summary>
        /// Returns true only for the Remove button. Cancel, Escape through IsCancel, and closing
        /// the window without a result all give false.
        /// </summary>
        private async Task<bool> ConfirmRemoveAsync(string name)
        {
            var dialog = new Avalonia.Controls.Window
            {
                Title = "Remove Attachment?",
                Width = 460,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            };
            var cancel = new Button { Content = "Cancel", IsCancel = true };
            var confirm = new Button { Content = "Remove" };
            cancel.Click += (_, _) => dialog.Close(false);
            confirm.Click += (_, _) => dialog.Close(true);
            dialog.Content = new StackPanel
            {
                Margin = new Thickness(20),
                Spacing = 16,
                Children =
                {
                    new TextBlock
                    {
                        Text = $"Remove {name} from this journal? The original file will not be deleted.",
                        TextWrapping = TextWrapping.Wrap,
                    },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Spacing = 8,
                        Children = { cancel, confirm },
                    },
                },
            };
            return await dialog.ShowDialog<bool>(this);
        }

        /// <summary>
        /// Runs one action at a time: a call made while busy is ignored, not queued.
        /// </summary>
        private async Task RunAsync(Func<Task> action)
        {
            if (busy) return;
            busy = true;
            sections.IsEnabled = false;
            status.Text = "Working...";
            try
            {
                // Rebuild happens only after success. On failure, the exception message replaces
                // the status text and the existing rows stay as they were.
                await action();
                status.Text = owner.FileStatusText;
                Rebuild();
            }
            catch (Exception exception)
            {
                status.Text = exception.Message;
            }
            finally
            {
                // Always runs, so a failed action still re-enables the sections and allows the
                // window to close.
                busy = false;
                sections.IsEnabled = true;
            }
        }
    }
}
