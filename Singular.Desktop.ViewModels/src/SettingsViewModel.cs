using System;
using System.Reactive;
using ReactiveUI;
using Singular.Desktop.ViewModels.Services;

namespace Singular.Desktop.ViewModels;

/// <summary>
/// The user's app preferences: the theme toggle and the hub sign-in (URL, email, password).
/// <see cref="Central"/> is kept as a back-reference to the central agent, if there is one.
/// <para>
/// Theme: the toggle is the command passed in; <see cref="Theme"/> mirrors <see cref="IThemeService"/>'s current
/// theme for display and follows its changes.
/// </para>
/// </summary>
public sealed class SettingsViewModel : ReactiveObject
{
    private readonly IUserSettings? _settings;
    private readonly IHubAccess? _hub;
    private readonly Func<System.Threading.Tasks.Task>? _onHubStateChanged;

    private AppTheme _theme;
    private string _hubUrl;
    private string _hubEmail;
    private string _hubPassword = "";
    private bool _isSignedIn;
    private string _hubStatus = "Not signed in";

    /// <summary>Asks the GUI to open an external Uri.</summary>
    public Interaction<Uri, Unit> OpenUrl { get; } = new();

    public SettingsViewModel(
        IThemeService theme,
        ReactiveCommand<Unit, Unit> toggleTheme,
        IUserSettings? settings = null,
        IHubAccess? hubAccess = null,
        Func<System.Threading.Tasks.Task>? onHubStateChanged = null,
        CentralViewModel? central = null)
    {
        Central = central;
        ToggleThemeCommand = toggleTheme;

        // Mirror the service's current theme, and keep Theme in sync with the service from here on.
        _theme = theme.Current;
        // Theme's setter is private, so after this point the service's stream is the only thing
        // that changes it.
        theme.ThemeChanges.Subscribe(t => Theme = t);

        // Hub integration: the URL and email start from the saved settings; onHubStateChanged runs after a
        // sign-in/out.
        _settings = settings;
        _hub = hubAccess;
        _onHubStateChanged = onHubStateChanged;
        // With no saved settings these start empty, which keeps sign-in disabled until the user
        // types both.
        _hubUrl = settings?.HubUrl ?? "";
        _hubEmail = settings?.HubEmail ?? "";

        // Sign in with an existing account: only while signed out and with a URL, an email and a password.
        var canSignIn = this.WhenAnyValue(
            x => x.HubUrl, x => x.HubEmail, x => x.HubPassword, x => x.IsSignedIn,
            (url, email, pass, signedIn) => !signedIn
                && !string.IsNullOrWhiteSpace(url) && !string.IsNullOrWhiteSpace(email) && pass.Length > 0);
        SignInCommand = ReactiveCommand.CreateFromTask(SignInAsync, canSignIn);
        SignOutCommand = ReactiveCommand.CreateFromTask(SignOut, this.WhenAnyValue(x => x.IsSignedIn));
        ForgotPasswordCommand = ReactiveCommand.CreateFromTask(
            async () =>
            {
                // The URL is derived again at run time. HubUrl may have changed since the
                // can-execute check, and a null result opens nothing.
                if (ForgotPasswordUrl(HubUrl) is { } url)
                    await OpenUrl.Handle(url);
            },
            this.WhenAnyValue(x => x.HubUrl, x => x.IsSignedIn,
                (url, signedIn) => !signedIn && ForgotPasswordUrl(url) is not null));
    }

    public ReactiveCommand<Unit, Unit> ForgotPasswordCommand { get; }

    /// <summary>Where to send the user to reset their password: the hub's <c>/forgot-password</c> page,
    /// derived from the hub URL. <see langword="null"/> if the URL doesn't parse as http or https.</summary>
    public static Uri? ForgotPasswordUrl(string? hubUrl)
    {
        // Null, blank or relative input fails TryCreate and yields null, as does any scheme other
        // than http or https.
        if (!Uri.TryCreate(hubUrl?.Trim(), UriKind.Absolute, out var baseUri)) return null;
        if (baseUri.Scheme != Uri.UriSchemeHttp && baseUri.Scheme != Uri.UriSchemeHttps) return null;
        return new Uri(new Uri(baseUri.GetLeftPart(UriPartial.Authority) + "/"), "forgot-password");
    }

    public ReactiveCommand<Unit, Unit> ToggleThemeCommand { get; }
    public ReactiveCommand<Unit, Unit> SignInCommand { get; }
    public ReactiveCommand<Unit, Unit> SignOutCommand { get; }

    public CentralViewModel? Central { get; }
    public bool HasCentral => Central != null;
    public bool HasHub => _hub != null;

    public AppTheme Theme
    {
        get => _theme;
        private set => this.RaiseAndSetIfChanged(ref _theme, value);
    }

    public string HubUrl
    {
        get => _hubUrl;
        set => this.RaiseAndSetIfChanged(ref _hubUrl, value);
    }

    public string HubEmail
    {
        get => _hubEmail;
        set => this.RaiseAndSetIfChanged(ref _hubEmail, value);
    }

    public string HubPassword
    {
        get => _hubPassword;
        set => this.RaiseAndSetIfChanged(ref _hubPassword, value);
    }

    public bool IsSignedIn
    {
        get => _isSignedIn;
        private set => this.RaiseAndSetIfChanged(ref _isSignedIn, value);
    }

    public string HubStatus
    {
        get => _hubStatus;
        private set => this.RaiseAndSetIfChanged(ref _hubStatus, value);
    }

    private async System.Threading.Tasks.Task SignInAsync()
    {
        // Without a hub this returns silently and the status stays as it was.
        if (_hub is null) return;
        try
        {
            HubStatus = "Signing in…";
            // URL and email are trimmed but the password is sent exactly as typed. The call cannot
            // be cancelled.
            await _hub.SignInAsync(HubUrl.Trim(), HubEmail.Trim(), HubPassword, System.Threading.CancellationToken.None);
            // The password is cleared only on success. After a failure it stays, so the user can
            // retry.
            HubPassword = "";
            IsSignedIn = true;
            HubStatus = $"Signed in as {_hub.SignedInEmail}";
            // Settings are written only after a successful sign-in, and they store the trimmed
            // values.
            if (_settings is not null)
            {
                _settings.HubUrl = HubUrl.Trim();
                _settings.HubEmail = HubEmail.Trim();
                await _settings.SaveAsync();
            }
            if (_onHubStateChanged is not null) await _onHubStateChanged();
        }
        catch (Exception ex)
        {
            // This also catches a failure in the save or the callback, after which the session the
            // hub gave is still shown as signed in.
            IsSignedIn = _hub.IsSignedIn;
            HubStatus = IsSignedIn ? $"Signed in as {_hub.SignedInEmail}; {Compact(ex.Message)}" : $"Sign-in failed: {Compact(ex.Message)}";
        }
    }

    private async System.Threading.Tasks.Task SignOut()
    {
        _hub?.SignOut();
        IsSignedIn = false;
        HubStatus = "Not signed in";
        try { if (_onHubStateChanged is not null) await _onHubStateChanged(); }
        catch (Exception ex) { HubStatus = $"Not signed in; {Compact(ex.Message)}"; }
    }

    /// <summary>
    /// Messages over 120 characters are cut to 120 plus "…", so a 300-character message shows as
    /// 121.
    /// </summary>
    private static string Compact(string message)
        => message.Length > 120 ? message[..120] + "…" : message;
}
