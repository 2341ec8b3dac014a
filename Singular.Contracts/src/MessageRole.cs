/*
 * Assistant is another name for Agent, so both share one value and compare equal.
 */
using System.Text.Json;

namespace Singular.Contracts;

public enum MessageRole { User, Agent, System, Tool, Assistant = Agent }
