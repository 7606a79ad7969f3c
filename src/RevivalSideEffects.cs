/*
 * Runs networked after-effects for players activated through ActivateOnServer. While a round is
 * active it keeps a short in-memory capture of the local player's voice, gathers a dead player's
 * clip on the server, relays it to peers, and replays it as a positional echo alongside shocks
 * with sparks, camera kicks and forced walking. The server drives this from Update through
 * ServerTick: it issues an upload ticket on death, collects the chunked upload, and broadcasts
 * echo and shock events from each player's schedule. Clients send hellos until welcomed, then act
 * on numbered event kinds, all tagged with an epoch the server bumps on each return to orbit so
 * stale messages and transfers are dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Desfibrilator.Core;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Desfibrilator;

public sealed class RevivalSideEffects : MonoBehaviour
{
	/// <summary>
	/// Set in Awake and cleared in OnDestroy only while it still points at this component.
	/// </summary>
	internal static RevivalSideEffects Instance;
	/// <summary>
	/// Client-to-server channel: kind 0 hello, 1 upload chunk, 2 revoke. Every message starts with
	/// a one-byte kind and a uint epoch, five bytes in all.
	/// </summary>
	private const string RequestName = "garbevo.desfibrilator.effects.request.v2";
	/// <summary>
	/// Server-to-client channel: kind 0 welcome, 1 upload ticket, 2 clip chunk, 3 player affected,
	/// 4 echo, 5 shock, 6 clear voice, 7 player gone.
	/// </summary>
	private const string EventName = "garbevo.desfibrilator.effects.event.v2";
	private NetworkManager manager;
	private ConfigEntry<bool> automaticCapture;
	private ConfigEntry<float> cameraStrength;
	private bool registered;
	private bool listening;
	/// <summary>
	/// The server sets this every frame; a client sets it only on a welcome. Until then it keeps
	/// sending hellos and ignores every other event kind.
	/// </summary>
	private bool ready;
	/// <summary>
	/// Set once a round has been seen active, so the orbit cleanup in Update runs once per return
	/// to orbit rather than every frame spent in orbit.
	/// </summary>
	private bool missionSeen;
	private bool lastCaptureEnabled;
	private bool localWasDead;
	private bool welcomed;
	/// <summary>
	/// Only messages and queued transfers carrying the current epoch are honoured; the server
	/// increments it at orbit and clients adopt the server's value from the welcome.
	/// </summary>
	private uint epoch = 1;
	/// <summary>
	/// Pre-incremented when issued, so the first ticket is 1 and 0 can mean no ticket.
	/// </summary>
	private uint nextTicket;
	/// <summary>
	/// A ticket this machine must answer with its own frozen clip; it is dropped when
	/// localTicketExpires passes.
	/// </summary>
	private uint localTicket;
	private double nextHello;
	private double localTicketExpires;
	private double noticeUntil;
	private string notice = "";
	private readonly LastWordsCapture capture = new();
	private readonly Dictionary<ulong, PlayerState> states = [];
	private readonly Dictionary<ulong, Playback> voices = [];
	/// <summary>
	/// Client-side set of players whose echo, clip and shock events this machine accepts; kind 3
	/// adds, kind 7 removes.
	/// </summary>
	private readonly HashSet<ulong> affected = [];
	/// <summary>
	/// Server-side broadcast targets: clients that sent a hello, plus the host itself, which
	/// SendEvent then skips.
	/// </summary>
	private readonly HashSet<ulong> peers = [];
	/// <summary>
	/// Chunked transfers sent round-robin by PumpTransfers; uploads go to the server, other entries
	/// are clips going to one peer.
	/// </summary>
	private readonly List<Outbound> outgoing = [];
	/// <summary>
	/// Client-side partial clips per owner; incomingTickets holds the ticket each one started with,
	/// so a chunk from another transfer cannot mix in.
	/// </summary>
	private readonly Dictionary<ulong, VoiceTransferBuffer> incoming = [];
	private readonly Dictionary<ulong, uint> incomingTickets = [];
	private readonly System.Random random = new();
	/// <summary>
	/// Per-stage time before Guard may log that stage's failure again.
	/// </summary>
	private readonly Dictionary<string, double> nextFaultLog = [];
	private readonly Dictionary<ulong, AudioSource> shockSources = [];
	private readonly Dictionary<ulong, ShockSparkBurst> sparks = [];
	private readonly ForcedWalkWindow forcedWalk = new();
	private static double Now => Time.realtimeSinceStartupAsDouble;
	private static bool AtOrbit => StartOfRound.Instance != null && StartOfRound.Instance.inShipPhase && !StartOfRound.Instance.shipIsLeaving;
	private static PlayerControllerB Local => StartOfRound.Instance?.localPlayerController;
	/// <summary>
	/// Picks the first script whose client id matches and that is controlled or dead, so unused
	/// player slots sharing the id are skipped.
	/// </summary>
	private static PlayerControllerB Player(ulong id) => StartOfRound.Instance?.allPlayerScripts?.FirstOrDefault(p => p != null && p.actualClientId == id && (p.isPlayerControlled || p.isPlayerDead));

	private void Awake()
	{
		Instance = this;
		// The capture setting is read every frame, so a change takes effect without a restart;
		// Update compares it with lastCaptureEnabled to react once.
		automaticCapture = Plugin.Instance.Config.Bind("LastWords", "AutomaticVoiceCapture", true, "Automatically keep up to 5 seconds of YOUR transmitted game voice in memory during an expedition. Shared with current teammates for replay after revival, then cleared at orbit/disconnect. Set false to disable locally. The legacy RecordOwnVoice/F8 settings are no longer used.");
		cameraStrength = Plugin.Instance.Config.Bind("SideEffects", "CameraStrength", 1f, new ConfigDescription("Camera impulse multiplier. 0 disables camera movement locally; no damage. Defaults: random yaw 90–180°, pitch 2–6°. Only scales camera rotation, not involuntary walking/jumping or sparks.", new AcceptableValueRange<float>(0, 1)));
		lastCaptureEnabled = automaticCapture.Value;
	}

	private void Update()
	{
		BindManager();
		// Until handlers are registered and the manager is connected, capture keeps running with
		// every flag false.
		if (!registered || manager == null || !manager.IsListening)
		{
			capture.Update(false, false, false);
			return;
		}
		if (!manager.IsServer && !manager.IsConnectedClient)
		{
			capture.Update(false, false, false);
			return;
		}

		var local = Local;
		// The notice is shown once per connection; Detach resets welcomed.
		if (local != null && !welcomed)
		{
			Show(automaticCapture.Value ? "Zalvavo: captura automática de tu voz de partida (solo memoria hasta órbita)." : "Zalvavo: captura automática desactivada en la configuración local.");
			welcomed = true;
		}
		if (automaticCapture.Value != lastCaptureEnabled)
		{
			lastCaptureEnabled = automaticCapture.Value;
			Show(lastCaptureEnabled ? "Zalvavo: captura automática de tu voz activada (memoria hasta órbita)." : "Zalvavo: captura desactivada; se elimina tu frase.");
			// Turning capture off disposes the buffer, drops this player's queued uploads and
			// installed clip, and asks the server to revoke what it holds.
			if (!lastCaptureEnabled)
			{
				capture.Dispose();
				if (local != null)
				{
					CancelTransfers(local.actualClientId);
					ClearVoice(local.actualClientId);
				}
				SendRevoke();
			}
		}
		if (Interaction.RoundActive)
			missionSeen = true;
		// On the server the epoch bump plus a welcome (kind 0) makes clients clear their state as
		// well; a client only clears its own.
		if (missionSeen && AtOrbit)
		{
			missionSeen = false;
			if (manager.IsServer)
			{
				epoch++;
				ClearRound();
				SendAll(0);
			}
			else ClearLocal();
		}
		Guard("voice capture", () =>
		{
			// Tells the capture whether this player's own echo is playing right now.
			bool replaying = local != null && voices.TryGetValue(local.actualClientId, out var playback) && playback.Source != null && playback.Source.isPlaying;
			capture.Update(automaticCapture.Value, local != null && local.isPlayerControlled && !local.isPlayerDead && Interaction.RoundActive, replaying);
			// The capture is frozen only on the alive-to-dead change; localWasDead holds the
			// previous frame's state.
			if (local != null && local.isPlayerDead && !localWasDead) capture.FreezeAtDeath();
			localWasDead = local != null && local.isPlayerDead;
		});
		// The host is a peer of itself, so SendAll includes it and events for its own player are
		// applied directly rather than messaged.
		if (manager.IsServer)
		{
			ready = true;
			peers.Add(manager.LocalClientId);
			Guard("effect scheduler", ServerTick);
		}
		else if (!ready && local != null && Now >= nextHello)
		{
			// Hellos repeat once a second until the server's welcome sets ready.
			SendHello();
			nextHello = Now + 1;
		}
		// A queued ticket is answered once, only while the local player is dead and before it
		// expires; with capture off an empty clip is sent, which clears what the server holds.
		if (localTicket != 0 && local != null && local.isPlayerDead && Now <= localTicketExpires)
		{
			uint ticket = localTicket;
			localTicket = 0;
			Upload(ticket, automaticCapture.Value ? capture.Frozen : Array.Empty<short>());
		}
		if (Now > localTicketExpires) localTicket = 0;
		Guard("voice transfer", PumpTransfers);
		// Forced walking stops as soon as the local player can no longer convulse, such as when
		// climbing a ladder or typing.
		if (local == null || !CanConvulse(local)) forcedWalk.Clear();
		// Sparks and shock sounds belong only to living players in an active round; echoes are
		// stopped under the same rule.
		foreach (ulong id in sparks.Keys.ToArray())
		{
			var anchored = Player(id);
			if (anchored == null || anchored.isPlayerDead || !Interaction.RoundActive) ClearShock(id);
		}
		foreach (var entry in voices)
		{
			var owner = Player(entry.Key);
			if (entry.Value.Source != null && (owner == null || owner.isPlayerDead || !Interaction.RoundActive))
				entry.Value.Source.Stop();
		}
	}

	/// <summary>
	/// A new NetworkManager instance, or one that stops listening, triggers Detach, which resets
	/// all state. Handler registration waits until CustomMessagingManager exists.
	/// </summary>
	private void BindManager()
	{
		var current = NetworkManager.Singleton;
		if (manager != current)
		{
			Detach();
			manager = current;
		}
		if (manager == null || !manager.IsListening)
		{
			if (listening) Detach();
			return;
		}
		listening = true;
		if (registered || manager.CustomMessagingManager == null) return;
		manager.CustomMessagingManager.RegisterNamedMessageHandler(RequestName, OnRequest);
		manager.CustomMessagingManager.RegisterNamedMessageHandler(EventName, OnEvent);
		manager.OnClientDisconnectCallback += OnDisconnect;
		registered = true;
	}

	internal void ActivateOnServer(ulong client)
	{
		if (manager == null || !manager.IsServer || !Interaction.RoundActive) return;
		// Activation also resets Dead. If a clip is already stored it is relayed at once;
		// otherwise AcceptUpload relays it when it arrives.
		if (!states.TryGetValue(client, out var state)) states[client] = state = new PlayerState();
		state.Dead = false;
		state.Schedule.Activate(Now, random.NextDouble);
		Plugin.Log($"Zalvavo effects activated: client={client}, voiceIn={state.Schedule.NextVoice - Now:0.0}s, shockIn={state.Schedule.NextShock - Now:0.0}s, samples={state.Samples.Length}.");
		affected.Add(client);
		// Kind 3 tells peers to accept this player's later clip, echo and shock events.
		SendAll(3, client);
		if (state.Samples.Length != 0) RelayClip(client, state.Samples);
	}

	private void ServerTick()
	{
		if (manager == null || StartOfRound.Instance == null) return;
		// Each client runs under its own Guard, so one player's failure does not stop ticks for
		// the others.
		foreach (ulong client in manager.ConnectedClientsIds.ToArray()) Guard($"effects for client {client}", () => TickPlayer(client));
	}

	private void TickPlayer(ulong client)
	{
		if (manager == null) return;
		var player = Player(client);
		if (player == null) return;
		if (!states.TryGetValue(client, out var state)) states[client] = state = new PlayerState { Dead = false };
		// On the alive-to-dead change the old clip and transfers are wiped, peers drop the
		// player's voice (kind 6), and a fresh ticket is issued that allows an upload for 10
		// seconds.
		if (Interaction.RoundActive && player.isPlayerDead && !state.Dead)
		{
			state.Dead = true;
			state.NoiseUntil = 0;
			CancelTransfers(client);
			ClearSamples(state);
			ClearVoice(client);
			SendAll(6, client);
			state.Permit = new VoiceUploadPermit(client, epoch, ++nextTicket, Now + 10);
			state.RetryAt = 0;
		}
		if (!player.isPlayerDead) state.Dead = false;
		// While the permit is pending the ticket is re-sent each second: queued directly for the
		// host, messaged to a client only once it has sent a hello.
		if (state.Permit?.Pending(Now) == true && Now >= state.RetryAt)
		{
			if (client == manager.LocalClientId) QueueTicket(state.Permit.Ticket);
			else if (peers.Contains(client)) SendTicket(client, state.Permit.Ticket);
			state.RetryAt = Now + 1;
		}
		// Once the permit is no longer pending, whether used or expired, a half-built upload is
		// discarded.
		if (state.Permit?.Pending(Now) == false && state.Incoming != null)
		{
			state.Incoming.Clear();
			state.Incoming = null;
			Plugin.Log($"Zalvavo: incomplete voice transfer discarded for client {client}.");
		}
		if (!Interaction.RoundActive) return;
		// The schedule is told whether the player is alive and whether a clip exists, and returns
		// flags for the events due now.
		var events = state.Schedule.Tick(Now, !player.isPlayerDead, state.Samples.Length != 0, random.NextDouble);
		if ((events & SideEffectEvent.Echo) != 0)
		{
			SendAll(4, client);
			// Enemy noise lasts as long as the clip at 8000 Hz: 16000 samples give 2 seconds, so
			// noise fires at once and again one second later.
			state.NoiseUntil = Now + (double)state.Samples.Length / 8000;
			state.NextNoise = Now;
			Guard("echo playback", () => PlayEcho(client));
		}
		if ((events & SideEffectEvent.Shock) != 0)
		{
			var impulse = ShockImpulse.Create(random.NextDouble);
			SendAll(5, client, impulse);
			Guard("shock playback", () => Shock(client, impulse));
		}
		if (!player.isPlayerDead && Now < state.NoiseUntil && Now >= state.NextNoise)
		{
			// Noise range 12 and loudness 0.7 at the player's position, marked as inside the
			// closed ship when the player is in the hangar with its doors shut.
			try { RoundManager.Instance?.PlayAudibleNoise(player.transform.position, 12, 0.7f, 0, player.isInHangarShipRoom && StartOfRound.Instance.hangarDoorsClosed); }
			catch (Exception error) { Plugin.Error($"An enemy-noise integration failed: {error}"); }
			state.NextNoise = Now + 1;
		}
	}

	private void SendHello()
	{
		using var writer = new FastBufferWriter(8, Allocator.Temp);
		// Hello is kind 0 plus the client's current epoch; the server replies whatever epoch it
		// has.
		byte kind = 0; writer.WriteValueSafe(in kind); writer.WriteValueSafe(in epoch); SendRequest(writer);
	}

	private void SendRevoke()
	{
		if (manager == null || !registered) return;
		// The host revokes its own data directly instead of messaging itself.
		if (manager.IsServer) { Revoke(manager.LocalClientId); return; }
		using var writer = new FastBufferWriter(8, Allocator.Temp);
		byte kind = 2; writer.WriteValueSafe(in kind); writer.WriteValueSafe(in epoch); SendRequest(writer);
	}

	private void SendRequest(FastBufferWriter writer) => manager.CustomMessagingManager.SendNamedMessage(RequestName, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);

	private void OnRequest(ulong sender, FastBufferReader reader)
	{
		// Only the server accepts requests, only from connected clients and only with the
		// five-byte header present.
		if (manager == null || !manager.IsServer || !manager.ConnectedClients.ContainsKey(sender) || !reader.TryBeginRead(5)) return;
		reader.ReadValueSafe(out byte kind);
		reader.ReadValueSafe(out uint requestEpoch);
		if (kind == 0)
		{
			bool first = peers.Add(sender);
			SendOne(sender, 0);
			// A client's first hello replays every active player and that player's stored clip, so
			// a late joiner sees current effects.
			if (first) foreach (var active in states.Where(p => p.Value.Schedule.Active).ToArray())
			{
				SendOne(sender, 3, active.Key);
				if (active.Value.Samples.Length != 0)
					SendClip(sender, active.Key, active.Value.Samples, active.Value.Permit?.Ticket ?? 0);
			}
			return;
		}
		// Apart from hellos, a request needs the current epoch and a sender that already said
		// hello.
		if (requestEpoch != epoch || !peers.Contains(sender)) return;
		if (kind == 2) { Revoke(sender); return; }
		if (kind != 1 || !reader.TryBeginRead(16)) return;
		reader.ReadValueSafe(out uint ticket);
		reader.ReadValueSafe(out int total);
		reader.ReadValueSafe(out int offset);
		reader.ReadValueSafe(out int count);
		// A chunk needs a permit that allows this ticket and size (the byte size is total × 2 for
		// totals 0 to 40000, else -1), at most 384 samples, and a payload of exactly count × 2
		// bytes.
		if (!states.TryGetValue(sender, out var state) || state.Permit?.Allows(sender, epoch, ticket, total, total >= 0 && total <= 40000 ? total * 2 : -1, Now) != true || count < 0 || count > 384 || reader.Length - reader.Position != count * 2) return;
		// An empty clip is only valid as a single offset-0, zero-count message, which replaces the
		// stored clip with nothing.
		if (total == 0) { if (offset == 0 && count == 0) AcceptUpload(sender, ticket, Array.Empty<short>()); return; }
		if (count == 0) return;
		if (state.Incoming == null)
		{
			// A buffer is only started by offset 0, and a chunk whose total differs from the
			// buffer's is ignored.
			if (offset != 0) return;
			state.Incoming = new VoiceTransferBuffer(total);
		}
		if (state.Incoming.Count != total) return;
		var bytes = new byte[count * 2];
		reader.ReadBytesSafe(ref bytes, bytes.Length);
		var chunk = new short[count];
		Buffer.BlockCopy(bytes, 0, chunk, 0, bytes.Length);
		// When the last chunk completes the buffer, the assembled samples are accepted; the
		// temporary arrays are zeroed after use.
		if (state.Incoming.Append(offset, chunk) && state.Incoming.Complete)
		{
			var samples = state.Incoming.Snapshot();
			AcceptUpload(sender, ticket, samples);
			Array.Clear(samples, 0, samples.Length);
		}
		Array.Clear(bytes, 0, bytes.Length);
		Array.Clear(chunk, 0, chunk.Length);
	}

	private void AcceptUpload(ulong sender, uint ticket, short[] samples)
	{
		// The permit must accept and consume the ticket; the stored clip is a clone because
		// callers zero their array afterwards.
		if (!states.TryGetValue(sender, out var state) || state.Permit?.TryConsume(sender, epoch, ticket, samples.Length, samples.Length * 2, Now) != true) return;
		state.Incoming?.Clear(); state.Incoming = null; ClearSamples(state);
		state.Samples = (short[])samples.Clone();
		Plugin.Log($"Zalvavo last words received: client={sender}, samples={samples.Length}, ticket={ticket}.");
		// Clips from dead or inactive players are kept but not relayed; ActivateOnServer relays
		// them later.
		if (state.Schedule.Active && samples.Length != 0 && !state.Dead) RelayClip(sender, samples);
	}

	private void Upload(uint ticket, short[] samples)
	{
		if (manager == null) return;
		// The host accepts its own upload in place; a client keeps only its newest upload and
		// zeroes the replaced copies.
		if (manager.IsServer) { AcceptUpload(manager.LocalClientId, ticket, samples); return; }
		foreach (var old in outgoing.Where(t => t.Upload)) Array.Clear(old.Samples, 0, old.Samples.Length);
		outgoing.RemoveAll(t => t.Upload);
		outgoing.Add(new Outbound { Peer = NetworkManager.ServerClientId, Owner = manager.LocalClientId, Epoch = epoch, Ticket = ticket, Upload = true, Samples = (short[])samples.Clone() });
	}

	/// <summary>
	/// The ticket may be answered for 10 seconds.
	/// </summary>
	private void QueueTicket(uint ticket) { localTicket = ticket; localTicketExpires = Now + 10; }
	private void SendTicket(ulong peer, uint ticket)
	{
		using var writer = Header(1, 32); writer.WriteValueSafe(in ticket); SendEvent(peer, writer);
	}

	private void Revoke(ulong client)
	{
		CancelTransfers(client);
		if (states.TryGetValue(client, out var state))
		{
			ClearSamples(state);
			state.Permit?.Cancel();
			state.NoiseUntil = 0;
		}
		ClearVoice(client);
		SendAll(6, client);
	}

	/// <summary>
	/// Writes the shared five-byte header; callers dispose the writer.
	/// </summary>
	private FastBufferWriter Header(byte kind, int capacity = 32)
	{
		var writer = new FastBufferWriter(capacity, Allocator.Temp);
		writer.WriteValueSafe(in kind); writer.WriteValueSafe(in epoch); return writer;
	}

	private void SendEvent(ulong peer, FastBufferWriter writer)
	{
		// Messages never go to this machine itself or to peers no longer connected.
		if (manager != null && peer != manager.LocalClientId && manager.ConnectedClients.ContainsKey(peer)) manager.CustomMessagingManager.SendNamedMessage(EventName, peer, writer);
	}

	private void SendOne(ulong peer, byte kind, ulong client = 0, ShockImpulse impulse = default)
	{
		using var writer = Header(kind);
		// Every kind but welcome carries the target player id; shock also carries yaw, pitch, the
		// convulse flag and direction, 13 bytes.
		if (kind != 0) writer.WriteValueSafe(in client);
		if (kind == 5) { float yaw = impulse.Yaw, pitch = impulse.Pitch; bool convulse = impulse.Convulse; float direction = impulse.DirectionDegrees; writer.WriteValueSafe(in yaw); writer.WriteValueSafe(in pitch); writer.WriteValueSafe(in convulse); writer.WriteValueSafe(in direction); }
		SendEvent(peer, writer);
	}

	private void SendAll(byte kind, ulong client = 0, ShockImpulse impulse = default) { foreach (ulong peer in peers.ToArray()) SendOne(peer, kind, client, impulse); }

	private void SendClip(ulong peer, ulong client, short[] samples, uint ticket)
	{
		if (manager == null || peer == manager.LocalClientId) return;
		// At most one clip per peer and owner is queued; a newer clip replaces a pending one.
		outgoing.RemoveAll(t => !t.Upload && t.Peer == peer && t.Owner == client);
		outgoing.Add(new Outbound { Peer = peer, Owner = client, Epoch = epoch, Ticket = ticket, Samples = samples });
	}

	private void RelayClip(ulong client, short[] samples)
	{
		InstallClip(client, samples);
		// Installs the clip locally and queues it for every peer; the host entry is skipped in
		// SendClip.
		if (states.TryGetValue(client, out var state)) foreach (ulong peer in peers.ToArray()) SendClip(peer, client, state.Samples, state.Permit?.Ticket ?? 0);
	}

	private void PumpTransfers()
	{
		// Sends at most 4 chunks per frame across all transfers; an unfinished transfer goes to
		// the back. A 40000-sample clip takes 105 chunks (104 of 384 and one of 64).
		for (int processed = 0; processed < 4 && outgoing.Count > 0; processed++)
		{
			var transfer = outgoing[0]; outgoing.RemoveAt(0);
			// Transfers from an older epoch, or clips whose peer has disconnected, are dropped
			// without sending.
			if (manager == null || transfer.Epoch != epoch || !(transfer.Upload || manager.ConnectedClients.ContainsKey(transfer.Peer))) continue;
			int count = Math.Min(384, transfer.Samples.Length - transfer.Position);
			var bytes = new byte[count * 2];
			Buffer.BlockCopy(transfer.Samples, transfer.Position * 2, bytes, 0, bytes.Length);
			byte kind = transfer.Upload ? (byte)1 : (byte)2;
			// 1024 bytes holds the header, owner id, four ints and up to 768 payload bytes.
			using var writer = Header(kind, 1024);
			if (!transfer.Upload) writer.WriteValueSafe(in transfer.Owner);
			writer.WriteValueSafe(in transfer.Ticket); int total = transfer.Samples.Length; writer.WriteValueSafe(in total); writer.WriteValueSafe(in transfer.Position); writer.WriteValueSafe(in count); writer.WriteBytesSafe(bytes);
			if (transfer.Upload) SendRequest(writer); else SendEvent(transfer.Peer, writer);
			transfer.Position += count; Array.Clear(bytes, 0, bytes.Length);
			if (transfer.Position < transfer.Samples.Length) outgoing.Add(transfer);
			else if (transfer.Upload) Array.Clear(transfer.Samples, 0, transfer.Samples.Length);
		}
	}

	private void CancelTransfers(ulong owner)
	{
		foreach (var old in outgoing.Where(t => t.Owner == owner && t.Upload)) Array.Clear(old.Samples, 0, old.Samples.Length);
		outgoing.RemoveAll(t => t.Owner == owner);
	}

	private void OnEvent(ulong sender, FastBufferReader reader)
	{
		// Events are honoured only on a client and only from the server.
		if (manager == null || manager.IsServer || sender != NetworkManager.ServerClientId || !reader.TryBeginRead(5)) return;
		reader.ReadValueSafe(out byte kind);
		reader.ReadValueSafe(out uint eventEpoch);
		if (kind == 0)
		{
			// A welcome with a different epoch clears everything from the old round before
			// adopting the server's epoch.
			if (epoch != eventEpoch) { ClearLocal(); epoch = eventEpoch; }
			ready = true;
			return;
		}
		if (!ready || eventEpoch != epoch) return;
		if (kind == 1 && reader.TryBeginRead(4))
		{
			reader.ReadValueSafe(out uint ticket);
			QueueTicket(ticket);
			return;
		}
		if (!reader.TryBeginRead(8)) return;
		reader.ReadValueSafe(out ulong client);
		// Clip chunks are accepted only for affected players, with totals of 1 to 40000 samples,
		// chunks of 1 to 384 and an exact payload length.
		if (kind == 2 && reader.TryBeginRead(16) && affected.Contains(client))
		{
			reader.ReadValueSafe(out uint ticket); reader.ReadValueSafe(out int total); reader.ReadValueSafe(out int offset); reader.ReadValueSafe(out int count);
			if (total <= 0 || total > 40000 || count <= 0 || count > 384 || reader.Length - reader.Position != count * 2) return;
			if (!incoming.TryGetValue(client, out var partial))
			{
				if (offset != 0) return;
				incoming[client] = partial = new VoiceTransferBuffer(total); incomingTickets[client] = ticket;
			}
			// A chunk must match the buffer's total and the ticket that started it; a different
			// transfer is ignored until ClearVoice drops the buffer.
			if (partial.Count != total || incomingTickets[client] != ticket) return;
			var bytes = new byte[count * 2]; reader.ReadBytesSafe(ref bytes, bytes.Length);
			var values = new short[count]; Buffer.BlockCopy(bytes, 0, values, 0, bytes.Length);
			if (partial.Append(offset, values) && partial.Complete) { var samples = partial.Snapshot(); InstallClip(client, samples); Array.Clear(samples, 0, samples.Length); }
			Array.Clear(bytes, 0, bytes.Length); Array.Clear(values, 0, values.Length);
		}
		else if (kind == 3) affected.Add(client);
		else if (kind == 4 && affected.Contains(client)) Guard("received echo", () => PlayEcho(client));
		else if (kind == 5 && affected.Contains(client) && reader.TryBeginRead(13))
		{
			reader.ReadValueSafe(out float yaw); reader.ReadValueSafe(out float pitch); reader.ReadValueSafe(out bool convulse); reader.ReadValueSafe(out float direction);
			var impulse = new ShockImpulse(yaw, pitch, convulse, direction);
			// Shock values are checked with IsValid before anything moves the camera.
			if (impulse.IsValid) Guard("received shock", () => Shock(client, impulse));
		}
		else if (kind == 6) ClearVoice(client);
		else if (kind == 7) { affected.Remove(client); ClearVoice(client); ClearShock(client); }
	}

	private void InstallClip(ulong client, short[] samples)
	{
		ClearVoice(client);
		if (samples.Length == 0) return;
		var values = new float[samples.Length];
		// Samples scale into the -1 to 1 range: -32768 becomes -1, 16384 becomes 0.5. The clip is
		// mono at 8000 Hz.
		for (int i = 0; i < samples.Length; i++) values[i] = samples[i] / 32768f;
		var clip = AudioClip.Create("ZalvavoLastWords", values.Length, 1, 8000, false);
		clip.SetData(values, 0);
		Array.Clear(values, 0, values.Length);
		voices[client] = new Playback { Clip = clip };
	}

	private void PlayEcho(ulong client)
	{
		var player = Player(client);
		if (player == null || player.isPlayerDead || !Interaction.RoundActive || !voices.TryGetValue(client, out var playback)) return;
		// Another player's echo is skipped when this machine has muted that player's voice.
		if (!player.IsOwner && player.voicePlayerState?.IsLocallyMuted == true) return;
		// The echo source is made once per player and reused, at volume 0.7 and pitch 0.98 behind
		// a 2800 Hz low-pass filter.
		if (playback.Source == null)
		{
			playback.Source = CreateEffectSource(player, "ZalvavoProximityEcho");
			playback.Source.volume = .7f; playback.Source.pitch = .98f;
			playback.Source.gameObject.AddComponent<AudioLowPassFilter>().cutoffFrequency = 2800;
		}
		playback.Source.clip = playback.Clip; playback.Source.Play();
		Plugin.Log($"Zalvavo echo playing: client={client}, seconds={playback.Clip.length:0.00}.");
	}
	private void Shock(ulong client, ShockImpulse impulse)
	{
		var player = Player(client);
		if (player == null || player.isPlayerDead || !Interaction.RoundActive) return;
		// Sound and sparks play for every machine; camera and convulsion apply only on the owner's
		// machine.
		Guard("shock sound", () =>
		{
			if (!shockSources.TryGetValue(client, out var source) || source == null) shockSources[client] = source = CreateEffectSource(player, "ZalvavoShock");
			source.PlayOneShot(ItemFactory.Discharge, .5f);
		});
		Guard("shock sparks", () =>
		{
			// A previous burst is destroyed first, so each player has at most one.
			if (sparks.TryGetValue(client, out var oldSpark) && oldSpark != null) Destroy(oldSpark.gameObject);
			var spark = ShockSparkBurst.Spawn(player);
			if (spark != null)
			{
				sparks[client] = spark;
				Plugin.Log($"Zalvavo sparks attached to revived body: client={client}, anchor={spark.transform.parent.name}.");
			}
		});
		Plugin.Log($"Zalvavo shock received: client={client}, owner={player.IsOwner}, yaw={impulse.Yaw:0.0}, pitch={impulse.Pitch:0.0}, convulse={impulse.Convulse}.");
		if (!player.IsOwner) return;
		Guard("shock camera", () => RotateCamera(player, impulse));
		if (impulse.Convulse) Guard("shock convulsion", () => BeginConvulsion(player, impulse.DirectionDegrees));
	}

	private void RotateCamera(PlayerControllerB player, ShockImpulse impulse)
	{
		// Skipped while look input is locked or a menu, terminal, chat or special animation is
		// open.
		if (player.disableLookInput || player.inTerminalMenu || player.inSpecialInteractAnimation || player.isTypingChat || player.quickMenuManager?.isMenuOpen == true)
		{
			Plugin.Log($"Zalvavo camera impulse skipped during a locked interaction for client {player.actualClientId}.");
			return;
		}
		float strength = cameraStrength.Value;
		if (strength <= 0)
		{
			Plugin.Log("Zalvavo camera impulse disabled by CameraStrength=0.");
			return;
		}
		// Yaw turns the whole body around world up, scaled by CameraStrength.
		player.transform.Rotate(0, impulse.Yaw * strength, 0, Space.World);
		var field = AccessTools.Field(typeof(PlayerControllerB), "cameraUp");
		if (field != null && player.gameplayCamera != null)
		{
			// Pitch is added to the private cameraUp field, read and set by reflection, and
			// clamped: 77 plus 6 gives 83, stored as 80. The camera angle is set too so the change
			// shows this frame.
			float value = Mathf.Clamp((float)field.GetValue(player) + impulse.Pitch * strength, -80, 80);
			field.SetValue(player, value);
			var angles = player.gameplayCamera.transform.localEulerAngles;
			player.gameplayCamera.transform.localEulerAngles = new Vector3(value, angles.y, angles.z);
		}
		Plugin.Log($"Zalvavo camera impulse applied to local client {player.actualClientId}.");
	}

	private static bool CanConvulse(PlayerControllerB player) => player != null && player.IsOwner && player.isPlayerControlled && !player.isPlayerDead && Interaction.RoundActive && !player.disableMoveInput && !player.inTerminalMenu && !player.inSpecialInteractAnimation && !player.isTypingChat && player.quickMenuManager?.isMenuOpen != true && !player.isClimbingLadder && !player.jetpackControls && !player.inVehicleAnimation && !player.isFreeCamera;

	private void BeginConvulsion(PlayerControllerB player, float direction)
	{
		if (!CanConvulse(player))
		{
			Plugin.Log($"Zalvavo convulsion skipped during locked movement for client {player.actualClientId}.");
			return;
		}
		// Forced walking starts only when the input patch is installed; the jump is tried either
		// way through the private Jump_performed handler.
		if (ConvulsionInputPatch.Installed) forcedWalk.Begin(Now, direction);
		var method = AccessTools.Method(typeof(PlayerControllerB), "Jump_performed");
		if (method != null) method.Invoke(player, new object[] { default(UnityEngine.InputSystem.InputAction.CallbackContext) });
		else Plugin.Error("Zalvavo native jump request unavailable; walking and other effects remain enabled.");
		Plugin.Log($"Zalvavo convulsion requested: client={player.actualClientId}, walk={ConvulsionInputPatch.Installed}, seconds={ForcedWalkWindow.Seconds}, direction={direction:0.0}, jumping={player.isJumping}.");
	}

	internal Vector2 FilterMovement(Vector2 input, PlayerControllerB player)
	{
		if (!player.IsOwner) return input;
		if (!forcedWalk.TryGet(Now, CanConvulse(player), out float direction)) return input;
		// The direction is a compass angle: 0° is world +Z, 90° is +X. For a player facing +X, 90°
		// becomes local forward, returned as (0, 1).
		float radians = direction * Mathf.Deg2Rad;
		var world = new Vector3(Mathf.Sin(radians), 0, Mathf.Cos(radians));
		var local = player.transform.InverseTransformDirection(world);
		return new Vector2(local.x, local.z).normalized;
	}

	private static AudioSource CreateEffectSource(PlayerControllerB player, string name)
	{
		// The emitter hangs 1.5 m above the player, fully 3D with linear falloff from 1 to 12 m,
		// routed to the first SFX mixer group when one exists.
		var emitter = new GameObject(name); emitter.transform.SetParent(player.transform, false); emitter.transform.localPosition = Vector3.up * 1.5f;
		var source = emitter.AddComponent<AudioSource>(); source.playOnAwake = false; source.loop = false; source.spatialBlend = 1; source.minDistance = 1; source.maxDistance = 12; source.rolloffMode = AudioRolloffMode.Linear;
		if (SoundManager.Instance != null && SoundManager.Instance.diageticMixer != null) { var groups = SoundManager.Instance.diageticMixer.FindMatchingGroups("SFX"); if (groups.Length != 0) source.outputAudioMixerGroup = groups[0]; }
		return source;
	}
	private void ClearShock(ulong client)
	{
		// A shock on the local player also ends any forced walk.
		if (Local != null && Local.actualClientId == client) forcedWalk.Clear();
		if (sparks.TryGetValue(client, out var spark)) { if (spark != null) Destroy(spark.gameObject); sparks.Remove(client); }
		if (shockSources.TryGetValue(client, out var source)) { if (source != null) { source.Stop(); Destroy(source.gameObject); } shockSources.Remove(client); }
	}

	private void Guard(string stage, Action action)
	{
		try { action(); }
		catch (Exception error)
		{
			// Exceptions are swallowed so later stages still run; each stage logs at most once
			// every 5 seconds.
			if (!nextFaultLog.TryGetValue(stage, out var until) || Now >= until)
			{
				nextFaultLog[stage] = Now + 5;
				Plugin.Error($"Zalvavo {stage} failed; other effects remain active: {error}");
			}
		}
	}
	private void ClearVoice(ulong client)
	{
		// Also drops any half-received clip and its ticket for the player, then destroys the
		// source object and the clip.
		if (incoming.TryGetValue(client, out var partial)) { partial.Clear(); incoming.Remove(client); }
		incomingTickets.Remove(client);
		if (!voices.TryGetValue(client, out var playback)) return;
		if (playback.Source != null) { playback.Source.Stop(); Destroy(playback.Source.gameObject); }
		if (playback.Clip != null) Destroy(playback.Clip);
		voices.Remove(client);
	}

	private static void ClearSamples(PlayerState state)
	{
		state.Incoming?.Clear(); state.Incoming = null;
		// Samples are zeroed in place before being replaced by an empty array.
		Array.Clear(state.Samples, 0, state.Samples.Length); state.Samples = Array.Empty<short>();
	}

	private void ClearLocal()
	{
		foreach (ulong id in voices.Keys.ToArray()) ClearVoice(id);
		forcedWalk.Clear();
		foreach (ulong id in shockSources.Keys.Concat(sparks.Keys).Distinct().ToArray()) ClearShock(id);
		foreach (var partial in incoming.Values) partial.Clear();
		incoming.Clear(); incomingTickets.Clear();
		foreach (var old in outgoing.Where(t => t.Upload)) Array.Clear(old.Samples, 0, old.Samples.Length);
		outgoing.Clear(); affected.Clear(); capture.ClearRound(); localTicket = 0; localWasDead = false;
	}

	/// <summary>
	/// ClearLocal only clears this machine's playback, effects and transfers; ClearRound also wipes
	/// the server's per-player states.
	/// </summary>
	private void ClearRound()
	{
		ClearLocal();
		foreach (var state in states.Values) ClearSamples(state);
		states.Clear();
	}

	private void OnDisconnect(ulong client)
	{
		// The server drops everything tied to the client, including clips queued for it, and tells
		// peers with kind 7 to forget the player.
		if (manager?.IsServer == true)
		{
			CancelTransfers(client);
			outgoing.RemoveAll(t => t.Peer == client);
			if (states.TryGetValue(client, out var state)) ClearSamples(state);
			states.Remove(client); affected.Remove(client); ClearVoice(client); SendAll(7, client); peers.Remove(client); ClearShock(client);
		}
		if (manager != null && client == manager.LocalClientId) { ClearRound(); capture.Dispose(); }
	}

	private void Detach()
	{
		if (manager != null && registered)
		{
			manager.CustomMessagingManager?.UnregisterNamedMessageHandler(RequestName);
			manager.CustomMessagingManager?.UnregisterNamedMessageHandler(EventName);
			manager.OnClientDisconnectCallback -= OnDisconnect;
		}
		// Resets to the state of a fresh session, including epoch 1 and the welcome notice.
		ClearRound(); capture.Dispose(); peers.Clear(); registered = listening = ready = missionSeen = welcomed = false; nextHello = 0; epoch = 1;
		nextFaultLog.Clear();
	}
	/// <summary>
	/// The notice stays on screen for 8 seconds in a 680 × 45 box, centred horizontally at 85 % of
	/// the screen height.
	/// </summary>
	private void Show(string text) { notice = text; noticeUntil = Now + 8; Plugin.Log(text); }
	private void OnGUI()
	{
		if (Local == null || Now > noticeUntil) return;
		GUI.Box(new Rect(Screen.width / 2f - 340, Screen.height * .85f, 680, 45), notice);
	}
	private void OnDestroy() { Detach(); if (Instance == this) Instance = null; }
	private sealed class PlayerState
	{
		internal bool Dead;
		internal VoiceUploadPermit Permit;
		internal VoiceTransferBuffer Incoming;
		/// <summary>
		/// Time before the pending ticket may be sent again.
		/// </summary>
		internal double RetryAt;
		/// <summary>
		/// NoiseUntil ends the enemy-noise window from an echo; NextNoise spaces the noises one
		/// second apart.
		/// </summary>
		internal double NoiseUntil;
		internal double NextNoise;
		internal short[] Samples = Array.Empty<short>();
		internal readonly SideEffectSchedule Schedule = new();
	}
	private sealed class Playback { internal AudioClip Clip; internal AudioSource Source; }
	/// <summary>
	/// Position is the next sample to send; Epoch ties the transfer to the round it was queued in.
	/// </summary>
	private sealed class Outbound { internal ulong Peer, Owner; internal uint Epoch, Ticket; internal bool Upload; internal int Position; internal short[] Samples = Array.Empty<short>(); }
}
