/*
 * The program's own versions of the helpers that the decompiled card builders (BuildOpenTrade,
 * BuildOpenAdjustment) call. Avalonia's XAML compiler emits same-named internal types for the
 * markup it compiles; these serve the hand-kept builders: the context is the service provider
 * that compiled bindings and deferred templates ask for the parent stack, the root object and the
 * target property, and each XamlIlHelpers method describes one view-model property that a card
 * binds.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using TradeJournal.ViewModels;

namespace CompiledAvaloniaXaml;

/// <summary>
/// Holds the service-provider context that the card builders pass around while they build a card.
/// CompiledCards.CreateContext in MainWindow.Cards.cs reaches it through CreateContext.
/// </summary>
internal static class XamlIlContext
{
    /// <summary>
    /// Returns a new context on each call, so each builder run starts with its own empty parent
    /// stack. A null provider is allowed and leaves no outer services to fall back on.
    /// </summary>
    public static Context<T> CreateContext<T>(IServiceProvider? serviceProvider) => new(serviceProvider);

    public sealed class Context<T>(IServiceProvider? parentServices)
        : IServiceProvider, IAvaloniaXamlIlParentStackProvider, IRootObjectProvider
    {
        /// <summary>
        /// The local parent stack. PushParent appends and PopParent removes the last item, so the
        /// innermost parent is at the end of the list.
        /// </summary>
        private readonly List<object> parents = [];

        /// <summary>
        /// When no outer root provider exists, this must be set before RootObject or
        /// IntermediateRootObject is read; otherwise they yield null.
        /// </summary>
        public object? IntermediateRoot { get; set; }

        public object? ProvideTargetProperty { get; set; }

        /// <summary>
        /// Prefers the outer provider's root, so a nested context reports the same root as the
        /// context it was created under. IntermediateRoot is used only when there is no outer root.
        /// </summary>
        public object RootObject => parentServices?.GetService(typeof(IRootObjectProvider)) is IRootObjectProvider root
            ? root.RootObject
            : IntermediateRoot!;

        public object IntermediateRootObject => IntermediateRoot!;

        public IEnumerable<object> Parents
        {
            get
            {
                // Walks the local list from the end, so the innermost parent comes first. After
                // PushParent(A) and then PushParent(B), this yields B, then A, then the outer
                // provider's parents.
                for (var index = parents.Count - 1; index >= 0; index--)
                    yield return parents[index];
                // Chains to the outer stack. When the outer provider is itself a Context, the full
                // ancestry comes back from innermost to outermost.
                if (parentServices?.GetService(typeof(IAvaloniaXamlIlParentStackProvider)) is IAvaloniaXamlIlParentStackProvider outer)
                    foreach (var parent in outer.Parents)
                        yield return parent;
            }
        }

        public void PushParent(object parent) => parents.Add(parent);

        /// <summary>
        /// Must pair with an earlier PushParent. On an empty stack, RemoveAt(-1) throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public void PopParent() => parents.RemoveAt(parents.Count - 1);

        /// <summary>
        /// Returns itself for any type it implements: IServiceProvider, the parent-stack and
        /// root-object providers, or the context type. Any other type goes to the outer provider,
        /// and the result is null when there is none.
        /// </summary>
        public object? GetService(Type serviceType)
            => serviceType.IsInstanceOfType(this) ? this : parentServices?.GetService(serviceType);
    }
}

internal static class XamlIlHelpers
{
    /// <summary>
    /// Wraps a typed getter as a read-only ClrPropertyInfo, since the setter is null. The object
    /// source is cast to TSource, so using it on another type throws InvalidCastException.
    /// </summary>
    private static IPropertyInfo Property<TSource, TValue>(string name, Func<TSource, TValue> getter)
        => new ClrPropertyInfo(name, source => getter((TSource)source), null, typeof(TValue));

    // BuildOpenTrade, the open-position card.
    public static IPropertyInfo TradeSymbol() => Property<TradeViewModel, string>(nameof(TradeViewModel.Symbol), vm => vm.Symbol);
    public static IPropertyInfo TradeDirection() => Property<TradeViewModel, string>(nameof(TradeViewModel.Direction), vm => vm.Direction);
    public static IPropertyInfo TradeDisplayNumber() => Property<TradeViewModel, string>(nameof(TradeViewModel.DisplayNumber), vm => vm.DisplayNumber);
    public static IPropertyInfo TradeDateRangeText() => Property<TradeViewModel, string>(nameof(TradeViewModel.DateRangeText), vm => vm.DateRangeText);
    public static IPropertyInfo TradeAttachmentsLabel() => Property<TradeViewModel, string>(nameof(TradeViewModel.AttachmentsLabel), vm => vm.AttachmentsLabel);
    /// <summary>
    /// Commands are described with object as the value type, so the property info reports object
    /// rather than the command's own type. Entries and AmountBrush are handled the same way.
    /// </summary>
    public static IPropertyInfo TradeOpenAttachmentsCommand() => Property<TradeViewModel, object>(nameof(TradeViewModel.OpenAttachmentsCommand), vm => vm.OpenAttachmentsCommand);
    public static IPropertyInfo TradeDeleteCommand() => Property<TradeViewModel, object>(nameof(TradeViewModel.DeleteCommand), vm => vm.DeleteCommand);
    public static IPropertyInfo TradeNotes() => Property<TradeViewModel, string>(nameof(TradeViewModel.Notes), vm => vm.Notes);
    public static IPropertyInfo TradeEntries() => Property<TradeViewModel, object>(nameof(TradeViewModel.Entries), vm => vm.Entries);
    public static IPropertyInfo TradeHasSummary() => Property<TradeViewModel, bool>(nameof(TradeViewModel.HasSummary), vm => vm.HasSummary);
    public static IPropertyInfo TradeSummaryText() => Property<TradeViewModel, string>(nameof(TradeViewModel.SummaryText), vm => vm.SummaryText);
    public static IPropertyInfo TradeAddWhileCommand() => Property<TradeViewModel, object>(nameof(TradeViewModel.AddWhileCommand), vm => vm.AddWhileCommand);
    public static IPropertyInfo TradeAddExitCommand() => Property<TradeViewModel, object>(nameof(TradeViewModel.AddExitCommand), vm => vm.AddExitCommand);

    // BuildOpenAdjustment, the balance-entry card.
    public static IPropertyInfo AdjustmentKindText() => Property<BalanceAdjustmentViewModel, string>(nameof(BalanceAdjustmentViewModel.KindText), vm => vm.KindText);
    public static IPropertyInfo AdjustmentAmountBrush() => Property<BalanceAdjustmentViewModel, object>(nameof(BalanceAdjustmentViewModel.AmountBrush), vm => vm.AmountBrush);
    public static IPropertyInfo AdjustmentTimestampText() => Property<BalanceAdjustmentViewModel, string>(nameof(BalanceAdjustmentViewModel.TimestampText), vm => vm.TimestampText);
    public static IPropertyInfo AdjustmentAmountText() => Property<BalanceAdjustmentViewModel, string>(nameof(BalanceAdjustmentViewModel.AmountText), vm => vm.AmountText);
    public static IPropertyInfo AdjustmentAccountBalanceText() => Property<BalanceAdjustmentViewModel, string>(nameof(BalanceAdjustmentViewModel.AccountBalanceText), vm => vm.AccountBalanceText);
    public static IPropertyInfo AdjustmentDeleteCommand() => Property<BalanceAdjustmentViewModel, object>(nameof(BalanceAdjustmentViewModel.DeleteCommand), vm => vm.DeleteCommand);
}

internal static class XamlDynamicSetters
{
    /// <summary>
    /// Gives the card builders a single call for binding Button.Content. The binding path resolves
    /// against the button's DataContext.
    /// </summary>
    public static void BindContent(Button button, BindingBase binding) => button.Bind(ContentControl.ContentProperty, binding);
}
