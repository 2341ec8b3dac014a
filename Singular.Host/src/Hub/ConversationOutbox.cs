namespace Singular.Host.Hub;

using System;
using Singular.Hub.Protocol.V1;

/// <summary>
///   The link's conversation outbox: every fact <see cref="IConversationSource"/> announces, held
///   for the Hub. A push stays queued for a while after it reached the wire,
///   so a Hub that lost its half of the outbox is replayed it on the next attach — and nothing
///   notices, because the domain behind the source has neither reconnected nor done anything
///   differently.
/// </summary>
public sealed class ConversationOutbox(
    IConversationSource source, int capacity = ConversationOutbox.DefaultCapacity, TimeProvider? clock = null)
    : HubOutbox<ConversationPush>(source.Subscribe, capacity, clock);

/// <summary>
/// This is the same outbox carrying usage pushes. Each instance has its own queue and capacity, so
/// usage traffic never evicts conversation pushes or the reverse.
/// </summary>
public sealed class UsageOutbox(
    IUsageSource source, int capacity = UsageOutbox.DefaultCapacity, TimeProvider? clock = null)
    : HubOutbox<UsagePush>(source.Subscribe, capacity, clock);
