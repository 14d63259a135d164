/*
 * The program's own versions of the helpers that the decompiled card builders (Build_2, Build_4)
 * call. Avalonia's XAML compiler emits same-named internal types for the markup it compiles; these
 * serve the hand-kept builders: the context is the service provider that compiled bindings and
 * deferred templates ask for the parent stack, the root object and the target property, and each
 * XamlIlHelpers method describes one view-model property that a card binds.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using TradeJournal.ViewModels;

namespace CompiledAvaloniaXaml;

internal static class XamlIlContext
{
    public static Context<T> CreateContext<T>(IServiceProvider? serviceProvider) => new(serviceProvider);

    public sealed class Context<T>(IServiceProvider? parentServices)
        : IServiceProvider, IAvaloniaXamlIlParentStackProvider, IRootObjectProvider
    {
        private readonly List<object> parents = [];

        public object? IntermediateRoot { get; set; }

        public object? ProvideTargetProperty { get; set; }

        public object RootObject => parentServices?.GetService(typeof(IRootObjectProvider)) is IRootObjectProvider root
            ? root.RootObject
            : IntermediateRoot!;

        public object IntermediateRootObject => IntermediateRoot!;

        public IEnumerable<object> Parents
        {
            get
            {
                for (var index = parents.Count - 1; index >= 0; index--)
                    yield return parents[index];
                if (parentServices?.GetService(typeof(IAvaloniaXamlIlParentStackProvider)) is IAvaloniaXamlIlParentStackProvider outer)
                    foreach (var parent in outer.Parents)
                        yield return parent;
            }
        }

        public void PushParent(object parent) => parents.Add(parent);

        public void PopParent() => parents.RemoveAt(parents.Count - 1);

        public object? GetService(Type serviceType)
            => serviceType.IsInstanceOfType(this) ? this : parentServices?.GetService(serviceType);
    }
}

internal static class XamlIlHelpers
{
    private static IPropertyInfo Property<TSource, TValue>(string name, Func<TSource, TValue> getter)
        => new ClrPropertyInfo(name, source => getter((TSource)source), null, typeof(TValue));

    // Build_2, the open-position card.
    public static IPropertyInfo aum() => Property<TradeViewModel, string>(nameof(TradeViewModel.Symbol), vm => vm.Symbol);
    public static IPropertyInfo auo() => Property<TradeViewModel, string>(nameof(TradeViewModel.Direction), vm => vm.Direction);
    public static IPropertyInfo auq() => Property<TradeViewModel, string>(nameof(TradeViewModel.DisplayNumber), vm => vm.DisplayNumber);
    public static IPropertyInfo aus() => Property<TradeViewModel, string>(nameof(TradeViewModel.DateRangeText), vm => vm.DateRangeText);
    public static IPropertyInfo auu() => Property<TradeViewModel, string>(nameof(TradeViewModel.AttachmentsLabel), vm => vm.AttachmentsLabel);
    public static IPropertyInfo auw() => Property<TradeViewModel, object>(nameof(TradeViewModel.OpenAttachmentsCommand), vm => vm.OpenAttachmentsCommand);
    public static IPropertyInfo auy() => Property<TradeViewModel, object>(nameof(TradeViewModel.DeleteCommand), vm => vm.DeleteCommand);
    public static IPropertyInfo ava() => Property<TradeViewModel, string>(nameof(TradeViewModel.Notes), vm => vm.Notes);
    public static IPropertyInfo avc() => Property<TradeViewModel, object>(nameof(TradeViewModel.Entries), vm => vm.Entries);
    public static IPropertyInfo avs() => Property<TradeViewModel, bool>(nameof(TradeViewModel.HasSummary), vm => vm.HasSummary);
    public static IPropertyInfo avu() => Property<TradeViewModel, string>(nameof(TradeViewModel.SummaryText), vm => vm.SummaryText);
    public static IPropertyInfo avw() => Property<TradeViewModel, object>(nameof(TradeViewModel.AddWhileCommand), vm => vm.AddWhileCommand);
    public static IPropertyInfo avy() => Property<TradeViewModel, object>(nameof(TradeViewModel.AddExitCommand), vm => vm.AddExitCommand);

    // Build_4, the balance-entry card.
    public static IPropertyInfo awa() => Property<BalanceAdjustmentViewModel, string>(nameof(BalanceAdjustmentViewModel.KindText), vm => vm.KindText);
    public static IPropertyInfo awc() => Property<BalanceAdjustmentViewModel, object>(nameof(BalanceAdjustmentViewModel.AmountBrush), vm => vm.AmountBrush);
    public static IPropertyInfo awe() => Property<BalanceAdjustmentViewModel, string>(nameof(BalanceAdjustmentViewModel.TimestampText), vm => vm.TimestampText);
    public static IPropertyInfo awg() => Property<BalanceAdjustmentViewModel, string>(nameof(BalanceAdjustmentViewModel.AmountText), vm => vm.AmountText);
    public static IPropertyInfo awi() => Property<BalanceAdjustmentViewModel, string>(nameof(BalanceAdjustmentViewModel.AccountBalanceText), vm => vm.AccountBalanceText);
    public static IPropertyInfo awk() => Property<BalanceAdjustmentViewModel, object>(nameof(BalanceAdjustmentViewModel.DeleteCommand), vm => vm.DeleteCommand);
}

internal static class XamlDynamicSetters
{
    public static void axp(Button button, BindingBase binding) => button.Bind(ContentControl.ContentProperty, binding);
}
