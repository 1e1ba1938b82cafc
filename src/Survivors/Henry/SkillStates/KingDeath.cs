/*
 * Puts the character into its death pose. The gesture, arm and upper-body layers cross-fade to
 * BufferEmpty, the aim and Impact layers drop to zero weight with the AimAnimator off, and
 * FullBody plays Death.
 */
using RoR2;
using UnityEngine;

namespace EvriNia.Survivors.Henry.SkillStates
{
    // Death pose: the layers that put a pose over the FullBody fade to neutral or go quiet,
    // and FullBody plays the Death clip.
    public class KingDeath : EntityStates.GenericCharacterDeath
    {
        public override void PlayDeathAnimation(float crossfadeDuration = 0.1f)
        {
            var animator = GetModelAnimator();
            if (!animator) return;

            string[] toNeutral = { "Gesture, Override", "LeftArm, Override", "UpperBody, Override" };
            foreach (var layerName in toNeutral)
            {
                // Layers missing from the controller give -1 and are skipped.
                int l = animator.GetLayerIndex(layerName);
                if (l >= 0) animator.CrossFadeInFixedTime("BufferEmpty", 0.05f, l);
            }
            // weight the aim and impact layers out too
            string[] off = { "AimPitch", "AimYaw", "Impact" };
            foreach (var layerName in off)
            {
                int l = animator.GetLayerIndex(layerName);
                if (l >= 0) animator.SetLayerWeight(l, 0f);
            }
            var aim = animator.GetComponent<RoR2.AimAnimator>();
            if ((bool)aim) aim.enabled = false;

            int full = animator.GetLayerIndex("FullBody, Override");
            // Without a FullBody layer the Death clip goes to base layer 0.
            animator.CrossFadeInFixedTime("Death", 0.08f, full >= 0 ? full : 0);
        }
    }
}
