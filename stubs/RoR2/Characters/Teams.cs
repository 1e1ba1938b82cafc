// Stand-in for the host game's teams (TeamIndex, TeamComponent, TeamFilter, TeamManager, FriendlyFireManager) and hurt boxes.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public enum TeamIndex : sbyte
    {
        None = -1,
        Neutral = 0,
        Player = 1,
        Monster = 2,
        Lunar = 3,
        Void = 4,
        Count = 5
    }

    public class TeamComponent : MonoBehaviour
    {
        public bool hideAllyCardDisplay;
        [SerializeField] TeamIndex _teamIndex = TeamIndex.None;
        TeamIndex registeredTeam = TeamIndex.None;
        bool registered;
        [NonSerialized] public CharacterBody body;

        public static event Action<TeamComponent> onJoinTeamGlobal;
        public static event Action<TeamComponent, TeamIndex> onLeaveTeamGlobal;

        public TeamIndex teamIndex
        {
            get => _teamIndex;
            set
            {
                if (_teamIndex == value) return;
                _teamIndex = value;
                if (registered) Register();
            }
        }

        void Awake()
        {
            body = GetComponent<CharacterBody>();
            registered = false;
            registeredTeam = TeamIndex.None;
        }

        void OnEnable()
        {
            registered = true;
            Register();
        }

        void OnDisable()
        {
            registered = false;
            Unregister();
        }

        void Register()
        {
            Unregister();
            if (_teamIndex >= 0 && _teamIndex < TeamIndex.Count)
            {
                registeredTeam = _teamIndex;
                onJoinTeamGlobal?.Invoke(this);
            }
        }

        void Unregister()
        {
            if (registeredTeam >= 0 && registeredTeam < TeamIndex.Count)
            {
                var old = registeredTeam;
                registeredTeam = TeamIndex.None;
                onLeaveTeamGlobal?.Invoke(this, old);
            }
            registeredTeam = TeamIndex.None;
        }

        public static TeamIndex GetObjectTeam(GameObject gameObject)
        {
            if (!gameObject) return TeamIndex.None;
            var tc = gameObject.GetComponent<TeamComponent>();
            if (tc) return tc.teamIndex;
            var tf = gameObject.GetComponent<TeamFilter>();
            return tf ? tf.teamIndex : TeamIndex.None;
        }
    }

    public class TeamFilter : MonoBehaviour
    {
        [SerializeField] TeamIndex teamIndexInternal = TeamIndex.None;
        public TeamIndex defaultTeam = TeamIndex.None;
        public TeamIndex teamIndex { get => teamIndexInternal; set => teamIndexInternal = value; }

        void Awake()
        {
            if (teamIndexInternal == TeamIndex.None) teamIndexInternal = defaultTeam;
        }
    }

    public class TeamManager : MonoBehaviour
    {
        static TeamManager _instance;
        readonly uint[] teamLevels = { 1, 1, 1, 1, 1 };

        public static TeamManager instance
        {
            get
            {
                // The real manager is not created on demand: its instance exists only while the
                // run's manager object is enabled and reads null otherwise, whereas here any read
                // builds one on a new GameObject.
                if (!_instance) _instance = new GameObject("TeamManager").AddComponent<TeamManager>();
                return _instance;
            }
        }

        void OnDestroy() { if (_instance == this) _instance = null; }

        /// <summary>
        /// Every valid team stays at level 1 here, while the real manager works each team's level
        /// out from the experience that team has collected.
        /// </summary>
        public uint GetTeamLevel(TeamIndex teamIndex) => teamIndex >= 0 && teamIndex < TeamIndex.Count ? teamLevels[(int)teamIndex] : 0u;
    }

    public static class FriendlyFireManager
    {
        public enum FriendlyFireMode { Off, FriendlyFire, FreeForAll }

        public static FriendlyFireMode friendlyFireMode = FriendlyFireMode.Off;

        public static bool ShouldDirectHitProceed(HealthComponent victim, TeamIndex attackerTeamIndex)
        {
            if (!victim) return false;
            var victimTeam = victim.body && victim.body.teamComponent ? victim.body.teamComponent.teamIndex : TeamComponent.GetObjectTeam(victim.gameObject);
            return friendlyFireMode != FriendlyFireMode.Off || attackerTeamIndex != victimTeam || attackerTeamIndex == TeamIndex.None;
        }
    }

    public class HurtBox : MonoBehaviour
    {
        public enum DamageModifier { Normal, SniperTarget, Weak, Barrier }

        public HealthComponent healthComponent;
        public bool isBullseye;
        public bool isSniperTarget;
        public DamageModifier damageModifier;
        public HurtBoxGroup hurtBoxGroup;
        public short indexInGroup = -1;
        [NonSerialized] public TeamIndex teamIndexOverride = TeamIndex.None;

        public TeamIndex teamIndex
        {
            get
            {
                if (teamIndexOverride != TeamIndex.None) return teamIndexOverride;
                if (!healthComponent) return TeamIndex.None;
                var b = healthComponent.body;
                if (b && b.teamComponent) return b.teamComponent.teamIndex;
                return TeamComponent.GetObjectTeam(healthComponent.gameObject);
            }
            set => teamIndexOverride = value;
        }
    }

    public class HurtBoxGroup : MonoBehaviour
    {
        public HurtBox[] hurtBoxes = Array.Empty<HurtBox>();
        public HurtBox mainHurtBox;
        public int bullseyeCount;

        public void SetHurtboxesActive(bool active)
        {
            if (hurtBoxes == null) return;
            foreach (var hb in hurtBoxes) if (hb) hb.gameObject.SetActive(active);
        }

        public void OnDeathStart() => SetHurtboxesActive(false);
    }
}
