// Stand-in hub: a plain local replacement of the hub server (HubGateway for hosts, HubDesktopGateway
// for the desktop and agents' tools). It holds one account and one join code from its settings and
// keeps its state in memory (machines optionally in a small JSON file). See README.
using Singular.Stubs.Hub;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddGrpc();
builder.Services.AddSingleton(sp => new HubState(
    builder.Configuration.GetSection("Hub").Get<HubSettings>() ?? new HubSettings(),
    sp.GetRequiredService<ILogger<HubState>>()));

var app = builder.Build();
app.MapGrpcService<HubGatewayService>();
app.MapGrpcService<HubDesktopGatewayService>();
app.Lifetime.ApplicationStarted.Register(() =>
    app.Logger.LogInformation("Stand-in hub listening on {Urls}", string.Join(", ", app.Urls)));
app.Run();

/// <summary>Exposes the entry point to in-process tests.</summary>
public partial class Program;
