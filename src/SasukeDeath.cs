/*
 * Death state of YoungSasukeBody (SasukeKit registers it; the survivor builder sets it on the
 * death behaviour). It hands the pose to SasukeVisual: BeginDeath clears the lock and flip, after
 * which the visual plays Falling until the body lands and then holds Death_Collapse. The body is
 * kept until the host's hard cut-off so the collapse can be seen.
 */
using EntityStates;

namespace EvriNia
{
    public class SasukeDeath : GenericCharacterDeath
    {
        public override bool shouldAutoDestroy => false;

        public override void OnEnter()
        {
            base.OnEnter();
            var visual = SasukeVisual.Find(characterBody);
            if (visual) visual.BeginDeath();
            Log.Info("SASUKE_DEATH entered visual=" + (visual != null));
        }

        // The legacy clips of SasukeVisual replace the Animator's death layer.
        public override void PlayDeathAnimation(float crossfadeDuration = 0.1f) { }
    }
}
