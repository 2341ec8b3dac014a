/*
 * Immutable record pairing a task id with a message id.
 */
using System;

namespace Singular.Core.Coordination;

public sealed record DelegationReceipt(Guid TaskId, Guid MessageId);
