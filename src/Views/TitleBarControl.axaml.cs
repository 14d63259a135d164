/*
 * A title bar that turns clicks on its minimize, maximize and close buttons into bubbling routed
 * events, which a host window subscribes to through ordinary events. The constructor hooks each
 * named button once; its Click handler picks one of the three events by the button's Name, and
 * other buttons only have their pointer presses marked handled.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace TradeJournal.Views;

public partial class TitleBarControl : UserControl
{
    // routed events connecting the host window and the child buttons
    public static readonly RoutedEvent<RoutedEventArgs> MinimizeClickEvent =
        RoutedEvent.Register<TitleBarControl, RoutedEventArgs>(
            nameof(MinimizeClick), RoutingStrategies.Bubble);

    public static readonly RoutedEvent<RoutedEventArgs> MaximizeClickEvent =
        RoutedEvent.Register<TitleBarControl, RoutedEventArgs>(
            nameof(MaximizeClick), RoutingStrategies.Bubble);

    public static readonly RoutedEvent<RoutedEventArgs> CloseClickEvent =
        RoutedEvent.Register<TitleBarControl, RoutedEventArgs>(
            nameof(CloseClick), RoutingStrategies.Bubble);

    // ikut oleh host window
    public event EventHandler<RoutedEventArgs>? MinimizeClick
    {
        // Subscribing goes through the routed event system, so handlers run when the event is
        // raised on this control.
        add => AddHandler(MinimizeClickEvent, value);
        remove => RemoveHandler(MinimizeClickEvent, value);
    }

    public event EventHandler<RoutedEventArgs>? MaximizeClick
    {
        add => AddHandler(MaximizeClickEvent, value);
        remove => RemoveHandler(MaximizeClickEvent, value);
    }

    public event EventHandler<RoutedEventArgs>? CloseClick
    {
        add => AddHandler(CloseClickEvent, value);
        remove => RemoveHandler(CloseClickEvent, value);
    }

    public TitleBarControl()
    {
        // Must run first, since it assigns the named button fields that HookButton reads.
        InitializeComponent();

        // jangan biarin klik button dema drag window
        HookButton(UpdateButton);
        HookButton(BugReportButton);
        HookButton(OpenMt5Button);
        HookButton(ClearMt5Button);
        HookButton(ThemeButton);
        HookButton(FeedbackButton);
        HookButton(MinimizeButton);
        HookButton(MaximizeButton);
        HookButton(CloseButton);
    }

    private void HookButton(Button? btn)
    {
        // A button missing from the markup is skipped rather than throwing.
        if (btn == null) return;

        btn.PointerPressed += (_, e) => e.Handled = true;

        btn.Click += (_, e) =>
        {
            // Names must match the markup exactly; renaming a button silently drops its event.
            switch (btn.Name) // checkin name button buat tau mana yang dipencet
            {
                case "MinimizeButton": RaiseEvent(new RoutedEventArgs(MinimizeClickEvent)); break;
                case "MaximizeButton": RaiseEvent(new RoutedEventArgs(MaximizeClickEvent)); break;
                case "CloseButton":    RaiseEvent(new RoutedEventArgs(CloseClickEvent));    break;
            }
        };
    }
}
