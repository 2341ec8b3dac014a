/*
 * One roster entry: a teammate's id, name, status and capabilities.
 */
using System.Collections.Generic;
using System.Collections.Concurrent;
using Singular.Contracts;
using Singular.Runtime.Abstractions;

namespace Singular.Core.Coordination;

public sealed record TeammateInfo(
    AgentId Id,
    string Name,
    AgentStatus Status,
    IReadOnlySet<string> Capabilities);
