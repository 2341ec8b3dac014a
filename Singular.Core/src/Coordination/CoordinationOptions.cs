/*
 * Holds coordination settings; delegation timeout defaults to ten minutes.
 */
using System;

namespace Singular.Core.Coordination;

public sealed record CoordinationOptions
{
    public TimeSpan DelegationTimeout { get; init; } = TimeSpan.FromMinutes(10);
}
