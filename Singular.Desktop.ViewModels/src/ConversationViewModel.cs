/*
 * Keeps the message list for one agent's conversation and sends the user's input to that agent
 * through the orchestration client. Incoming conversation events are handled on the main thread. A
 * full message either completes an existing row with the same id or adds a new one. Streamed
 * chunks grow a placeholder row that is tracked by its string message id until a final chunk or a
 * full message arrives. Send failures and stream errors both surface through LastError, and
 * disposing ends every subscription.
 */
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using DynamicData;
using ReactiveUI;
using Singular.Contracts;
using Singular.Core.Orchestration;
using Singular.Desktop.ViewModels.Services;

namespace Singular.Desktop.ViewModels;

public sealed class ConversationViewModel : ReactiveObject, IDisposable
{
    private readonly SourceList<MessageViewModel> _source = new();
    /// <summary>
    /// Rows that are still streaming, keyed by the chunk's string message id; an entry is removed
    /// when its final chunk or a matching full message arrives.
    /// </summary>
    private readonly Dictionary<string, MessageViewModel> _streaming = new();
    private readonly IOrchestrationClient _client;
    private readonly AgentId _agentId;
    private readonly CompositeDisposable _subs = new();
    private string _inputText = "";
    private string? _lastError;

    public ConversationViewModel(AgentId agentId, IOrchestrationClient client)
    {
        _agentId = agentId;
        _client = client;
        // Changes to _source reach the bound Messages collection on the main thread, so the
        // collection behind the UI is only changed there.
        _source.Connect().ObserveOn(RxSchedulers.MainThreadScheduler).Bind(out var messages).Subscribe().DisposeWith(_subs);
        Messages = messages;
        SendCommand = ReactiveCommand.CreateFromTask(SendAsync,
            this.WhenAnyValue(x => x.InputText, t => !string.IsNullOrWhiteSpace(t)));
        SendCommand.ThrownExceptions.ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(ex => LastError = ex.Message).DisposeWith(_subs);
        client.ConversationEvents(agentId).ObserveOn(RxSchedulers.MainThreadScheduler).Subscribe(OnConversationEvent,
            ex => LastError = ex.Message).DisposeWith(_subs);
    }

    public ReadOnlyObservableCollection<MessageViewModel> Messages { get; }
    public string InputText { get => _inputText; set => this.RaiseAndSetIfChanged(ref _inputText, value); }
    public string? LastError { get => _lastError; set => this.RaiseAndSetIfChanged(ref _lastError, value); }
    public ReactiveCommand<Unit, Unit> SendCommand { get; }

    private async Task SendAsync()
    {
        var text = InputText; // capture before clearing
        LastError = null;
        await _client.SendMessageAsync(_agentId, text);
        // The input is cleared only after the send completes; if it throws, the text stays and
        // ThrownExceptions sets LastError instead.
        InputText = "";
    }

    private void OnConversationEvent(ConversationStreamEvent ev)
    {
        switch (ev)
        {
            case ConversationStreamEvent.FullMessage { Message: var m }:
                // A linear search by Guid id, so a full message for a row that was streamed
                // replaces the accumulated text and finishes that row rather than adding a
                // duplicate.
                var existing = _source.Items.FirstOrDefault(x => x.Id == m.MessageId);
                if (existing is not null) { existing.Text = m.Text; existing.MarkComplete(); _streaming.Remove(m.MessageId.ToString()); }
                else _source.Add(new MessageViewModel(m.MessageId, m.Role, m.Text, m.Timestamp, false));
                break;
            case ConversationStreamEvent.Chunk { MessageId: var mid, Text: var text, IsFinal: var final }:
                if (!_streaming.TryGetValue(mid, out var vm))
                {
                    // A chunk id that does not parse as a Guid gets a fresh random Guid, so that
                    // row can only be found again through its string key in _streaming.
                    vm = new MessageViewModel(Guid.TryParse(mid, out var g) ? g : Guid.NewGuid(), MessageRole.Assistant, "", DateTimeOffset.UtcNow, true);
                    _streaming[mid] = vm;
                    _source.Add(vm);
                }
                vm.Append(text);
                // After the final chunk the id is dropped, so a later chunk with the same id would
                // start a new row.
                if (final) { vm.MarkComplete(); _streaming.Remove(mid); }
                break;
        }
    }

    public void Dispose() => _subs.Dispose();
}
