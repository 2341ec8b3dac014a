using Singular.Hub.Protocol.V1;

namespace Singular.Host.Hub;

/// <summary>
/// Backend hook for cross-agent conversation observations. Each observation is handed to the
/// subscriber's emit callback until the returned subscription is disposed.
/// </summary>
public interface IConversationSource
{
    /// <summary>
    /// emit returns a Task, so delivery of each observation is asynchronous.
    /// </summary>
    IDisposable Subscribe(Func<ConversationPush, Task> emit);
}
