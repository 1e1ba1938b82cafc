/*
 * Runs one hit of the three-step primary per state instance, and chains to the next step through a
 * new instance when the button is held. Timing windows scale with attack speed. During the active
 * window, each fixed tick samples the limb's contact point along the clip and calls the shared hit
 * test, and a victim set keeps each target to one hit per step. The step number is serialized, so
 * every peer plays the same clip and limb.
 */
using EntityStates;
using EntityStates.Merc;
using RoR2;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace EvriNia
{
    /// <summary>Three-hit Lion's Barrage: punch, rising kick, heel strike.</summary>
    public class LionCombo : BaseSkillState
    {
        /// <summary>
        /// The steps are 0 for the punch, 1 for the rising kick and 2 for the heel. The previous
        /// step sets this before the new state is entered.
        /// </summary>
        public int step;
        HashSet<HealthComponent> victims = new HashSet<HealthComponent>();
        float speed, duration, start, end, chainTime;
        bool queued, finished, swingPlayed, contactPlayed;
        string clip;
        SasukeVisual visual;
        Transform limb;

        public override void OnEnter()
        {
            base.OnEnter();
            // Speed is floored at 0.1 so the divisions below stay finite.
            speed = Mathf.Max(.1f, attackSpeedStat);
            bool air = characterMotor && !characterMotor.isGrounded;
            // Duration is counted in 60 fps frames and the active window in 30 fps frames, all
            // divided by speed. Step 0 at speed 1 lasts 36/60 = 0.6 s, with contact from 5/30 ≈
            // 0.167 s to 7/30 ≈ 0.233 s. At speed 2 every time halves.
            duration = ((step == 0 ? 36f : (step == 1 ? 38f : 36f)) / 60f) / speed;
            start = (step == 0 ? 5 : (step == 1 ? 11 : 8)) / 30f / speed;
            end = (step == 0 ? 7 : (step == 1 ? 12 : 10)) / 30f / speed;
            chainTime = .4f / speed;
            // Only the heel picks its clip from whether the body is grounded at entry.
            clip = step == 0 ? "LionsBarrage_01_Punch" : (step == 1 ? "LionsBarrage_02_RisingKick" :
                (air ? "LionsBarrage_03_Heel_Air" : "LionsBarrage_03_Heel_Ground"));
            visual = SasukeVisual.Find(characterBody);
            if (visual)
            {
                visual.Play(clip, speed, duration, true);
                limb = visual.Bone(step == 0 ? "hand.R" : (step == 1 ? "foot.R" : "foot.L"));
            }
            characterBody.SetAimTimer(duration + 1);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Swing sound starts just ahead of the active window.
            if (!swingPlayed && fixedAge >= start - .05f / speed)
            {
                swingPlayed = true;
                // Steps 1 and 2 both send the kick swing cue. Only step 0 sends the normal swing.
                CML2Wire.Melee(characterBody, (byte)(step == 0 ? 0 : 1));
            }
            // Holding the button at any point after the window opens queues the next step.
            if (fixedAge > start && inputBank.skill1.down) queued = true;
            // The sweep covers only the part of the window since the previous tick. A tick that
            // jumps past start still sweeps from start, and one that ends past end stops at end.
            float previous = Mathf.Max(start, fixedAge - Time.fixedDeltaTime);
            float current = Mathf.Min(end, fixedAge);
            if (current >= previous && fixedAge >= start)
            {
                // The sample count follows 120 samples per second of clip time. At speed 1, a 0.02
                // s tick gives ceil(2.4) = 3, and the loop runs i = 0..3, so both ends are
                // sampled.
                int steps = Mathf.Max(1, Mathf.CeilToInt((current - previous) * speed * 120));
                for (int i = 0; i <= steps; i++)
                {
                    // Multiplying by speed turns scaled state time back into unscaled clip time
                    // for the contact lookup.
                    float t = Mathf.Lerp(previous, current, i / (float)steps) * speed;
                    // Without a visual, the hit center falls back to 0.8 units along the aim
                    // direction from the body core.
                    Vector3 c = visual ? visual.ContactPoint(clip, step == 0 ? "hand.R" : (step == 1 ? "foot.R" : "foot.L"), t) : characterBody.corePosition + inputBank.aimDirection * .8f;
                    // The contact cue plays once per step, on the first sample that damages
                    // anything. The heel reuses the kick contact cue.
                    if (SasukeCombat.Hit(characterBody, c, SasukeTuning.MeleeRadius.Value, step == 0 ? SasukeTuning.Punch.Value : (step == 1 ? SasukeTuning.Kick.Value : SasukeTuning.Heel.Value), SasukeTuning.MeleeProc.Value, victims) && !contactPlayed)
                    {
                        contactPlayed = true;
                        CML2Wire.Melee(characterBody, (byte)(step == 0 ? 3 : 4));
                    }
                }
            }
            if (isAuthority)
            {
                // Only the authority advances the state. A queued step 0 or 1 chains once both
                // chainTime and the window end have passed, for example at 0.4 s at speed 1 for
                // step 0, before its 0.6 s duration. Otherwise the state returns to main at
                // duration.
                if (fixedAge >= duration || (queued && step < 2 && fixedAge >= Mathf.Max(chainTime, end)))
                {
                    finished = true;
                    if (queued && step < 2) outer.SetNextState(new LionCombo { step = step + 1 });
                    else outer.SetNextStateToMain();
                }
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
        public override void OnExit()
        {
            if (System.IO.File.Exists(System.IO.Path.Combine(SasukeVisual.Assets, "RUN_POLISH_TEST")))
                Log.Info("U02_PRIMARY step=" + (step + 1) + " attackSpeed=" + speed + " victims=" + victims.Count + " age=" + fixedAge);
            if (visual) visual.lockUntil = 0;
            base.OnExit();
        }
        /// <summary>
        /// The step is sent so remote copies of the state choose the same clip, timing and limb.
        /// </summary>
        public override void OnSerialize(NetworkWriter w) { base.OnSerialize(w); w.Write(step); }
        public override void OnDeserialize(NetworkReader r) { base.OnDeserialize(r); step = r.ReadInt32(); }
    }
}
