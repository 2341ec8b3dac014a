/*
 * Presents the project list and a new-project command supplied by the caller, plus the Claude CLI
 * status, which is fetched on demand. Opening a project is forwarded to a callback given at
 * construction, so navigation stays with the owner. ClaudeStatus stays null until ProbeClaudeAsync
 * has completed once.
 */
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Disposables;
using ReactiveUI;
using Singular.Desktop.ViewModels.Services;

namespace Singular.Desktop.ViewModels;

public sealed class DashboardViewModel : ReactiveObject, IDisposable
{
    private readonly IClaudeCliProbe _probe;
    private readonly Action<ProjectViewModel> _openProject;
    private readonly CompositeDisposable _subs = new();
    private ClaudeCliStatus? _claudeStatus;

    public DashboardViewModel(
        IClaudeCliProbe probe,
        ReadOnlyObservableCollection<ProjectViewModel> projects,
        ReactiveCommand<Unit, Unit> newProjectCommand,
        Action<ProjectViewModel> openProject)
    {
        _probe = probe;
        _openProject = openProject;
        Projects = projects;
        NewProjectCommand = newProjectCommand;
        // The command's parameter is the clicked project row, which is passed unchanged to the
        // owner's callback.
        OpenProjectCommand = ReactiveCommand.Create<ProjectViewModel>(vm => _openProject(vm));
    }

    public ReadOnlyObservableCollection<ProjectViewModel> Projects { get; }
    public ReactiveCommand<Unit, Unit> NewProjectCommand { get; }
    public ReactiveCommand<ProjectViewModel, Unit> OpenProjectCommand { get; }

    public ClaudeCliStatus? ClaudeStatus { get => _claudeStatus; private set => this.RaiseAndSetIfChanged(ref _claudeStatus, value); }

    /// <summary>
    /// Each call replaces the status; change notification fires only when the new value differs
    /// from the current one.
    /// </summary>
    public async Task ProbeClaudeAsync() => ClaudeStatus = await _probe.ProbeAsync();

    public void Dispose() => _subs.Dispose();
}
