/*
 * Holds the main view model's shared fields, its property-change forwarding, and the style and
 * layout helpers used by the settings dialog. SettingsHint, SettingsCard and SettingsPage build
 * nested cards and titled pages, and StyleSettings adds the navigation button styles. When
 * JournalPath, RecentJournalPath or SelectedTabIndex change, the partial change hooks raise
 * notifications for the computed properties and refresh the commands' enabled state.
 * CreateDescriptionTemplatesPanel builds an editable list of template rows and records their text
 * boxes in a list the caller owns.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using TradeJournal.Models;
using TradeJournal.Services;

namespace TradeJournal.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    private static TextBlock SettingsHint(string text) => new()
    {
        Text = text,
        TextWrapping = TextWrapping.Wrap,
        FontSize = 12,
        Foreground = Brush.Parse("#A0A0A0"),
        LineHeight = 18
    };

    /// <summary>
    /// The card is a title plus a hint line, followed by the given controls in argument order.
    /// </summary>
    private static Border SettingsCard(string title, string hint, params Control[] controls)
    {
        var panel = new StackPanel { Spacing = 14 };
        panel.Children.Add(new StackPanel
        {
            Spacing = 4,
            Children = { new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeight.SemiBold }, SettingsHint(hint) }
        });
        foreach (var control in controls) panel.Children.Add(control);
        return new Border
        {
            Background = Brush.Parse("#252526"),
            BorderBrush = Brush.Parse("#3C3C3C"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(20),
            Child = panel
        };
    }

    /// <summary>
    /// The header goes in the Auto-height first row and the body fills the star-sized second row.
    /// </summary>
    private static Control SettingsPage(string title, string subtitle, Control body)
    {
        var grid = new Grid { RowDefinitions = new RowDefinitions("Auto,*"), RowSpacing = 22 };
        grid.Children.Add(new StackPanel
        {
            Spacing = 6,
            Children = { new TextBlock { Text = title, FontSize = 26, FontWeight = FontWeight.SemiBold }, SettingsHint(subtitle) }
        });
        grid.Children.Add(SettingsPageBody(body));
        return grid;
    }

    /// <summary>
    /// Sets the Grid row attached property on the body itself, which is what places it in row 1 of
    /// the page grid.
    /// </summary>
    private static Control SettingsPageBody(Control body)
    {
        Grid.SetRow(body, 1);
        return body;
    }

    /// <summary>
    /// The selected style combines both classes, so it applies only to navigation buttons that also
    /// carry "secondary" and overrides the transparent background of the base style. The dialog is
    /// also made resizable here, replacing the shell's fixed size.
    /// </summary>
    private static void StyleSettings(Window dialog)
    {
        dialog.Background = Brush.Parse("#1E1E1E");
        dialog.CanResize = true;
        var navStyle = new Style(x => x.OfType<Button>().Class("settings-nav"));
        navStyle.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent));
        navStyle.Setters.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)));
        navStyle.Setters.Add(new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(7)));
        navStyle.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(14, 12)));
        navStyle.Setters.Add(new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Left));
        dialog.Styles.Add(navStyle);
        var selectedStyle = new Style(x => x.OfType<Button>().Class("settings-nav").Class("secondary"));
        selectedStyle.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, Brush.Parse("#383838")));
        selectedStyle.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, Brush.Parse("#FFFFFF")));
        dialog.Styles.Add(selectedStyle);
    }

    /// <summary>
    /// Starts at the first day of the current month.
    /// </summary>
    private DateOnly calendarMonth = new DateOnly(DateTime.Today.Year, DateTime.Today.Month, 1);
    public ObservableCollection<CalendarDayViewModel> CalendarDays { get; } = [];
    private readonly AppConfigService _configService = new();
    private JournalFileService _fileService = new(null!);
    private AppConfig _config = new();
    [ObservableProperty] private TradeJournalDocument _document = new();
    [ObservableProperty] private string _statusMessage = "Open an existing journal or create a new one.";
    public ObservableCollection<TradeViewModel> OpenTrades { get; } = [];
    public ObservableCollection<TradeViewModel> HistoryTrades { get; } = [];
    public ObservableCollection<ViewModelBase> HistoryItems { get; } = [];
    [ObservableProperty] private string _fileStatusText = "No journal loaded.";
    private readonly Dictionary<string, Mt5Import> _mt5Pending = [];
    private readonly HashSet<string> _mt5Offered = [];

    public MainWindowViewModel()
    {
    }

    /// <summary>
    /// Each time a new document is assigned, CurrentMonth runs.
    /// </summary>
    partial void OnDocumentChanged(TradeJournalDocument value) => CurrentMonth();

    /// <summary>
    /// Many computed properties and three commands depend on whether a journal path is set, so a
    /// path change re-raises all of them and re-evaluates the commands' enabled state.
    /// </summary>
    partial void OnJournalPathChanged(string value)
    {
        OnPropertyChanged(nameof(IsCalendarViewVisible));
        OnPropertyChanged(nameof(IsCalendarNavSelected));
        OnPropertyChanged(nameof(HasJournal));
        OnPropertyChanged(nameof(IsStartViewVisible));
        OnPropertyChanged(nameof(IsOpenPositionsNavSelected));
        OnPropertyChanged(nameof(IsHistoryNavSelected));
        OnPropertyChanged(nameof(CurrentJournalName));
        OnPropertyChanged(nameof(WindowTitle));
        OnPropertyChanged(nameof(RecoveryDebtText));
        OnPropertyChanged(nameof(EmptyOpenText));
        OnPropertyChanged(nameof(EmptyHistoryText));
        AddTradeCommand.NotifyCanExecuteChanged();
        AddBalanceAdjustmentCommand.NotifyCanExecuteChanged();
        OpenSettingsCommand.NotifyCanExecuteChanged();
    }

    partial void OnRecentJournalPathChanged(string value)
    {
        OnPropertyChanged(nameof(HasRecentJournal));
        OnPropertyChanged(nameof(RecentJournalFileName));
        OnPropertyChanged(nameof(RecentJournalOpenButtonText));
        OpenRecentJournalCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The view visibility and navigation selection flags are all derived from the selected tab, so
    /// each change re-raises them.
    /// </summary>
    partial void OnSelectedTabIndexChanged(int value)
    {
        OnPropertyChanged(nameof(IsCalendarViewVisible));
        OnPropertyChanged(nameof(IsCalendarNavSelected));
        OnPropertyChanged(nameof(IsStartViewVisible));
        OnPropertyChanged(nameof(IsOpenPositionsViewVisible));
        OnPropertyChanged(nameof(IsHistoryViewVisible));
        OnPropertyChanged(nameof(IsOpenPositionsNavSelected));
        OnPropertyChanged(nameof(IsHistoryNavSelected));
    }

    /// <summary>
    /// Points to a fixed subfolder under the user's Documents folder.
    /// </summary>
    private static readonly string DefaultJournalFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Velvitro", "TradeJournal");

    private static readonly string[] DefaultTradePairs =
    [
        "EUR/USD", "GBP/USD", "CAD/CHF", "CAD/JPY", "EUR/CAD", "EUR/CHF", "EUR/GBP", "EUR/JPY", "GBP/CAD",
        "GBP/CHF", "CHF/JPY", "GBP/JPY", "USD/CAD", "USD/CHF", "USD/JPY", "AUD/CAD", "AUD/CHF", "AUD/JPY",
        "AUD/NZD", "AUD/USD", "CHF/PLN", "EUR/AUD", "EUR/CZK", "EUR/HUF", "EUR/NOK", "EUR/PLN", "EUR/NZD",
        "EUR/SEK", "EUR/TRY", "EUR/ZAR", "GBP/AUD", "GBP/NZD", "GBP/PLN", "NZD/JPY", "NZD/USD", "USD/CZK",
        "USD/HUF", "USD/NOK", "USD/PLN", "USD/SEK", "USD/TRY", "USD/ZAR"
    ];

    /// <summary>
    /// Each row's TextBox is added to the caller's textBoxes list, and that list is how the edited
    /// templates are read back.
    /// </summary>
    internal static Border CreateDescriptionTemplatesPanel(string title, IEnumerable<string> templates, List<TextBox> textBoxes)
    {
        var rowsPanel = new StackPanel { Spacing = 6 };
        var newTemplateBox = new TextBox { PlaceholderText = "New template" };
        var addButton = new Button { Content = "+", MinWidth = 38 };
        Grid.SetColumn(addButton, 1);

        // Rows are appended in order. The remove button only works while more than one box is in
        // the list, so one row always stays: with a single row, × does nothing.
        void AddRow(string? value)
        {
            var box = new TextBox { Text = value, Watermark = "Enter template text", MinWidth = 360 };
            textBoxes.Add(box);
            var remove = new Button { Content = "×" };
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 8 };
            row.Children.Add(box);
            Grid.SetColumn(remove, 1);
            row.Children.Add(remove);
            rowsPanel.Children.Add(row);
            remove.Click += (_, _) => { if (textBoxes.Count > 1) { textBoxes.Remove(box); rowsPanel.Children.Remove(row); } };
        }

        // An empty template sequence starts with no rows; once a row has been added, the list
        // can't go back to zero.
        foreach (var template in templates) AddRow(template);
        // Blank input is ignored; otherwise the trimmed text becomes a new row and the input box
        // is cleared.
        addButton.Click += (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(newTemplateBox.Text)) return;
            AddRow(newTemplateBox.Text.Trim());
            newTemplateBox.Clear();
        };

        return new Border
        {
            BorderBrush = Brush.Parse("#3C3C3C"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12),
            Margin = new Thickness(0, 0, 0, 10),
            Child = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    new TextBlock { Text = title, Foreground = Brushes.White, FontWeight = FontWeight.SemiBold },
                    new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 8, Children = { newTemplateBox, addButton } },
                    rowsPanel
                }
            }
        };
    }
}
