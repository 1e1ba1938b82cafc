// Stand-in for the On.* hook events MonoMod's HookGen makes for the host: each stand-in method dispatches through Invoke_M, which runs the hooks chained (last added outermost) down to the original.
using MonoMod.RuntimeDetour;

namespace On.RoR2
{
    public static class HealthComponent
    {
        public delegate void orig_TakeDamage(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        public delegate void hook_TakeDamage(orig_TakeDamage orig, global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        /// <summary>
        /// A handler added here is only stored in this event, and -= only drops it. HookGen's On
        /// events detour the game method, so every call runs through the hook. Here nothing runs a
        /// hook until Invoke_TakeDamage is called. The same holds for every event in this file.
        /// </summary>
        public static event hook_TakeDamage TakeDamage;
        /// <summary>
        /// HookGen's On classes have no Invoke_ methods. These let a caller drive the chain by
        /// hand, passing as original the body that stands where the game method would be.
        /// </summary>
        public static void Invoke_TakeDamage(orig_TakeDamage original, global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo)
        {
            HookChain.Chain<hook_TakeDamage, orig_TakeDamage>(TakeDamage, original, (hook, next) => (a0, a1) => hook(next, a0, a1))(self, damageInfo);
        }
        public delegate void orig_TakeDamageProcess(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        public delegate void hook_TakeDamageProcess(orig_TakeDamageProcess orig, global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        public static event hook_TakeDamageProcess TakeDamageProcess;
        public static void Invoke_TakeDamageProcess(orig_TakeDamageProcess original, global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo)
        {
            HookChain.Chain<hook_TakeDamageProcess, orig_TakeDamageProcess>(TakeDamageProcess, original, (hook, next) => (a0, a1) => hook(next, a0, a1))(self, damageInfo);
        }
        public delegate void orig_Suicide(global::RoR2.HealthComponent self, global::UnityEngine.GameObject killerOverride, global::UnityEngine.GameObject inflictorOverride, global::RoR2.DamageTypeCombo damageType);
        public delegate void hook_Suicide(orig_Suicide orig, global::RoR2.HealthComponent self, global::UnityEngine.GameObject killerOverride, global::UnityEngine.GameObject inflictorOverride, global::RoR2.DamageTypeCombo damageType);
        public static event hook_Suicide Suicide;
        public static void Invoke_Suicide(orig_Suicide original, global::RoR2.HealthComponent self, global::UnityEngine.GameObject killerOverride, global::UnityEngine.GameObject inflictorOverride, global::RoR2.DamageTypeCombo damageType)
        {
            HookChain.Chain<hook_Suicide, orig_Suicide>(Suicide, original, (hook, next) => (a0, a1, a2, a3) => hook(next, a0, a1, a2, a3))(self, killerOverride, inflictorOverride, damageType);
        }
    }
}

namespace On.RoR2
{
    public static class PlayerCharacterMasterController
    {
        public delegate void orig_Update(global::RoR2.PlayerCharacterMasterController self);
        public delegate void hook_Update(orig_Update orig, global::RoR2.PlayerCharacterMasterController self);
        public static event hook_Update Update;
        public static void Invoke_Update(orig_Update original, global::RoR2.PlayerCharacterMasterController self)
        {
            HookChain.Chain<hook_Update, orig_Update>(Update, original, (hook, next) => (a0) => hook(next, a0))(self);
        }
        public delegate void orig_FixedUpdate(global::RoR2.PlayerCharacterMasterController self);
        public delegate void hook_FixedUpdate(orig_FixedUpdate orig, global::RoR2.PlayerCharacterMasterController self);
        public static event hook_FixedUpdate FixedUpdate;
        public static void Invoke_FixedUpdate(orig_FixedUpdate original, global::RoR2.PlayerCharacterMasterController self)
        {
            HookChain.Chain<hook_FixedUpdate, orig_FixedUpdate>(FixedUpdate, original, (hook, next) => (a0) => hook(next, a0))(self);
        }
    }
}

namespace On.RoR2.UI
{
    public static class BuffIcon
    {
        public delegate void orig_UpdateIcon(global::RoR2.UI.BuffIcon self);
        public delegate void hook_UpdateIcon(orig_UpdateIcon orig, global::RoR2.UI.BuffIcon self);
        public static event hook_UpdateIcon UpdateIcon;
        public static void Invoke_UpdateIcon(orig_UpdateIcon original, global::RoR2.UI.BuffIcon self)
        {
            HookChain.Chain<hook_UpdateIcon, orig_UpdateIcon>(UpdateIcon, original, (hook, next) => (a0) => hook(next, a0))(self);
        }
    }
}

namespace On.RoR2
{
    public static class MapZone
    {
        public delegate void orig_TryZoneStart(global::RoR2.MapZone self, global::UnityEngine.Collider collider);
        public delegate void hook_TryZoneStart(orig_TryZoneStart orig, global::RoR2.MapZone self, global::UnityEngine.Collider collider);
        public static event hook_TryZoneStart TryZoneStart;
        public static void Invoke_TryZoneStart(orig_TryZoneStart original, global::RoR2.MapZone self, global::UnityEngine.Collider collider)
        {
            HookChain.Chain<hook_TryZoneStart, orig_TryZoneStart>(TryZoneStart, original, (hook, next) => (a0, a1) => hook(next, a0, a1))(self, collider);
        }
    }
}

namespace On.RoR2
{
    public static class EquipmentSlot
    {
        public delegate bool orig_PerformEquipmentAction(global::RoR2.EquipmentSlot self, global::RoR2.EquipmentDef equipmentDef);
        public delegate bool hook_PerformEquipmentAction(orig_PerformEquipmentAction orig, global::RoR2.EquipmentSlot self, global::RoR2.EquipmentDef equipmentDef);
        public static event hook_PerformEquipmentAction PerformEquipmentAction;
        public static bool Invoke_PerformEquipmentAction(orig_PerformEquipmentAction original, global::RoR2.EquipmentSlot self, global::RoR2.EquipmentDef equipmentDef)
        {
            return HookChain.Chain<hook_PerformEquipmentAction, orig_PerformEquipmentAction>(PerformEquipmentAction, original, (hook, next) => (a0, a1) => hook(next, a0, a1))(self, equipmentDef);
        }
        public delegate bool orig_ExecuteIfReady(global::RoR2.EquipmentSlot self);
        public delegate bool hook_ExecuteIfReady(orig_ExecuteIfReady orig, global::RoR2.EquipmentSlot self);
        public static event hook_ExecuteIfReady ExecuteIfReady;
        public static bool Invoke_ExecuteIfReady(orig_ExecuteIfReady original, global::RoR2.EquipmentSlot self)
        {
            return HookChain.Chain<hook_ExecuteIfReady, orig_ExecuteIfReady>(ExecuteIfReady, original, (hook, next) => (a0) => hook(next, a0))(self);
        }
    }
}

namespace On.RoR2
{
    public static class EntityStateMachine
    {
        public delegate void orig_ManagedFixedUpdate(global::RoR2.EntityStateMachine self, float deltaTime);
        public delegate void hook_ManagedFixedUpdate(orig_ManagedFixedUpdate orig, global::RoR2.EntityStateMachine self, float deltaTime);
        public static event hook_ManagedFixedUpdate ManagedFixedUpdate;
        public static void Invoke_ManagedFixedUpdate(orig_ManagedFixedUpdate original, global::RoR2.EntityStateMachine self, float deltaTime)
        {
            HookChain.Chain<hook_ManagedFixedUpdate, orig_ManagedFixedUpdate>(ManagedFixedUpdate, original, (hook, next) => (a0, a1) => hook(next, a0, a1))(self, deltaTime);
        }
    }
}

namespace On.RoR2
{
    public static class CharacterMotor
    {
        public delegate void orig_PreMove(global::RoR2.CharacterMotor self, float deltaTime);
        public delegate void hook_PreMove(orig_PreMove orig, global::RoR2.CharacterMotor self, float deltaTime);
        public static event hook_PreMove PreMove;
        public static void Invoke_PreMove(orig_PreMove original, global::RoR2.CharacterMotor self, float deltaTime)
        {
            HookChain.Chain<hook_PreMove, orig_PreMove>(PreMove, original, (hook, next) => (a0, a1) => hook(next, a0, a1))(self, deltaTime);
        }
    }
}

namespace On.RoR2
{
    public static class CharacterModel
    {
        public delegate void orig_UpdateRendererMaterials(global::RoR2.CharacterModel self, global::UnityEngine.Renderer renderer, global::UnityEngine.Material defaultMaterial, bool ignoreOverlays);
        public delegate void hook_UpdateRendererMaterials(orig_UpdateRendererMaterials orig, global::RoR2.CharacterModel self, global::UnityEngine.Renderer renderer, global::UnityEngine.Material defaultMaterial, bool ignoreOverlays);
        public static event hook_UpdateRendererMaterials UpdateRendererMaterials;
        public static void Invoke_UpdateRendererMaterials(orig_UpdateRendererMaterials original, global::RoR2.CharacterModel self, global::UnityEngine.Renderer renderer, global::UnityEngine.Material defaultMaterial, bool ignoreOverlays)
        {
            HookChain.Chain<hook_UpdateRendererMaterials, orig_UpdateRendererMaterials>(UpdateRendererMaterials, original, (hook, next) => (a0, a1, a2, a3) => hook(next, a0, a1, a2, a3))(self, renderer, defaultMaterial, ignoreOverlays);
        }
    }
}

namespace On.RoR2
{
    public static class CharacterMaster
    {
        public delegate void orig_OnBodyDeath(global::RoR2.CharacterMaster self, global::RoR2.CharacterBody body);
        public delegate void hook_OnBodyDeath(orig_OnBodyDeath orig, global::RoR2.CharacterMaster self, global::RoR2.CharacterBody body);
        public static event hook_OnBodyDeath OnBodyDeath;
        public static void Invoke_OnBodyDeath(orig_OnBodyDeath original, global::RoR2.CharacterMaster self, global::RoR2.CharacterBody body)
        {
            HookChain.Chain<hook_OnBodyDeath, orig_OnBodyDeath>(OnBodyDeath, original, (hook, next) => (a0, a1) => hook(next, a0, a1))(self, body);
        }
    }
}

namespace On.RoR2.CharacterAI
{
    public static class BaseAI
    {
        public delegate void orig_ManagedFixedUpdate(global::RoR2.CharacterAI.BaseAI self, float deltaTime);
        public delegate void hook_ManagedFixedUpdate(orig_ManagedFixedUpdate orig, global::RoR2.CharacterAI.BaseAI self, float deltaTime);
        public static event hook_ManagedFixedUpdate ManagedFixedUpdate;
        public static void Invoke_ManagedFixedUpdate(orig_ManagedFixedUpdate original, global::RoR2.CharacterAI.BaseAI self, float deltaTime)
        {
            HookChain.Chain<hook_ManagedFixedUpdate, orig_ManagedFixedUpdate>(ManagedFixedUpdate, original, (hook, next) => (a0, a1) => hook(next, a0, a1))(self, deltaTime);
        }
    }
}

namespace On.RoR2
{
    public static class CharacterBody
    {
        public delegate void orig_RecalculateStats(global::RoR2.CharacterBody self);
        public delegate void hook_RecalculateStats(orig_RecalculateStats orig, global::RoR2.CharacterBody self);
        public static event hook_RecalculateStats RecalculateStats;
        public static void Invoke_RecalculateStats(orig_RecalculateStats original, global::RoR2.CharacterBody self)
        {
            HookChain.Chain<hook_RecalculateStats, orig_RecalculateStats>(RecalculateStats, original, (hook, next) => (a0) => hook(next, a0))(self);
        }
    }
}

namespace On.EntityStates
{
    public static class GenericCharacterMain
    {
        public delegate void orig_ProcessJump(global::EntityStates.GenericCharacterMain self);
        public delegate void hook_ProcessJump(orig_ProcessJump orig, global::EntityStates.GenericCharacterMain self);
        public static event hook_ProcessJump ProcessJump;
        public static void Invoke_ProcessJump(orig_ProcessJump original, global::EntityStates.GenericCharacterMain self)
        {
            HookChain.Chain<hook_ProcessJump, orig_ProcessJump>(ProcessJump, original, (hook, next) => (a0) => hook(next, a0))(self);
        }
    }
}
