/*
 * Aiming phase of the ultimate. While the skill key is held, the authority client moves a preview
 * marker to the grab center every tick. Releasing the key switches to DannyCloseTheDeal with that
 * center. Any other exit refunds one special stock.
 */
using EntityStates;
using RoR2;
using UnityEngine;

namespace EvriNia.Survivors.Danny
{
    public sealed class DannyUltimateAim : GenericCharacterMain, ISkillState
    {
        public GenericSkill activatorSkillSlot { get; set; }
        private DannyDiveMarker marker;
        private bool committed;
        private Vector3 center;

        public override void OnEnter()
        {
            base.OnEnter();
            if (!isAuthority) return;
            marker = new GameObject("Danny Grab Preview").AddComponent<DannyDiveMarker>();
            marker.Initialize(true, DannyUltimate.Range);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority) return;
            center = DannyUltimate.GrabCenter(characterBody, inputBank.aimDirection);
            if (marker) marker.Place(center, Vector3.up, 0f);
            characterBody.SetAimTimer(.3f);
            // The 0.04 s minimum keeps the state from committing on its entry tick. The aim center
            // just computed is passed on as the grab point.
            if (!inputBank.skill4.down && fixedAge >= .04f)
            {
                committed = true;
                outer.SetNextState(new DannyCloseTheDeal { GrabPoint = center, HasGrabPoint = true, activatorSkillSlot = activatorSkillSlot });
            }
        }

        public override void OnExit()
        {
            if (marker) Destroy(marker.gameObject);
            // Leaving without committing, for example through an interrupt, gives back the stock
            // the skill consumed.
            if (!committed && isAuthority && characterBody && characterBody.skillLocator.special)
                characterBody.skillLocator.special.AddOneStock();
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }
}
