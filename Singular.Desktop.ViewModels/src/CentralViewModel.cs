/*
 * Drives sign-in to a Central service and shows the organisation's hub tree as NodeViewModels,
 * along with a count summary. SignInAsync authenticates, clears the password, saves the trimmed
 * URL and email when settings are given, then calls RefreshAsync. RefreshAsync rebuilds Nodes from
 * the fetched tree and drops to the signed-out state whenever the service reports its session is
 * gone. Command availability follows IsSignedIn: sign-in needs to be signed out with URL, email
 * and password filled, while sign-out and refresh need to be signed in.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Threading.Tasks;
using ReactiveUI;
using Singular.Desktop.ViewModels.Services;

namespace Singular.Desktop.ViewModels;

/// The Central org tooling: sign in to the org directory and browse its tree.
public sealed class CentralViewModel : ReactiveObject
{
    private readonly ICentralAccess _central;
    private readonly IUserSettings? _settings;
    private readonly Func<DateTimeOffset> _now;

    public CentralViewModel(
        ICentralAccess central,
        IUserSettings? settings = null,
        Func<DateTimeOffset>? now = null)
    {
        _central = central;
        _settings = settings;
        // The clock is handed to every hub node as it is built. A caller can supply a fixed clock
        // in place of the current UTC time.
        _now = now ?? (() => DateTimeOffset.UtcNow);
        // Saved URL and email prefill the form. Without settings, both start empty.
        _centralUrl = settings?.CentralUrl ?? "";
        _email = settings?.CentralEmail ?? "";

        // URL and email must contain a non-whitespace character. The password only needs to be
        // non-empty, so a password of spaces counts.
        var canSignIn = this.WhenAnyValue(
            x => x.CentralUrl,
            x => x.Email,
            x => x.Password,
            x => x.IsSignedIn,
            (url, email, pass, signedIn) =>
                !signedIn && !string.IsNullOrWhiteSpace(url) && !string.IsNullOrWhiteSpace(email) && pass.Length > 0);

        SignInCommand = ReactiveCommand.CreateFromTask(SignInAsync, canSignIn);
        SignOutCommand = ReactiveCommand.Create(SignOut, this.WhenAnyValue(x => x.IsSignedIn));
        RefreshCommand = ReactiveCommand.CreateFromTask(RefreshAsync, this.WhenAnyValue(x => x.IsSignedIn));
    }

    public ObservableCollection<NodeViewModel> Nodes { get; } = new();

    public ReactiveCommand<Unit, Unit> SignInCommand { get; }
    public ReactiveCommand<Unit, Unit> SignOutCommand { get; }
    public ReactiveCommand<Unit, Unit> RefreshCommand { get; }

    private string _centralUrl;
    public string CentralUrl
    {
        get => _centralUrl;
        set => this.RaiseAndSetIfChanged(ref _centralUrl, value);
    }

    private string _email;
    public string Email
    {
        get => _email;
        set => this.RaiseAndSetIfChanged(ref _email, value);
    }

    private string _password = "";
    public string Password
    {
        get => _password;
        set => this.RaiseAndSetIfChanged(ref _password, value);
    }

    private bool _isSignedIn;
    public bool IsSignedIn
    {
        get => _isSignedIn;
        private set => this.RaiseAndSetIfChanged(ref _isSignedIn, value);
    }

    private string _orgName = "";
    public string OrgName
    {
        get => _orgName;
        private set => this.RaiseAndSetIfChanged(ref _orgName, value);
    }

    private string _status = "Not signed in";
    public string Status
    {
        get => _status;
        private set => this.RaiseAndSetIfChanged(ref _status, value);
    }

    // Plain counts, not a worded verdict.
    private string _summary = "";
    public string Summary
    {
        get => _summary;
        private set => this.RaiseAndSetIfChanged(ref _summary, value);
    }

    /// Whether the last visit to Central actually succeeded.
    private bool _isReachable;
    public bool IsReachable
    {
        get => _isReachable;
        private set => this.RaiseAndSetIfChanged(ref _isReachable, value);
    }

    private async Task SignInAsync()
    {
        try
        {
            Status = "Signing in…";
            await _central.SignInAsync(CentralUrl.Trim(), Email.Trim(), Password);
            // The password is cleared only after a successful sign-in. On failure it stays so the
            // user can retry.
            Password = "";
            IsSignedIn = true;
            if (_settings is not null)
            {
                _settings.CentralUrl = CentralUrl.Trim();
                _settings.CentralEmail = Email.Trim();
                await _settings.SaveAsync();
            }
            // RefreshAsync catches its own errors. A tree fetch failure therefore shows up as
            // "Central unreachable", not "Sign-in failed".
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            IsSignedIn = false;
            IsReachable = false;
            Status = "Sign-in failed: " + Compact(ex.Message);
        }
    }

    private void SignOut()
    {
        _central.SignOut();
        IsSignedIn = false;
        IsReachable = false;
        OrgName = "";
        Summary = "";
        Nodes.Clear();
        Status = "Not signed in";
    }

    public async Task RefreshAsync()
    {
        // This asks the service, not the local IsSignedIn flag. A session that ended elsewhere is
        // caught here before any fetch.
        if (!_central.IsSignedIn)
        {
            // The session is gone, so fall back to the signed-out state rather than
            // showing a stale tree.
            if (IsSignedIn) SignOut();
            return;
        }

        try
        {
            var tree = await _central.GetTreeAsync();
            OrgName = tree.OrgName;
            Nodes.Clear();
            foreach (var hub in tree.Hubs)
                Nodes.Add(NodeViewModel.FromHub(hub, _now()));

            Summary = Summarize(tree);
            IsReachable = true;
            Status = "Signed in as " + _central.SignedInEmail;
        }
        catch (Exception ex)
        {
            IsReachable = false;
            // If the failed call also ended the session, this resets to signed out. Status is
            // written after SignOut because SignOut overwrites it with "Not signed in".
            if (!_central.IsSignedIn)
            {
                SignOut();
                Status = Compact(ex.Message);
            }
            else
            {
                Status = "Central unreachable: " + Compact(ex.Message);
            }
        }
    }

    /// <summary>
    /// Counts cover nested hubs too. Example: org "Lab" with one hub holding a child hub, three
    /// machines in total and two reachable gives "Lab · 2 hubs · 2 of 3 machines reachable".
    /// </summary>
    private static string Summarize(CentralTree tree)
    {
        var hubs = Flatten(tree.Hubs).ToList();
        var machines = hubs.SelectMany(h => h.Machines).ToList();
        var reachable = machines.Count(m => m.Presence == NodePresence.Reachable);
        return $"{tree.OrgName} · {hubs.Count} hub{(hubs.Count == 1 ? "" : "s")} · {reachable} of {machines.Count} machine{(machines.Count == 1 ? "" : "s")} reachable";
    }

    private static string Compact(string message) =>
        message.Length > 120 ? message[..120] + "…" : message;

    /// <summary>
    /// Parents come before their children, depth first. A with children B and C, where B has child
    /// D, yields A, B, D, C.
    /// </summary>
    internal static System.Collections.Generic.IEnumerable<CentralHubNode> Flatten(
        System.Collections.Generic.IEnumerable<CentralHubNode> nodes) =>
        nodes.SelectMany(n => Flatten(n.Children).Prepend(n));
}
