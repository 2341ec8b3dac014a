namespace Singular.Desktop.ViewModels.Services;

/// <summary>Whether a Hub/central node marks a machine reachable.</summary>
public enum NodePresence
{
    /// <summary>The machine is online and reachable.</summary>
    Reachable,
    /// <summary>The machine is known but offline.</summary>
    Unreachable,
}
