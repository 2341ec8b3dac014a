using System.Reactive;
using System.Reactive.Linq;
using ReactiveUI;
using Singular.Contracts;
using Singular.Desktop.ViewModels.Services;

namespace Singular.Desktop.ViewModels;

/// <summary>One row in the target-machine picker: a known remote machine, or the local one.</summary>
public sealed record MachineOption(Guid? MachineId, string Label)
{
    /// <summary>
    /// A null MachineId marks the local target, and this shared instance represents it.
    /// </summary>
    public static readonly MachineOption Local = new(null, "This machine");
    public bool IsLocal => MachineId is null;
    /// <summary>
    /// Controls that show the item directly display its Label.
    /// </summary>
    public override string ToString() => Label;
}
