/*
 * Adds a timed transformation special to a character body. Build registers the states, buff, skill
 * definitions and localized text, then attaches a controller to the body prefab. The activation
 * state asks the server-side controller to Begin an invulnerable opening (phase 1); after 1.2s of
 * server time the controller commits to phase 2, where it overrides the primary and secondary
 * skills and holds the buff until endAt, and Revert undoes everything it owns. Phase, timings and
 * the flight flag replicate to clients on every change and at least every half second, while the
 * owning client decides flight from jump input and reports it with sequence numbers. When the body
 * is disabled, special stock and recharge are stored on the master and restored by the next body's
 * Start.
 */
using BepInEx.Configuration;
using EntityStates;
using MonoMod.RuntimeDetour;
using R2API;
using RoR2;
using RoR2.Skills;
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace EvriNia
{
    /// <summary>
    /// Holds the definitions created once by Build; the controller and skill def recognise this
    /// skill by comparing against these references.
    /// </summary>
    public static class CML2Setup
    {
        public static SkillDef special;
        public static SkillDef primary;
        public static BuffDef buff;

        /// <summary>
        /// Finds RoR2.SkinDefParams.FromSkinDef by reflection and stores its result in the skin's
        /// skinDefParams field. If the type, method or field is absent, the null checks make the
        /// call do nothing.
        /// </summary>
        public static void FixSkin(SkinDef skin)
        {
            MethodInfo m = typeof(SkinDef).Assembly.GetType("RoR2.SkinDefParams")
                ?.GetMethod("FromSkinDef", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            if (m != null) typeof(SkinDef).GetField("skinDefParams")?.SetValue(skin, m.Invoke(null, new object[] { skin }));
        }

        /// <summary>
        /// Config values are read here, so the recharge interval and every number in the
        /// descriptions are captured as fixed text when Build runs.
        /// </summary>
        public static void Build(GameObject body)
        {
            Modules.Content.AddEntityState(typeof(CML2Activation));
            Modules.Content.AddEntityState(typeof(CML2Melee));
            buff = Modules.Content.CreateAndAddBuff(
                "YoungSasukeCML2", SasukeIcons.Get("special_cml2"),
                new Color(.5f, .15f, .8f), false, false);

            // The subclass ties readiness and recharge to the controller's phase.
            special = ScriptableObject.CreateInstance<CML2SkillDef>();
            special.skillName = "SasukeCurseMarkLevel2"; // internal SkillsCatalog identity; display name is localized
            special.skillNameToken = "CML2_NAME"; special.skillDescriptionToken = "CML2_DESC";
            special.icon = SasukeIcons.Get("special_cml2");
            special.activationState = new SerializableEntityStateType(typeof(CML2Activation));
            // Runs on "Weapon2" so the "Weapon" machine stays free; the activation state resets
            // that machine to main instead.
            special.activationStateMachineName = "Weapon2";
            special.baseMaxStock = 1; special.requiredStock = 1; special.stockToConsume = 1; special.rechargeStock = 1;
            special.baseRechargeInterval = CML2Tuning.Cooldown.Value;
            // Together with CML2SkillDef freezing the recharge while the phase is non-zero,
            // recharge effectively starts at reversion. Example: with a 35s interval, the timer
            // resets on use, stays frozen through the 1.2s opening and the form, then counts 35s.
            special.fullRestockOnAssign = false; special.resetCooldownTimerOnUse = true;
            special.mustKeyPress = true; special.interruptPriority = InterruptPriority.PrioritySkill; special.isCombatSkill = true;
            special.name = special.skillName;
            Modules.Content.AddSkillDef(special);
            SkillLocator loc = body.GetComponent<SkillLocator>();
            Modules.Skills.AddSkillToFamily(loc.special.skillFamily, special);
            // Index 1 refers to the family's variant order as it stands after AddSkillToFamily; if
            // the variants are reordered, this index must follow.
            loc.special.skillFamily.defaultVariantIndex = 1;

            // Cloned from the first primary variant, so it keeps that skill's stock, input and
            // interrupt settings. Only its identity, tokens and activation state change, and
            // requiredStock 0 lets it fire without stock.
            primary = UnityEngine.Object.Instantiate(loc.primary.skillFamily.variants[0].skillDef);
            primary.skillName = "SasukeCML2Barrage"; // internal SkillsCatalog identity; display name is localized
            primary.skillNameToken = "CML2_PRIMARY"; primary.skillDescriptionToken = "CML2_PRIMARY_DESC";
            primary.activationState = new SerializableEntityStateType(typeof(CML2Melee));
            primary.fullRestockOnAssign = false; primary.requiredStock = 0;
            primary.name = primary.skillName;
            Modules.Content.AddSkillDef(primary);

            LanguageAPI.Add("CML2_NAME", "Curse Mark Level 2");
            LanguageAPI.Add("CML2_DESC",
                "Transform for <style=cIsUtility>45 seconds</style> after a brief awakening. "
                + "Gain sustained, camera-directed flight, a wing-assisted barrage, burning Fireballs and Black Chidori. "
                + "<style=cIsUtility>35s</style> base recharge starts on reversion. Jump ascends; aim down + forward descends. Cannot refresh while active.");
            LanguageAPI.Add("CML2_PRIMARY", "Heavenly Demon Barrage");
            LanguageAPI.Add("CML2_PRIMARY_DESC",
                "Four connected wing-assisted strikes. Approximately <style=cIsDamage>1.75×</style> normal primary sustained "
                + "damage, with a stronger final smash. Attack speed accelerates contacts and animation together.");
            // Each percentage is a CML2Melee coefficient times 100, formatted with no decimals.
            LanguageAPI.Add("CML2_PRIMARY_DESC",
                $"Four source-based strikes for {CML2Melee.Coefficient(0)*100:0}% / {CML2Melee.Coefficient(1)*100:0}% / "
              + $"{CML2Melee.Coefficient(2)*100:0}% / {CML2Melee.Coefficient(3)*100:0}% damage. A held chain takes 2.20s at "
              + $"base attack speed, approximately {CML2Tuning.PrimaryDps.Value:0.##}x normal primary sustained damage. "
              + "Works on the ground and in flight.");
            LanguageAPI.Add("CML2_FIRE_NAME", "Curse Mark: Great Fireball");
            LanguageAPI.Add("CML2_FIRE_DESC",
                $"Launch a massive Fireball for {SasukeTuning.FireDamage.Value*CML2Tuning.FireDamage.Value*100f:0}% damage in "
              + $"{SasukeTuning.FireRadius.Value*CML2Tuning.FireRadius.Value:0.#}m. Suitable terrain burns for "
              + $"{CML2Tuning.BurnDuration.Value:0.#}s, dealing another {CML2Tuning.BurnFraction.Value*100:0}% of the impact "
              + $"over full exposure. One effective burn per caster per enemy. Cooldown and stocks are unchanged.");
            LanguageAPI.Add("CML2_CHIDORI_NAME", "Black Chidori");
            LanguageAPI.Add("CML2_CHIDORI_DESC",
                $"Hold to charge for {SasukeTuning.ChargeSeconds.Value:0.#}s; release to carry, contact to strike, Utility again to cancel. "
              + $"Deals {SasukeTuning.ChidoriMin.Value*CML2Tuning.ChidoriDamage.Value*100:0}% to "
              + $"{SasukeTuning.ChidoriMax.Value*CML2Tuning.ChidoriDamage.Value*100:0}% damage; "
              + $"{SasukeTuning.ChidoriBlast.Value*CML2Tuning.ChidoriRadius.Value:0.##}m partial / "
              + $"{SasukeTuning.ChidoriBlast.Value*CML2Tuning.ChidoriRadius.Value*CML2Tuning.FullChargeChidoriRadius.Value:0.##}m fully charged impact radius. "
              + "Charge and carry retain flight control. Existing cooldown and proc behavior preserved.");
            LanguageAPI.Add("CML2_DESC",
                $"Awaken for {CML2Tuning.Duration.Value:0.#} seconds after a brief opening. Gain free flight, a four-hit wing barrage, Great Fireball and Black Chidori. {CML2Tuning.Cooldown.Value:0.#}s base recharge starts on reversion. Tap Jump for normal and item-added jumps; another press after all jumps or a 0.3s hold engages flight. Land and release Jump to reset. In flight, aim + movement steers, Jump ascends, aim down + forward descends; release movement to hover. Cannot refresh while active.");
            // The component is added to the prefab, so every spawned body gets its own controller
            // instance.
            body.AddComponent<CML2Controller>();
            CML2Vfx.Prepare();
            CML2Fire.Prepare();
        }
    }

    public class CML2SkillDef : SkillDef
    {
        public override bool IsReady(GenericSkill slot)
        {
            var c = slot.GetComponent<CML2Controller>();
            // Not ready during the opening or the form, or while the body has SasukeKit.curse.
            // Bodies without a controller fall back to the base readiness check.
            return (!c || c.phase == 0) && !slot.characterBody.HasBuff(SasukeKit.curse) && base.IsReady(slot);
        }
        public override void OnExecute(GenericSkill slot)
        {
            // Rechecks readiness so a press that reaches execution while the form is already
            // running cannot start a second activation.
            if (!IsReady(slot)) return;
            base.OnExecute(slot);
        }
        public override void OnFixedUpdate(GenericSkill slot, float dt)
        {
            var c = slot.GetComponent<CML2Controller>();
            // Skipping the base tick freezes the recharge stopwatch for the whole opening and
            // form.
            if (c && c.phase != 0) return;
            base.OnFixedUpdate(slot, dt);
        }
        public override void OnUnassigned(GenericSkill slot)
        {
            // Unequipping the special reverts any running form, so the overrides, buffs and
            // anti-gravity are not left behind.
            slot.GetComponent<CML2Controller>()?.Revert("special-replaced");
            base.OnUnassigned(slot);
        }
    }

    /// <summary>
    /// Keeps the Weapon2 machine busy for the same 1.2s as the controller's commit delay. Only a
    /// Death-priority interrupt can cut it short.
    /// </summary>
    public sealed class CML2Activation : BaseSkillState
    {
        CML2Controller controller;
        public override void OnEnter()
        {
            base.OnEnter(); controller = GetComponent<CML2Controller>();
            // Only the authority resets the Weapon machine, which cancels any primary attack in
            // progress when the transformation starts.
            if (isAuthority) foreach (EntityStateMachine machine in gameObject.GetComponents<EntityStateMachine>())
                    if (machine.customName == "Weapon") machine.SetNextStateToMain();
            // Only the server runs Begin; clients learn the new phase through deserialization.
            if (NetworkServer.active)
            {
                controller?.Begin();
            }
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // 1.2 matches commitAt = Now + 1.2f in Begin.
            if (isAuthority && fixedAge >= 1.2f) outer.SetNextStateToMain();
        }
        public override void OnExit()
        {
            // On a server that is also the authority, an exit before 1.18s while still Opening
            // means the state was cut short, so the opening is undone. Example: an exit at
            // fixedAge 0.5 reverts, while the normal exit at 1.2 leaves the commit to the
            // controller. A remote client's exit carries no reliable timing here; death and
            // disable are still handled by the controller.
            if (NetworkServer.active && isAuthority && controller && controller.Opening && fixedAge < 1.18f)
            {
                controller.Revert("opening-interrupted");
            }
            base.OnExit();
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }

    /// <summary>
    /// Lives on the master, which outlasts individual bodies. pending marks values that the next
    /// body's Start applies once.
    /// </summary>
    public sealed class CML2MasterCheckpoint : MonoBehaviour
    {
        public int stock;
        public float recharge;
        public bool pending;
    }

    public sealed class CML2Controller : NetworkBehaviour
    {
        /// <summary>
        /// 0 = idle, 1 = opening, 2 = transformed. commitAt and endAt are measured on the Now
        /// clock.
        /// </summary>
        public byte phase;
        public float commitAt;
        public float endAt;
        public uint outfit;
        public bool ActiveFlight { get; private set; }
        /// <summary>
        /// Incremented on every Begin. Clients use a change in it to replay the awakening audio
        /// once, and the server uses it to drop flight requests from an earlier activation.
        /// </summary>
        public uint activationSerial;

        CharacterBody body;
        SasukeVisual visual;
        GenericSkill ownedPrimary, specialSlot;
        /// <summary>
        /// Each owned flag records something this controller applied, so Revert undoes only that
        /// and repeated reverts become no-ops.
        /// </summary>
        bool overrideOwned, gravityOwned, protectionOwned, modelAwake;
        float nextSync; byte lastPhase;
        bool jumpWasDown, releaseRequired, wasAirborne;
        float holdTime;
        /// <summary>
        /// flightSequence counts requests sent by the owner client. receivedFlightSequence is the
        /// newest one the server accepted, echoed back so the client can tell when the server has
        /// caught up.
        /// </summary>
        uint flightSequence, receivedFlightSequence;
        EntityStateMachine flightBodyMachine;
        GenericSkill secondaryOwned;
        bool secondaryOverride;
        public bool Opening => phase == 1;
        /// <summary>
        /// Becomes false as soon as endAt passes, even before the server reverts, so every peer
        /// stops flight effects at the deadline on its own.
        /// </summary>
        public bool Transformed => phase == 2 && Now < endAt;
        public float Remaining => Transformed ? Mathf.Max(0f, endAt - Now) : 0f;

        /// <summary>
        /// Uses the game's server fixed time when that network manager is present, so host and
        /// clients compare commitAt and endAt on one clock; otherwise it falls back to local fixed
        /// time.
        /// </summary>
        public static float Now => NetworkManager.singleton is RoR2.Networking.NetworkManagerSystem rm
            ? rm.serverFixedTime : Time.fixedTime;
        public static bool Active(CharacterBody b)
        { var c = b ? b.GetComponent<CML2Controller>() : null; return c && c.Transformed; }

        /// <summary>
        /// Installs global hooks; call it once at load.
        /// </summary>
        public static void Install()
        {
            CML2Wire.Install();
            SoundAPI.SoundBanks.Add(File.ReadAllBytes(Path.Combine(SasukeVisual.Assets, "Audio", "YoungSasukeCML2.bnk")));
            // Gravity is settled before the original move. Flight then steers from the velocity
            // captured before orig ran. Only the motor's authority steers, since it simulates that
            // motor.
            On.RoR2.CharacterMotor.PreMove += (orig, motor, dt) =>
            {
                var controller = motor.GetComponent<CML2Controller>();
                Vector3 before = motor.velocity;
                if (controller) controller.Gravity();
                orig(motor, dt);
                if (controller && motor.hasEffectiveAuthority) controller.Flight(before, dt);
            };
            On.RoR2.UI.BuffIcon.UpdateIcon += (orig, self) =>
            {
                orig(self);
                // UpdateIcon runs repeatedly, so the GetComponent check adds the countdown only
                // once per icon.
                if (self.buffDef == CML2Setup.buff && !self.GetComponent<CML2Countdown>())
                    self.gameObject.AddComponent<CML2Countdown>();
            };
        }

        void Awake() => body = GetComponent<CharacterBody>();
        /// <summary>
        /// On the server, restores a pending checkpoint only if this body still has the CML2
        /// special. Min never raises stock above what the new body starts with, and clearing
        /// pending makes the values apply once.
        /// </summary>
        void Start()
        {
            specialSlot = body.skillLocator.special; visual = SasukeVisual.Find(body);
            if (NetworkServer.active && body.master)
            {
                var checkpoint = body.master.GetComponent<CML2MasterCheckpoint>();
                if (checkpoint && checkpoint.pending && specialSlot.skillDef == CML2Setup.special)
                {
                    specialSlot.stock = Mathf.Min(specialSlot.stock, checkpoint.stock);
                    specialSlot.rechargeStopwatch = checkpoint.recharge;
                    checkpoint.pending = false;
                }
            }
        }

        public void Begin()
        {
            // Refuses while already opening or transformed, or while dead, so there is one
            // activation at a time.
            if (!NetworkServer.active || phase != 0 || !body.healthComponent.alive) return;
            specialSlot = body.skillLocator.special;
            // If Jump is held at activation, it must be released before it can start flight.
            ResetFlight();
            phase = 1;
            activationSerial++;
            GetComponent<SasukeAudio>()?.Awakening(activationSerial);
            outfit = body.skinIndex;
            // endAt 0 keeps Transformed false throughout the opening.
            commitAt = Now + 1.2f; endAt = 0;
            body.AddBuff(RoR2Content.Buffs.HiddenInvincibility);
            protectionOwned = true;
            // Dirty bit 1 makes OnSerialize send the full state.
            SetDirtyBit(1u);
            CML2Vfx.Emit(body.corePosition, 0);
            Log.Info("CML2_BEGIN skin=" + outfit + " time=" + Now);
        }
        void Commit()
        {
            // Invincibility ends at the same moment the form begins.
            ReleaseProtection();
            phase = 2;
            endAt = Now + CML2Tuning.Duration.Value;
            body.AddBuff(CML2Setup.buff);
            ownedPrimary = body.skillLocator.primary;
            // The override is keyed by this controller at Contextual priority; the matching Unset
            // with the same arguments removes only this override.
            ownedPrimary.SetSkillOverride(this, CML2Setup.primary, GenericSkill.SkillOverridePriority.Contextual);
            overrideOwned = true;
            ApplySecondary(true);
            SetDirtyBit(1u);
            Log.Info("CML2_COMMIT time=" + Now + " end=" + endAt);
        }

        /// <summary>
        /// Server order matters. A death or replaced-special check reverts and returns first, then
        /// the opening may commit, then the deadline may revert, and a 0.5s resync lets clients
        /// converge after lost updates. A client past endAt hides the costume before the server's
        /// revert arrives.
        /// </summary>
        void FixedUpdate()
        {
            if (!body) return;
            if (NetworkServer.active)
            {
                if (phase != 0 && (!body.healthComponent.alive
                    || body.skillLocator.special.skillDef != CML2Setup.special)) { Revert("death-or-replaced", true); return; }
                if (Opening && Now >= commitAt) Commit();
                if (phase == 2 && Now >= endAt) Revert("deadline", true);
                if (phase != 0 && Now > nextSync) { nextSync = Now + .5f; SetDirtyBit(1u); }
            }
            else if (phase == 2 && Now >= endAt) { ApplyModel(false); Gravity(); }
            Gravity();
        }

        void Update()
        {
            if (!body) return;
            if (!visual) visual = SasukeVisual.Find(body);
            // The awakened costume appears 0.55s before commit, i.e. 0.65s into the 1.2s opening.
            bool show = Transformed || (Opening && Now >= commitAt - .55f);
            ApplyModel(show);
            // Phase changes are detected through lastPhase, so the transform animation plays once
            // on every peer, including after a replicated change.
            if (lastPhase != phase)
            {
                if (phase == 1 && visual) visual.Play("CML2_Transform", 1f, 0f);
                if (phase == 0 && visual) { visual.lockUntil = 0f; visual.CancelFlip(); }
                lastPhase = phase;
            }
        }

        void ApplyModel(bool show)
        {
            if (!visual) return;
            string[] names = { "OriginalCostume", "ChuninCostume", "AwakenedBlueCostume", "AwakenedBlackCostume" };
            // The base costume index is 1 for skin index 1 and 0 otherwise, plus 2 when awakened.
            // Example: skin 1 awake gives 3 (AwakenedBlackCostume), skin 0 awake gives 2, and skin
            // 2 idle gives 0.
            int desired = (body.skinIndex == 1 ? 1 : 0) + (show ? 2 : 0);
            for (int i = 0; i < 4; i++)
            {
                var t = visual.transform.Find(names[i]);
                // Toggles only children whose state differs, so the per-frame call changes nothing
                // once settled; missing children are skipped.
                if (t && t.gameObject.activeSelf != (i == desired)) t.gameObject.SetActive(i == desired);
            }
            modelAwake = show;
        }

        void ReleaseProtection()
        {
            // Removes the invincibility only if this controller added it, and only on the server,
            // which owns buffs.
            if (protectionOwned && NetworkServer.active && body) { body.RemoveBuff(RoR2Content.Buffs.HiddenInvincibility); protectionOwned = false; }
        }

        void Gravity()
        {
            // May switch flight off first, so the anti-gravity decision below uses the updated
            // flag.
            ValidateFlightLifecycle();
            if (!body || !body.characterMotor) return;
            bool want = Transformed && ActiveFlight && !body.characterMotor.isGrounded;
            // gravityOwned moves the granter count by at most one each way, so calling this every
            // tick from several places never accumulates. The parameters are read, changed and
            // assigned back as a whole.
            if (want == gravityOwned) return;
            var g = body.characterMotor.gravityParameters;
            g.channeledAntiGravityGranterCount += want ? 1 : -1;
            body.characterMotor.gravityParameters = g; gravityOwned = want;
        }

        void Flight(Vector3 previous, float dt)
        {
            if (!body || !body.characterMotor) return;
            var motor = body.characterMotor;
            // Pins the character in place during the opening.
            if (Opening) { motor.velocity = Vector3.zero; return; }
            if (!Transformed || !ActiveFlight || motor.isGrounded) return;
            Vector3 aim = body.inputBank.aimDirection.normalized;
            Vector3 forward = Vector3.ProjectOnPlane(aim, Vector3.up);
            // When aiming nearly straight up or down the flattened aim is almost zero, so the
            // body's facing is used instead.
            if (forward.sqrMagnitude < .001f) forward = body.characterDirection.forward;
            forward.Normalize();
            Vector3 right = Vector3.Cross(Vector3.up, forward);
            Vector3 input = body.inputBank.moveVector;
            float fraction = Vector3.Dot(input, forward), side = Vector3.Dot(input, right);
            // The forward part of the input follows the full aim, so looking down while moving
            // forward dives. Example: aim 30° below horizontal with full forward input gives a
            // direction along that downward line.
            Vector3 direction = aim * fraction + right * side;
            if (body.inputBank.jump.down) direction += Vector3.up;
            // Clamping keeps forward + side + Jump from exceeding speed. With no input the
            // direction is zero, and the velocity eases to a hover.
            direction= Vector3.ClampMagnitude(direction, 1f);
            float speed = body.moveSpeed * (body.isSprinting ? 1.25f : 1f);
            // The maximum change per step is max(18, acceleration × 0.6) × dt. Example:
            // acceleration 80 gives 48 units/s², about 0.96 units/s per 0.02s step.
            motor.velocity = Vector3.MoveTowards(previous, direction * speed, Mathf.Max(18f, body.acceleration * .6f) * dt);
            motor.lastVelocity = motor.velocity;
        }

        public void Revert(string reason, bool emitReturnEffect = true)
        {
            // Returns early when idle and owning nothing, so a revert at the deadline followed by
            // OnDisable does nothing twice.
            if (phase == 0 && !overrideOwned && !gravityOwned && !protectionOwned) return;
            byte priorPhase = phase;
            // phase is zeroed before Gravity runs below, so Transformed is false and the granter
            // is released.
            phase = 0; ApplySecondary(false);
            ResetFlight();
            GetComponent<SasukeAudio>()?.StopAwakening(reason);
            endAt = 0;
            ReleaseProtection();
            if (NetworkServer.active && body && body.HasBuff(CML2Setup.buff)) body.RemoveBuff(CML2Setup.buff);
            if (overrideOwned && ownedPrimary)
            {
                ownedPrimary.UnsetSkillOverride(this, CML2Setup.primary, GenericSkill.SkillOverridePriority.Contextual);
                overrideOwned = false;
            }
            Gravity();
            // Clearing rootMotion and syncing lastVelocity drops leftover flight motion.
            if (body && body.characterMotor)
            { body.characterMotor.lastVelocity = body.characterMotor.velocity; body.characterMotor.rootMotion = Vector3.zero; }
            if (visual)
            {
                visual.lockUntil = 0f;
                visual.CancelFlip();
                // A playing CML2_ clip is swapped for its normal clip at the same time and speed.
                // The two air Chidori clips map to their ground names; any other clip drops the
                // five-character "CML2_" prefix, e.g. "CML2_X" becomes "X".
                if (visual.current != null && visual.current.StartsWith("CML2_"))
                {
                    string normal = visual.current == "CML2_Chidori_AirSignsCharge" ? "Chidori_SignsCharge"
                        : visual.current == "CML2_Chidori_AirChargingHold" ? "Chidori_ChargingHold" : visual.current.Substring(5);
                    if (visual.player[normal] && visual.player[visual.current])
                    {
                        float time = visual.player[visual.current].time, speed = visual.player[visual.current].speed;
                        // The third argument is (normal length − time) / speed, with speed floored
                        // at 0.1 and a 0.02 minimum. Example: length 1.0, time 0.4, speed 2 gives
                        // 0.3.
                        visual.Play(normal, speed, Mathf.Max(.02f, (visual.player[normal].length - time) / Mathf.Max(.1f, speed)));
                        visual.player[normal].time = time;
                    }
                }
            }
            ApplyModel(false);
            if (NetworkServer.active)
            {
                SetDirtyBit(1u);
                // The return effect plays only on the server, only after a real form and only
                // while alive; OnDisable passes false, so stage changes show none.
                if (emitReturnEffect && priorPhase != 0 && body && body.healthComponent && body.healthComponent.alive) CML2Vfx.Emit(body.corePosition, 1);
            }
            Log.Info("CML2_REVERT reason=" + reason + " time=" + Now + " stock="
                + (specialSlot ? specialSlot.stock : -1) + " recharge=" + (specialSlot ? specialSlot.rechargeStopwatch : 0));
        }
        void OnDisable()
        {
            // Captured before Revert zeroes phase.
            bool wasAwake = phase != 0;
            Revert("body-disabled-stage-death", false);
            if (NetworkServer.active && body && body.master && specialSlot && specialSlot.skillDef == CML2Setup.special)
            {
                var checkpoint = body.master.GetComponent<CML2MasterCheckpoint>() ?? body.master.gameObject.AddComponent<CML2MasterCheckpoint>();
                checkpoint.stock = specialSlot.stock;
                // If the form was running, the timer is still frozen, so 0 is stored and the next
                // stage starts the full recharge from scratch.
                checkpoint.recharge = wasAwake ? 0f : specialSlot.rechargeStopwatch;
                checkpoint.pending = true;
            }
        }

        /// <summary>
        /// Always writes the full state; the field order must match OnDeserialize exactly.
        /// </summary>
        public override bool OnSerialize(NetworkWriter w, bool initial)
        { w.Write(phase); w.Write(commitAt); w.Write(endAt); w.Write(outfit); w.Write(ActiveFlight); w.Write(activationSerial); w.Write(receivedFlightSequence); return true; }
        public override void OnDeserialize(NetworkReader r, bool initial)
        {
            uint priorSerial = activationSerial;
            phase = r.ReadByte(); commitAt = r.ReadSingle(); endAt = r.ReadSingle(); outfit = r.ReadUInt32();
            bool requestedFlight = r.ReadBoolean();
            activationSerial = r.ReadUInt32();
            uint acknowledgedFlight = r.ReadUInt32();
            // The owner takes the server's flight flag only once the server has acknowledged its
            // latest request. Example: the client sent sequence 5 = true; a message acknowledging
            // 4 is ignored and one acknowledging 5 is applied. Other peers always take it.
            if (!hasAuthority || acknowledgedFlight >= flightSequence) ActiveFlight = requestedFlight && Transformed;
            // Skipped on the initial sync, so players who join later don't hear an earlier
            // activation.
            if (!initial && activationSerial != priorSerial && phase != 0) GetComponent<SasukeAudio>()?.Awakening(activationSerial);
            if (phase == 0) { ResetFlight(); GetComponent<SasukeAudio>()?.StopAwakening("replicated-reversion"); }
            if (body)
            {
                ApplySecondary(phase == 2);
                // overrideOwned keeps the 0.5s resyncs from applying the client's mirrored
                // override twice.
                if (phase == 2 && !overrideOwned)
                {
                    ownedPrimary = body.skillLocator.primary;
                    ownedPrimary.SetSkillOverride(this, CML2Setup.primary, GenericSkill.SkillOverridePriority.Contextual);
                    overrideOwned = true;
                }
                else if (phase == 0 && overrideOwned)
                {
                    ownedPrimary.UnsetSkillOverride(this, CML2Setup.primary, GenericSkill.SkillOverridePriority.Contextual);
                    overrideOwned = false;
                }
                Gravity();
            }
        }
        public static bool Flying(CharacterBody b)
        { var c = b ? b.GetComponent<CML2Controller>() : null; return c && c.Transformed && c.ActiveFlight; }
        /// <summary>
        /// If Jump is held at reset, releaseRequired blocks that held press from starting flight.
        /// </summary>
        void ResetFlight()
        {
            ActiveFlight = false; holdTime = 0;
            jumpWasDown = body && body.inputBank && body.inputBank.jump.down;
            releaseRequired = jumpWasDown;
            wasAirborne = body && body.characterMotor && !body.characterMotor.isGrounded;
        }

        void ValidateFlightLifecycle()
        {
            if (!body || !body.characterMotor || !Transformed) return;
            if (!flightBodyMachine) flightBodyMachine = EntityStateMachine.FindByCustomName(gameObject, "Body");
            // Flight ends when the Body machine leaves GenericCharacterMain or when the character
            // lands after being airborne.
            if ((flightBodyMachine && !(flightBodyMachine.state is GenericCharacterMain)) || (wasAirborne && body.characterMotor.isGrounded))
            { if (ActiveFlight) SetFlight(false); ResetFlight(); }
        }

        void SetFlight(bool active)
        {
            // The request is limited to a living, transformed, airborne body. A refused request
            // leaves the current state alone.
            active = active && Transformed && body && body.healthComponent.alive && !body.characterMotor.isGrounded;
            if (ActiveFlight == active) return;
            ActiveFlight = active; Gravity();
            // The server replicates directly. A client applies the change at once and sends it
            // with a new sequence number for the server to confirm or correct.
            if (NetworkServer.active) SetDirtyBit(1u);
            else CML2Wire.SendFlight(this, active, ++flightSequence);
            if (CML2Wire.Diagnostics) Log.Info("R02_FLIGHT active=" + active + " jumpCount=" + body.characterMotor.jumpCount
                + " max=" + body.maxJumpCount + " hold=" + holdTime + " t=" + Now);
        }

        /// <summary>
        /// Returns false only for a fresh press that did not engage flight. Held input, pending
        /// releases, active flight and the opening all return true; non-authority peers return the
        /// current flags.
        /// </summary>
        public bool ProcessFlightJump()
        {
            if (!body || !body.characterMotor || !body.characterMotor.hasEffectiveAuthority) return ActiveFlight || Opening;
            var motor = body.characterMotor;
            bool down=body.inputBank.jump.down;
            if (!Transformed) { jumpWasDown = down; holdTime = 0; releaseRequired = down; return Opening; }

            bool landed = wasAirborne && motor.isGrounded; wasAirborne = !motor.isGrounded;
            // Landing drops flight, and a Jump still held must be released before it counts again.
            if (landed) { SetFlight(false); holdTime = 0; releaseRequired = down; }
            if (!down) { holdTime = 0; releaseRequired = false; }
            bool pressed = down && !jumpWasDown && !releaseRequired; jumpWasDown = down;
            if (releaseRequired) return true;

            if (pressed)
            {
                holdTime = 0;
                // A fresh airborne press engages flight only after all jumps are spent. Example:
                // with maxJumpCount 2, jumpCount 2 flies, while jumpCount 1 returns false.
                if (!motor.isGrounded && motor.jumpCount >= body.maxJumpCount) SetFlight(true);
            }
            if (down) holdTime += Time.fixedDeltaTime;
            // Holding Jump airborne for 0.3s engages flight regardless of jumps left, about 15
            // ticks at 0.02s.
            if (!motor.isGrounded && down && holdTime >= .3f) SetFlight(true);
            return ActiveFlight || !pressed;
        }
        internal void ReceiveFlight(bool active, uint sequence, uint activation, NetworkConnection sender)
        {
            var id = GetComponent<NetworkIdentity>();
            // A request is accepted only from the body's owning connection, for the current
            // activation, and with a sequence strictly newer than the last accepted one.
            if (!NetworkServer.active || !id || id.clientAuthorityOwner != sender || activation != activationSerial || sequence <= receivedFlightSequence) return;
            receivedFlightSequence = sequence;
            // A refused activation still marks the state dirty, so the client receives
            // ActiveFlight false with this sequence acknowledged and corrects itself.
            if (active && (!Transformed || !body.healthComponent.alive || body.characterMotor.isGrounded)) { SetDirtyBit(1u); return; }
            ActiveFlight = active; Gravity(); SetDirtyBit(1u);
        }

        void ApplySecondary(bool active)
        {
            if (!body || !body.skillLocator) return;
            var slot = body.skillLocator.secondary;
            // Only the normal shuriken variant is replaced. The recharge carries over as a
            // fraction: a 4s stopwatch on a 10s interval is 0.4, which becomes 3.2s on an 8s
            // interval.
            if (active && !secondaryOverride && slot.skillDef == DemonWindShuriken.normal)
            {
                secondaryOwned = slot;
                int stock = slot.stock; float progress = slot.rechargeStopwatch / Mathf.Max(.01f, slot.finalRechargeInterval);
                slot.SetSkillOverride(this, DemonWindShuriken.awakenedFire, GenericSkill.SkillOverridePriority.Contextual);
                slot.stock = Mathf.Min(stock, slot.maxStock); slot.rechargeStopwatch = progress * slot.finalRechargeInterval;
                secondaryOverride = true;
            }
            else if (!active && secondaryOverride)
            {
                // Stock and progress are copied back only if the slot still shows the awakened
                // skill, so a later override on the slot keeps its own values.
                bool own = secondaryOwned && secondaryOwned.skillDef == DemonWindShuriken.awakenedFire;
                int stock = secondaryOwned ? secondaryOwned.stock : 0;
                float progress = secondaryOwned ? secondaryOwned.rechargeStopwatch / Mathf.Max(.01f, secondaryOwned.finalRechargeInterval) : 0;
                if (secondaryOwned) secondaryOwned.UnsetSkillOverride(this, DemonWindShuriken.awakenedFire, GenericSkill.SkillOverridePriority.Contextual);
                if (own && secondaryOwned) { secondaryOwned.stock = Mathf.Min(stock, secondaryOwned.maxStock); secondaryOwned.rechargeStopwatch = progress * secondaryOwned.finalRechargeInterval; }
                secondaryOverride = false; secondaryOwned = null;
            }
        }
    }
}
