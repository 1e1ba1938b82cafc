// Stand-in for the host game's damage types: DamageType flags, DamageTypeCombo, DamageInfo, DamageReport, colours, forces.
using System;
using UnityEngine;

namespace RoR2
{
    [Flags]
    public enum DamageType : uint
    {
        Generic = 0u,
        NonLethal = 1u,
        BypassArmor = 2u,
        ResetCooldownsOnKill = 4u,
        SlowOnHit = 8u,
        WeakPointHit = 16u,
        Stun1s = 32u,
        BypassBlock = 64u,
        IgniteOnHit = 128u,
        Freeze2s = 256u,
        ClayGoo = 512u,
        BleedOnHit = 1024u,
        Silent = 2048u,
        PoisonOnHit = 4096u,
        PercentIgniteOnHit = 8192u,
        WeakOnHit = 16384u,
        Nullify = 32768u,
        VoidDeath = 65536u,
        AOE = 131072u,
        BonusToLowHealth = 262144u,
        BypassOneShotProtection = 524288u,
        ApplyMercExpose = 1048576u,
        BlightOnHit = 2097152u,
        CrippleOnHit = 4194304u,
        SuperBleedOnCrit = 8388608u,
        Shock5s = 16777216u,
        FruitOnHit = 33554432u,
        LunarSecondaryRootOnHit = 67108864u,
        DoT = 134217728u,
        GiveSkullOnKill = 268435456u,
        OutOfBounds = 536870912u,
        FallDamage = 1073741824u,
        LunarRuin = 2147483648u
    }

    [Flags]
    public enum DamageTypeExtended : ulong
    {
        Generic = 0ul,
        ApplyBuffPermanently = 1ul,
        ChakraAuthority = 2ul,
        SojournVehicleDamage = 4ul
    }

    [Flags]
    public enum DamageSource : byte
    {
        NoneSpecified = 0,
        Primary = 1,
        Secondary = 2,
        Utility = 4,
        Special = 8,
        Equipment = 16,
        Hazard = 32,
        DOT = 64,
        SkillMask = 15
    }

    public struct DamageTypeCombo : IEquatable<DamageTypeCombo>
    {
        public DamageType damageType;
        public DamageTypeExtended damageTypeExtended;
        public DamageSource damageSource;

        public DamageTypeCombo(DamageType damageType, DamageTypeExtended damageTypeExtended, DamageSource damageSource)
        {
            this.damageType = damageType;
            this.damageTypeExtended = damageTypeExtended;
            this.damageSource = damageSource;
        }

        public static DamageTypeCombo Generic => new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.NoneSpecified);
        public static DamageTypeCombo GenericPrimary => new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Primary);
        public static DamageTypeCombo GenericSecondary => new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Secondary);
        public static DamageTypeCombo GenericUtility => new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Utility);
        public static DamageTypeCombo GenericSpecial => new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Special);

        public static implicit operator DamageTypeCombo(DamageType damageType) => new DamageTypeCombo(damageType, DamageTypeExtended.Generic, DamageSource.NoneSpecified);
        public static implicit operator DamageTypeCombo(DamageTypeExtended damageTypeExtended) => new DamageTypeCombo(DamageType.Generic, damageTypeExtended, DamageSource.NoneSpecified);
        public static implicit operator DamageTypeCombo(DamageSource damageSource) => new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, damageSource);
        public static explicit operator DamageType(DamageTypeCombo combo) => combo.damageType;

        public static DamageTypeCombo operator |(DamageTypeCombo a, DamageTypeCombo b) =>
            new DamageTypeCombo(a.damageType | b.damageType, a.damageTypeExtended | b.damageTypeExtended, a.damageSource | b.damageSource);
        public static DamageTypeCombo operator |(DamageTypeCombo a, DamageType b) =>
            new DamageTypeCombo(a.damageType | b, a.damageTypeExtended, a.damageSource);
        public static DamageTypeCombo operator |(DamageTypeCombo a, DamageSource b) =>
            new DamageTypeCombo(a.damageType, a.damageTypeExtended, a.damageSource | b);
        public static DamageTypeCombo operator &(DamageTypeCombo a, DamageTypeCombo b) =>
            new DamageTypeCombo(a.damageType & b.damageType, a.damageTypeExtended & b.damageTypeExtended, a.damageSource & b.damageSource);
        public static DamageTypeCombo operator &(DamageTypeCombo a, DamageType b) =>
            new DamageTypeCombo(a.damageType & b, a.damageTypeExtended, a.damageSource);
        public static DamageTypeCombo operator ~(DamageTypeCombo a) =>
            new DamageTypeCombo(~a.damageType, ~a.damageTypeExtended, ~a.damageSource);
        public static bool operator ==(DamageTypeCombo a, DamageTypeCombo b) => a.Equals(b);
        public static bool operator !=(DamageTypeCombo a, DamageTypeCombo b) => !a.Equals(b);

        public bool Equals(DamageTypeCombo other) => damageType == other.damageType && damageTypeExtended == other.damageTypeExtended && damageSource == other.damageSource;
        public override bool Equals(object obj) => obj is DamageTypeCombo o && Equals(o);
        public override int GetHashCode() => ((int)damageType * 397) ^ ((int)damageTypeExtended * 31) ^ (int)damageSource;
        public override string ToString() => damageType + "|" + damageTypeExtended + "|" + damageSource;
    }

    public enum DamageColorIndex : byte
    {
        Default, Poison, Heal, CritHeal, Item, Bleed, WeakPoint, Nearby, Fragile, Void, SuperBleed, Sniper, Electrocution, Luminous, Count
    }

    public enum DotIndex { None = -1, Bleed, Burn, Helfire, PercentBurn, Poison, Blight, SuperBleed, StrongerBurn, Fracture, Count }

    public class DamageInfo
    {
        public float damage;
        public bool crit;
        public GameObject attacker;
        public GameObject inflictor;
        public Vector3 position;
        public Vector3 force;
        public bool rejected;
        public ProcChainMask procChainMask;
        public float procCoefficient = 1f;
        public DamageTypeCombo damageType = DamageTypeCombo.Generic;
        public DamageColorIndex damageColorIndex;
        public DotIndex dotIndex = DotIndex.None;
        public bool canRejectForce = true;
        public bool delayedDamageSecondHalf;
        public bool firstHitOfDelayedDamageSecondHalf;
        public HurtBox inflictedHurtbox;

        public DamageInfo() { }
    }

    public class DamageReport
    {
        public readonly DamageInfo damageInfo;
        public readonly HealthComponent victim;
        public readonly float damageDealt;
        public readonly float combinedHealthBeforeDamage;
        public readonly bool hitLowHealth;
        public readonly bool wasFatal;
        public readonly GameObject attacker;
        public readonly CharacterBody attackerBody;
        public readonly CharacterMaster attackerMaster;
        public readonly CharacterMaster attackerOwnerMaster;
        public readonly BodyIndex attackerBodyIndex = BodyIndex.None;
        public readonly TeamIndex attackerTeamIndex = TeamIndex.None;
        public readonly CharacterBody victimBody;
        public readonly CharacterMaster victimMaster;
        public readonly BodyIndex victimBodyIndex = BodyIndex.None;
        public readonly TeamIndex victimTeamIndex = TeamIndex.None;
        public readonly bool victimIsElite;
        public readonly bool victimIsBoss;
        public readonly bool victimIsChampion;

        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt, float combinedHealthBeforeDamage)
        {
            this.damageInfo = damageInfo;
            this.victim = victim;
            this.damageDealt = damageDealt;
            this.combinedHealthBeforeDamage = combinedHealthBeforeDamage;
            attacker = damageInfo.attacker;
            if (victim)
            {
                victimBody = victim.body;
                wasFatal = !victim.alive;
                hitLowHealth = victim.fullCombinedHealth > 0f && victim.combinedHealth / victim.fullCombinedHealth < 0.25f;
            }
            if (victimBody)
            {
                victimBodyIndex = victimBody.bodyIndex;
                victimTeamIndex = victimBody.teamComponent ? victimBody.teamComponent.teamIndex : TeamIndex.None;
                victimMaster = victimBody.master;
                victimIsElite = victimBody.isElite;
                victimIsBoss = victimBody.isBoss;
                victimIsChampion = victimBody.isChampion;
            }
            if (attacker)
            {
                attackerBody = attacker.GetComponent<CharacterBody>();
                if (attackerBody)
                {
                    attackerBodyIndex = attackerBody.bodyIndex;
                    attackerTeamIndex = attackerBody.teamComponent ? attackerBody.teamComponent.teamIndex : TeamIndex.None;
                    attackerMaster = attackerBody.master;
                    if (attackerMaster && attackerMaster.minionOwnership && attackerMaster.minionOwnership.ownerMaster)
                        attackerOwnerMaster = attackerMaster.minionOwnership.ownerMaster;
                }
                else attackerTeamIndex = TeamComponent.GetObjectTeam(attacker);
            }
        }
    }
}
