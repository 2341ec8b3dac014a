using Microsoft.Extensions.Hosting;

namespace Singular.Host.Orchestration;

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Singular.Core.Orchestration;
using Singular.Core.Teams;

/// <summary>
///   Brings the node's declared teams into existence once the host is live — the deploy-time
///   expression of two rules: a node lives off its own teams.json, and it adopts,
///   by method, those already running and creates whatever is missing.
///
///   Deliberately a background service, not a stage of booting: <see cref="TeamProvisioner"/> places
///   requestors and drops an instruction into each one, so it needs the control session,
///   the model catalog and the messaging host behind the Orchestrator — none of
///   which exist until the server is listening. Provisioning at start-up would do the work for the
///   *previous* instance: the requestor answers the delegate and exits, its parent goes with it, and
///   the whole team would vanish the moment the work was done.
///
///   Waiting on <see cref="IHostApplicationLifetime.ApplicationStarted"/> means the gap between "a
///   requestor asked for a team" and "a team exists" never outlives the host, and a team that fails
///   to come up is logged rather than allowed to stop the node serving: the team a
///   machine declares is not more important than the node itself.
/// </summary>
public sealed class TeamProvisioningService : BackgroundService
{
    private readonly IReadOnlyList<string> _folders;
    private readonly IOrchestrator _orchestrator;
    private readonly IHostApplicationLifetime _lifetime;
    private readonly ILoggerFactory _logs;
    private readonly ILogger _log;

    public TeamProvisioningService(
        IReadOnlyList<string> folders, IOrchestrator orchestrator,
        IHostApplicationLifetime lifetime, ILoggerFactory logs)
    {
        _folders = folders;
        _orchestrator = orchestrator;
        _lifetime = lifetime;
        _logs = logs;
        _log = logs.CreateLogger<TeamProvisioningService>();
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // ApplicationStarted is a token, so a callback registered after the host has already
        // started runs at once. TrySetResult tolerates it being raised more than once.
        var started = new TaskCompletionSource();
        var registration = _lifetime.ApplicationStarted.Register(() => started.TrySetResult());

        try
        {
            // If the host stops before it ever starts, this throws and no folder is provisioned.
            // The finally block still disposes the registration.
            await started.Task.WaitAsync(stoppingToken);

            // Folders are handled one at a time in configured order, so a slow team delays every
            // team after it.
            foreach (var folder in _folders)
            {
                try
                {
                    var definition = await TeamProvisioner.LoadAsync(folder, _logs, stoppingToken);
                    if (definition is null)
                    {
                        // A folder without a team definition is logged and skipped. It does not
                        // stop the folders after it.
                        _log.LogError("--team {Folder}: no team.md there; skipped", folder);
                        continue;
                    }
                    await TeamProvisioner.EnsureAsync(_orchestrator, definition, _log, stoppingToken);
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    // Only a cancellation caused by shutdown ends the loop. A cancellation from
                    // anywhere else falls to the handler below and the next folder is still tried.
                    break;
                }
                catch (Exception e)
                {
                    // Any other failure is logged per folder so the node keeps serving.
                    _log.LogError(e, "--team {Folder}: could not bring the team up", folder);
                }
            }
        }
        finally { await registration.DisposeAsync(); }
    }
}
