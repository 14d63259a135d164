/*
 * Checks the custom title bar on its own in a plain window. Clicking Minimize, Maximize, Close and
 * Theme raises exactly the three window events in that order, with Theme raising none. A real
 * pointer press on the update button is marked handled before it bubbles up to the window, and all
 * nine named buttons exist in the control.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia;
using TradeJournal.Views;

namespace TradeJournal.Tests;

public class TitleBarTests
{
    [AvaloniaFact]
    public void WindowButtonsRaiseTheirEventsOnceAndPressesOnButtonsAreHandled()
    {
        var bar = new TitleBarControl();
        var window = new Window { Content = bar, Width = 900, Height = 200 };
        window.Show();
        var raised = new List<string>();
        bar.MinimizeClick += (_, _) => raised.Add("Minimize");
        bar.MaximizeClick += (_, _) => raised.Add("Maximize");
        bar.CloseClick += (_, _) => raised.Add("Close");

        // ThemeButton is clicked too, so the exact-list assert below also proves it raises none of
        // the window events.
        foreach (var name in new[] { "MinimizeButton", "MaximizeButton", "CloseButton", "ThemeButton" })
            bar.FindControl<Button>(name)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Equal(["Minimize", "Maximize", "Close"], raised);

        bool? handled = null;
        // handledEventsToo lets the window see the bubbling press even after a handler marked it,
        // and it records that Handled flag.
        window.AddHandler(InputElement.PointerPressedEvent, (_, e) => handled = e.Handled, RoutingStrategies.Bubble, handledEventsToo: true);
        var update = bar.FindControl<Button>("UpdateButton")!;
        // Converts the update button's centre into window coordinates, because the headless
        // MouseDown and MouseUp take window positions.
        var point = update.TranslatePoint(new Avalonia.Point(update.Bounds.Width / 2, update.Bounds.Height / 2), window)!.Value;
        window.MouseDown(point, MouseButton.Left);
        window.MouseUp(point, MouseButton.Left);
        Assert.True(handled);
        Assert.Equal(9, new[] { "UpdateButton", "BugReportButton", "OpenMt5Button", "ClearMt5Button", "ThemeButton", "FeedbackButton", "MinimizeButton", "MaximizeButton", "CloseButton" }
            .Count(name => bar.FindControl<Button>(name) is not null));
    }
}
