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
