/*
 * Builds one trade card as a live Avalonia control tree. The tree is a Border around a vertical
 * stack holding a three-column header grid, a dim detail line, an entry list, a row shown only
 * while a bound flag is true, and a right-aligned pair of add buttons. For each control, BuildOpenTrade
 * creates it, calls BeginInit, attaches it to its parent and pushes it on the context's parent
 * stack. It then sets properties and bindings, pops it and calls EndInit. Text, visibility, list
 * and command values all come from compiled bindings against the card's DataContext. List entries
 * are produced by BuildOpenTradeEntry through a DataTemplate keyed to TradeEntryViewModel.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using TradeJournal.ViewModels;

namespace TradeJournal.Views;

public partial class MainWindow : Window
{
    private partial class CompiledCards
    {
        /// <summary>
        /// Returns the finished card root as object. serviceProvider is handed on to the
        /// context, and every control built below hangs off the one Border created first.
        /// </summary>
        public static unsafe object BuildOpenTrade(global::System.IServiceProvider serviceProvider)
        {
            // The context carries the parent stack and the target property that markup extensions
            // read. Every PushParent below is matched by a PopParent on this same context, and a
            // missing pop would leave later controls seen under the wrong parent.
            global::CompiledAvaloniaXaml.XamlIlContext.Context<global::TradeJournal.Views.MainWindow> context = CompiledAvaloniaXaml.XamlIlContext.CreateContext<TradeJournal.Views.MainWindow>(serviceProvider);
            // The root Border is stored on the context before any child exists. It is the same
            // object returned at the end of the method.
            context.IntermediateRoot = new global::Avalonia.Controls.Border();
            object obj3 = context.IntermediateRoot;
            ((global::System.ComponentModel.ISupportInitialize)obj3).BeginInit();
            // obj3, border3, border4, part1 and intermediateRoot3 all refer to this one Border,
            // not copies. A property set through any of these aliases changes the card itself.
            global::Avalonia.Controls.Border border3 = (global::Avalonia.Controls.Border)obj3;
            context.PushParent(border3);
            object intermediateRoot3 = obj3;
            global::Avalonia.Controls.Border border4 = border3;
            border4.Classes.Add("trade-card");
            // Turns the card into a drop target, so DragDrop events are raised on it. With false,
            // dragged items cannot be dropped onto the card.
            global::Avalonia.Input.DragDrop.SetAllowDrop(border4, true);
            global::Avalonia.Controls.Border part1 = border4;
            // A Border holds exactly one Child, so every part of the card goes into this vertical
            // StackPanel.
            global::Avalonia.Controls.StackPanel stackPanel2 = new global::Avalonia.Controls.StackPanel();
            global::Avalonia.Controls.StackPanel stackPanel3 = stackPanel2;
            stackPanel2.BeginInit();
            part1.Child = stackPanel2;
            // part2, part3 and stackPanel3 all name the outer stack. part2 keeps that meaning and
            // later receives the detail text, list, row and buttons. part3 is reassigned to the
            // button row further down.
            global::Avalonia.Controls.StackPanel part2 = stackPanel3;
            global::Avalonia.Controls.StackPanel part3 = part2;
            context.PushParent(part3);
            // Eight pixels separate stacked children. With all five children visible there are
            // four gaps, which add 32 pixels to the card's height.
            part3.Spacing = 8.0;
            global::Avalonia.Controls.StackPanel part4 = part3;
            global::Avalonia.Controls.StackPanel stackPanel4 = part3;
            global::Avalonia.Controls.Controls children2 = part3.Children;
            // The header grid is the outer stack's first child. It spreads the values, a side note
            // and the icon buttons across one line.
            global::Avalonia.Controls.Grid grid2 = new global::Avalonia.Controls.Grid();
            global::Avalonia.Controls.Grid grid3 = grid2;
            grid2.BeginInit();
            children2.Add(grid2);
            global::Avalonia.Controls.Grid grid4 = grid3;
            global::Avalonia.Controls.Grid part5 = grid4;
            context.PushParent(part5);
            global::Avalonia.Controls.Grid grid5 = part5;
            global::Avalonia.Controls.Grid grid6 = part5;
            // Column 0 is one star and takes whatever width the two Auto columns leave. For
            // example, a 600-pixel card with an 84-pixel note column and a 70-pixel button column
            // leaves 446 pixels for the header values.
            global::Avalonia.Controls.ColumnDefinitions columnDefinitions2 = new global::Avalonia.Controls.ColumnDefinitions();
            columnDefinitions2.Capacity = 3;
            columnDefinitions2.Add(new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(1.0, global::Avalonia.Controls.GridUnitType.Star)));
            columnDefinitions2.Add(new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(0.0, global::Avalonia.Controls.GridUnitType.Auto)));
            columnDefinitions2.Add(new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(0.0, global::Avalonia.Controls.GridUnitType.Auto)));
            // The column set is in place before any child is added. Children without an explicit
            // Grid.Column, such as the header value stack, land in column 0.
            grid6.ColumnDefinitions = columnDefinitions2;
            global::Avalonia.Controls.Controls children3 = grid5.Children;
            // This horizontal stack holds the three header values in column 0 of the grid.
            global::Avalonia.Controls.StackPanel stackPanel5 = new global::Avalonia.Controls.StackPanel();
            global::Avalonia.Controls.StackPanel stackPanel6 = stackPanel5;
            stackPanel5.BeginInit();
            children3.Add(stackPanel5);
            global::Avalonia.Controls.StackPanel stackPanel7 = stackPanel6;
            global::Avalonia.Controls.StackPanel part6 = stackPanel7;
            context.PushParent(part6);
            // Horizontal with 10-pixel spacing, the three values sit in one row. Three text blocks
            // give two gaps, 20 pixels in all, on top of their own text widths.
            part6.Orientation = global::Avalonia.Layout.Orientation.Horizontal;
            part6.VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center;
            part6.Spacing = 10.0;
            global::Avalonia.Controls.StackPanel part7 = part6;
            global::Avalonia.Controls.StackPanel stackPanel8 = part6;
            global::Avalonia.Controls.Controls children4 = part6.Children;
            // The first header value is a TextBlock whose text follows the view model.
            global::Avalonia.Controls.TextBlock textBlock2 = new global::Avalonia.Controls.TextBlock();
            global::Avalonia.Controls.TextBlock textBlock3 = textBlock2;
            textBlock2.BeginInit();
            children4.Add(textBlock2);
            global::Avalonia.Controls.TextBlock textBlock4 = textBlock3;
            global::Avalonia.Controls.TextBlock part8 = textBlock4;
            // The text block is pushed so the binding built next has it as the current parent in
            // the context. It is popped once its properties are set.
            context.PushParent(part8);
            global::Avalonia.Controls.TextBlock textBlock5 = part8;
            global::Avalonia.Controls.TextBlock textBlock6 = part8;
            global::Avalonia.StyledProperty<global::System.String> textProperty = global::Avalonia.Controls.TextBlock.TextProperty;
            // This is a one-step compiled path from the DataContext through the property that
            // XamlIlHelpers.TradeSymbol supplies. The INPC accessor listens for PropertyChanged, so the
            // text updates only when the view model raises it for that property.
            global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.TradeSymbol(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            global::CompiledAvaloniaXaml.XamlIlContext.Context<global::TradeJournal.Views.MainWindow> provider1 = context;
            // ProvideValue reads the target property from the context. It is therefore set just
            // before the call and cleared right after, so the next extension never sees a stale
            // target.
            context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
            global::Avalonia.Data.CompiledBinding compiledBinding = compiledBindingExtension.ProvideValue(provider1);
            context.ProvideTargetProperty = null;
            textBlock6.Bind(textProperty, compiledBinding);
            // The text is 19 pixels, semibold and opaque near-white (243,243,243), the largest and
            // brightest value on the card.
            textBlock5.FontSize = 19.0;
            textBlock5.FontWeight = global::Avalonia.Media.FontWeight.SemiBold;
            textBlock5.Foreground = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(new global::Avalonia.Media.Color(255, 243, 243, 243));
            textBlock5.VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center;
            // The pop happens before EndInit, so the parent stack is back on the header stack when
            // this text block finishes initializing.
            context.PopParent();
            textBlock4.EndInit();
            // part7 is the same header stack as part6, so this second text block joins the row
            // directly after the first.
            global::Avalonia.Controls.Controls children5 = part7.Children;
            global::Avalonia.Controls.TextBlock textBlock7 = new global::Avalonia.Controls.TextBlock();
            global::Avalonia.Controls.TextBlock textBlock8 = textBlock7;
            textBlock7.BeginInit();
            children5.Add(textBlock7);
            global::Avalonia.Controls.TextBlock textBlock9 = textBlock8;
            // textBlock4 is reused for every following TextBlock. The first block's EndInit has
            // already run, so from here on textBlock4 no longer refers to it.
            textBlock4 = textBlock9;
            context.PushParent(textBlock4);
            global::Avalonia.Controls.TextBlock textBlock10 = textBlock4;
            global::Avalonia.Controls.TextBlock textBlock11 = textBlock4;
            textProperty = global::Avalonia.Controls.TextBlock.TextProperty;
            // This follows the first value's pattern but binds through the property from
            // XamlIlHelpers.TradeDirection, so each header value tracks its own view-model property.
            global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension2 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.TradeDirection(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            global::CompiledAvaloniaXaml.XamlIlContext.Context<global::TradeJournal.Views.MainWindow> provider2 = context;
            context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
            global::Avalonia.Data.CompiledBinding compiledBinding2 = compiledBindingExtension2.ProvideValue(provider2);
            context.ProvideTargetProperty = null;
            textBlock11.Bind(textProperty, compiledBinding2);
            // The size and weight match the first value, so the two read as a pair on the same
            // baseline.
            textBlock10.FontSize = 19.0;
            textBlock10.FontWeight = global::Avalonia.Media.FontWeight.SemiBold;
            // Opaque light blue (117,190,255) sets this value apart from the near-white one beside
            // it.
            textBlock10.Foreground = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(new global::Avalonia.Media.Color(255, 117, 190, 255));
            textBlock10.VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center;
            context.PopParent();
            textBlock9.EndInit();
            global::Avalonia.Controls.Controls children6 = part7.Children;
            global::Avalonia.Controls.TextBlock textBlock12 = new global::Avalonia.Controls.TextBlock();
            global::Avalonia.Controls.TextBlock textBlock13 = textBlock12;
            textBlock12.BeginInit();
            children6.Add(textBlock12);
            global::Avalonia.Controls.TextBlock textBlock14 = textBlock13;
            textBlock4 = textBlock14;
            // This is the third header value, pushed and bound exactly like the two before it.
            context.PushParent(textBlock4);
            global::Avalonia.Controls.TextBlock textBlock15 = textBlock4;
            global::Avalonia.Controls.TextBlock textBlock16 = textBlock4;
            textProperty = global::Avalonia.Controls.TextBlock.TextProperty;
            // The third value binds through the property from XamlIlHelpers.TradeDisplayNumber. It updates
            // independently of the other two.
            global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension3 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.TradeDisplayNumber(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            global::CompiledAvaloniaXaml.XamlIlContext.Context<global::TradeJournal.Views.MainWindow> provider3 = context;
            context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
            global::Avalonia.Data.CompiledBinding compiledBinding3 = compiledBindingExtension3.ProvideValue(provider3);
            context.ProvideTargetProperty = null;
            textBlock16.Bind(textProperty, compiledBinding3);
            // The text is 16 pixels, regular weight and light gray (204,204,204), so the third
            // value is smaller and quieter than the two before it.
            textBlock15.FontSize = 16.0;
            textBlock15.Foreground = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(new global::Avalonia.Media.Color(255, 204, 204, 204));
            textBlock15.VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center;
            context.PopParent();
            textBlock14.EndInit();
            // Closing the header value stack returns the parent stack to the grid, which receives
            // the side note and the button stack next.
            context.PopParent();
            stackPanel7.EndInit();
            global::Avalonia.Controls.Controls children7 = grid5.Children;
            global::Avalonia.Controls.TextBlock textBlock17 = new global::Avalonia.Controls.TextBlock();
            global::Avalonia.Controls.TextBlock textBlock18 = textBlock17;
            textBlock17.BeginInit();
            children7.Add(textBlock17);
            global::Avalonia.Controls.TextBlock textBlock19 = textBlock18;
            textBlock4 = textBlock19;
            context.PushParent(textBlock4);
            // Column 1 is Auto, so its width equals this text's width plus the 10-pixel right
            // margin set below. An empty string leaves only the margin.
            global::Avalonia.Controls.Grid.SetColumn(textBlock4, 1);
            global::Avalonia.Controls.TextBlock textBlock20 = textBlock4;
            global::Avalonia.Controls.TextBlock textBlock21 = textBlock4;
            textProperty = global::Avalonia.Controls.TextBlock.TextProperty;
            // The side note binds through the property from XamlIlHelpers.TradeDateRangeText and is shown in
            // light gray like the third header value.
            global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension4 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.TradeDateRangeText(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            global::CompiledAvaloniaXaml.XamlIlContext.Context<global::TradeJournal.Views.MainWindow> provider4 = context;
            context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
            global::Avalonia.Data.CompiledBinding compiledBinding4 = compiledBindingExtension4.ProvideValue(provider4);
            context.ProvideTargetProperty = null;
            textBlock21.Bind(textProperty, compiledBinding4);
            textBlock20.Foreground = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(new global::Avalonia.Media.Color(255, 204, 204, 204));
            textBlock20.VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center;
            textBlock20.Margin = new global::Avalonia.Thickness(0.0, 0.0, 10.0, 0.0);
            context.PopParent();
            textBlock19.EndInit();
            global::Avalonia.Controls.Controls children8 = grid5.Children;
            // This horizontal stack in column 2 holds the attachments and delete buttons, 6 pixels
            // apart.
            global::Avalonia.Controls.StackPanel stackPanel9 = new global::Avalonia.Controls.StackPanel();
            global::Avalonia.Controls.StackPanel stackPanel10 = stackPanel9;
            stackPanel9.BeginInit();
            children8.Add(stackPanel9);
            global::Avalonia.Controls.StackPanel stackPanel11 = stackPanel10;
            global::Avalonia.Controls.StackPanel part9 = stackPanel11;
            context.PushParent(part9);
            global::Avalonia.Controls.Grid.SetColumn(part9, 2);
            part9.Orientation = global::Avalonia.Layout.Orientation.Horizontal;
            part9.Spacing = 6.0;
            global::Avalonia.Controls.StackPanel part10 = part9;
            global::Avalonia.Controls.StackPanel stackPanel12 = part9;
            global::Avalonia.Controls.Controls children9 = part9.Children;
            // The attachments button has no style class of its own. Its face and action both come
            // from bindings.
            global::Avalonia.Controls.Button button2 = new global::Avalonia.Controls.Button();
            global::Avalonia.Controls.Button button3 = button2;
            button2.BeginInit();
            children9.Add(button2);
            global::Avalonia.Controls.Button button4 = button3;
            global::Avalonia.Controls.Button part11 = button4;
            context.PushParent(part11);
            global::Avalonia.Controls.Button button5 = part11;
            global::Avalonia.Controls.Button button6 = part11;
            // Content comes from the DataContext, so the button face changes with the view model.
            // ContentProperty is recorded as the target while ProvideValue runs.
            global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension5 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.TradeAttachmentsLabel(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            global::CompiledAvaloniaXaml.XamlIlContext.Context<global::TradeJournal.Views.MainWindow> provider5 = context;
            context.ProvideTargetProperty = global::Avalonia.Controls.ContentControl.ContentProperty;
            global::Avalonia.Data.CompiledBinding compiledBinding5 = compiledBindingExtension5.ProvideValue(provider5);
            context.ProvideTargetProperty = null;
            // The Content binding is applied through XamlDynamicSetters.BindContent rather than the direct
            // Bind call used for Text and Command.
            global::CompiledAvaloniaXaml.XamlDynamicSetters.BindContent(button6, compiledBinding5);
            global::Avalonia.Controls.Button button7 = button5;
            global::Avalonia.StyledProperty<global::System.Windows.Input.ICommand> commandProperty = global::Avalonia.Controls.Button.CommandProperty;
            // Clicking runs the bound ICommand. While its CanExecute returns false the button is
            // disabled, and with a null command a click does nothing.
            global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension6 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.TradeOpenAttachmentsCommand(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            global::CompiledAvaloniaXaml.XamlIlContext.Context<global::TradeJournal.Views.MainWindow> provider6 = context;
            context.ProvideTargetProperty = global::Avalonia.Controls.Button.CommandProperty;
            global::Avalonia.Data.CompiledBinding compiledBinding6 = compiledBindingExtension6.ProvideValue(provider6);
            context.ProvideTargetProperty = null;
            button7.Bind(commandProperty, compiledBinding6);
            // The tooltip is a fixed string, not bound, so it stays the same whatever the bound
            // content shows.
            global::Avalonia.Controls.ToolTip.SetTip(button6, "Trade Attachments");
            context.PopParent();
            button4.EndInit();
            global::Avalonia.Controls.Controls children10 = part10.Children;
            global::Avalonia.Controls.Button button8 = new global::Avalonia.Controls.Button();
            global::Avalonia.Controls.Button button9 = button8;
            button8.BeginInit();
            children10.Add(button8);
            global::Avalonia.Controls.Button button10 = button9;
            // part11 now refers to the delete button. The attachments button's EndInit has already
            // run.
            part11 = button10;
            context.PushParent(part11);
            global::Avalonia.Controls.Button button11 = part11;
            global::Avalonia.Controls.Button button12 = part11;
            // Both classes are added. Styles may select either icon or delete-icon, and removing
            // one drops whatever styling targets it.
            button12.Classes.Add("icon");
            button12.Classes.Add("delete-icon");
            // Content is a fixed one-character string, not bound. The button has no readable label
            // of its own, and the tooltip set below supplies one.
            button11.Content = "\uE74D";
            global::Avalonia.Controls.Button button13 = button11;
            global::Avalonia.StyledProperty<global::System.Windows.Input.ICommand> commandProperty2 = global::Avalonia.Controls.Button.CommandProperty;
            // The delete command is bound like the attachments command. The button only invokes
            // it, so any confirmation or removal depends on the bound command.
            global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension7 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.TradeDeleteCommand(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            global::CompiledAvaloniaXaml.XamlIlContext.Context<global::TradeJournal.Views.MainWindow> provider7 = context;
            context.ProvideTargetProperty = global::Avalonia.Controls.Button.CommandProperty;
            global::Avalonia.Data.CompiledBinding compiledBinding7 = compiledBindingExtension7.ProvideValue(provider7);
            context.ProvideTargetProperty = null;
            button13.Bind(commandProperty2, compiledBinding7);
            global::Avalonia.Controls.ToolTip.SetTip(part11, "Delete Trade");
            context.PopParent();
            button10.EndInit();
            // This pops the button stack. The two pops that follow close the grid, leaving the
            // outer stack as the current parent.
            context.PopParent();
            stackPanel11.EndInit();
            context.PopParent();
            grid4.EndInit();
            // part2 is still the outer stack, so this text becomes its second child, directly
            // under the header grid.
            global::Avalonia.Controls.Controls children11 = part2.Children;
            global::Avalonia.Controls.TextBlock textBlock22 = new global::Avalonia.Controls.TextBlock();
            global::Avalonia.Controls.TextBlock textBlock23 = textBlock22;
            textBlock22.BeginInit();
            children11.Add(textBlock22);
            global::Avalonia.Controls.TextBlock textBlock24 = textBlock23;
            textBlock4 = textBlock24;
            context.PushParent(textBlock4);
            global::Avalonia.Controls.TextBlock textBlock25 = textBlock4;
            global::Avalonia.Controls.TextBlock textBlock26 = textBlock4;
            textProperty = global::Avalonia.Controls.TextBlock.TextProperty;
            // The detail line binds through the property from XamlIlHelpers.TradeNotes and updates on
            // PropertyChanged like the header values.
            global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension8 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.TradeNotes(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            global::CompiledAvaloniaXaml.XamlIlContext.Context<global::TradeJournal.Views.MainWindow> provider8 = context;
            context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
            global::Avalonia.Data.CompiledBinding compiledBinding8 = compiledBindingExtension8.ProvideValue(provider8);
            context.ProvideTargetProperty = null;
            textBlock26.Bind(textProperty, compiledBinding8);
            // Mid gray (133,133,133) at the default size is dimmer than every header value,
            // marking the line as secondary detail.
            textBlock25.Foreground = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(new global::Avalonia.Media.Color(255, 133, 133, 133));
            context.PopParent();
            textBlock24.EndInit();
            global::Avalonia.Controls.Controls children12 = part2.Children;
            // The entry list is an ItemsControl with no selection, so entries are shown but cannot
            // be picked here.
            global::Avalonia.Controls.ItemsControl itemsControl2 = new global::Avalonia.Controls.ItemsControl();
            global::Avalonia.Controls.ItemsControl itemsControl3 = itemsControl2;
            itemsControl2.BeginInit();
            children12.Add(itemsControl2);
            global::Avalonia.Controls.ItemsControl itemsControl4 = itemsControl3;
            global::Avalonia.Controls.ItemsControl part12 = itemsControl4;
            context.PushParent(part12);
            global::Avalonia.Controls.ItemsControl itemsControl5 = part12;
            global::Avalonia.Controls.ItemsControl itemsControl6 = part12;
            // ItemsSource follows the bound collection, and a null value shows no entries. A
            // collection that raises change notifications adds or removes entries without
            // rebuilding the card.
            global::Avalonia.StyledProperty<global::System.Collections.IEnumerable> itemsSourceProperty = global::Avalonia.Controls.ItemsControl.ItemsSourceProperty;
            global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension9 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.TradeEntries(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            global::CompiledAvaloniaXaml.XamlIlContext.Context<global::TradeJournal.Views.MainWindow> provider9 = context;
            context.ProvideTargetProperty = global::Avalonia.Controls.ItemsControl.ItemsSourceProperty;
            global::Avalonia.Data.CompiledBinding compiledBinding9 = compiledBindingExtension9.ProvideValue(provider9);
            context.ProvideTargetProperty = null;
            itemsControl6.Bind(itemsSourceProperty, compiledBinding9);
            global::Avalonia.Controls.ItemsControl itemsControl7 = itemsControl5;
            // A data template is built here and pushed as parent while its type and content are
            // set.
            global::Avalonia.Markup.Xaml.Templates.DataTemplate dataTemplate2 = new global::Avalonia.Markup.Xaml.Templates.DataTemplate();
            global::Avalonia.Markup.Xaml.Templates.DataTemplate dataTemplate3 = dataTemplate2;
            context.PushParent(dataTemplate3);
            // DataType restricts the template to TradeEntryViewModel items. An item of any other
            // type does not match this template.
            dataTemplate3.DataType = typeof(TradeEntryViewModel);
            // Content is a deferred factory over BuildOpenTradeEntry that shares this context. The per-entry
            // controls are created whenever the template is applied, not while the card is built.
            dataTemplate3.Content = global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::Avalonia.Controls.Control>((global::System.IntPtr)(delegate*<global::System.IServiceProvider, object>)(&CompiledCards.BuildOpenTradeEntry), context);
            context.PopParent();
            // The template is assigned only once it is complete. The ItemsControl uses it for
            // every item in ItemsSource.
            itemsControl7.ItemTemplate = dataTemplate2;
            context.PopParent();
            itemsControl4.EndInit();
            global::Avalonia.Controls.Controls children13 = part2.Children;
            // This Border holds the optional highlighted row. border4 is reused and from here
            // refers to this row, not the card root, which is still reachable as
            // intermediateRoot3.
            global::Avalonia.Controls.Border border5 = new global::Avalonia.Controls.Border();
            global::Avalonia.Controls.Border border6 = border5;
            border5.BeginInit();
            children13.Add(border5);
            global::Avalonia.Controls.Border border7 = border6;
            border4 = border7;
            context.PushParent(border4);
            global::Avalonia.Controls.Border border8 = border4;
            border8.Classes.Add("entry-row");
            global::Avalonia.Controls.Border border9 = border8;
            // When the bound value is false, the row is not shown and takes no layout space. Its
            // bindings stay attached, so it reappears as soon as the value turns true.
            global::Avalonia.StyledProperty<global::System.Boolean> isVisibleProperty = global::Avalonia.Visual.IsVisibleProperty;
            global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension10 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.TradeHasSummary(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            global::CompiledAvaloniaXaml.XamlIlContext.Context<global::TradeJournal.Views.MainWindow> provider10 = context;
            context.ProvideTargetProperty = global::Avalonia.Visual.IsVisibleProperty;
            global::Avalonia.Data.CompiledBinding compiledBinding10 = compiledBindingExtension10.ProvideValue(provider10);
            context.ProvideTargetProperty = null;
            border9.Bind(isVisibleProperty, compiledBinding10);
            global::Avalonia.Controls.Border part13 = border8;
            global::Avalonia.Controls.TextBlock textBlock27 = new global::Avalonia.Controls.TextBlock();
            global::Avalonia.Controls.TextBlock textBlock28 = textBlock27;
            textBlock27.BeginInit();
            part13.Child = textBlock27;
            global::Avalonia.Controls.TextBlock textBlock29 = textBlock28;
            textBlock4 = textBlock29;
            context.PushParent(textBlock4);
            global::Avalonia.Controls.TextBlock textBlock30 = textBlock4;
            global::Avalonia.Controls.TextBlock textBlock31 = textBlock4;
            textProperty = global::Avalonia.Controls.TextBlock.TextProperty;
            // The row text binds through the property from XamlIlHelpers.TradeSummaryText. It updates on
            // PropertyChanged whether or not the row is visible.
            global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension11 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.TradeSummaryText(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            global::CompiledAvaloniaXaml.XamlIlContext.Context<global::TradeJournal.Views.MainWindow> provider11 = context;
            context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
            global::Avalonia.Data.CompiledBinding compiledBinding11 = compiledBindingExtension11.ProvideValue(provider11);
            context.ProvideTargetProperty = null;
            textBlock31.Bind(textProperty, compiledBinding11);
            // Near-white (243,243,243) and semibold, the row text matches the first header value
            // so it stands out from the gray list around it.
            textBlock30.Foreground = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(new global::Avalonia.Media.Color(255, 243, 243, 243));
            textBlock30.FontWeight = global::Avalonia.Media.FontWeight.SemiBold;
            context.PopParent();
            textBlock29.EndInit();
            context.PopParent();
            border7.EndInit();
            global::Avalonia.Controls.Controls children14 = part2.Children;
            // The action row is the outer stack's last child and holds the two add buttons.
            global::Avalonia.Controls.StackPanel stackPanel13 = new global::Avalonia.Controls.StackPanel();
            global::Avalonia.Controls.StackPanel stackPanel14 = stackPanel13;
            stackPanel13.BeginInit();
            children14.Add(stackPanel13);
            global::Avalonia.Controls.StackPanel stackPanel15 = stackPanel14;
            // part3 is reused here for the action row. The outer stack stays reachable through
            // part2.
            part3 = stackPanel15;
            context.PushParent(part3);
            // Horizontal and right-aligned, the stack sizes to its two buttons and sits at the
            // card's right edge instead of stretching. The buttons are 8 pixels apart.
            part3.Orientation = global::Avalonia.Layout.Orientation.Horizontal;
            part3.HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Right;
            part3.Spacing = 8.0;
            global::Avalonia.Controls.StackPanel part14 = part3;
            global::Avalonia.Controls.StackPanel stackPanel16 = part3;
            global::Avalonia.Controls.Controls children15 = part3.Children;
            global::Avalonia.Controls.Button button14 = new global::Avalonia.Controls.Button();
            global::Avalonia.Controls.Button button15 = button14;
            button14.BeginInit();
            children15.Add(button14);
            global::Avalonia.Controls.Button button16 = button15;
            part11 = button16;
            context.PushParent(part11);
            global::Avalonia.Controls.Button button17 = part11;
            // The secondary class lets styles show this button as less prominent than the exit
            // button beside it.
            button17.Classes.Add("secondary");
            // The label is fixed text, unlike the attachments button whose face is bound.
            button17.Content = "Add While";
            global::Avalonia.StyledProperty<global::System.Windows.Input.ICommand> commandProperty3 = global::Avalonia.Controls.Button.CommandProperty;
            // The mid-trade entry command binds through the property from XamlIlHelpers.TradeAddWhileCommand.
            // CanExecute controls whether this button is enabled.
            global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension12 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.TradeAddWhileCommand(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            global::CompiledAvaloniaXaml.XamlIlContext.Context<global::TradeJournal.Views.MainWindow> provider12 = context;
            context.ProvideTargetProperty = global::Avalonia.Controls.Button.CommandProperty;
            global::Avalonia.Data.CompiledBinding compiledBinding12 = compiledBindingExtension12.ProvideValue(provider12);
            context.ProvideTargetProperty = null;
            button17.Bind(commandProperty3, compiledBinding12);
            context.PopParent();
            button16.EndInit();
            global::Avalonia.Controls.Controls children16 = part14.Children;
            global::Avalonia.Controls.Button button18 = new global::Avalonia.Controls.Button();
            global::Avalonia.Controls.Button button19 = button18;
            button18.BeginInit();
            children16.Add(button18);
            global::Avalonia.Controls.Button button20 = button19;
            // part11 now refers to the exit button. The mid-trade button's EndInit has already
            // run.
            part11 = button20;
            context.PushParent(part11);
            global::Avalonia.Controls.Button button21 = part11;
            // The primary class lets styles mark this as the main action of the row.
            button21.Classes.Add("primary");
            button21.Content = "Add Exit";
            global::Avalonia.StyledProperty<global::System.Windows.Input.ICommand> commandProperty4 = global::Avalonia.Controls.Button.CommandProperty;
            // The exit command binds through the property from XamlIlHelpers.TradeAddExitCommand. It is enabled or
            // disabled on its own, separately from the mid-trade button.
            global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension13 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.TradeAddExitCommand(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            global::CompiledAvaloniaXaml.XamlIlContext.Context<global::TradeJournal.Views.MainWindow> provider13 = context;
            context.ProvideTargetProperty = global::Avalonia.Controls.Button.CommandProperty;
            global::Avalonia.Data.CompiledBinding compiledBinding13 = compiledBindingExtension13.ProvideValue(provider13);
            context.ProvideTargetProperty = null;
            button21.Bind(commandProperty4, compiledBinding13);
            context.PopParent();
            button20.EndInit();
            // Closing the action row returns the parent stack to the outer stack.
            context.PopParent();
            stackPanel15.EndInit();
            // Popping the outer stack before its EndInit leaves only the root Border on the parent
            // stack.
            context.PopParent();
            part2.EndInit();
            // This last pop undoes the root push made at the start. EndInit on the root runs after
            // every descendant has finished its own, innermost first.
            context.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)intermediateRoot3).EndInit();
            // The caller receives the same Border that was stored as IntermediateRoot, typed as
            // object.
            return intermediateRoot3;
        }
    }
}
