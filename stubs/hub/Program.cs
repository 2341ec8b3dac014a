// Stand-in hub: a plain local replacement of the hub server (HubGateway for hosts, HubDesktopGateway
// for the desktop and agents' tools). It holds one account and one join code from its settings and
// keeps its state in memory (machines optionally in a small JSON file). See README.
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Singular.Stubs.Hub;

HubServer.Build(args).Run();

namespace Singular.Stubs.Hub
{
    public static class HubServer
    {
        /// <summary>
        /// Settings come from the appsettings.json beside the binary, then the command line
        /// (--urls http://127.0.0.1:PORT --Hub:Email ... --Hub:Password ... --Hub:JoinCode ...).
        /// </summary>
        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
            // gRPC without TLS: HTTP/2 only (h2c), as the hosts and the desktop call it.
            builder.WebHost.ConfigureKestrel(k => k.ConfigureEndpointDefaults(o => o.Protocols = HttpProtocols.Http2));
            builder.Services.AddGrpc();
            builder.Services.AddSingleton(sp => new HubState(
                builder.Configuration.GetSection("Hub").Get<HubSettings>() ?? new HubSettings(),
                sp.GetRequiredService<ILogger<HubState>>()));

            var app = builder.Build();
            app.MapGrpcService<HubGatewayService>();
            app.MapGrpcService<HubDesktopGatewayService>();
            app.Lifetime.ApplicationStarted.Register(() =>
                app.Logger.LogInformation("Stand-in hub listening on {Urls}", string.Join(", ", app.Urls)));
            return app;
        }
    }
}
