/*
 * Builds one balance-entry card as a control tree: a Border holding a three-column Grid, with a
 * left stack of two captions, a value in the middle column and a right stack with detail text and
 * a delete button. Every data-driven property goes through the local BindTo helper, which turns a
 * property info into a compiled binding and attaches it to its target. The shared context holds a
 * target property only while each binding is being produced. The card sets no DataContext of its
 * own, so its bindings resolve against the one it inherits.
 */
#nullable disable
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Markup.Xaml.MarkupExtensions;
namespace TradeJournal.Views;
partial class MainWindow : global::Avalonia.Controls.Window
{
    private partial class CompiledCards
    {
        public static object BuildOpenAdjustment(global::System.IServiceProvider serviceProvider)
        {
            var context = CreateContext(serviceProvider);

            // Builds a single-step path from source with an INotifyPropertyChanged accessor, so
            // the target refreshes whenever the source raises PropertyChanged for that property.
            void BindTo(AvaloniaObject target, AvaloniaProperty property, IPropertyInfo source)
            {
                var binding = new CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder()
                    .Property(source, global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build());
                // ProvideValue reads the target property from the context, so it must be set first
                // and cleared afterwards so a later call never sees a stale property.
                context.ProvideTargetProperty = property;
                var value = binding.ProvideValue(context);
                context.ProvideTargetProperty = null;
                target.Bind(property, value);
            }

            var card = new Border();
            card.Classes.Add("trade-card");
            // Marks the card itself as a drop target, so drag-and-drop events can reach it.
            DragDrop.SetAllowDrop(card, true);

            // The star column takes the leftover width, so the caption stack absorbs any squeeze
            // while the value and right stack keep their natural widths.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                ColumnSpacing = 12
            };
            card.Child = grid;

            var leftPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                VerticalAlignment = VerticalAlignment.Center
            };
            grid.Children.Add(leftPanel);

            var primaryText = new TextBlock
            {
                FontSize = 19,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            leftPanel.Children.Add(primaryText);
            BindTo(primaryText, TextBlock.TextProperty, global::CompiledAvaloniaXaml.XamlIlHelpers.AdjustmentKindText());
            // Uses the same source as the value's foreground, so the primary caption and the value
            // always share one colour.
            BindTo(primaryText, TextBlock.ForegroundProperty, global::CompiledAvaloniaXaml.XamlIlHelpers.AdjustmentAmountBrush());

            var secondaryText = new TextBlock
            {
                Foreground = new ImmutableSolidColorBrush(0xFF858585u),
                VerticalAlignment = VerticalAlignment.Center
            };
            leftPanel.Children.Add(secondaryText);
            BindTo(secondaryText, TextBlock.TextProperty, global::CompiledAvaloniaXaml.XamlIlHelpers.AdjustmentTimestampText());

            var valueText = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Without this the value would default to column 0 and overlap the caption stack.
            Grid.SetColumn(valueText, 1);
            grid.Children.Add(valueText);
            BindTo(valueText, TextBlock.TextProperty, global::CompiledAvaloniaXaml.XamlIlHelpers.AdjustmentAmountText());
            BindTo(valueText, TextBlock.ForegroundProperty, global::CompiledAvaloniaXaml.XamlIlHelpers.AdjustmentAmountBrush());

            var rightPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(rightPanel, 2);
            grid.Children.Add(rightPanel);

            var infoText = new TextBlock
            {
                Foreground = new ImmutableSolidColorBrush(0xFFCCCCCCu),
                VerticalAlignment = VerticalAlignment.Center
            };
            rightPanel.Children.Add(infoText);
            BindTo(infoText, TextBlock.TextProperty, global::CompiledAvaloniaXaml.XamlIlHelpers.AdjustmentAccountBalanceText());

            var deleteButton = new Button();
            rightPanel.Children.Add(deleteButton);
            deleteButton.Classes.Add("icon");
            deleteButton.Classes.Add("delete-icon");
            deleteButton.Content = "\uE74D";
            // A bound command whose CanExecute returns false leaves the button disabled.
            BindTo(deleteButton, Button.CommandProperty, global::CompiledAvaloniaXaml.XamlIlHelpers.AdjustmentDeleteCommand());
            ToolTip.SetTip(deleteButton, "Delete Balance Entry");

            // Bindings stay unresolved until the returned card gets a DataContext from where it is
            // placed.
            return card;
        }
    }
}
