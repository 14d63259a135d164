/*
 * Code-behind for the main window: it lets the user drop files onto an entry row, trade card or
 * calendar day to attach them through the view model, and it gates window closing on an
 * asynchronous check. During a drag, the border that will receive the files is highlighted with a
 * style class and remembered in dropTarget so the highlight can be removed later. On close, the
 * first attempt is cancelled and later repeated once the view model agrees.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using TradeJournal.ViewModels;

namespace TradeJournal.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Set only after PrepareToCloseAsync returns true, so the repeated Close() passes through
    /// without a second check.
    /// </summary>
    private bool closingConfirmed;
    /// <summary>
    /// Stops further close attempts from starting another check while one is still being awaited.
    /// </summary>
    private bool checkingClose;
    private Border? dropTarget;
    private readonly Button mt5Info;
    private readonly Flyout mt5Flyout;

    public MainWindow()
    {
        InitializeComponent();
        mt5Info = this.FindControl<Button>("Mt5InfoButton")!;
        mt5Flyout = new Flyout();
        mt5Info.PointerEntered += Mt5Info_PointerEntered;
        mt5Info.Click += Mt5Info_Click;
        AddHandler(DragDrop.DragOverEvent, (_, e) =>
        {
            // The highlight is cleared on every DragOver so that only the border currently under
            // the pointer stays marked.
            ClearDropTarget();
            var target = FindDropTarget(e.Source as Visual);
            var canImport = target is not null && e.DataTransfer.Contains(DataFormat.File) &&
                            DataContext is MainWindowViewModel { IsImportingAttachments: false };
            e.DragEffects = canImport ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
            if (canImport)
            {
                dropTarget = target;
                target!.Classes.Add("attachment-drop-target");
            }
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler<DragEventArgs>(DragDrop.DragLeaveEvent, (_, _) => ClearDropTarget(), RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DropEvent, async (_, e) =>
        {
            var target = FindDropTarget(e.Source as Visual);
            ClearDropTarget();
            e.Handled = true;
            // Anything that is not a storage file is ignored, and a null result becomes an empty
            // array so the length check returns early.
            var files = e.DataTransfer.TryGetFiles()?.OfType<IStorageFile>().ToArray() ?? [];
            if (files.Length == 0 || DataContext is not MainWindowViewModel vm) return;
            try
            {
                // An entry row attaches to its trade and entry, a trade card to the trade alone,
                // and a calendar day to that date's day record, which is created if needed.
                if (target?.DataContext is TradeEntryViewModel entry)
                    await vm.AddAttachmentsAsync(entry.Trade.Trade, entry.Entry, files);
                else if (target?.DataContext is TradeViewModel trade)
                    await vm.AddAttachmentsAsync(trade.Trade, null, files);
                else if (target?.DataContext is CalendarDayViewModel day)
                    await vm.AddAttachmentsAsync(null, null, files, vm.GetOrCreateDay(day.Date));
            }
            catch (Exception ex)
            {
                // Failures become a status message instead of leaving the async handler.
                vm.StatusMessage = $"Could not add attachments: {ex.Message}";
            }
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        Closing += async (_, e) =>
        {
            if (closingConfirmed) return;
            // The close is cancelled because the check is asynchronous; Close() is called again
            // once it succeeds.
            e.Cancel = true;
            if (checkingClose) return;
            checkingClose = true;
            // The window is disabled while the check runs and re-enabled even if the check throws.
            IsEnabled = false;
            try
            {
                if (DataContext is MainWindowViewModel vm && await vm.PrepareToCloseAsync())
                {
                    closingConfirmed = true;
                    Close();
                }
            }
            finally
            {
                checkingClose = false;
                IsEnabled = true;
            }
        };

        Opened += async (_, _) =>
        {
            if (DataContext is MainWindowViewModel vm)
                await vm.InitializeAsync();
        };
    }

    /// <summary>
    /// Searches from the source up through its ancestors and returns the nearest matching border,
    /// so a match closer to the pointer wins over an outer one.
    /// </summary>
    internal static Border? FindDropTarget(Visual? source) => source?.GetSelfAndVisualAncestors()
        .OfType<Border>()
        .FirstOrDefault(b => b.Classes.Contains("entry-row") && b.DataContext is TradeEntryViewModel ||
                             b.Classes.Contains("trade-card") && b.DataContext is TradeViewModel ||
                             b.Classes.Contains("calendar-day") && b.DataContext is CalendarDayViewModel);

    private void ClearDropTarget()
    {
        dropTarget?.Classes.Remove("attachment-drop-target");
        dropTarget = null;
    }
}
