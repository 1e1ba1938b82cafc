using EntityStates;
using EvriNia.Survivors.Henry.Components;

namespace EvriNia.Survivors.Henry.SkillStates.R6
{
    /// <summary>
    /// Death: shatters the model with the body's velocity, plays the death sound (quieter for
    /// allies), runs the generic death and then removes the model.
    /// </summary>
    public class R6DeathState : GenericCharacterDeath
    {
        public override void OnEnter()
        {
            // Model and velocity are read before base.OnEnter, which may change or detach them.
            var model = modelLocator ? modelLocator.modelTransform : null;
            var velocity = characterMotor ? characterMotor.velocity : UnityEngine.Vector3.zero;
            if (model) R6Shatter.Shatter(model, velocity);
            R6DeathSound.Play(transform.position, R6AllyAppearance.IsAllyBody(characterBody) ? 0.5f : 1f);
            base.OnEnter();
            // The model is removed after the generic death runs, since the shattered pieces stand
            // in for it.
            if (cachedModelTransform) DestroyModel();
        }
    }
}
