/*
 * Runs a cooldown-gated summon triggered by a configured key. On the owning local client, Update
 * checks the key, cursor, body state and the idle "Regent" state machine, then enters RaiseRegent.
 * On the server, TrySummon enforces the cooldown and asks the conjurer to summon. The server also
 * marks the object dirty each second, and clients rebuild readyAt from the serialized remaining
 * time.
 */
using BepInEx.Configuration;
using EntityStates;
using RoR2;
using RoR2.UI;
using RoR2.Skills;
using R2API;
using MonoMod.Cil;
using Mono.Cecil.Cil;
using UnityEngine;
using UnityEngine.Networking;

namespace EvriNia.Survivors.Henry.Components;

public sealed class InvokerRegentController : NetworkBehaviour
{
    public CharacterBody Body { get; private set; }
    public const float Cooldown = 30f;
    public const string MachineName = "Regent";
    float readyAt;
    float nextSync;
    InvokerConjurerController conjurer;

    public float Remaining => Mathf.Max(0f, readyAt - Time.fixedTime);

    void Awake()
    {
        Body = GetComponent<CharacterBody>();
        conjurer = GetComponent<InvokerConjurerController>();
    }

    /// <summary>
    /// True only on the frame the main key goes down with every modifier held; a None main key
    /// never fires.
    /// </summary>
    internal static bool Pressed(KeyboardShortcut binding)
    {
        var input = BepInEx.UnityInput.Current;
        if (binding.MainKey == KeyCode.None || !input.GetKeyDown(binding.MainKey)) return false;
        foreach (var modifier in binding.Modifiers) if (!input.GetKey(modifier)) return false;
        return true;
    }

    void Update()
    {
        if (!hasAuthority || !Body || LocalUserManager.GetFirstLocalUser()?.cachedBody != Body ||
            Time.timeScale <= 0f || Remaining > 0f || !Pressed(HenryConfig.regentKey.Value)) return;
        var interfaceLayer = MPEventSystemManager.combinedEventSystem;
        if (interfaceLayer && interfaceLayer.isCursorVisible || !CanSummon()) return;
        var machine = EntityStateMachine.FindByCustomName(gameObject, MachineName);
        if (!machine || machine.state is not EntityStates.Idle) return;
        // A client sets its own cooldown at once, so it cannot retrigger before the server's value
        // arrives.
        if (!NetworkServer.active) readyAt = Time.fixedTime + Cooldown;
        machine.SetNextState(new EvriNia.Survivors.Henry.SkillStates.RaiseRegent());
    }

    bool CanSummon()
    {
        if (!Body || !Body.healthComponent || !Body.healthComponent.alive) return false;
        var body = EntityStateMachine.FindByCustomName(gameObject, "Body");
        return body && body.state != null && body.state.GetMinimumInterruptPriority() <= InterruptPriority.Skill;
    }

    public bool TrySummon()
    {
        if (!NetworkServer.active) return false;
        // Marks the object dirty even for a refused attempt, so the client receives the current
        // remaining time.
        SetDirtyBit(1);
        if (Remaining > 0f || !CanSummon() || !conjurer || !conjurer.TrySummonColossus()) return false;
        readyAt = Time.fixedTime + Cooldown;
        return true;
    }

    void FixedUpdate()
    {
        if (!NetworkServer.active || Time.fixedTime < nextSync) return;
        nextSync = Time.fixedTime + 1f;
        SetDirtyBit(1);
    }

    public override bool OnSerialize(NetworkWriter writer, bool initialState)
    {
        writer.Write(Remaining);
        return true;
    }

    public override void OnDeserialize(NetworkReader reader, bool initialState)
    {
        // Rebuilds readyAt on the local clock from the remaining time, clamped to 0–30 seconds.
        readyAt = Time.fixedTime + Mathf.Clamp(reader.ReadSingle(), 0f, Cooldown);
    }
}
