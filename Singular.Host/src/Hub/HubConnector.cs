using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text.Json;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Grpc.Net.Client;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Singular.Hub.Protocol.V1;
using Singular.Host.Tools;

namespace Singular.Host.Hub;

/// <summary>
/// Keeps one outbound connection from this host to a hub: join, authenticate every time,
/// heartbeat, stream the directory snapshot, and service the browser calls the hub brokers.
///
/// Everything here is one bidirectional stream.
/// </summary>
public sealed class HubConnector : BackgroundService
{
	public static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(15);

	private static readonly TimeSpan BackoffFloor = TimeSpan.FromSeconds(5);
	private static readonly TimeSpan BackoffCeiling = TimeSpan.FromSeconds(60);

	private readonly string hubUrl;
	private readonly string joinCode;
	private readonly string dataDirectory;
	private readonly string displayName;
	private readonly IDirectorySource directory;
	private readonly IRoutedCallDispatcher dispatcher;
	private readonly IConversationSource conversations;
	private readonly ILogger<HubConnector> log;

	internal const string CredentialFileName = "hub-credential.json";

	private string CredentialPath => Path.Combine(dataDirectory, CredentialFileName);
	private string JoinRequestPath => Path.Combine(dataDirectory, "hub-join-request.json");

	/// <summary>
	/// Where in the hub's tree this machine asks to be paired when there is no join code.
	/// </summary>
	public string JoinUnder { get; init; } = "";

	/// <summary>How often the outstanding request is checked while waiting for an approval.</summary>
	public TimeSpan JoinPollInterval { get; init; } = TimeSpan.FromSeconds(15);

	/// <summary>This host's tool cache. Null when the host was started without a library.</summary>
	public ToolCache? ToolCache { get; init; }

	/// <summary>Tool labels to advertise in the hello.</summary>
	public IReadOnlyList<string> ToolLabels { get; init; } = [];

	/// <summary>
	/// Where completed turns wait while the hub is unreachable. When null the connector
	/// uses an outbox of its own.
	/// </summary>
	public ConversationOutbox? Outbox { get; init; }

	/// <summary>Usage samples to forward. Null when the host cannot read them.</summary>
	public IUsageSource? Usage { get; init; }

	private ConversationOutbox? _ownOutbox;
	private UsageOutbox? _usageOutbox;
	/// <summary>Set once a stream's hello is accepted; RunAsync reads and clears it after the drop.</summary>
	private bool _linkUp;

	public HubConnector(
		string hubUrl,
		string joinCode,
		string dataDirectory,
		string displayName,
		IDirectorySource directory,
		IRoutedCallDispatcher dispatcher,
		IConversationSource conversations,
		ILogger<HubConnector> log)
	{
		this.hubUrl = hubUrl;
		this.joinCode = joinCode;
		this.dataDirectory = dataDirectory;
		this.displayName = displayName;
		this.directory = directory;
		this.dispatcher = dispatcher;
		this.conversations = conversations;
		this.log = log;
	}

	protected override async Task ExecuteAsync(CancellationToken stoppingToken)
	{
		try
		{
			await RunAsync(stoppingToken);
		}
		finally
		{
			_ownOutbox?.Dispose();
			_usageOutbox?.Dispose();
		}
	}

	private async Task RunAsync(CancellationToken stoppingToken)
	{
		// Only fall back to our own queue when nobody shared one.
		_ownOutbox = Outbox is null ? new ConversationOutbox(conversations) : null;
		_usageOutbox = Usage is null ? null : new UsageOutbox(Usage);

		var machineId = MachineIdentity.GetOrCreate(dataDirectory);
		log.LogInformation("Hub link starting: machine {MachineId} -> {HubUrl} (dataDir {DataDir})", machineId, hubUrl, dataDirectory);

		var backoff = BackoffFloor;

		while (!stoppingToken.IsCancellationRequested)
		{
			try
			{
				var credential = await LoadOrRedeemCredentialAsync(machineId, stoppingToken);
				if (credential is null)
				{
					log.LogWarning("Hub URL configured but no credential and no join code; hub link disabled");
					break;
				}

				await RunStreamAsync(machineId, credential, stoppingToken);
				backoff = BackoffFloor;
			}
			catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
			{
				break;
			}
			catch (CredentialRejectedException ex)
			{
				// Both branches below leave the loop, so the link stays off until restart. On the
				// next start, the join code or a join request is the only way back in.
				log.LogWarning("Hub rejected credential ({Reason}); deleting stored credential. Re-pair with a new join code.", ex.Message);
				// Stop hammering a hub that will never accept this credential; require a new join code.
				try
				{
					File.Delete(CredentialPath);
					break;
				}
				catch
				{
					break;
				}
			}
			catch (Exception ex)
			{
				// A stream that came up before it dropped was a success, so the wait starts again
				// from the floor.
				if (_linkUp) backoff = BackoffFloor;
				_linkUp = false;
				log.LogWarning("Hub link down ({Message}); retrying in {Backoff}s", ex.Message, backoff.TotalSeconds);
			}

			// Reached after a failed attempt. When the host is stopping, the delay throws and ends
			// RunAsync, and ExecuteAsync's finally still disposes the outboxes.
			await Task.Delay(backoff, stoppingToken);
			// Doubles the wait and caps it at the ceiling: 5s, 10s, 20s, 40s, 60s, then 60s on
			// every later failure.
			backoff = TimeSpan.FromTicks(Math.Min(backoff.Ticks * 2, BackoffCeiling.Ticks));
		}
	}

	/// <summary>
	/// First connection redeems the join code; every later one presents what it got back.
	/// Returns null when there is nothing to present and no code to redeem.
	///
	/// Without a stored credential or a join code, a join request is made when a place to
	/// pair under is set. Saving a credential after one works is what makes the pairing
	/// survive the host restarting.
	/// </summary>
	private async Task<string?> LoadOrRedeemCredentialAsync(Guid machineId, CancellationToken ct)
	{
		if (File.Exists(CredentialPath))
		{
			// A file whose credential is empty, or a torn write, is ignored, and pairing runs again.
			StoredHubCredential? stored = null;
			try { stored = JsonSerializer.Deserialize<StoredHubCredential>(await File.ReadAllTextAsync(CredentialPath, ct)); }
			catch (JsonException) { }
			if (stored?.Credential is { Length: > 0 })
				return stored.Credential;
		}

		// Used only for redeeming or for a join request. The stream opens its own channel.
		using var channel = GrpcChannel.ForAddress(hubUrl);
		var client = new HubGateway.HubGatewayClient(channel);

		if (string.IsNullOrWhiteSpace(joinCode))
		{
			// With neither a code nor a place to pair under there is no way to introduce this machine.
			return string.IsNullOrWhiteSpace(JoinUnder)
				? null
				: await RequestAndAwaitApprovalAsync(machineId, client, ct);
		}

		// A failed redeem throws to RunAsync's general catch, and the same code is retried after
		// the backoff.
		var response = await client.RedeemJoinCodeAsync(new RedeemJoinCodeRequest
		{
			JoinCode = joinCode,
			MachineId = machineId.ToString(),
			DisplayName = displayName,
			Metadata = { ["os"] = Environment.OSVersion.Platform.ToString() },
		}, cancellationToken: ct);

		// Saved before returning so that later connects and restarts present this credential
		// instead of redeeming the code again.
		await File.WriteAllTextAsync(
			CredentialPath,
			JsonSerializer.Serialize(new StoredHubCredential(hubUrl, response.Credential)),
			ct);

		log.LogInformation("Paired with hub {HubUrl} as machine {MachineId}", hubUrl, machineId);
		return response.Credential;
	}

	/// <summary>
	/// Put this machine in the hub's approval queue and wait.
	///
	/// The request is stored so a restart polls the same one instead of queueing another —
	/// the secret is what the hub holds to, so losing it would strand the request.
	/// </summary>
	private async Task<string?> RequestAndAwaitApprovalAsync(Guid machineId, HubGateway.HubGatewayClient client, CancellationToken ct)
	{
		StoredJoinRequest? pending = null;

		if (File.Exists(JoinRequestPath))
		{
			try
			{
				// A file that holds only JSON null also leaves this null, and a new request is
				// made.
				pending = JsonSerializer.Deserialize<StoredJoinRequest>(await File.ReadAllTextAsync(JoinRequestPath, ct));
			}
			catch (JsonException)
			{
				// A torn write from a previous run is no reason to stop; ask again.
			}

			// A request is bound to the hub it was made against.
			if (pending is not null && pending.HubUrl != hubUrl)
				pending = null;
		}

		if (pending is null)
		{
			var requested = await client.RequestMachineJoinAsync(new RequestMachineJoinRequest
			{
				MachineId = machineId.ToString(),
				DisplayName = displayName,
				Target = JoinUnder.Trim(),
				Os = RuntimeInformation.OSDescription,
				Arch = RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(),
				Version = typeof(HubConnector).Assembly.GetName().Version?.ToString() ?? "",
			}, cancellationToken: ct);

			pending = new StoredJoinRequest(hubUrl, requested.RequestId, requested.RequestSecret);
			// Persisted before waiting so that a restart polls this request instead of queueing a
			// second one.
			await File.WriteAllTextAsync(JoinRequestPath, JsonSerializer.Serialize(pending), ct);

			log.LogWarning("Asked hub {HubUrl} to pair this machine under {Target}. Approve it there; check the fingerprint is {Fingerprint}",
				hubUrl, JoinUnder, requested.Fingerprint);
		}

		// Forever: an unanswered request costs nothing, and giving up after a while would
		// strand a machine whose operator was away.
		while (true)
		{
			PollMachineJoinResponse state;
			try
			{
				state = await client.PollMachineJoinAsync(new PollMachineJoinRequest
				{
					RequestId = pending.RequestId,
					RequestSecret = pending.Secret,
				}, cancellationToken: ct);
			}
			catch (RpcException ex) when (ex.StatusCode == StatusCode.NotFound)
			{
				// The hub no longer knows the request; treat it as ended rather than polling
				// a number that no longer exists.
				state = new PollMachineJoinResponse { State = "unknown" };
			}

			// An approval that carries an empty credential is not "pending", so it falls to the
			// branch below and ends the request.
			if (state.State == "approved" && state.Credential.Length > 0)
			{
				await File.WriteAllTextAsync(CredentialPath,
					JsonSerializer.Serialize(new StoredHubCredential(hubUrl, state.Credential)), ct);

				// Keeping it would just make every later start repeat a question that is
				// already answered.
				try { File.Delete(JoinRequestPath); } catch { }

				log.LogInformation("Join request approved; paired with hub {HubUrl} as machine {MachineId}", hubUrl, machineId);
				return state.Credential;
			}

			// Also covers the "unknown" state set when the hub answers NotFound. Returning null
			// makes RunAsync stop the link loop.
			if (state.State != "pending")
			{
				// Denied, or the hub lost it.
				try { File.Delete(JoinRequestPath); } catch { }

				log.LogWarning("Join request to {HubUrl} ended as {State}; hub link disabled until the host is restarted", hubUrl, state.State);
				return null;
			}

			// Cancellation throws here, which ends the wait during shutdown.
			await Task.Delay(JoinPollInterval, ct);
		}
	}

	/// <summary>One stream session: hello, then heartbeat + snapshot mirror + call service until it drops.</summary>
	private async Task RunStreamAsync(Guid machineId, string credential, CancellationToken ct)
	{
		using var channel = GrpcChannel.ForAddress(hubUrl);
		var client = new HubGateway.HubGatewayClient(channel);
		using var call = client.Connect(cancellationToken: ct);

		// Serialises writes: the mirror loop, routed-call responses and library states
		// all send on the same stream, and a concurrent WriteAsync is an error.
		var writeGate = new SemaphoreSlim(1, 1);
		async Task Send(HostToHub message)
		{
			await writeGate.WaitAsync(ct);
			try { await call.RequestStream.WriteAsync(message, ct); }
			finally { writeGate.Release(); }
		}

		// Completed turns and usage samples go out on the same stream.
		Task SendConversation(ConversationPush push) => Send(new HostToHub { Conversation = push });
		Task SendUsage(UsagePush push) => Send(new HostToHub { Usage = push });

		await Send(new HostToHub
		{
			Hello = new HostHello
			{
				MachineId = machineId.ToString(),
				Credential = credential,
				DisplayName = displayName,
				ToolLabels = { ToolLabels },
			}
		});

		// The first reply must be the HelloAck. Anything else, or an early end of stream, is
		// treated as a drop and retried with backoff.
		if (!await call.ResponseStream.MoveNext(ct) || call.ResponseStream.Current.PayloadCase != HubToHost.PayloadOneofCase.HelloAck)
			throw new InvalidOperationException("hub did not acknowledge hello");

		var ack = call.ResponseStream.Current.HelloAck;
		if (!ack.Accepted)
			throw new CredentialRejectedException(ack.Reason);

		log.LogInformation("Hub link up ({HubUrl})", hubUrl);
		_linkUp = true;

		var subscriptions = new ConcurrentDictionary<string, IDisposable>();

		// Serialises library applies — a snapshot can land while a fetch from the previous
		// one is still running.
		using var librarySync = new SemaphoreSlim(1, 1);

		async Task ReadLoopAsync()
		{
			while (await call.ResponseStream.MoveNext(ct))
			{
				switch (call.ResponseStream.Current.PayloadCase)
				{
					case HubToHost.PayloadOneofCase.RoutedRequest:
						// Fire-and-forget so one slow call cannot stall the read loop; responses
						// are correlated by request_id, not by stream position.
						var request = call.ResponseStream.Current.RoutedRequest;
						_ = Task.Run(() => HandleRoutedRequestAsync(request, subscriptions, Send, ct), ct);
						break;
					case HubToHost.PayloadOneofCase.LibrarySnapshot:
						// Off the read loop: applying resolves tools and may download from the
						// hub, which must not stall the calls or heartbeats arriving behind it.
						var snapshot = call.ResponseStream.Current.LibrarySnapshot;
						_ = Task.Run(async () =>
						{
							await librarySync.WaitAsync(ct);
							try { await ApplyLibraryAsync(snapshot, machineId, credential, client, Send, ct); }
							finally { librarySync.Release(); }
						}, ct);
						break;
					default:
						log.LogDebug("Hub sent {Case} — ignored", call.ResponseStream.Current.PayloadCase);
						break;
				}
			}
		}

		// When no outbox was shared, RunAsync always creates its own, so this is never null.
		var outbox = Outbox ?? _ownOutbox!;

		// Held transcript goes out once attached; the attachment ends with this stream.
		if (outbox.Pending > 0)
			log.LogInformation("Sending {Count} transcript messages held while the hub was unreachable", outbox.Pending);

		// Attached only after the hello is accepted, so held turns are never written ahead of it.
		using var conversationAttachment = await outbox.AttachAsync(SendConversation);

		// Only when a usage source was wired in — hosts without one still attach cleanly.
		using var usageAttachment = _usageOutbox is null
			? null
			: await _usageOutbox.AttachAsync(SendUsage);

		try
		{
			// Runs beside the heartbeat loop so that incoming calls are handled while heartbeats
			// wait out their delay.
			var readLoop = Task.Run(ReadLoopAsync, ct);
			long heartbeatSequence = 0;
			ByteString? lastSnapshot = null;

			// The read loop ends when the stream drops, and this check sees that at most one
			// heartbeat interval later (15s).
			while (!ct.IsCancellationRequested && !readLoop.IsCompleted)
			{
				var directorySnapshot = await directory.BuildSnapshotAsync(ct);
				// The serialized bytes serve as the change check, so the snapshot is resent only
				// when its bytes differ. Each new stream starts with no last snapshot, so the hub
				// always gets a full one after a reconnect.
				var fingerprint = directorySnapshot.ToByteString();

				if (lastSnapshot is null || !fingerprint.Equals(lastSnapshot))
				{
					await Send(new HostToHub { DirectorySnapshot = directorySnapshot });
					lastSnapshot = fingerprint;
					log.LogDebug("Published directory snapshot ({Count} agents)", directorySnapshot.Agents.Count);
				}

				await Send(new HostToHub
				{
					Heartbeat = new HostHeartbeat { Sequence = ++heartbeatSequence, At = Timestamp.FromDateTimeOffset(DateTimeOffset.UtcNow) }
				});

				await Task.Delay(HeartbeatInterval, ct);
			}

			// Awaiting the read loop raises its failure here. If it ended without one, the throw
			// below still counts as a drop, and RunAsync reconnects with backoff.
			await readLoop;

			throw new InvalidOperationException("hub closed the stream");
		}
		finally
		{
			// Disposing the subscriptions stops the dispatcher from pushing events into a stream
			// that has ended. The map belongs to this stream only.
			foreach (var sub in subscriptions.Values)
				sub.Dispose();
		}
	}

	private async Task ApplyLibraryAsync(LibrarySnapshot snapshot, Guid machineId, string credential, HubGateway.HubGatewayClient client, Func<HostToHub, Task> Send, CancellationToken ct)
	{
		if (ToolCache is null)
		{
			log.LogDebug("Hub sent {Count} tools but this host has no library configured", snapshot.Tools.Count);
			return;
		}

		try
		{
			var entries = snapshot.Tools
				.Select(t => (t.Slug, t.Version, t.Digest, t.ManifestJson, t.ByAssignment))
				.ToList();

			// Fetches go over this stream's channel with the same credential. A fetch still
			// running when the stream ends fails, and the catch below logs it.
			var outcomes = await ToolCache.ApplyAsync(entries, async (digest, token) =>
			{
				var response = await client.FetchToolAsync(new FetchToolRequest
				{
					MachineId = machineId.ToString(),
					Credential = credential,
					Digest = digest,
				}, cancellationToken: token);

				return response.Bundle.ToByteArray();
			}, ct);

			var state = new LibraryState();
			foreach (var outcome in outcomes)
			{
				state.Tools.Add(new AppliedTool
				{
					Slug = outcome.Slug,
					Digest = outcome.Digest,
					Applied = outcome.Applied,
					Reason = outcome.Reason,
				});
			}

			// Reports one entry per outcome, applied or not, so the hub sees why a tool was
			// skipped.
			await Send(new HostToHub { LibraryState = state });

			log.LogInformation("Tool library: {Applied} of {Total} applied", outcomes.Count(o => o.Applied), outcomes.Count);
		}
		catch (OperationCanceledException)
		{
			// Shutting down.
		}
		catch (Exception ex)
		{
			// A failed apply must not take the stream down with it.
			log.LogWarning(ex, "Could not apply the library snapshot");
		}
	}

	private async Task HandleRoutedRequestAsync(
		RoutedRequest request,
		ConcurrentDictionary<string, IDisposable> subscriptions,
		Func<HostToHub, Task> Send,
		CancellationToken ct)
	{
		try
		{
			switch (request.Method)
			{
				case "SubscribeToAgentEvents":
				case "StreamConversation":
				case "SubscribeToTeamEvents":
				{
					var subscription = dispatcher.Subscribe(request.Method, request.Payload, async (payload, completed) =>
					{
						try
						{
							await Send(new HostToHub
							{
								RoutedEvent = new RoutedEvent
								{
									SubscriptionId = request.RequestId,
									Payload = payload,
									Completed = completed,
								}
							});
						}
						catch (Exception ex)
						{
							// Swallowed so that a write failure after the stream drops does not
							// reach the dispatcher's callback.
							log.LogDebug(ex, "routed event write failed");
						}
					});
					// Keyed by the request id, which is also the SubscriptionId on every event and
					// the id an Unsubscribe sends back as UTF-8.
					subscriptions[request.RequestId] = subscription;

					// Acknowledge the subscribe itself; events follow. A stream that dropped meanwhile
					// has already released its map, so this subscription is released here.
					try { await Send(Ok(request.RequestId, ByteString.Empty)); }
					catch
					{
						if (subscriptions.TryRemove(request.RequestId, out var orphan)) orphan.Dispose();
						throw;
					}
					break;
				}
				case "Unsubscribe":
				{
					// An id that is not held is still acknowledged as Ok, so repeating an
					// unsubscribe has no further effect.
					var subscriptionId = request.Payload.ToStringUtf8();
					if (subscriptions.TryRemove(subscriptionId, out var existing))
						existing.Dispose();
					await Send(Ok(request.RequestId, ByteString.Empty));
					break;
				}
				default:
				{
					var result = await dispatcher.DispatchAsync(request.Method, request.Payload, ct);
					await Send(Ok(request.RequestId, result));
					break;
				}
			}
		}
		catch (Exception ex)
		{
			// The exception message goes back to the hub as the response's Error.
			log.LogInformation("Routed {Method} failed: {Message}", request.Method, ex.Message);
			try
			{
				await Send(new HostToHub
				{
					RoutedResponse = new RoutedResponse { RequestId = request.RequestId, Ok = false, Error = ex.Message }
				});
			}
			catch { /* the stream may already be gone */ }
		}
	}

	private static HostToHub Ok(string requestId, ByteString payload) => new()
	{
		RoutedResponse = new RoutedResponse { RequestId = requestId, Ok = true, Payload = payload }
	};

	internal sealed record StoredHubCredential(string HubUrl, string Credential);

	/// <summary>
	/// A join request that is still waiting. The secret is what lets the host come back and
	/// collect the approval.
	/// </summary>
	private sealed record StoredJoinRequest(string HubUrl, string RequestId, string Secret);

	private sealed class CredentialRejectedException(string reason) : Exception(reason);
}
