/*
 * Test host setup and UI helpers that every test uses. TestApp builds the program's App on the
 * headless platform with a desktop lifetime. IsolateHome points per-user paths at a throwaway home
 * before any test runs. Ui starts the main window the way App does, then finds and clicks controls
 * by their captions and placeholders. Ui.Until lets a test start a command that waits on a dialog,
 * fill in that dialog, and only then await the command. It also writes journals to temp files and
 * builds trades for the tests to open.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using TradeJournal;
using TradeJournal.Models;
using TradeJournal.ViewModels;
using TradeJournal.Views;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(TradeJournal.Tests.TestApp))]
// The tests share the application's one lifetime and main window, which the view model finds its
// dialogs' owner through, so they run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TradeJournal.Tests;

public static class TestApp
{
    /// <summary>The program's App under a desktop lifetime, as Program starts it, on the headless platform.</summary>
    public static AppBuilder BuildAvaloniaApp()
    {
        var builder = AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
        // Ui.Start casts the application's lifetime to ClassicDesktopStyleApplicationLifetime, so
        // the builder's non-public lifetime field is set before the app is set up; without it that
        // cast fails.
        typeof(AppBuilder).GetField("_lifetime", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .SetValue(builder, new ClassicDesktopStyleApplicationLifetime());
        return builder;
    }

    /// <summary>Per-user folders (config, sessions, documents) go to a fresh home for the test run.</summary>
    [ModuleInitializer]
    internal static void IsolateHome()
    {
        // A GUID in "N" format gives each test run its own home, so config, recent-journal and
        // session files never carry over between runs.
        var home = Path.Combine(Path.GetTempPath(), "tj-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(home, ".local", "share"));
        Directory.CreateDirectory(Path.Combine(home, "Documents", "Velvitro", "TradeJournal"));
        // Clearing the XDG variables makes per-user data and config paths resolve under the new
        // HOME instead of the user's own folders.
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
    }
}

/// <summary>Starts the program's main window as App does and drives its dialogs.</summary>
public static class Ui
{
    public static (MainWindow Window, MainWindowViewModel Vm) Start()
    {
        // Reuses the one application lifetime for every test; setting MainWindow replaces the
        // previous test's window as the owner the view model uses for dialogs.
        var lifetime = (ClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!;
        var vm = new MainWindowViewModel();
        var window = new MainWindow { DataContext = vm };
        lifetime.MainWindow = window;
        window.Show();
        // Runs queued UI work so bindings and layout have settled before the test looks at the
        // window.
        Dispatcher.UIThread.RunJobs();
        return (window, vm);
    }

    public static async Task<T> Until<T>(Func<T?> probe, string what) where T : class
    {
        // Polls up to 1000 times with a 10 ms delay, about ten seconds in all. Each round first
        // runs pending UI jobs, so a dialog opened by a running command gets the chance to appear.
        // The first non-null probe result is returned.
        for (var attempt = 0; attempt < 1000; attempt++)
        {
            Dispatcher.UIThread.RunJobs();
            if (probe() is { } value) return value;
            await Task.Delay(10);
        }
        throw new TimeoutException("Timed out waiting for " + what);
    }

    /// <summary>
    /// Maps true to a non-null empty string and false to null, so the generic loop stops on the
    /// first true; the returned value itself is discarded.
    /// </summary>
    public static async Task Until(Func<bool> probe, string what) => await Until(() => probe() ? "" : null, what);

    /// <summary>The newest window owned by owner whose title is title.</summary>
    public static Task<Window> Dialog(Window owner, string title)
        => Until(() => owner.OwnedWindows.LastOrDefault(w => w.Title == title), "dialog " + title);

    /// <summary>
    /// Searches logical descendants only, so the tests pass the dialog window itself as root to
    /// reach a dialog's controls.
    /// </summary>
    public static IEnumerable<T> All<T>(ILogical root) => root.GetLogicalDescendants().OfType<T>();

    /// <summary>
    /// When several buttons share a caption, the last one in logical order wins. Buttons whose
    /// content is not a string never match, and Last throws when nothing does.
    /// </summary>
    public static Button Button(ILogical root, string content) => All<Button>(root).Last(b => b.Content as string == content);

    public static TextBox Box(ILogical root, string placeholder) => All<TextBox>(root).First(b => b.PlaceholderText == placeholder);

    /// <summary>
    /// Raises the routed Click event straight on the button, without any pointer input or hit
    /// testing.
    /// </summary>
    public static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));

    /// <summary>
    /// Matches on a substring, and a TextBlock with null text counts as no match.
    /// </summary>
    public static bool Shows(ILogical root, string text) => All<TextBlock>(root).Any(t => t.Text?.Contains(text) == true);

    /// <summary>Writes a journal as legacy JSON and opens it as the recent journal.</summary>
    public static async Task<string> OpenAsync(MainWindowViewModel vm, TradeJournalDocument document)
    {
        // Each call writes into a fresh temp folder, so a test can open several journals without
        // them overwriting one another.
        var path = Path.Combine(TempFolder(), "journal.json");
        await File.WriteAllBytesAsync(path, JsonSerializer.SerializeToUtf8Bytes(document));
        vm.RecentJournalPath = path;
        await vm.OpenRecentJournalCommand.ExecuteAsync(null);
        // The view model adopts the path only when opening succeeds, so this assert is the check
        // that the journal loaded.
        Assert.Equal(path, vm.JournalPath);
        return path;
    }

    public static string TempFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "tj-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static Trade Trade(int number, string symbol, DateTime buyIn, params (DateTime At, decimal Balance, bool Recover, bool Partial)[] exits)
    {
        // The buy-in is always Entries[0] and the exits follow in the order given, so a trade's
        // first exit is Entries[1].
        var trade = new Trade { SequenceNumber = number, Symbol = symbol };
        trade.Entries.Add(new TradeEntry { Kind = TradeEntryKind.BuyIn, Timestamp = buyIn });
        foreach (var exit in exits)
            trade.Entries.Add(new TradeEntry { Kind = TradeEntryKind.Exit, Timestamp = exit.At, AccountBalance = exit.Balance, RecoverDrawdown = exit.Recover, PartialRecovery = exit.Partial });
        return trade;
    }
}
