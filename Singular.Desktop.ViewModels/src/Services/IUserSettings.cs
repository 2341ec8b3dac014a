namespace Singular.Desktop.ViewModels.Services;

/// <summary>
/// Per-user preference store.
/// </summary>
public interface IUserSettings
{
    /// <summary>The active visual theme (Dark / Light).</summary>
    AppTheme Theme { get; set; }

    /// <summary>URL of the last-connected Hub (empty when never connected).</summary>
    string HubUrl { get; set; }

    /// <summary>Email of the last Hub sign-in (empty when never signed in).</summary>
    string HubEmail { get; set; }

    /// <summary>URL of the last central the Central view connected to (empty when never connected).</summary>
    string CentralUrl { get; set; }

    /// <summary>Email of the last central sign-in (empty when never signed in).</summary>
    string CentralEmail { get; set; }

    /// <summary>Persists current values.</summary>
    Task SaveAsync();
}
