/*
 * Builds the main window's whole visual tree and its styles in code. InitializeComponent adds the
 * styles first, then a two-column root grid that holds the sidebar and the content area. Last, it
 * attaches a name scope, so the registered Mt5InfoButton can be found by name. Nearly every value
 * on screen is a binding resolved against the window's DataContext, so the view-model properties
 * named in the paths drive visibility, texts and commands. The calendar, journal picker and two
 * entry lists share one cell, and each entry list picks a card builder from MainWindow.Cards.cs by
 * item type.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Styling;
using TradeJournal.ViewModels;

namespace TradeJournal.Views
{
    public partial class MainWindow : Window
    {
        private static readonly Uri ViewUri = new Uri("avares://TradeJournal/Views/MainWindow.axaml");

        /// <summary>
        /// Styles are added before any content is built. The name scope is attached and completed
        /// only after BuildContent has registered Mt5InfoButton in it. The 58-pixel first column
        /// holds the sidebar, and the star column holds the content.
        /// </summary>
        private void InitializeComponent()
        {
            Icon = new WindowIcon(AssetLoader.Open(new Uri(ViewUri, "/Assets/trade-journal.ico")));
            Bind(TitleProperty, new Binding("WindowTitle"));
            MinWidth = 860;
            MinHeight = 560;
            AddStyles();

            var nameScope = new NameScope();

            var root = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("58,*"),
                RowDefinitions = new RowDefinitions("*,Auto"),
                Background = SolidBrush(4280624422)
            };
            Content = root;
            root.Children.Add(BuildSidebar());
            root.Children.Add(BuildContent(nameScope));

            NameScope.SetNameScope(this, nameScope);
            nameScope.Complete();
        }

        /// <summary>
        /// The uint is packed ARGB, with alpha in the highest byte followed by red, green and blue.
        /// Every colour in this file goes through this helper.
        /// </summary>
        private static IBrush SolidBrush(uint color) => new ImmutableSolidColorBrush(color);

        /// <summary>
        /// Order matters here. When several matching styles set the same property, the later one in
        /// the collection wins, so each hover, primary or class style comes after the base Button
        /// style that it overrides.
        /// </summary>
        private void AddStyles()
        {
            // Base look for every Button. The extra setters give all buttons the same border
            // thickness, corners, padding and minimum height, so the class styles that follow only
            // need to change colours.
            var button = ColorStyle(x => x.OfType<Button>(), 4281545523, 4294177779, 4282795591);
            button.Setters.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)));
            button.Setters.Add(new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(4)));
            button.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 7, 12, 7)));
            button.Setters.Add(new Setter(Layoutable.MinHeightProperty, 34d));
            Styles.Add(button);
            // :pointerover and :disabled are pseudo-classes that the button sets itself as the
            // pointer enters or as its command becomes unavailable. These styles therefore apply
            // and lift without any code here.
            Styles.Add(ColorStyle(x => x.OfType<Button>().Class(":pointerover"), 4282137660, uint.MaxValue, 4285164138));
            Styles.Add(ColorStyle(x => x.OfType<Button>().Class(":disabled"), 4281545523, 4285164138, 4282137660));
            // primary is a plain class added in code; BuildJournalPicker adds it to the
            // recent-journal button.
            Styles.Add(ColorStyle(x => x.OfType<Button>().Class("primary"), 4278221516, uint.MaxValue, 4279133084));
            Styles.Add(ColorStyle(x => x.OfType<Button>().Class("primary").Class(":pointerover"), 4280257234, uint.MaxValue, 4279334843));
            Styles.Add(ColorStyle(x => x.OfType<Button>().Class("secondary"), 4278798193, 4294177779, 4281832703));
            Styles.Add(ColorStyle(x => x.OfType<Button>().Class("secondary").Class(":pointerover"), 4279133084, uint.MaxValue, 4285906687));

            // Icon buttons become fixed 42-by-42 squares with zero padding and centred content.
            // Their MinHeight of 42 replaces the base value of 34.
            var icon = new Style(x => x.OfType<Button>().Class("icon"));
            icon.Setters.Add(new Setter(TemplatedControl.FontFamilyProperty, new FontFamily(ViewUri, "Segoe MDL2 Assets")));
            icon.Setters.Add(new Setter(TemplatedControl.FontSizeProperty, 15d));
            icon.Setters.Add(new Setter(Layoutable.WidthProperty, 42d));
            icon.Setters.Add(new Setter(Layoutable.HeightProperty, 42d));
            icon.Setters.Add(new Setter(Layoutable.MinHeightProperty, 42d));
            icon.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(0)));
            icon.Setters.Add(new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center));
            icon.Setters.Add(new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center));
            // Replaces the Button template with the one that CreateContentTemplate returns, for
            // icon buttons only.
            icon.Setters.Add(new Setter(TemplatedControl.TemplateProperty, CreateContentTemplate()));
            Styles.Add(icon);

            // A combined selector such as icon plus secondary matches only buttons that carry both
            // classes.
            Styles.Add(ColorStyle(x => x.OfType<Button>().Class("icon").Class("secondary"), 16777215, 4286940549, 16777215));
            Styles.Add(ColorStyle(x => x.OfType<Button>().Class("icon").Class("secondary").Class(":pointerover"), 4279133084, uint.MaxValue, 4285906687));
            Styles.Add(ColorStyle(x => x.OfType<Button>().Class("icon").Class("danger"), 16777215, 4286940549, 16777215));
            Styles.Add(ColorStyle(x => x.OfType<Button>().Class("icon").Class("danger").Class(":pointerover"), 4286195238, uint.MaxValue, 4294003788));

            var sidebar = ColorStyle(x => x.OfType<Button>().Class("sidebar"), 16777215, 4291611852, 16777215);
            sidebar.Setters.Add(new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(4)));
            Styles.Add(sidebar);
            Styles.Add(ColorStyle(x => x.OfType<Button>().Class("sidebar").Class(":pointerover"), 4281545523, uint.MaxValue, 4282795591));
            Styles.Add(ColorStyle(x => x.OfType<Button>().Class("sidebar").Class("selected"), 4281545523, uint.MaxValue, 4282795591));
            Styles.Add(ColorStyle(x => x.OfType<Button>().Class("danger"), 16777215, 4286940549, 16777215));
            Styles.Add(ColorStyle(x => x.OfType<Button>().Class("danger").Class(":pointerover"), 4286195238, uint.MaxValue, 4294003788));
            Styles.Add(ColorStyle(x => x.OfType<Button>().Class(":pointerover").Class("icon").Class("secondary"), 4279133084, uint.MaxValue, 4285906687));
            Styles.Add(ColorStyle(x => x.OfType<Button>().Class(":pointerover").Class("icon").Class("danger"), 4286195238, uint.MaxValue, 4294003788));
            // edit-icon, delete-icon and toggle-icon are the classes that the card and entry-row
            // builders add to their buttons. These styles colour those buttons and their hover
            // states.
            Styles.Add(ColorStyle(x => x.OfType<Button>().Class("edit-icon"), 16777215, 4286940549, 16777215));
            Styles.Add(ColorStyle(x => x.OfType<Button>().Class("edit-icon").Class(":pointerover"), 4279133084, uint.MaxValue, 4285906687));
            Styles.Add(ColorStyle(x => x.OfType<Button>().Class(":pointerover").Class("edit-icon"), 4279133084, uint.MaxValue, 4285906687));
            Styles.Add(ColorStyle(x => x.OfType<Button>().Class("delete-icon"), 16777215, 4286940549, 16777215));
            Styles.Add(ColorStyle(x => x.OfType<Button>().Class("delete-icon").Class(":pointerover"), 4286195238, uint.MaxValue, 4294003788));
            Styles.Add(ColorStyle(x => x.OfType<Button>().Class(":pointerover").Class("delete-icon"), 4286195238, uint.MaxValue, 4294003788));
            Styles.Add(ColorStyle(x => x.OfType<Button>().Class("toggle-icon"), 16777215, 4291611852, 16777215));
            Styles.Add(ColorStyle(x => x.OfType<Button>().Class("toggle-icon").Class(":pointerover"), 4281545523, uint.MaxValue, 4282795591));

            // The classes frame different things: trade-card frames each card, entry-row frames
            // each entry and summary line, and recovery-banner frames the banner above each entry
            // list. The bottom margin in each spaces out stacked items.
            Styles.Add(BorderStyle("trade-card", 4280163870, 4282137660, 8, new Thickness(16), new Thickness(0, 0, 0, 12)));
            Styles.Add(BorderStyle("entry-row", 4280624422, 4282137660, 6, new Thickness(10), new Thickness(0, 0, 0, 8)));
            Styles.Add(BorderStyle("recovery-banner", 4280163870, 4282137660, 4, new Thickness(12, 7, 12, 7), new Thickness(0, 0, 0, 10)));

            // Sets only the border and background colours and leaves thickness and corners to
            // whatever other style the border carries.
            var dropTarget = new Style(x => x.OfType<Border>().Class("attachment-drop-target"));
            dropTarget.Setters.Add(new Setter(Border.BorderBrushProperty, SolidBrush(4278239231)));
            dropTarget.Setters.Add(new Setter(Border.BackgroundProperty, SolidBrush(4279580747)));
            Styles.Add(dropTarget);
        }

        /// <summary>
        /// Shared by every colour style. It gives three solid brushes, for background, foreground
        /// and border.
        /// </summary>
        private static Style ColorStyle(Func<Selector?, Selector> selector, uint background, uint foreground, uint borderBrush)
        {
            var style = new Style(selector);
            style.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, SolidBrush(background)));
            style.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, SolidBrush(foreground)));
            style.Setters.Add(new Setter(TemplatedControl.BorderBrushProperty, SolidBrush(borderBrush)));
            return style;
        }

        /// <summary>
        /// Every Border with the given class gets a one-pixel border plus the given corner radius,
        /// padding and margin.
        /// </summary>
        private static Style BorderStyle(string className, uint background, uint borderBrush, double cornerRadius, Thickness padding, Thickness margin)
        {
            var style = new Style(x => x.OfType<Border>().Class(className));
            style.Setters.Add(new Setter(Border.BackgroundProperty, SolidBrush(background)));
            style.Setters.Add(new Setter(Border.BorderBrushProperty, SolidBrush(borderBrush)));
            style.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(1)));
            style.Setters.Add(new Setter(Border.CornerRadiusProperty, new CornerRadius(cornerRadius)));
            style.Setters.Add(new Setter(Decorator.PaddingProperty, padding));
            style.Setters.Add(new Setter(Layoutable.MarginProperty, margin));
            return style;
        }

        /// <summary>
        /// Spans both root rows so the sidebar runs the full height of the window.
        /// </summary>
        private static Border BuildSidebar()
        {
            var sidebar = new Border
            {
                Background = SolidBrush(4280163870),
                BorderBrush = SolidBrush(4282137660),
                BorderThickness = new Thickness(0, 0, 1, 0)
            };
            Grid.SetRowSpan(sidebar, 2);

            // The page buttons go at the top, then the separator, then the actions in the star
            // row. The star row absorbs spare height, which pushes the Auto settings row to the
            // bottom.
            var grid = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto"),
                Margin = new Thickness(8)
            };
            sidebar.Child = grid;

            var pages = new StackPanel { Spacing = 8 };
            Grid.SetRow(pages, 0);
            // Page buttons pass a selected-flag path, so the current page's button gets the
            // selected class. The action and settings buttons pass null and never get that class.
            pages.Children.Add(SidebarButton("\uE787", "Calendar", "ShowCalendarCommand", "IsCalendarNavSelected"));
            pages.Children.Add(SidebarButton("\uE81E", "Open Positions", "ShowOpenPositionsCommand", "IsOpenPositionsNavSelected"));
            pages.Children.Add(SidebarButton("\uE81C", "History", "ShowHistoryCommand", "IsHistoryNavSelected"));
            grid.Children.Add(pages);

            var separator = new Border
            {
                Height = 1,
                Background = SolidBrush(4282137660),
                Margin = new Thickness(4, 12, 4, 12)
            };
            Grid.SetRow(separator, 1);
            grid.Children.Add(separator);

            // Top alignment keeps the action buttons right under the separator instead of letting
            // them float in the star row.
            var actions = new StackPanel { Spacing = 8, VerticalAlignment = VerticalAlignment.Top };
            Grid.SetRow(actions, 2);
            actions.Children.Add(SidebarButton("\uE710", "New Trade", "AddTradeCommand", null));
            actions.Children.Add(SidebarButton("\uE8C7", "Deposit / Withdrawal", "AddBalanceAdjustmentCommand", null));
            grid.Children.Add(actions);

            var settings = SidebarButton("\uE713", "Settings", "OpenSettingsCommand", null);
            Grid.SetRow(settings, 3);
            grid.Children.Add(settings);

            return sidebar;
        }

        /// <summary>
        /// Each sidebar button is an icon button bound to one command. It is enabled only while
        /// HasJournal is true, so none of the six buttons can be pressed before a journal is open.
        /// </summary>
        private static Button SidebarButton(string glyph, string tip, string commandPath, string? selectedPath)
        {
            var button = new Button();
            button.Classes.Add("icon");
            button.Classes.Add("sidebar");
            if (selectedPath != null)
            {
                // BindClass adds the selected class while the bound value is true and removes it
                // when the value is false. The sidebar-plus-selected style then colours the
                // button.
                button.BindClass("selected", new Binding(selectedPath), null);
            }
            button.Content = glyph;
            button.Bind(Button.CommandProperty, new Binding(commandPath));
            ToolTip.SetTip(button, tip);
            button.Bind(InputElement.IsEnabledProperty, new Binding("HasJournal"));
            return button;
        }

        /// <summary>
        /// Sits in root column 1. Its star row holds the pages and its Auto row holds the footer.
        /// </summary>
        private Grid BuildContent(NameScope nameScope)
        {
            var content = new Grid
            {
                RowDefinitions = new RowDefinitions("*,Auto"),
                Margin = new Thickness(18, 16, 18, 0)
            };
            Grid.SetColumn(content, 1);

            // All pages share this one cell, and each hides through its own bound flag. The
            // 38-pixel top margin keeps them below the top-aligned Mt5InfoButton, which sits in
            // the same row.
            var pages = new Grid { Margin = new Thickness(0, 38, 0, 0) };
            Grid.SetRow(pages, 0);
            content.Children.Add(pages);

            var calendar = new CalendarView();
            calendar.Bind(Visual.IsVisibleProperty, new Binding("IsCalendarViewVisible"));
            pages.Children.Add(calendar);

            pages.Children.Add(BuildJournalPicker());
            // Both lists use the same builder; only the paths and the card builders differ. The
            // '!' in "!HasOpenTrades" negates the value, so the empty text shows only while there
            // are no open trades.
            pages.Children.Add(BuildEntryList("IsOpenPositionsViewVisible", "EmptyOpenText", "!HasOpenTrades", "OpenTrades",
                BuildOpenTradeCard, BuildOpenAdjustmentCard));
            pages.Children.Add(BuildEntryList("IsHistoryViewVisible", "EmptyHistoryText", "!HasHistoryTrades", "HistoryItems",
                BuildHistoryTradeCard, BuildHistoryAdjustmentCard));

            var mt5InfoButton = new Button
            {
                Name = "Mt5InfoButton",
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top
            };
            // Registered under the same name as its Name property, so a lookup through the
            // window's name scope finds it.
            nameScope.Register("Mt5InfoButton", mt5InfoButton);
            Grid.SetRow(mt5InfoButton, 0);
            mt5InfoButton.Bind(ContentControl.ContentProperty, new Binding("Mt5NotificationLabel"));
            mt5InfoButton.Bind(Visual.IsVisibleProperty, new Binding("HasJournal"));
            ToolTip.SetTip(mt5InfoButton, "MT5 export notifications");
            content.Children.Add(mt5InfoButton);

            // The footer fills the content grid's Auto row and shows two status texts stacked one
            // above the other.
            var footer = new Border
            {
                Background = SolidBrush(4280163870),
                BorderBrush = SolidBrush(4282137660),
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(0, 8, 0, 8)
            };
            Grid.SetRow(footer, 1);

            var footerPanel = new StackPanel { Spacing = 4 };
            footer.Child = footerPanel;

            var createdAt = new TextBlock
            {
                Foreground = SolidBrush(4285906687),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap
            };
            // This copy of StatusMessage shows only while HasJournal is true. The journal picker
            // shows the same message under HasRecentJournal.
            createdAt.Bind(TextBlock.TextProperty, new Binding("StatusMessage"));
            createdAt.Bind(Visual.IsVisibleProperty, new Binding("HasJournal"));
            footerPanel.Children.Add(createdAt);

            var lastSaved = new TextBlock
            {
                Foreground = SolidBrush(4286940549),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap
            };
            // Has no visibility binding, so FileStatusText shows whenever the footer does.
            lastSaved.Bind(TextBlock.TextProperty, new Binding("FileStatusText"));
            footerPanel.Children.Add(lastSaved);

            content.Children.Add(footer);
            return content;
        }

        /// <summary>
        /// The start page is shown by IsStartViewVisible. Its centred 430-pixel panel offers the
        /// recent journal, open and create actions as commands.
        /// </summary>
        private static Grid BuildJournalPicker()
        {
            var picker = new Grid();
            picker.Bind(Visual.IsVisibleProperty, new Binding("IsStartViewVisible"));

            var panel = new StackPanel
            {
                Spacing = 14,
                Width = 430,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            picker.Children.Add(panel);

            panel.Children.Add(new TextBlock
            {
                Text = "Select a Journal",
                FontSize = 21,
                FontWeight = FontWeight.SemiBold,
                Foreground = SolidBrush(4294177779),
                HorizontalAlignment = HorizontalAlignment.Center
            });

            panel.Children.Add(new TextBlock
            {
                Text = "Open your recent journal, choose another journal file, or create a new one.",
                Foreground = SolidBrush(4291611852),
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center
            });

            var recent = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };
            recent.Classes.Add("primary");
            recent.Bind(ContentControl.ContentProperty, new Binding("RecentJournalOpenButtonText"));
            recent.Bind(Button.CommandProperty, new Binding("OpenRecentJournalCommand"));
            // The recent-journal button appears only when HasRecentJournal is true, and its label
            // comes from RecentJournalOpenButtonText.
            recent.Bind(Visual.IsVisibleProperty, new Binding("HasRecentJournal"));
            panel.Children.Add(recent);

            var open = new Button
            {
                Content = "Open Journal",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };
            open.Bind(Button.CommandProperty, new Binding("OpenJournalCommand"));
            panel.Children.Add(open);

            var create = new Button
            {
                Content = "Create New Journal",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };
            create.Bind(Button.CommandProperty, new Binding("CreateJournalCommand"));
            panel.Children.Add(create);

            var status = new TextBlock
            {
                Foreground = SolidBrush(4286940549),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center
            };
            status.Bind(TextBlock.TextProperty, new Binding("StatusMessage"));
            status.Bind(Visual.IsVisibleProperty, new Binding("HasRecentJournal"));
            panel.Children.Add(status);

            return picker;
        }

        /// <summary>
        /// Builds one page that lists a mixed collection. visiblePath shows or hides the page,
        /// headerPath and headerVisiblePath drive the empty-list text, and itemsPath names the
        /// collection.
        /// </summary>
        private static Grid BuildEntryList(string visiblePath, string headerPath, string headerVisiblePath, string itemsPath,
            Func<TradeViewModel, INameScope, Control?> tradeTemplate,
            Func<BalanceAdjustmentViewModel, INameScope, Control?> adjustmentTemplate)
        {
            var grid = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*") };
            grid.Bind(Visual.IsVisibleProperty, new Binding(visiblePath));

            var banner = new Border();
            Grid.SetRow(banner, 0);
            banner.Classes.Add("recovery-banner");
            var bannerText = new TextBlock
            {
                Foreground = SolidBrush(4294177779),
                FontSize = 13,
                FontWeight = FontWeight.SemiBold
            };
            // The banner has no visibility binding of its own, so it shows whenever the page does,
            // with whatever text RecoveryDebtText supplies.
            bannerText.Bind(TextBlock.TextProperty, new Binding("RecoveryDebtText"));
            banner.Child = bannerText;
            grid.Children.Add(banner);

            var header = new TextBlock
            {
                Foreground = SolidBrush(4291611852),
                Margin = new Thickness(2, 0, 0, 10)
            };
            Grid.SetRow(header, 1);
            header.Bind(TextBlock.TextProperty, new Binding(headerPath));
            header.Bind(Visual.IsVisibleProperty, new Binding(headerVisiblePath));
            grid.Children.Add(header);

            var items = new ItemsControl();
            items.Bind(ItemsControl.ItemsSourceProperty, new Binding(itemsPath));
            // DataTemplates are matched by each item's type. A TradeViewModel item goes to
            // tradeTemplate and a BalanceAdjustmentViewModel item goes to adjustmentTemplate. The
            // builders passed in from MainWindow.Cards.cs ignore their arguments, and each card
            // reads its item through the inherited DataContext.
            items.DataTemplates.Add(new FuncDataTemplate<TradeViewModel>(tradeTemplate));
            items.DataTemplates.Add(new FuncDataTemplate<BalanceAdjustmentViewModel>(adjustmentTemplate));

            // The ScrollViewer fills the star row, so a long list scrolls inside the page instead
            // of growing past the window.
            var scroll = new ScrollViewer { Content = items };
            Grid.SetRow(scroll, 2);
            grid.Children.Add(scroll);

            return grid;
        }
    }
}
