using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Singular.Host;

/// <summary>
/// The host process's own plain-HTTP health endpoint.
///
/// It answers a GET with the application name and an ok flag. It is a process
/// fact and nothing else.
/// </summary>
public static class HostHealth
{
    public const string Route = "/healthz";

    public const string AppName = "singular-host";

    /// <summary>
    /// Every GET answers {app, ok: true}, so a reply only shows the process is serving HTTP.
    /// </summary>
    public static IEndpointConventionBuilder MapHostHealth(this IEndpointRouteBuilder app) =>
        app.MapGet(Route, () => Results.Json(new { app = AppName, ok = true }));
}
