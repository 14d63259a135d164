/*
 * Opens the main window as the app does and checks that it starts on the journal picker with the
 * view model's open and create commands bound to its two buttons.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;

namespace TradeJournal.Tests;

public class StartViewTests
{
    [AvaloniaFact]
    public void MainWindowOpensOnTheStartViewWithItsCommands()
    {
        var (window, vm) = Ui.Start();

        var title = Ui.All<TextBlock>(window).Single(t => t.Text == "Select a Journal");
        Assert.True(title.IsEffectivelyVisible);
        // Assert.Same checks that each button is bound to the view model's own command instance,
        // not just to a command with the same caption.
        Assert.Same(vm.OpenJournalCommand, Ui.Button(window, "Open Journal").Command);
        Assert.Same(vm.CreateJournalCommand, Ui.Button(window, "Create New Journal").Command);
        Assert.Equal("Trade Journal", window.Title);
    }
}
