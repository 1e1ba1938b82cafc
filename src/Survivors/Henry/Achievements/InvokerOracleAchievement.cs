/*
 * Ties this achievement to the Henry survivor's body, with progress counted on the server by
 * InvokerOracleServerAchievement; server tracking is switched on while the required body is in use
 * and switched off when it is not.
 */
using RoR2;
using RoR2.Achievements;
using UnityEngine;
using EvriNia.Modules.Achievements;
using EvriNia.Modules.Characters;
using EvriNia.Survivors.Henry;

namespace EvriNia.Survivors.Henry.Achievements {
    [RegisterAchievement("MELVEMEX_HENRY_oracleAchievement","MELVEMEX_HENRY_oracleUnlockable",null,10u,typeof(InvokerOracleServerAchievement))]
    public sealed class InvokerOracleAchievement:BaseAchievement {
        public const string identifier="MELVEMEX_HENRY_oracleAchievement",unlockableIdentifier="MELVEMEX_HENRY_oracleUnlockable";
        /// <summary>
        /// The required body is looked up by the body name held on the survivor's shared instance,
        /// so progress is only tracked while that body is played.
        /// </summary>
        public override BodyIndex LookUpRequiredBodyIndex(){return BodyCatalog.FindBodyIndex(CharacterBase<HenrySurvivor>.instance.bodyName);}
        public override void OnBodyRequirementMet(){base.OnBodyRequirementMet();SetServerTracked(true);}
        public override void OnBodyRequirementBroken(){SetServerTracked(false);base.OnBodyRequirementBroken();}
    }
}
