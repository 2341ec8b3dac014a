namespace Singular.Desktop.ViewModels;

/// <summary>The views reachable from the shell's left nav rail.</summary>
public enum NavPage
{
    /// <summary>Grid of all agents across the local core and connected clients.</summary>
    Dashboard,
    /// <summary>Create / switch projects.</summary>
    Workspace,
    /// <summary>Define reusable agent teams.</summary>
    Teams,
    /// <summary>Local preferences.</summary>
    Settings,
    /// <summary>Join and tool requests awaiting a yes.</summary>
    Approvals,
}

/// <summary>Which root a desktop tree node represents (hub or machine).</summary>
public enum NodeKind
{
    /// <summary>A hub root node.</summary>
    Hub,
    /// <summary>A machine child node.</summary>
    Machine,
}
