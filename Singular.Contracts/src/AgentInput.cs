namespace Singular.Contracts;

public sealed record AgentInput(string Text, IReadOnlyDictionary<string, string>? Metadata = null, Guid? MessageId = null);
