using ReactiveUI.Primitives.Concurrency;

namespace Singular.Desktop.ViewModels;

/// <summary>
/// ReactiveUI 26 hands out <see cref="RxSchedulers.MainThreadScheduler"/> as an <see cref="ISequencer"/>,
/// whose operators live in ReactiveUI.Primitives; these take precedence in this namespace so the
/// System.Reactive operators stay in use everywhere else.
/// </summary>
internal static class SequencerExtensions
{
    public static IObservable<T> ObserveOn<T>(this IObservable<T> source, ISequencer sequencer) =>
        ReactiveUI.Primitives.LinqExtensions.ObserveOn(source, sequencer);

    public static IObservable<T> Throttle<T>(this IObservable<T> source, TimeSpan dueTime, ISequencer sequencer) =>
        ReactiveUI.Primitives.LinqExtensions.Throttle(source, dueTime, sequencer);
}
