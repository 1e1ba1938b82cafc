/*
 * Defines this character's unlock conditions. Most of them derive from R6ProgressAchievement,
 * which starts listening to R6Progress.onProgressChanged once the required body is in use, stops
 * when it is not, and grants when the subclass's counter reaches its threshold. Each of those
 * subclasses supplies only an identifier pair, a threshold and one R6Progress counter. The shotgun
 * unlock does not use a counter. It checks the current stage each time a body starts and when the
 * body requirement is met.
 */
using EvriNia.Modules.Characters;
using EvriNia.Survivors.Henry.Components;
using RoR2;
using RoR2.Achievements;

namespace EvriNia.Survivors.Henry.Achievements
{
    // 진행도(R6Progress)가 바뀔 때마다 조건을 확인해 해금한다.
    public abstract class R6ProgressAchievement : BaseAchievement
    {
        /// <summary>
        /// Subclasses return true once their counter reaches the threshold.
        /// </summary>
        protected abstract bool IsDone();

        /// <summary>
        /// Only this character's body meets the requirement.
        /// </summary>
        public override BodyIndex LookUpRequiredBodyIndex()
            => BodyCatalog.FindBodyIndex(CharacterBase<HenrySurvivor>.instance.bodyName);

        public override void OnBodyRequirementMet()
        {
            base.OnBodyRequirementMet();
            // It subscribes first and then checks at once, so progress already past the threshold
            // grants without waiting for another change.
            R6Progress.onProgressChanged += Check;
            Check();
        }

        public override void OnBodyRequirementBroken()
        {
            // Unsubscribing before the base call means progress made on another body never
            // triggers a grant.
            R6Progress.onProgressChanged -= Check;
            base.OnBodyRequirementBroken();
        }

        void Check()
        {
            if (IsDone()) Grant();
        }
    }

    [RegisterAchievement(identifier, unlockableIdentifier, null, 10u, null)]
    public class R6RapidPunchAchievement : R6ProgressAchievement
    {
        public const string identifier = "DALVANIX_HENRY_rapidPunchAchievement";
        public const string unlockableIdentifier = "DALVANIX_HENRY_rapidPunchUnlockable";
        public const int required = 100;

        /// <summary>
        /// A null counter counts as not done, so a missing counter can never unlock anything.
        /// </summary>
        protected override bool IsDone()
            => R6Progress.punchKills != null && R6Progress.punchKills.Value >= required;
    }

    [RegisterAchievement(identifier, unlockableIdentifier, null, 10u, null)]
    public class R6SlingshotAchievement : R6ProgressAchievement
    {
        public const string identifier = "DALVANIX_HENRY_slingshotAchievement";
        public const string unlockableIdentifier = "DALVANIX_HENRY_slingshotUnlockable";
        public const int required = 250;

        protected override bool IsDone()
            => R6Progress.gunKills != null && R6Progress.gunKills.Value >= required;
    }

    [RegisterAchievement(identifier, unlockableIdentifier, null, 10u, null)]
    public class R6BombJumpAchievement : R6ProgressAchievement
    {
        public const string identifier = "DALVANIX_HENRY_bombJumpAchievement";
        public const string unlockableIdentifier = "DALVANIX_HENRY_bombJumpUnlockable";
        /// <summary>
        /// This achievement reads dashUses. The grapple achievement below reads bombJumps.
        /// </summary>
        public const int required = 75;

        protected override bool IsDone()
            => R6Progress.dashUses != null && R6Progress.dashUses.Value >= required;
    }

    [RegisterAchievement(identifier, unlockableIdentifier, null, 10u, null)]
    public class R6FullPowerPunchAchievement : R6ProgressAchievement
    {
        public const string identifier = "DALVANIX_HENRY_fullPowerPunchAchievement";
        public const string unlockableIdentifier = "DALVANIX_HENRY_fullPowerPunchUnlockable";
        public const int required = 100;

        /// <summary>
        /// This counter, chargedPunchKills, is separate from punchKills.
        /// </summary>
        protected override bool IsDone()
            => R6Progress.chargedPunchKills != null && R6Progress.chargedPunchKills.Value >= required;
    }

    [RegisterAchievement(identifier, unlockableIdentifier, null, 10u, null)]
    public class R6RespawnAchievement : R6ProgressAchievement
    {
        public const string identifier = "DALVANIX_HENRY_respawnAchievement";
        public const string unlockableIdentifier = "DALVANIX_HENRY_respawnUnlockable";
        public const int required = 25;

        protected override bool IsDone()
            => R6Progress.deaths != null && R6Progress.deaths.Value >= required;
    }

    [RegisterAchievement(identifier, unlockableIdentifier, null, 10u, null)]
    public class R6SummonAchievement : R6ProgressAchievement
    {
        public const string identifier = "DALVANIX_HENRY_summonAchievement";
        public const string unlockableIdentifier = "DALVANIX_HENRY_summonUnlockable";
        public const int required = 25;

        protected override bool IsDone()
            => R6Progress.gooboUses != null && R6Progress.gooboUses.Value >= required;
    }

    [RegisterAchievement(identifier, unlockableIdentifier, null, 10u, null)]
    public class R6ClassicSwordAchievement : R6ProgressAchievement
    {
        public const string identifier = "DALVANIX_HENRY_classicSwordAchievement";
        public const string unlockableIdentifier = "DALVANIX_HENRY_classicSwordUnlockable";
        public const int required = 1;

        protected override bool IsDone()
            => R6Progress.swordFound != null && R6Progress.swordFound.Value >= required;
    }

    [RegisterAchievement(identifier, unlockableIdentifier, null, 10u, null)]
    public class R6GuardAchievement : R6ProgressAchievement
    {
        public const string identifier = "DALVANIX_HENRY_guardAchievement";
        public const string unlockableIdentifier = "DALVANIX_HENRY_guardUnlockable";
        public const int required = 50000;

        /// <summary>
        /// The threshold is 50000 units of fistDamage, compared directly against the counter's
        /// Value.
        /// </summary>
        protected override bool IsDone()
            => R6Progress.fistDamage != null && R6Progress.fistDamage.Value >= required;
    }

    [RegisterAchievement(identifier, unlockableIdentifier, null, 10u, null)]
    public class R6PipeAchievement : R6ProgressAchievement
    {
        public const string identifier = "DALVANIX_HENRY_pipeAchievement";
        public const string unlockableIdentifier = "DALVANIX_HENRY_pipeUnlockable";
        public const int required = 500;

        /// <summary>
        /// This uses the same punchKills counter as the rapid punch achievement. The same kills
        /// unlock that one at 100 and this one at 500.
        /// </summary>
        protected override bool IsDone()
            => R6Progress.punchKills != null && R6Progress.punchKills.Value >= required;
    }

    [RegisterAchievement(identifier, unlockableIdentifier, null, 10u, null)]
    public class R6UnstoppableAchievement : R6ProgressAchievement
    {
        public const string identifier = "DALVANIX_HENRY_unstoppableAchievement";
        public const string unlockableIdentifier = "DALVANIX_HENRY_unstoppableUnlockable";
        public const int required = 100;

        protected override bool IsDone()
            => R6Progress.lowHpKills != null && R6Progress.lowHpKills.Value >= required;
    }

    [RegisterAchievement(identifier, unlockableIdentifier, null, 10u, null)]
    public class R6GrappleAchievement : R6ProgressAchievement
    {
        public const string identifier = "DALVANIX_HENRY_grappleAchievement";
        public const string unlockableIdentifier = "DALVANIX_HENRY_grappleUnlockable";
        public const int required = 50;

        protected override bool IsDone()
            => R6Progress.bombJumps != null && R6Progress.bombJumps.Value >= required;
    }

    [RegisterAchievement(identifier, unlockableIdentifier, null, 10u, null)]
    public class R6ZentatecRescueAchievement : R6ProgressAchievement
    {
        public const string identifier = "DALVANIX_HENRY_zentatecRescueAchievement";
        public const string unlockableIdentifier = "DALVANIX_HENRY_zentatecUnlockable";

        /// <summary>
        /// There is no required constant here. Any value of 1 or more unlocks it.
        /// </summary>
        protected override bool IsDone()
            => R6Progress.zentatecRescued != null && R6Progress.zentatecRescued.Value >= 1;
    }

    [RegisterAchievement(identifier, unlockableIdentifier, null, 10u, null)]
    public class R6ShotgunAchievement : BaseAchievement
    {
        public const string identifier = "DALVANIX_HENRY_shotgunAchievement";
        public const string unlockableIdentifier = "DALVANIX_HENRY_shotgunUnlockable";
        public const int requiredStage = 5;

        public override BodyIndex LookUpRequiredBodyIndex()
            => BodyCatalog.FindBodyIndex(CharacterBase<HenrySurvivor>.instance.bodyName);

        public override void OnInstall()
        {
            base.OnInstall();
            // OnInstall subscribes to every body start in the game, and OnBodyStart filters them
            // down to the local player's own body.
            CharacterBody.onBodyStartGlobal += OnBodyStart;
        }

        public override void OnUninstall()
        {
            CharacterBody.onBodyStartGlobal -= OnBodyStart;
            base.OnUninstall();
        }

        public override void OnBodyRequirementMet()
        {
            base.OnBodyRequirementMet();
            // This covers the case where the body already exists on a qualifying stage when the
            // requirement is met.
            if (ReachedStage()) Grant();
        }

        void OnBodyStart(CharacterBody body)
        {
            try
            {
                // Bodies that are not player-controlled, or not under this client's authority, are
                // ignored.
                if (!body || !body.isPlayerControlled || !body.hasEffectiveAuthority) return;
                if (body.bodyIndex != BodyCatalog.FindBodyIndex(CharacterBase<HenrySurvivor>.instance.bodyName)) return;
                // The master check only runs when a local user with a cached master is known.
                // Otherwise any matching player body on this client passes.
                if (localUser != null && localUser.cachedMaster && body.master != localUser.cachedMaster) return;
                if (ReachedStage()) Grant();
            }
            catch (System.Exception e) { Log.Warning("[R6] 샷건 해금 확인 실패: " + e.Message); }
        }

        static bool ReachedStage()
        {
            var run = Run.instance;
            // Without a run, or in an infinite tower run, the check is false whatever the scene
            // is.
            if (!run || run is InfiniteTowerRun) return false;
            var scene = SceneCatalog.mostRecentSceneDef;
            // Only scenes of type Stage count, so hubs and other scene types never unlock it.
            return scene && scene.sceneType == SceneType.Stage && scene.stageOrder >= requiredStage;
        }
    }
}
