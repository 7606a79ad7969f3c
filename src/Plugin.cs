/*
 * BepInEx plugin that binds E, applies its Harmony patches, registers a shop item built entirely
 * in code, and adds the RevivalSideEffects and ReviveNetwork components. While its local holder
 * aims at a recoverable dead body and holds E, each DefibrillatorItem repeatedly sends requests to
 * ReviveNetwork. Its sound, paddle pose and HUD text then follow that component's ActiveTool,
 * ChargeRemaining and Cooldown. A transpiler on PlayerControllerB.Update routes the movement
 * vector through RevivalSideEffects.FilterMovement. LastWordsCapture takes recorded microphone
 * audio, reduces it to 8 kHz 16-bit samples while the local player's voice is open, and freezes
 * that buffer at death.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using Dissonance;
using Dissonance.Audio.Capture;
using Desfibrilator.Core;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using NAudio.Wave;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Desfibrilator;

[BepInPlugin("garbevo.desfibrilator", "Desfibrilator", "1.0.0")]
public sealed class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Set in Awake; Log and Error dereference it, so calling them before Awake throws
    /// NullReferenceException.
    /// </summary>
    internal static Plugin Instance;
    /// <summary>
    /// Shared by every DefibrillatorItem; it is enabled once here and never disabled in this code.
    /// </summary>
    internal static InputAction Use;

    private void Awake()
    {
        // Instance comes first: RevivalSideEffects.Awake reads Plugin.Instance.Config.
        Instance = this;
        // The HUD tells players to hold E, so Use is bound to the E key.
        Use = new InputAction("DesfibrilatorUse", binding: "<Keyboard>/e");
        Use.Enable();
        // PatchAll runs the ConvulsionInputPatch transpiler, which logs through Plugin.Log, so
        // Instance must already be assigned.
        new Harmony("garbevo.desfibrilator").PatchAll(typeof(Plugin).Assembly);
        // Register also fills ItemFactory.Charge and Discharge, which DefibrillatorItem plays
        // later.
        ItemFactory.Register();
        gameObject.AddComponent<RevivalSideEffects>();
        gameObject.AddComponent<ReviveNetwork>();
    }

    internal static void Log(string message) => Instance.Logger.LogInfo(message);
    internal static void Error(string message) => Instance.Logger.LogError(message);
}

[HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB), "Update")]
internal static class ConvulsionInputPatch
{
    /// <summary>
    /// Set on each transpile: true only when exactly one matching callsite was found and the hook
    /// was inserted.
    /// </summary>
    internal static bool Installed;

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        // Copied to a list so the loop can index the next instruction and InsertRange can splice
        // into it.
        var source = new List<CodeInstruction>(instructions);
        var callsite = -1;
        var target = AccessTools.Field(typeof(PlayerControllerB), nameof(PlayerControllerB.moveInputVector));
        // Recognize the native callsite itself: ReadValue<Vector2>() immediately writing
        // moveInputVector. More than one match is treated as unknown code.
        for (var i = 0; i + 1 < source.Count; i++)
        {
            if (source[i].opcode != OpCodes.Call && source[i].opcode != OpCodes.Callvirt) continue;
            if (source[i].operand is not MethodInfo method ||
                method.DeclaringType != typeof(InputAction) || method.Name != nameof(InputAction.ReadValue) ||
                method.ReturnType != typeof(Vector2) || source[i + 1].opcode != OpCodes.Stfld ||
                !Equals(source[i + 1].operand, target)) continue;
            // A second match resets callsite to -1 and stops scanning, so ambiguous IL is returned
            // unmodified.
            if (callsite >= 0) { callsite = -1; break; }
            callsite = i;
        }
        Installed = callsite >= 0;
        if (Installed)
        {
            // Filter the value read from Move before it is stored in moveInputVector.
            source.InsertRange(callsite + 1,
            [
                new(OpCodes.Ldarg_0),
                new(OpCodes.Call, AccessTools.Method(typeof(ConvulsionInputPatch), nameof(Filter)))
            ]);
            Plugin.Log("Ciriolator convulsion input hook installed.");
        }
        else
        {
            Plugin.Error("Ciriolator convulsion input hook unavailable: native Move read changed. Involuntary walking disabled; other effects remain enabled.");
        }
        // When nothing matched, the original instructions come back unchanged.
        return source;
    }

    private static Vector2 Filter(Vector2 input, PlayerControllerB player)
    {
        // Passes input through untouched while no RevivalSideEffects exists.
        return RevivalSideEffects.Instance == null ? input : RevivalSideEffects.Instance.FilterMovement(input, player);
    }
}

public sealed class DefibrillatorItem : GrabbableObject
{
    public Transform Visual;
    public Transform LeftPaddle;
    public Transform RightPaddle;
    public AudioSource Sound;
    /// <summary>
    /// Remembers whether the charge clip was started, so the start and stop of the charge are each
    /// acted on once.
    /// </summary>
    private bool charging;
    /// <summary>
    /// Realtime timestamp before which no new request is sent.
    /// </summary>
    private double nextPulse;
    /// <summary>
    /// NetworkObjectId of the body's grab object with an outstanding request; null means none is
    /// outstanding.
    /// </summary>
    private ulong? requestedBody;

    public override void Update()
    {
        base.Update();
        var network = ReviveNetwork.Instance;
        if (network == null || !IsSpawned) return;

        var holder = playerHeldBy;
        // Only the owning client acts, and only while this item is the held, unpocketed current
        // item of a living player.
        var possession = holder != null && holder.IsOwner && Interaction.HasActiveTool(holder) && holder.currentlyHeldObjectServer == this;
        var body = possession ? Interaction.FindAimedBody(holder) : null;
        // Any failed condition, such as releasing E or looking away, falls through to
        // CancelRequest.
        if (possession && body != null && Interaction.IsRecoverable(body) && Interaction.RoundActive && !holder.isTypingChat && !holder.inTerminalMenu && !holder.inSpecialInteractAnimation && Plugin.Use.IsPressed() && network.Cooldown <= 0)
        {
            var bodyId = body.grabBodyObject.NetworkObjectId;
            // Switching to another body cancels the old request and zeroes nextPulse, so the new
            // body is requested on this same frame.
            if (requestedBody != bodyId) { CancelRequest(); requestedBody = bodyId; nextPulse = 0; }
            if (Time.realtimeSinceStartupAsDouble >= nextPulse)
            {
                // Requests repeat every 0.1 s of realtime while the conditions hold; holding for 5
                // s sends about 50.
                network.Request(1, NetworkObjectId, bodyId);
                nextPulse = Time.realtimeSinceStartupAsDouble + 0.1;
            }
        }
        else CancelRequest();

        // Driven by the network's ActiveTool rather than by local input, so the charge sound
        // follows whatever that component reports.
        var active = network.ActiveTool == NetworkObjectId;
        if (active && !charging) { Sound.clip = ItemFactory.Charge; Sound.loop = false; Sound.Play(); }
        if (!active && charging) Sound.Stop();
        charging = active;
    }

    public override void LateUpdate()
    {
        base.LateUpdate();
        // The paddles complete their motion during the first 0.6 s of the charge; 0.3 s into it
        // gives progress 0.5, and after that they stay clamped at 1.
        var progress = ReviveNetwork.Instance != null && ReviveNetwork.Instance.ActiveTool == NetworkObjectId ? Mathf.Clamp01((float)(ReviveNetwork.ChargeSeconds - ReviveNetwork.Instance.ChargeRemaining) / 0.6f) : 0;
        // The start points equal the rest positions given to the paddles in ItemFactory.Register,
        // so progress 0 is the resting pose.
        LeftPaddle.localPosition = Vector3.Lerp(new Vector3(-0.21f, 0, 0), new Vector3(-0.13f, 0.04f, 0.2f), progress);
        RightPaddle.localPosition = Vector3.Lerp(new Vector3(0.21f, 0, 0), new Vector3(0.13f, 0.04f, 0.2f), progress);
        Visual.localRotation = Quaternion.Euler(progress * 20, 0, 0);
    }

    internal void PlayDischarge()
    {
        charging = false;
        Sound.Stop();
        Sound.PlayOneShot(ItemFactory.Discharge);
    }

    private void CancelRequest()
    {
        // Sends code 2 only for an outstanding request; the ?. skips it when ReviveNetwork is
        // gone.
        if (requestedBody != null) ReviveNetwork.Instance?.Request(2, NetworkObjectId, requestedBody.Value);
        requestedBody = null;
    }

    /// <summary>
    /// Pocketing, dropping and disabling all cancel, so no request outlives possession.
    /// </summary>
    public override void PocketItem() { CancelRequest(); base.PocketItem(); }
    public override void DiscardItem() { CancelRequest(); base.DiscardItem(); }
    private void OnDisable() { CancelRequest(); if (Sound != null) Sound.Stop(); charging = false; }

    private void OnGUI()
    {
        // Same possession test as Update, so only the local holder sees the HUD.
        if (playerHeldBy == null || !playerHeldBy.IsOwner || !Interaction.HasActiveTool(playerHeldBy) || playerHeldBy.currentlyHeldObjectServer != this) return;
        var network = ReviveNetwork.Instance;
        if (network == null) return;
        string text;
        if (!network.Connected) text = "Ciriolator: conectando con el anfitrión…";
        else if (network.Cooldown > 0)
        {
            var seconds = Mathf.CeilToInt((float)network.Cooldown);
            // Cooldown 75.2 rounds up to 76 seconds and shows as 01:16.
            text = $"Ciriolator no disponible: {seconds / 60:00}:{seconds % 60:00}";
        }
        else if (network.ActiveTool == NetworkObjectId) text = $"Desfibrilando… {Mathf.Clamp01((float)(ReviveNetwork.ChargeSeconds - network.ChargeRemaining) / ReviveNetwork.ChargeSeconds) * 100:0}%";
        else if (network.ActiveTool != null) text = "Ciriolator ocupado: reanimación en curso";
        else text = "Ciriolator listo · Mantén E sobre un cadáver recuperable (5 s)";
        // A 520-pixel box centered horizontally, with its top at 78% of the screen height.
        GUI.Box(new Rect(Screen.width / 2f - 260, Screen.height * 0.78f, 520, 40), text);
    }
}

internal static class Interaction
{
    internal const float Range = 2.5f;
    /// <summary>
    /// True only for a living player whose current server-side item is a DefibrillatorItem held by
    /// that same player and not pocketed.
    /// </summary>
    internal static bool HasActiveTool(PlayerControllerB player) => player != null && !player.isPlayerDead && player.currentlyHeldObjectServer is DefibrillatorItem { isHeld: true, isPocketed: false } tool && tool.playerHeldBy == player;

    internal static DeadBodyInfo FindAimedBody(PlayerControllerB player)
    {
        if (player.gameplayCamera == null) return null;
        // RaycastAll returns hits unordered, so they are sorted nearest first; every layer is
        // tested and trigger colliders are included.
        foreach (var hit in Physics.RaycastAll(new Ray(player.gameplayCamera.transform.position, player.gameplayCamera.transform.forward), Range, ~0, QueryTriggerInteraction.Collide).OrderBy(h => h.distance))
        {
            // The player's own colliders and the held defibrillator are skipped so they never
            // block the aim.
            if (hit.collider.transform.IsChildOf(player.transform)) continue;
            var hitTool = hit.collider.GetComponentInParent<DefibrillatorItem>();
            if (hitTool != null && hitTool.playerHeldBy == player) continue;
            var body = hit.collider.GetComponentInParent<DeadBodyInfo>();
            if (body == null)
            {
                // Falls back to the ragdoll's grabbable object when the collider belongs to it
                // rather than to DeadBodyInfo.
                var ragdollObject = hit.collider.GetComponentInParent<RagdollGrabbableObject>();
                if (ragdollObject != null) body = ragdollObject.ragdoll;
            }
            if (body != null) return body;
            // Triggers that are not bodies are passed over, but the first solid non-body hit ends
            // the search with null, so walls hide bodies behind them.
            if (hit.collider.isTrigger) continue;
            return null;
        }
        return null;
    }

    /// <summary>
    /// Uses the first body part's position when present, otherwise the body's own transform.
    /// </summary>
    internal static Vector3 BodyPosition(DeadBodyInfo body) => body.bodyParts != null && body.bodyParts.Length > 0 && body.bodyParts[0] != null ? body.bodyParts[0].position : body.transform.position;

    internal static bool IsRecoverable(DeadBodyInfo body)
    {
        // Hidden, deactivated, headless or attached bodies are rejected first.
        if (body == null || !body.gameObject.activeInHierarchy || body.deactivated || body.detachedHead || body.attachedTo != null || body.secondaryAttachedTo != null) return false;
        var player = body.playerScript;
        var item = body.grabBodyObject;
        // Also requires the body to be the player's current deadBody, its grab object spawned and
        // loose, every body part active, and every inventory and utility slot of the dead player
        // empty.
        return player != null && player.isPlayerDead && player.deadBody == body && item != null && item.IsSpawned && item.grabbable && !item.isHeld && !item.isHeldByEnemy &&
               body.bodyParts != null && body.bodyParts.Length > 0 && body.bodyParts.All(p => p != null && p.gameObject.activeInHierarchy) &&
               player.ItemSlots != null && player.ItemSlots.All(i => i == null) && player.ItemOnlySlot == null;
    }

    /// <summary>
    /// False while in the ship phase or during the firing cutscene, and when no StartOfRound
    /// exists.
    /// </summary>
    internal static bool RoundActive => StartOfRound.Instance != null && !StartOfRound.Instance.inShipPhase && !StartOfRound.Instance.firingPlayersCutsceneRunning;
}

internal static class ItemFactory
{
    /// <summary>
    /// Used both as creditsWorth and as the registered shop price, keeping the two equal.
    /// </summary>
    internal const int ShopPrice = 50;
    internal static AudioClip Charge, Discharge;

    internal static void Register()
    {
        // The 5-second charge clip matches the 5 s hold named in the HUD and tooltip.
        Charge = MakeSound("DesfibrilatorCharge", 5, false);
        Discharge = MakeSound("DesfibrilatorDischarge", 0.28f, true);
        var prefab = NetworkPrefabs.CreateNetworkPrefab("DesfibrilatorPrefab");
        prefab.tag = "PhysicsProp";
        prefab.layer = 6;
        var collider = prefab.AddComponent<BoxCollider>();
        collider.size = new(0.34f, 0.22f, 0.25f);
        var properties = ScriptableObject.CreateInstance<Item>();
        properties.name = "DesfibrilatorItem";
        properties.itemName = "Ciriolator";
        properties.itemId = 198481;
        properties.creditsWorth = ShopPrice;
        properties.weight = 1.15f;
        properties.isScrap = false;
        properties.requiresBattery = false;
        properties.canBeGrabbedBeforeGameStart = true;
        properties.canBeInspected = true;
        properties.twoHanded = false;
        properties.twoHandedAnimation = true;
        properties.isConductiveMetal = true;
        properties.spawnPositionTypes = new();
        properties.toolTips = ["Desfibrilar: mantener E durante 5 s"];
        properties.grabAnim = "HoldClipboard";
properties.pocketAnim = "";
properties.useAnim = "";
properties.throwAnim = "";
        properties.grabAnimationTime = 0.3f;
        properties.rotationOffset = default;
        properties.positionOffset = new(0.08f, 0.02f, -0.12f);
        properties.restingRotation = Vector3.zero;
        properties.verticalOffset = 0.12f;
        properties.highestSalePercentage = 0;
        properties.itemIcon = MakeIcon();
        properties.spawnPrefab = prefab;
        var item = prefab.AddComponent<DefibrillatorItem>();
        item.itemProperties = properties;
        item.grabbable = true;
        item.grabbableToEnemies = false;
        // Only this box collider is physical; Part removes the colliders of every visual cube.
        item.propColliders = [collider];
        item.Visual = new GameObject("DesfibrilatorModel").transform;
        item.Visual.SetParent(prefab.transform, false);
        var red = new Color(0.9f, 0.34f, 0.04f);
        var black = new Color(0.07f, 0.08f, 0.08f);
        var pale = new Color(0.78f, 0.76f, 0.64f);
        // The housing cube serves as mainObjectRenderer; the rest are children of Visual, which
        // LateUpdate tilts as a whole.
        item.mainObjectRenderer = Part(item.Visual,"Carcasa", Vector3.zero, new(0.34f,0.2f,0.24f), red);
        Part(item.Visual,"Panel", new(0,0.105f,0), new(0.29f,0.015f,0.2f), pale);
        Part(item.Visual,"Pantalla", new(-0.055f,0.12f,0), new(0.12f,0.015f,0.09f), black);
        Part(item.Visual,"Indicador", new(-0.055f,0.13f,0), new(0.085f,0.006f,0.009f), Color.green);
        Part(item.Visual,"CruzHorizontal", new(0.08f,0.12f,0), new(0.065f,0.012f,0.02f), Color.red);
        Part(item.Visual,"CruzVertical", new(0.08f,0.12f,0), new(0.02f,0.012f,0.065f), Color.red);
        Part(item.Visual,"Asa", new(0,0.04f,-0.155f), new(0.18f,0.04f,0.03f), black);
        // The paddle positions here are the rest poses that LateUpdate lerps from.
        item.LeftPaddle = Paddle(item.Visual,"PalaIzquierda", new(-0.21f,0,0), pale, black);
        item.RightPaddle = Paddle(item.Visual,"PalaDerecha", new(0.21f,0,0), pale, black);
        // Each cable runs from the housing edge at x ±0.17 to its paddle at x ±0.21.
        Cable(item.Visual,-0.17f, -0.21f, black);
        Cable(item.Visual, 0.17f,  0.21f, black);
        var source = prefab.AddComponent<AudioSource>();
        // Fully 3D sound, with linear rolloff to silence at 15 units.
        source.spatialBlend = 1;
        source.minDistance = 1;
        source.maxDistance = 15;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.playOnAwake = false;
        item.Sound = source;
        Utilities.FixMixerGroups(prefab);
        LethalLib.Modules.Items.RegisterShopItem(properties, ShopPrice);
    }

    private static Transform Paddle(Transform parent,string name,Vector3 position,Color pale,Color dark)
    {
        var root = new GameObject(name).transform;
        root.SetParent(parent,false);
        root.localPosition=position;
        Part(root,"Electrodo",Vector3.zero,new(0.065f,0.018f,0.1f),pale);
        Part(root,"Empunadura",new(0,0.035f,0),new(0.035f,0.05f,0.07f),dark);
        return root;
    }
    private static void Cable(Transform root,float from,float to,Color color)
    {
        // The cable is centred between the two x values and spans their distance plus 0.01; from
        // -0.17 to -0.21 gives centre -0.19 and width 0.05.
        Part(root,"Cable",new((from+to)/2,-0.025f,-0.07f),new(Math.Abs(to-from)+0.01f,0.012f,0.012f),color);
        Part(root,"CableRetorno",new(to,-0.01f,-0.04f),new(0.012f,0.012f,0.07f),color);
    }

    /// <summary>
    /// Builds one unlit-at-creation cube; its colour is applied later by PartTint.Start.
    /// </summary>
    internal static MeshRenderer Part(Transform parent, string name, Vector3 position, Vector3 scale, Color color)
    {
        var part = GameObject.CreatePrimitive(PrimitiveType.Cube);
        part.name=name;
        part.layer=6;
        part.transform.SetParent(parent,false);
        part.transform.localPosition=position;
        part.transform.localScale=scale;
        // DestroyImmediate removes the collider at once while the prefab is still being assembled,
        // instead of at frame end.
        UnityEngine.Object.DestroyImmediate(part.GetComponent<Collider>());
        part.AddComponent<PartTint>().Tint=color;
        return part.GetComponent<MeshRenderer>();
    }

    /// <summary>
    /// Draws a 64×64 icon pixel by pixel; later tests overwrite earlier ones, so the screen and
    /// cross layer over the body rectangle.
    /// </summary>
    private static Sprite MakeIcon()
    {
        var texture=new Texture2D(64,64,TextureFormat.RGBA32,false);
        var pixels=new Color[64*64];
        for(var y=0;y<64;y++)for(var x=0;x<64;x++)
        {
            var paint=Color.clear;
            if(x>=8&&x<56&&y>=12&&y<50)paint=new(0.95f,0.4f,0.05f);
            if(x>=14&&x<32&&y>=24&&y<40)paint=new(0.1f,0.2f,0.15f);
            if((x>=39&&x<44&&y>=25&&y<42)||(x>=34&&x<49&&y>=31&&y<36))paint=Color.white;
            // Rows are stored bottom to top, so y = 0 is the bottom of the sprite.
            pixels[y*64+x]=paint;
        }
        texture.SetPixels(pixels);texture.Apply();
        return Sprite.Create(texture,new(0,0,64,64),new(.5f,.5f),64);
    }

    /// <summary>
    /// Synthesises mono audio at 22050 Hz, for example 110250 samples for 5 s or 6174 for 0.28 s.
    /// </summary>
    private static AudioClip MakeSound(string name, float seconds, bool discharge)
    {
        var samples=new float[(int)(seconds*22050)];
        // A fixed seed makes the discharge noise identical on every run and client.
        var random=new System.Random(81);double phase=0;
        for(var i=0;i<samples.Length;i++)
        {
            var time=i/22050d;
            var fraction=time/seconds;
            // Phase is accumulated rather than computed from time, so the charge sweep from 180 Hz
            // up to 1280 Hz stays continuous.
            phase += 2*Math.PI*(discharge ? 110 : 180+1100*fraction)/22050;
            // Charge fades in over 1/12 s and out over the last 1/15 s; discharge decays
            // exponentially, to e^-8 of its start by the end.
            var envelope=discharge ? Math.Exp(-fraction*8) : Math.Min(1,time*12)*Math.Min(1,(seconds-time)*15);
            samples[i]=(float)(envelope*(discharge?(random.NextDouble()*2-1)*.55+Math.Sin(phase)*.15:Math.Sin(phase)*.16));
        }
        var clip=AudioClip.Create(name,samples.Length,1,22050,false);clip.SetData(samples,0);return clip;
    }
}

/// <summary>
/// Gives each part its own material at Start and destroys it with the part.
/// </summary>
public sealed class PartTint : MonoBehaviour
{
    public Color Tint;
    private Material material;
    private void Start()
    {
        var renderer=GetComponent<MeshRenderer>();
        // Shader.Find returns null for a missing shader, so the chain falls back to Standard and
        // then to the cube's existing shader.
        var shader=Shader.Find("HDRP/Lit")??Shader.Find("Standard")??renderer.sharedMaterial.shader;
        material=new Material(shader);
        // Both colour properties are set when present, since different shaders expose different
        // names.
        if(material.HasProperty("_BaseColor"))material.SetColor("_BaseColor",Tint);
        if(material.HasProperty("_Color"))material.SetColor("_Color",Tint);
        renderer.sharedMaterial=material;
    }
    private void OnDestroy(){if(material!=null)Destroy(material);}
}

/// <summary>
/// The volatile flags and the gate lock let the microphone callback and the per-frame Update share
/// state; gate guards buffer, phase, previousRate and Frozen.
/// </summary>
internal sealed class LastWordsCapture : IMicrophoneSubscriber, IDisposable
{
    private readonly object gate=new();
    private readonly LastWordsBuffer buffer=new();
    private DissonanceComms comms;
    private VoiceBroadcastTrigger[] triggers=[];
    private volatile bool allowed;
    private volatile bool transmitting;
    private double phase;
    private int previousRate;
    private bool previouslyTransmitting;
    private double refreshTriggersAt;
    private volatile bool failed;
    private string captureError;
    internal short[] Frozen { get; private set; } = [];

    /// <summary>
    /// Called every frame; disabling disposes, which unsubscribes and drops every recorded sample.
    /// </summary>
    internal void Update(bool enabled, bool aliveInMission, bool replaying)
    {
        if(!enabled){Dispose();return;}
        // Takes any recorded capture error exactly once, then unsubscribes; failed stays set until
        // ClearRound, so capture does not resume this round.
        var error=System.Threading.Interlocked.Exchange(ref captureError,null);
        if(error!=null){Plugin.Error($"Ciriolator voice capture disabled for this expedition; live voice was left untouched: {error}");Unsubscribe();}
        if(failed)return;
        if(comms==null){comms=UnityEngine.Object.FindObjectOfType<DissonanceComms>();if(comms!=null){comms.SubscribeToRecordedAudio(this);Plugin.Log("Ciriolator: local last-words capture enabled (memory only).");}}
        allowed=aliveInMission&&!replaying;
        // Triggers are searched again at most every 2 s.
        if(Time.realtimeSinceStartupAsDouble>=refreshTriggersAt){triggers=UnityEngine.Object.FindObjectsOfType<VoiceBroadcastTrigger>();refreshTriggersAt=Time.realtimeSinceStartupAsDouble+2;}
        var hasTransport=comms!=null&&(comms.RoomChannels.Count>0||comms.PlayerChannels.Count>0);
        // No triggers can be a supported configuration. With triggers present, only the local user's
        // active radio trigger is open; other broadcasting players never enter the recording.
        var radioOpen=triggers.Length==0?hasTransport:triggers.Any(t=>t!=null&&t.isActiveAndEnabled&&!t.IsMuted&&t.IsTransmitting);
        // Recording is open only while allowed, unmuted, connected to some channel and the radio
        // condition holds.
        transmitting=allowed&&comms!=null&&!comms.IsMuted&&hasTransport&&radioOpen;
        // When transmission stops, the buffer's current phrase is ended.
        if(previouslyTransmitting&&!transmitting)lock(gate)buffer.EndPhrase();
        previouslyTransmitting=transmitting;
    }

    internal void FreezeAtDeath()
    {
        allowed=false;transmitting=false;
        // The old frozen array is zeroed before being replaced by a snapshot, and the live buffer
        // is then emptied.
        lock(gate){Array.Clear(Frozen,0,Frozen.Length);Frozen=buffer.Snapshot();buffer.Clear();}
        // Samples are stored at 8000 per second, so 16000 samples log as 2.00s.
        Plugin.Log($"Ciriolator last words frozen: {Frozen.Length} samples ({Frozen.Length/8000.0:0.00}s).");
    }

    public void ReceiveMicrophoneData(ArraySegment<float> input, WaveFormat format)
    {
        try{Receive(input,format);}
        catch(Exception error){failed=true;allowed=false;transmitting=false;System.Threading.Interlocked.CompareExchange(ref captureError,error.ToString(),null);}
    }

    private void Receive(ArraySegment<float> input, WaveFormat format)
    {
        // Blocks with no array, more than 8 channels or a rate outside 8–192 kHz are dropped
        // before locking.
        if(!allowed||input.Array==null||format.Channels<=0||format.Channels>8||format.SampleRate<8000||format.SampleRate>192000)return;
        lock(gate)
        {
            // Checked again under the lock because FreezeAtDeath or ClearRound may have cleared
            // allowed in between.
            if(!allowed)return;
            // A new sample rate restarts the resampler phase.
            if(previousRate!=format.SampleRate){phase=0;previousRate=format.SampleRate;}
            var frames=input.Count/format.Channels;
            // Empty blocks and blocks longer than one second are dropped.
            if(frames<=0||frames>format.SampleRate)return;
            // Enough room for every output sample; 960 frames at 48000 Hz yield 160, plus one
            // spare.
            var converted=new short[(int)Math.Ceiling(frames*8000.0/format.SampleRate)+1];
            // transmitting is read once, so a whole block is either recorded or silenced.
            double mean=0;var count=0;var open=transmitting;
            for(var frame=0;frame<frames;frame++)
            {
                float value=0;
                // When closed, frames count as zero, so silence is still appended and timing is
                // kept.
                if(open)
                {
                    for(var channel=0;channel<format.Channels;channel++)value+=input.Array[input.Offset+frame*format.Channels+channel];
                    value/=format.Channels;if(float.IsNaN(value)||float.IsInfinity(value))value=0;value=Math.Max(-1,Math.Min(1,value));
                }
                // Adding 8000 per input frame and emitting when phase reaches the rate keeps one
                // frame in rate/8000, every 6th at 48 kHz, with no filtering.
                mean+=value*value;phase+=8000;
                if(phase>=format.SampleRate){phase-=format.SampleRate;converted[count++]=(short)(value*short.MaxValue);}
            }
            // The flag passed is true only for an open block whose RMS reaches 0.008.
            buffer.Append(converted,count,open&&Math.Sqrt(mean/frames)>=0.008);
        }
    }

    /// <summary>
    /// Ends the current phrase and restarts resampling; failures disable capture the same way as in
    /// ReceiveMicrophoneData.
    /// </summary>
    public void Reset()
    {
        try{lock(gate){buffer.EndPhrase();phase=0;previousRate=0;}}
        catch(Exception error){failed=true;allowed=false;transmitting=false;System.Threading.Interlocked.CompareExchange(ref captureError,error.ToString(),null);}
    }

    /// <summary>
    /// Drops all audio and clears failed, so Update can subscribe again in the next round.
    /// </summary>
    internal void ClearRound()
    {
        allowed=false;transmitting=false;
        lock(gate){buffer.Clear();Array.Clear(Frozen,0,Frozen.Length);Frozen=[];phase=0;}
        previouslyTransmitting=false;
        failed=false;
    }

    private void Unsubscribe()
    {
        allowed=false;transmitting=false;
        if(comms!=null){comms.UnsubscribeFromRecordedAudio(this);comms=null;}
        triggers=[];
        refreshTriggersAt=0;
    }

    public void Dispose()
    {
        // Unsubscribes first, so no further microphone data arrives while the buffers are cleared.
        Unsubscribe();
        ClearRound();
    }
}
