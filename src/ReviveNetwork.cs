using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Desfibrilator;

/// <summary>
/// The revival itself. The host decides every charge and revival; every machine shows the charge
/// from the host's state and carries out the revival it announces.
/// </summary>
public sealed class ReviveNetwork : MonoBehaviour
{
	internal static ReviveNetwork Instance;
	private const string RequestName = "garbevo.desfibrilator.revive.request.v1";
	private const string EventName = "garbevo.desfibrilator.revive.event.v1";
	// The HUD asks to hold E for 5 s.
	internal const float ChargeSeconds = 5;
	// Every Ciriolator rests 3 minutes after a revival; the HUD shows 180 s as 03:00.
	private const double CooldownSeconds = 180;
	// Pulses come every 0.1 s, so 0.35 s without one means three were missed and the charge ends.
	private const double PulseTimeout = 0.35;
	private NetworkManager manager;
	private bool registered;
	private bool welcomed;
	private double nextHello;
	private ulong activeBody;
	private ulong activeClient;
	private double chargeEnds;
	private double lastPulse;
	private double cooldownEnds;
	private readonly HashSet<ulong> peers = [];
	private static double Now => Time.realtimeSinceStartupAsDouble;
	internal bool Connected => registered && (manager.IsServer || welcomed);
	internal ulong? ActiveTool { get; private set; }
	internal double ChargeRemaining => ActiveTool == null ? 0 : Math.Max(0, chargeEnds - Now);
	internal double Cooldown => Math.Max(0, cooldownEnds - Now);

	private void Awake() => Instance = this;

	private void Update()
	{
		BindManager();
		if (!registered) return;
		// Outside an active round (in orbit) no charge or cooldown is kept; the host tells its peers.
		if (!Interaction.RoundActive && (ActiveTool != null || cooldownEnds > 0))
		{
			Clear();
			if (manager.IsServer) SendState();
		}
		if (manager.IsServer) ServerTick();
		else if (!welcomed && manager.IsConnectedClient && Now >= nextHello)
		{
			// Hello is repeated once per second until the host answers with its state.
			Request(0, 0, 0);
			nextHello = Now + 1;
		}
	}

	private void BindManager()
	{
		var current = NetworkManager.Singleton;
		if (manager != current)
		{
			// Handlers are unregistered from the old manager before switching.
			Detach();
			manager = current;
		}
		if (manager == null || !manager.IsListening)
		{
			if (registered) Detach();
			return;
		}
		if (registered || manager.CustomMessagingManager == null) return;
		manager.CustomMessagingManager.RegisterNamedMessageHandler(RequestName, OnRequest);
		manager.CustomMessagingManager.RegisterNamedMessageHandler(EventName, OnEvent);
		manager.OnClientDisconnectCallback += OnDisconnect;
		registered = true;
	}

	/// <summary>
	/// Requests to the host: 0 hello, 1 pulse (keeps a charge of that tool on that body going), 2
	/// withdraw. Each is a kind byte, the tool's and the body's network object ids (17 bytes). The
	/// host's own requests skip the network.
	/// </summary>
	internal void Request(byte kind, ulong tool, ulong body)
	{
		if (!registered) return;
		if (manager.IsServer) { Decide(manager.LocalClientId, kind, tool, body); return; }
		using var writer = new FastBufferWriter(32, Allocator.Temp);
		writer.WriteValueSafe(in kind); writer.WriteValueSafe(in tool); writer.WriteValueSafe(in body);
		manager.CustomMessagingManager.SendNamedMessage(RequestName, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
	}

	private void OnRequest(ulong sender, FastBufferReader reader)
	{
		if (manager == null || !manager.IsServer || !manager.ConnectedClients.ContainsKey(sender) || !reader.TryBeginRead(17)) return;
		reader.ReadValueSafe(out byte kind); reader.ReadValueSafe(out ulong tool); reader.ReadValueSafe(out ulong body);
		if (kind == 0) { peers.Add(sender); SendState(sender); }
		else Decide(sender, kind, tool, body);
	}

	private void Decide(ulong sender, byte kind, ulong tool, ulong body)
	{
		bool mine = ActiveTool == tool && activeClient == sender;
		if (kind == 2) { if (mine) End("withdrawn"); return; }
		if (kind != 1) return;
		if (mine && activeBody == body) { lastPulse = Now; return; }
		// A charge starts only in an active round, after the cooldown, while no other tool charges,
		// and when holder and body pass the checks that keep it going.
		if (ActiveTool != null || Cooldown > 0 || !Interaction.RoundActive || !Valid(sender, tool, body)) return;
		(ActiveTool, activeClient, activeBody, chargeEnds, lastPulse) = (tool, sender, body, Now + ChargeSeconds, Now);
		Plugin.Log($"Ciriolator charge started: client={sender}, tool={tool}, body={body}.");
		SendState();
	}

	/// <summary>
	/// The sender's own player holds that tool as its active tool, and the body is recoverable
	/// within reach of the holder.
	/// </summary>
	private bool Valid(ulong client, ulong tool, ulong bodyId)
	{
		var holder = StartOfRound.Instance?.allPlayerScripts?.FirstOrDefault(p => p != null && p.actualClientId == client && p.isPlayerControlled);
		var body = Body(bodyId);
		return holder != null && Interaction.HasActiveTool(holder) && holder.currentlyHeldObjectServer.NetworkObjectId == tool && Interaction.IsRecoverable(body) && Vector3.Distance(holder.transform.position, Interaction.BodyPosition(body)) <= Interaction.Range;
	}

	private DeadBodyInfo Body(ulong id) => manager.SpawnManager.SpawnedObjects.TryGetValue(id, out var found) && found != null ? found.GetComponent<RagdollGrabbableObject>()?.ragdoll : null;

	private void ServerTick()
	{
		if (ActiveTool is not ulong tool) return;
		if (Now - lastPulse > PulseTimeout) { End("pulses stopped"); return; }
		if (!Valid(activeClient, tool, activeBody)) { End("holder or body no longer valid"); return; }
		if (Now < chargeEnds) return;
		var client = Body(activeBody).playerScript.actualClientId;
		var body = activeBody;
		ActiveTool = null;
		cooldownEnds = Now + CooldownSeconds;
		Revive(client, tool, body);
		foreach (ulong peer in peers.ToArray()) SendEvent(peer, 1, client, tool, body);
		SendState();
		RevivalSideEffects.Instance?.ActivateOnServer(client);
	}

	private void End(string reason)
	{
		Plugin.Log($"Ciriolator charge ended: {reason}.");
		ActiveTool = null;
		SendState();
	}

	/// <summary>
	/// The owner stands up alive where the body lay, the body is put away, and that tool plays
	/// its discharge.
	/// </summary>
	private void Revive(ulong client, ulong tool, ulong bodyId)
	{
		var body = Body(bodyId);
		var player = body != null ? body.playerScript : null;
		if (player == null) return;
		var position = Interaction.BodyPosition(body);
		player.isPlayerDead = false; player.isPlayerControlled = true; player.deadBody = null;
		player.transform.position = position;
		body.deactivated = true; body.gameObject.SetActive(false);
		Plugin.Log($"Ciriolator revived client {client} at {position}.");
		if (manager.SpawnManager.SpawnedObjects.TryGetValue(tool, out var found) && found != null) found.GetComponent<DefibrillatorItem>()?.PlayDischarge();
	}

	/// <summary>
	/// Events from the host: 0 state (charging, tool, seconds of charge left, seconds of cooldown
	/// left), 1 revive (client, tool, body). Each is a kind byte and 24 more bytes (25 bytes).
	/// </summary>
	private void SendEvent(ulong peer, byte kind, ulong a, ulong b, ulong c)
	{
		if (!manager.ConnectedClients.ContainsKey(peer)) return;
		using var writer = new FastBufferWriter(32, Allocator.Temp);
		writer.WriteValueSafe(in kind); writer.WriteValueSafe(in a); writer.WriteValueSafe(in b); writer.WriteValueSafe(in c);
		manager.CustomMessagingManager.SendNamedMessage(EventName, peer, writer, NetworkDelivery.ReliableSequenced);
	}

	private void SendState(ulong? only = null)
	{
		// Durations go as whole milliseconds: 4.7 s of charge left is sent as 4700.
		ulong charge = (ulong)(ChargeRemaining * 1000), cooldown = (ulong)(Cooldown * 1000);
		foreach (ulong peer in only is ulong one ? [one] : peers.ToArray()) SendEvent(peer, 0, ActiveTool ?? ulong.MaxValue, charge, cooldown);
	}

	private void OnEvent(ulong sender, FastBufferReader reader)
	{
		if (manager == null || manager.IsServer || sender != NetworkManager.ServerClientId || !reader.TryBeginRead(25)) return;
		reader.ReadValueSafe(out byte kind); reader.ReadValueSafe(out ulong a); reader.ReadValueSafe(out ulong b); reader.ReadValueSafe(out ulong c);
		if (kind == 1) { Revive(a, b, c); return; }
		if (kind != 0) return;
		welcomed = true;
		// ulong.MaxValue stands for no tool charging.
		ActiveTool = a == ulong.MaxValue ? null : a;
		chargeEnds = Now + b / 1000.0;
		cooldownEnds = c == 0 ? 0 : Now + c / 1000.0;
	}

	private void OnDisconnect(ulong client)
	{
		peers.Remove(client);
		if (manager?.IsServer == true && ActiveTool != null && activeClient == client) End("holder left");
		if (manager != null && client == manager.LocalClientId) { Clear(); welcomed = false; }
	}

	private void Clear() { ActiveTool = null; cooldownEnds = 0; }

	private void Detach()
	{
		if (manager != null && registered)
		{
			manager.CustomMessagingManager?.UnregisterNamedMessageHandler(RequestName);
			manager.CustomMessagingManager?.UnregisterNamedMessageHandler(EventName);
			manager.OnClientDisconnectCallback -= OnDisconnect;
		}
		Clear(); peers.Clear(); registered = welcomed = false; nextHello = 0;
	}

	private void OnDestroy() { Detach(); if (Instance == this) Instance = null; }
}
