using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace Singular.Desktop.ViewModels.Services;

/// <summary>The two top-level visual themes the shell supports.</summary>
public enum AppTheme
{
    /// <summary>Default Fluent dark palette.</summary>
    Dark,
    /// <summary>Fluent light palette.</summary>
    Light,
}

/// <summary>
/// Process-local theme state. The shell subscribes to <see cref="ThemeChanges"/>
/// and updates <c>App.Current.RequestedThemeVariant</c>; the settings view
/// model binds its toggle to <see cref="Set"/>/<see cref="Toggle"/>.
/// </summary>
public interface IThemeService
{
    /// <summary>The currently active theme.</summary>
    AppTheme Current { get; }

    /// <summary>Hot observable — fires on every <see cref="Set"/> or <see cref="Toggle"/>.</summary>
    IObservable<AppTheme> ThemeChanges { get; }

    /// <summary>Sets the active theme. Idempotent: no notification fires if the theme is unchanged.</summary>
    void Set(AppTheme theme);

    /// <summary>Flips between <see cref="AppTheme.Dark"/> and <see cref="AppTheme.Light"/>.</summary>
    void Toggle();
}

/// <summary>
/// The process-local <see cref="IThemeService"/>: starts on <see cref="AppTheme.Dark"/>, the variant
/// App.axaml requests, and publishes each change to its subscribers.
/// </summary>
public sealed class ThemeService : IThemeService
{
    private readonly Subject<AppTheme> _changes = new();

    public AppTheme Current { get; private set; } = AppTheme.Dark;

    public IObservable<AppTheme> ThemeChanges => _changes.AsObservable();

    public void Set(AppTheme theme)
    {
        if (theme == Current) return;
        Current = theme;
        _changes.OnNext(theme);
    }

    public void Toggle() => Set(Current == AppTheme.Dark ? AppTheme.Light : AppTheme.Dark);
}
