/*
 * Replays the owner's ThrowBomb animation on its Gesture, Override layer at a speed fitted to a
 * duration carried in the effect's data.
 */
using System.Collections;
using RoR2;
using UnityEngine;

namespace EvriNia.Survivors.Henry.Components
{
    /// <summary>Locally corrects the summon gesture's speed and duration.</summary>
    public sealed class InvokerSummonGestureEffect : MonoBehaviour
    {
        private void OnEnable()
        {
            StartCoroutine(Play());
        }

        private IEnumerator Play()
        {
            // Reads the effect data one frame after enabling rather than inside OnEnable.
            yield return null;
            EffectComponent effect = GetComponent<EffectComponent>();
            GameObject owner = effect
                ? effect.effectData.ResolveNetworkedObjectReference() : null;
            CharacterBody body = owner ? owner.GetComponent<CharacterBody>() : null;
            Transform model = body && body.modelLocator ? body.modelLocator.modelTransform : null;
            Animator animator = model ? model.GetComponent<Animator>() : null;
            // Any missing link from effect to animator, or a missing layer, ends the coroutine
            // without effect.
            if (!animator) yield break;
            int layer = animator.GetLayerIndex("Gesture, Override");
            if (layer < 0) yield break;
            float duration = Mathf.Max(0.05f, effect.effectData.genericFloat);
            // The rate is 0.65 divided by duration: 1.3 gives 0.5, and the 0.05 floor, which also
            // catches zero or negative values, caps it at 13.
            animator.SetFloat("ThrowBomb.playbackRate", 0.65f / duration);
            animator.CrossFadeInFixedTime("ThrowBomb", 0.08f, layer);
        }
    }
}
