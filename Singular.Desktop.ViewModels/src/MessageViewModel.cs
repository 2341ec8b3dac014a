/*
 * Holds one transcript message whose Text and IsStreaming raise change notifications, so a bound
 * view updates while a streaming reply grows. Id, Role and Timestamp are fixed at construction.
 */
using ReactiveUI;
using Singular.Contracts;

namespace Singular.Desktop.ViewModels;

/// <summary>A single transcript entry. Streaming replies are mutated on the fly.</summary>
public sealed class MessageViewModel : ReactiveObject
{
    private string _text;
    private bool _isStreaming;

    public MessageViewModel(System.Guid id, MessageRole role, string text, System.DateTimeOffset timestamp, bool isStreaming = false)
    {
        Id = id;
        Role = role;
        _text = text;
        Timestamp = timestamp;
        _isStreaming = isStreaming;
    }

    public System.Guid Id { get; }
    public MessageRole Role { get; }
    public System.DateTimeOffset Timestamp { get; }

    public string Text
    {
        get => _text;
        set => this.RaiseAndSetIfChanged(ref _text, value);
    }

    public bool IsStreaming
    {
        get => _isStreaming;
        set => this.RaiseAndSetIfChanged(ref _isStreaming, value);
    }

    /// <summary>
    /// Each chunk goes through the Text setter, so every append raises a notification with the
    /// whole text so far.
    /// </summary>
    public void Append(string chunk) => Text += chunk;
    public void MarkComplete() => IsStreaming = false;
}
