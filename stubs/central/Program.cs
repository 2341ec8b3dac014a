// Stand-in Central: a plain local replacement of the Central sign-in and inventory service that the
// desktop's CentralAccess calls: POST /api/auth/sign-in, GET /api/tree, GET /api/join-requests and
// POST /api/join-requests/{id}/approve or /reject. The one account, the org's hubs and machines and
// the seeded hub-join requests come from its settings (section "Central"); sessions and decisions are
// kept in memory. See README.
using Singular.Stubs.Central;

CentralServer.Build(args).Run();

namespace Singular.Stubs.Central
{
    public static class CentralServer
    {
        /// <summary>
        /// Settings come from the appsettings.json beside the binary, then the command line
        /// (--urls http://localhost:PORT --Central:Email ... --Central:Password ... --Central:EmailConfirmed false).
        /// </summary>
        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
            builder.Services.AddSingleton(sp => new CentralState(
                builder.Configuration.GetSection("Central").Get<CentralSettings>() ?? new CentralSettings(),
                sp.GetRequiredService<ILogger<CentralState>>()));

            var app = builder.Build();
            // 401: no such account or a wrong password; 403: the right password for an unconfirmed email.
            app.MapPost("/api/auth/sign-in", (SignInBody body, CentralState state) => state.SignIn(body.Email ?? "", body.Password ?? "") switch
            {
                { Token: { } token } => Results.Ok(token),
                { Confirmed: false } => Results.StatusCode(StatusCodes.Status403Forbidden),
                _ => Results.Unauthorized(),
            });
            app.MapGet("/api/tree", (HttpRequest request, CentralState state) =>
                state.Authorized(request) ? Results.Ok(state.Tree()) : Results.Unauthorized());
            app.MapGet("/api/join-requests", (HttpRequest request, CentralState state) =>
                state.Authorized(request) ? Results.Ok(state.PendingRequests()) : Results.Unauthorized());
            app.MapPost("/api/join-requests/{id:guid}/approve", (Guid id, HttpRequest request, CentralState state) =>
                state.Authorized(request) ? Results.StatusCode(state.Decide(id, approve: true)) : Results.Unauthorized());
            app.MapPost("/api/join-requests/{id:guid}/reject", (Guid id, HttpRequest request, CentralState state) =>
                state.Authorized(request) ? Results.StatusCode(state.Decide(id, approve: false)) : Results.Unauthorized());
            app.Lifetime.ApplicationStarted.Register(() =>
                app.Logger.LogInformation("Stand-in Central listening on {Urls}", string.Join(", ", app.Urls)));
            return app;
        }
    }

    public sealed record SignInBody(string? Email, string? Password);
}
