// Stand-in for one player's running copy of the game and its engine: the world it builds (four player slots, the
// round, sound, noise and voice managers), the frame loop (Start, Update, LateUpdate, OnGUI on active, enabled
// behaviours), the simulated clock, the keyboard, the mod loader's part, and the world and input commands of
// ../shared/DESIGN.md. The launcher in stubs/Game reaches it only through its public static methods.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using Dissonance;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Audio;
using Object = UnityEngine.Object;

public static class Machine
{
    internal const double FrameSeconds = 0.02;
    internal static double Clock;
    internal static readonly List<GameObject> Objects = [];
    internal static readonly HashSet<string> Keys = [];
    internal static readonly List<string> Hud = [];
    // Speaking holds for whole frames: `speak N 2` is 100 frames of 20 ms.
    internal static bool Speaking { get; private set; }
    private static long speakingFrames;
    private static string drawn = "";
    private static Action<string> print;
    private static Action<string, ulong, byte[]> send;
    private static readonly List<(string name, ulong sender, byte[] data)> inbox = [];
    private static readonly List<(double at, Object target)> doomed = [];
    private static readonly HashSet<Behaviour> started = [];
    private static readonly List<DeadBodyInfo> bodies = [];
    private static readonly Dictionary<(Type, string), MethodInfo> messages = [];
    private static StartOfRound Round => StartOfRound.Instance;
    private static NetworkManager Manager => NetworkManager.Singleton;

    internal static void Print(string line) => print?.Invoke(line);
    internal static void Send(string name, ulong client, byte[] data) => send?.Invoke(name, client, data);

    // Runs a message method found by name, whatever its access; an exception is logged and the frame goes on.
    internal static void Send(Component target, string message)
    {
        var type = target.GetType();
        if (!messages.TryGetValue((type, message), out var method))
        {
            // Only parameterless methods are found, searching up the base types. A Start or other
            // message written as a coroutine returns an IEnumerator that is thrown away here, so
            // its body never runs, unlike Unity, which runs it as a coroutine.
            for (var t = type; method == null && t != null; t = t.BaseType) method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
            messages[(type, message)] = method;
        }
        try { method?.Invoke(target, null); }
        catch (TargetInvocationException error) { Print($"error: {type.Name}.{message}: {error.InnerException}"); }
    }

    /// <summary>
    /// Takes effect at once, as Unity's DestroyImmediate does, whereas Unity's Object.Destroy waits
    /// until the end of the current frame. A Transform is passed over silently here, while Unity
    /// refuses it with an error.
    /// </summary>
    internal static void Destroy(Object target)
    {
        if (target is null || target.destroyed || target is Transform) return;
        if (target is GameObject game)
        {
            foreach (var child in game.transform.children.ToArray()) Destroy(child.gameObject);
            foreach (var part in game.components.Skip(1).ToArray()) Destroy(part);
            game.transform.parentNode?.children.Remove(game.transform);
            game.transform.destroyed = game.destroyed = true;
            Objects.Remove(game);
            return;
        }
        if (target is Behaviour behaviour)
        {
            if (behaviour.isActiveAndEnabled) Send(behaviour, "OnDisable");
            Send(behaviour, "OnDestroy");
        }
        if (target is Component component) component.owner.components.Remove(component);
        target.destroyed = true;
    }

    internal static void DestroyLater(Object target, float delay) => doomed.Add((Clock + delay, target));

    public static void Start(string name, ulong clientId, Action<string> print, Action<string, ulong, byte[]> send)
    {
        (Machine.print, Machine.send) = (print, send);
        NetworkManager.Singleton = new NetworkManager { LocalClientId = clientId, IsListening = true };
        var world = new GameObject("Environment");
        var mixer = new AudioMixer { name = "Diagetic" };
        mixer.groups = [new AudioMixerGroup { name = "SFX" }];
        world.AddComponent<SoundManager>().diageticMixer = mixer;
        world.AddComponent<RoundManager>();
        world.AddComponent<DissonanceComms>();
        world.AddComponent<VoiceBroadcastTrigger>();
        var menu = world.AddComponent<QuickMenuManager>();
        var round = world.AddComponent<StartOfRound>();
        round.allPlayerScripts = Enumerable.Range(0, 4).Select(slot => MakePlayer((ulong)slot, menu)).ToArray();
        round.localPlayerController = round.allPlayerScripts[clientId];
        Connect(NetworkManager.ServerClientId);
    }

    // Players stand 5 m apart along x; the camera is at eye height, 1.6 m.
    private static PlayerControllerB MakePlayer(ulong slot, QuickMenuManager menu)
    {
        var game = new GameObject($"Player{slot}");
        game.transform.position = new Vector3(slot * 5, 0, 0);
        var network = game.AddComponent<NetworkObject>();
        network.OwnerClientId = slot; network.Spawn();
        var player = game.AddComponent<PlayerControllerB>();
        player.actualClientId = slot; player.quickMenuManager = menu;
        var camera = new GameObject("PlayerCamera");
        camera.transform.SetParent(game.transform, false);
        camera.transform.localPosition = new Vector3(0, 1.6f, 0);
        player.gameplayCamera = camera.AddComponent<Camera>();
        return player;
    }

    private static void Connect(ulong client)
    {
        Manager.ConnectedClients[client] = new NetworkClient();
        Round.allPlayerScripts[client].isPlayerControlled = true;
    }

    // The mod loader's part: the plug-in class is added to a new GameObject, so its Awake runs.
    public static void Load(Assembly plugin) =>
        new GameObject("BepInEx_Manager").AddComponent(plugin.GetTypes().First(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && t.GetCustomAttribute<BepInPlugin>() != null));

    public static void Receive(string name, ulong sender, byte[] data) => inbox.Add((name, sender, data));

    public static void Frame()
    {
        var arrived = inbox.ToArray();
        inbox.Clear();
        foreach (var (name, sender, data) in arrived)
            if (Manager.CustomMessagingManager.handlers.TryGetValue(name, out var handler))
                try { handler(sender, new FastBufferReader(data)); }
                catch (Exception error) { Print($"error: message {name}: {error}"); }
        Clock += FrameSeconds;
        Speaking = speakingFrames-- > 0;
        foreach (var due in doomed.Where(d => d.at <= Clock).ToArray()) { doomed.Remove(due); Destroy(due.target); }
        Hud.Clear();
        foreach (var behaviour in Running()) if (started.Add(behaviour)) Send(behaviour, "Start");
        // Each behaviour gets OnGUI once a frame here, unlike Unity, which calls it at least twice
        // a frame (a layout event and a repaint event). An OnGUI that branches on the event type
        // therefore behaves differently here.
        foreach (var message in new[] { "Update", "LateUpdate", "OnGUI" })
            foreach (var behaviour in Running()) Send(behaviour, message);
        var hud = string.Join(" | ", Hud);
        if (hud != drawn) Print($"HUD: {((drawn = hud) == "" ? "(none)" : hud)}");
    }

    private static Behaviour[] Running() => Objects.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<Behaviour>().Where(b => b.isActiveAndEnabled).ToArray();

    public static string Command(string[] words)
    {
        var player = words.Length > 1 && int.TryParse(words[1], out var slot) && slot is >= 0 and < 4 ? Round.allPlayerScripts[slot] : null;
        switch (words[0])
        {
            case "join": Connect(player.actualClientId); return null;
            case "leave":
                Manager.ConnectedClients.Remove(player.actualClientId);
                player.isPlayerControlled = false;
                // The host hears of every leave; the leaving client hears of its own and stops listening.
                if (Manager.IsServer || player.IsOwner) Manager.Disconnected(player.actualClientId);
                if (player.IsOwner) Manager.IsListening = false;
                return null;
            case "land": Round.inShipPhase = false; return null;
            case "orbit": Round.inShipPhase = true; return null;
            case "buy": return Buy(player);
            case "pocket":
                if (player.currentlyHeldObjectServer == null) return $"player {player.actualClientId} holds nothing";
                player.currentlyHeldObjectServer.PocketItem(); player.currentlyHeldObjectServer = null;
                return null;
            case "die": return Die(player);
            case "aim": return Aim(player, words[2]);
            case "press": Keys.Add("e"); return null;
            case "release": Keys.Remove("e"); return null;
            case "speak":
                if (!double.TryParse(words[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds)) return $"bad number '{words[2]}'";
                speakingFrames = (long)Math.Round(seconds / FrameSeconds);
                return null;
            case "set": return Set(words[2], words[3], words[4]);
            case "status": Status(); return null;
            default: return $"unknown command '{words[0]}'";
        }
    }

    private static string Buy(PlayerControllerB player)
    {
        var shop = LethalLib.Modules.Items.shopItems.FirstOrDefault();
        if (shop == null) return "the shop is empty";
        var slot = Array.FindIndex(player.ItemSlots, i => i == null);
        if (!player.isPlayerControlled || player.isPlayerDead || slot < 0) return $"player {player.actualClientId} cannot take an item";
        var copy = Object.Instantiate(shop.item.spawnPrefab);
        copy.SetActive(true);
        var network = copy.GetComponent<NetworkObject>();
        network.OwnerClientId = player.actualClientId; network.Spawn();
        var item = copy.GetComponent<GrabbableObject>();
        player.currentlyHeldObjectServer?.PocketItem();
        player.ItemSlots[slot] = player.currentlyHeldObjectServer = item;
        item.playerHeldBy = player; item.isHeld = true; item.isPocketed = false;
        copy.transform.SetParent(player.transform, false);
        copy.transform.localPosition = new Vector3(0.3f, 1.2f, 0.4f);
        Print($"shop: player {player.actualClientId} buys {shop.item.itemName} for {shop.price} credits");
        return null;
    }

    private static string Die(PlayerControllerB player)
    {
        if (player.isPlayerDead || !player.isPlayerControlled) return $"player {player.actualClientId} cannot die";
        for (var i = 0; i < player.ItemSlots.Length; i++) { player.ItemSlots[i]?.DiscardItem(); player.ItemSlots[i] = null; }
        player.currentlyHeldObjectServer = null;
        player.isPlayerDead = true; player.isPlayerControlled = false;
        var body = new GameObject($"Body{player.actualClientId}").AddComponent<DeadBodyInfo>();
        body.transform.position = player.transform.position;
        body.playerScript = player;
        // The torso lies first (0.15 m up, where the revived player will stand), the head ahead and the legs behind.
        body.bodyParts = new[] { ("Torso", 0f), ("Head", 0.6f), ("Legs", -0.6f) }.Select(part =>
        {
            var piece = new GameObject(part.Item1);
            piece.transform.SetParent(body.transform, false);
            piece.transform.localPosition = new Vector3(0, 0.15f, part.Item2);
            piece.AddComponent<BoxCollider>().size = new Vector3(0.4f, 0.3f, 0.5f);
            return piece.AddComponent<Rigidbody>();
        }).ToArray();
        var ragdoll = new GameObject($"Ragdoll{player.actualClientId}");
        ragdoll.AddComponent<NetworkObject>().Spawn();
        var grab = ragdoll.AddComponent<RagdollGrabbableObject>();
        grab.ragdoll = body; grab.grabbable = true;
        body.grabBodyObject = grab;
        player.deadBody = body;
        bodies.Add(body);
        return null;
    }

    private static string Aim(PlayerControllerB player, string target)
    {
        if (target == "none") { player.Look(-80); return null; }
        var body = int.TryParse(target, out var slot) && slot is >= 0 and < 4 ? Round.allPlayerScripts[slot].deadBody : null;
        if (body == null) return $"player {target} has no body";
        var at = body.bodyParts[0].position;
        player.transform.position = new Vector3(at.x, player.transform.position.y, at.z - 1.5f);
        player.transform.rotation = Quaternion.identity;
        // From 1.5 m away, an eye 1.45 m above the torso looks about 44 degrees down.
        var drop = player.gameplayCamera.transform.position.y - at.y;
        player.Look(MathF.Atan2(drop, 1.5f) * Mathf.Rad2Deg);
        return null;
    }

    private static string Set(string section, string key, string value)
    {
        var config = Object.FindObjectOfType<BaseUnityPlugin>()?.Config;
        if (config == null || !config.entries.TryGetValue((section, key), out var entry)) return $"no setting {section}.{key}";
        try { entry.BoxedValue = Convert.ChangeType(value, entry.SettingType, CultureInfo.InvariantCulture); }
        catch (FormatException) { return $"bad value {value} for {section}.{key}"; }
        Print(FormattableString.Invariant($"setting {section}.{key} = {entry.BoxedValue}"));
        return null;
    }

    private static void Status()
    {
        foreach (var p in Round.allPlayerScripts.Where(p => p.isPlayerControlled || p.isPlayerDead))
            Print(FormattableString.Invariant($"status: player {p.actualClientId} {(p.isPlayerDead ? "dead" : "alive")} {(p.isPlayerControlled ? "controlled" : "uncontrolled")} at {p.transform.position} yaw {p.transform.eulerAngles.y:0.0} pitch {p.Pitch:0.0} jumping {p.isJumping} holds {(p.currentlyHeldObjectServer == null ? "nothing" : p.currentlyHeldObjectServer.itemProperties.itemName)}"));
        foreach (var body in bodies)
            Print($"status: body of player {body.playerScript.actualClientId} {(body.deactivated ? "deactivated" : "lying")} at {body.transform.position}");
        Print($"status: noises {RoundManager.Instance.noises}");
    }

    // The join sync: each player's life state, position and current body, then each body's state.
    public static string Export() => string.Join("\n",
        Round.allPlayerScripts.Select(p => FormattableString.Invariant($"{p.isPlayerDead} {p.isPlayerControlled} {p.transform.position.x} {p.transform.position.y} {p.transform.position.z} {bodies.IndexOf(p.deadBody)}"))
        .Concat(bodies.Select(b => $"{b.deactivated}")));

    public static void Import(string state)
    {
        var lines = state.Split('\n');
        for (var i = 0; i < bodies.Count; i++) { bodies[i].deactivated = bool.Parse(lines[4 + i]); bodies[i].gameObject.SetActive(!bodies[i].deactivated); }
        for (var i = 0; i < 4; i++)
        {
            var f = lines[i].Split(' ');
            var player = Round.allPlayerScripts[i];
            (player.isPlayerDead, player.isPlayerControlled) = (bool.Parse(f[0]), bool.Parse(f[1]));
            player.transform.position = new Vector3(float.Parse(f[2], CultureInfo.InvariantCulture), float.Parse(f[3], CultureInfo.InvariantCulture), float.Parse(f[4], CultureInfo.InvariantCulture));
            player.deadBody = int.Parse(f[5]) is var index and >= 0 ? bodies[index] : null;
        }
    }
}
