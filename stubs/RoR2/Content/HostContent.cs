// Stand-in for the host game's own assets: plain templates by kind, found by name (LegacyResourcesAPI, Addressables, Resources).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EntityStates;
using RoR2.CharacterAI;
using RoR2.ContentManagement;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public static class LegacyResourcesAPI
    {
        /// <summary>
        /// Every path goes through HostContent, so a path that names no real game asset still gives
        /// a template built from the guessed kind, not an asset loaded from the game's files.
        /// </summary>
        public static T Load<T>(string path) where T : UnityEngine.Object => HostContent.Resolve(path, typeof(T)) as T;
    }

    public static class HostContent
    {
        public enum Kind
        {
            Plain,
            Body,
            Master,
            PlayerMaster,
            Projectile,
            Ghost,
            Effect,
            Crosshair,
            NetworkedObject,
        }

        private static readonly Dictionary<string, UnityEngine.Object> cache = new Dictionary<string, UnityEngine.Object>();
        private static GameObject root;
        private static bool registered;

        public static readonly string[] hostBodies = { "CommandoBody", "LemurianBody", "GolemBody", "BeetleQueen2Body", "VagrantBody", "WispBody", "BeetleBody", "VultureEggBody", "TitanBody", "ImpBody" };
        public static readonly string[] hostMasters = { "CommandoMonsterMaster", "LemurianMaster", "GolemMaster", "BeetleQueenMaster", "VagrantMaster", "WispMaster", "BeetleMaster", "TitanMaster", "ImpMaster" };
        public static readonly string[] hostScenes = { "title", "lobby", "golemplains", "golemplains2", "blackbeach", "foggyswamp", "goolake", "frozenwall", "wispgraveyard", "dampcavesimple", "shipgraveyard", "rootjungle", "skymeadow", "bazaar", "moon2" };
        public static readonly string[] hostBuffs = { "HiddenInvincibility", "Pulverized", "Slow50", "Slow60", "Slow80", "PowerBuff", "DeathMark", "CloakSpeed", "ArmorBoost", "Cloak", "Immune", "Intangible", "Weak", "Cripple", "ClayGoo", "OnFire", "Bleeding", "Entangle", "Nullified", "LunarShell", "Energized", "TeslaField", "WarCryBuff", "BugWings" };
        public static readonly string[] hostItems = { "Feather", "AlienHead", "Hoof", "ExtraLife", "ExtraLifeConsumed", "Syringe", "BoostHp", "BoostDamage", "Crowbar", "Bear", "TeleportWhenOob" };
        public static readonly string[] hostDlc1Items = { "EquipmentMagazineVoid", "ExtraLifeVoid", "ExtraLifeVoidConsumed" };
        public static readonly string[] hostEquipment = { "Fruit", "Blackhole" };
        public static readonly string[] hostDlc1Equipment = { "GummyClone" };

        // Registers the resolvers of the engine stand-in (Addressables, Resources) once.
        public static void RegisterResolvers()
        {
            if (registered) return;
            registered = true;
            UnityEngine.AddressableAssets.Addressables.resolver = (key, type) => Resolve(key, type);
            var previous = Resources.resolver;
            Resources.resolver = (path, type) => previous?.Invoke(path, type) ?? (LooksLikeHostPath(path) ? Resolve(path, type) : null);
        }

        private static bool LooksLikeHostPath(string path) =>
            path != null && (path.StartsWith("Prefabs/") || path.StartsWith("BuffDefs/") || path.StartsWith("Materials/") || path.StartsWith("Shaders/") || path.StartsWith("RoR2/"));

        public static string NameOf(string path)
        {
            var n = Path.GetFileNameWithoutExtension(path.Replace('\\', '/'));
            return string.IsNullOrEmpty(n) ? path : n;
        }

        private static Kind KindOf(string path, string name)
        {
            if (path.Contains("CharacterBodies/") || name.EndsWith("Body")) return Kind.Body;
            if (path.Contains("CharacterMasters/") || name.EndsWith("Master")) return Kind.Master;
            if (path.Contains("Crosshair")) return Kind.Crosshair;
            if (name.EndsWith("Ghost") || path.Contains("ProjectileGhosts/")) return Kind.Ghost;
            if (path.Contains("Projectiles/") || name.Contains("Projectile")) return Kind.Projectile;
            if (path.Contains("NetworkedObjects/") || name.EndsWith("Pod")) return Kind.NetworkedObject;
            return Kind.Effect;
        }

        // Resolves a host asset by path/key and type; unknown names are built as plain templates and cached.
        public static object Resolve(string path, Type type)
        {
            if (path == null) return null;
            if (type == null || type == typeof(object)) type = typeof(UnityEngine.Object);
            var name = NameOf(path);
            if (type == typeof(GameObject) || type == typeof(UnityEngine.Object) && (path.EndsWith(".prefab") || path.StartsWith("Prefabs/")))
                return Get<GameObject>(path, KindOf(path, name));
            if (typeof(Component).IsAssignableFrom(type))
                return Get<GameObject>(path, KindOf(path, name))?.GetComponent(type);
            if (type == typeof(BuffDef)) return Buff(name.StartsWith("bd") && name.Length > 2 && char.IsUpper(name[2]) ? name.Substring(2) : name);
            if (type == typeof(ItemDef)) return Item(name);
            if (type == typeof(EquipmentDef)) return Equipment(name);
            if (type == typeof(SceneDef)) return EnsureScene(name);
            var key = type.FullName + ":" + name;
            if (cache.TryGetValue(key, out var cached) && cached) return cached;
            UnityEngine.Object made;
            if (type == typeof(Shader)) made = Shader.Find(path.StartsWith("Shaders/") ? path.Substring("Shaders/".Length) : name);
            else if (type == typeof(Material) || type == typeof(UnityEngine.Object) && path.EndsWith(".mat")) made = new Material(Shader.Find("Hopoo Games/Deferred/Standard"));
            else if (type == typeof(Texture) || type == typeof(Texture2D) || path.EndsWith(".png")) made = new Texture2D(4, 4);
            else if (type == typeof(Sprite)) made = Sprite.Create(new Texture2D(4, 4), new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));
            else if (typeof(ScriptableObject).IsAssignableFrom(type)) made = ScriptableObject.CreateInstance(type);
            else
            {
                try { made = (UnityEngine.Object)Activator.CreateInstance(type); }
                catch { return null; }
            }
            if (made) made.name = name;
            cache[key] = made;
            return made;
        }

        private static Transform Root
        {
            get
            {
                if (!root)
                {
                    root = new GameObject("HostTemplates");
                    root.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(root);
                }
                return root.transform;
            }
        }

        private static GameObject NewTemplate(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(Root, false);
            return go;
        }

        public static T Get<T>(string path, Kind kind) where T : UnityEngine.Object
        {
            var name = NameOf(path);
            var key = "GameObject:" + name;
            if (cache.TryGetValue(key, out var cached) && cached) return cached as T;
            GameObject made;
            switch (kind)
            {
                case Kind.Body: made = BuildBody(name); break;
                case Kind.Master: made = BuildMaster(name, false); break;
                case Kind.PlayerMaster: made = BuildMaster(name, true); break;
                case Kind.Projectile: made = BuildProjectile(name); break;
                case Kind.Ghost: made = BuildGhost(name); break;
                case Kind.Crosshair: made = BuildCrosshair(name); break;
                case Kind.NetworkedObject: made = NewTemplate(name); made.AddComponent<NetworkIdentity>(); break;
                case Kind.Effect: made = BuildEffect(name); break;
                default: made = NewTemplate(name); break;
            }
            if (kind != Kind.PlayerMaster) cache[key] = made;
            return made as T;
        }

        public static GameObject Body(string name) => Get<GameObject>(name, Kind.Body);
        public static GameObject Master(string name) => Get<GameObject>(name, Kind.Master);
        public static GameObject Projectile(string name) => Get<GameObject>(name, Kind.Projectile);
        public static GameObject Effect(string name) => Get<GameObject>(name, Kind.Effect);

        private static GameObject BuildBody(string name)
        {
            var go = NewTemplate(name);
            go.layer = LayerIndex.defaultLayer.intVal;
            go.AddComponent<NetworkIdentity>();
            var capsule = go.AddComponent<CapsuleCollider>();
            capsule.radius = 0.5f;
            capsule.height = 1.8f;
            capsule.center = new Vector3(0f, 0.9f, 0f);
            var direction = go.AddComponent<CharacterDirection>();
            if (name == "VagrantBody")                                         // the Vagrant floats: a rigidbody without gravity
            {
                go.AddComponent<Rigidbody>().useGravity = false;
                go.AddComponent<RigidbodyMotor>();
            }
            else if (name != "VultureEggBody") go.AddComponent<CharacterMotor>();   // the egg is a stationary body
            go.AddComponent<InputBankTest>();
            go.AddComponent<TeamComponent>();
            var body = go.AddComponent<CharacterBody>();
            body.baseNameToken = name.Replace("Body", "").ToUpperInvariant() + "_BODY_NAME";
            body.subtitleNameToken = name.Replace("Body", "").ToUpperInvariant() + "_BODY_SUBTITLE";
            // Only health differs per body. Damage, speed, jump and crit below are one shared set
            // for all bodies, unlike the game, where each body carries its own values.
            body.baseMaxHealth = BaseHealth(name);
            body.levelMaxHealth = body.baseMaxHealth * 0.3f;
            body.baseRegen = 1f;
            body.levelRegen = 0.2f;
            body.baseDamage = 12f;
            body.levelDamage = 2.4f;
            body.baseMoveSpeed = 7f;
            body.baseAcceleration = 80f;
            body.baseJumpPower = 15f;
            body.baseJumpCount = 1;
            body.baseAttackSpeed = 1f;
            body.baseCrit = 1f;
            body.sprintingSpeedMultiplier = 1.45f;
            go.AddComponent<HealthComponent>();
            go.AddComponent<EquipmentSlot>();
            var locator = go.AddComponent<SkillLocator>();
            var bodyMachine = go.AddComponent<EntityStateMachine>();
            bodyMachine.customName = "Body";
            bodyMachine.initialStateType = new SerializableEntityStateType(typeof(GenericCharacterMain));
            bodyMachine.mainStateType = new SerializableEntityStateType(typeof(GenericCharacterMain));
            var weaponMachine = go.AddComponent<EntityStateMachine>();
            weaponMachine.customName = "Weapon";
            weaponMachine.initialStateType = new SerializableEntityStateType(typeof(Idle));
            weaponMachine.mainStateType = new SerializableEntityStateType(typeof(Idle));
            var death = go.AddComponent<CharacterDeathBehavior>();
            death.deathStateMachine = bodyMachine;
            death.deathState = new SerializableEntityStateType(typeof(GenericCharacterDeath));
            death.idleStateMachine = new[] { weaponMachine };
            var hurt = go.AddComponent<SetStateOnHurt>();
            hurt.targetStateMachine = bodyMachine;
            hurt.idleStateMachine = new[] { weaponMachine };
            hurt.canBeHitStunned = false;
            var skills = new GenericSkill[4];
            string[] slots = { "Primary", "Secondary", "Utility", "Special" };
            for (int i = 0; i < 4; i++)
            {
                var skill = go.AddComponent<GenericSkill>();
                skill.skillName = name + slots[i];
                var def = ScriptableObject.CreateInstance<SkillDef>();
                def.name = name + slots[i];
                def.skillName = name + slots[i];
                def.skillNameToken = def.skillName.ToUpperInvariant() + "_NAME";
                def.activationStateMachineName = "Weapon";
                def.activationState = new SerializableEntityStateType(AttackState(name, i));
                def.baseRechargeInterval = i == 0 ? 1f : 4f;
                def.baseMaxStock = 1;
                def.rechargeStock = 1;
                def.requiredStock = 1;
                def.stockToConsume = 1;
                var family = ScriptableObject.CreateInstance<SkillFamily>();
                family.name = name + slots[i] + "Family";
                family.variants = new[] { new SkillFamily.Variant { skillDef = def } };
                Catalogs.SetMember(skill, "_skillFamily", family);
                skills[i] = skill;
            }
            locator.primary = skills[0];
            locator.secondary = skills[1];
            locator.utility = skills[2];
            locator.special = skills[3];
            go.AddComponent<CameraTargetParams>();
            if (name == "CommandoBody")                      // a survivor reaches interactables 3 m away
            {
                go.AddComponent<Interactor>().maxInteractionDistance = 3f;
                go.AddComponent<InteractionDriver>();
            }
            var aimOrigin = new GameObject("AimOrigin");                        // where shots leave: head height
            aimOrigin.transform.SetParent(go.transform, false);
            aimOrigin.transform.localPosition = new Vector3(0f, 1.4f, 0f);
            body.aimOriginTransform = aimOrigin.transform;

            var modelBase = new GameObject("ModelBase");
            modelBase.transform.SetParent(go.transform, false);
            var model = new GameObject("mdl" + name.Replace("Body", ""));
            model.transform.SetParent(modelBase.transform, false);
            model.AddComponent<Animator>();
            var childLocator = model.AddComponent<ChildLocator>();
            var characterModel = model.AddComponent<CharacterModel>();
            characterModel.body = body;
            var hurtBoxGroup = model.AddComponent<HurtBoxGroup>();
            var hurtBoxObject = new GameObject("HurtBox");
            hurtBoxObject.transform.SetParent(model.transform, false);
            hurtBoxObject.transform.localPosition = new Vector3(0f, 0.9f, 0f);   // at the body centre
            hurtBoxObject.layer = LayerIndex.entityPrecise.intVal;
            var hurtCapsule = hurtBoxObject.AddComponent<CapsuleCollider>();
            hurtCapsule.radius = 0.5f;
            hurtCapsule.height = 1.8f;
            var hurtBox = hurtBoxObject.AddComponent<HurtBox>();
            hurtBox.healthComponent = go.GetComponent<HealthComponent>();
            hurtBox.hurtBoxGroup = hurtBoxGroup;
            hurtBox.isBullseye = true;
            hurtBoxGroup.hurtBoxes = new[] { hurtBox };
            hurtBoxGroup.mainHurtBox = hurtBox;
            var pairs = new List<ChildLocator.NameTransformPair>();
            foreach (var child in new[] { "Chest", "Head", "Base", "MuzzleLeft", "MuzzleRight", "HandL", "HandR" })
            {
                var c = new GameObject(child);
                c.transform.SetParent(model.transform, false);
                c.transform.localPosition = child == "Head" ? new Vector3(0f, 1.6f, 0f) : child == "Base" ? Vector3.zero : new Vector3(0f, 1.2f, 0.3f);
                pairs.Add(new ChildLocator.NameTransformPair { name = child, transform = c.transform });
            }
            childLocator.transformPairs = pairs.ToArray();
            var bite = new GameObject("Bite");                                  // the melee reach in front of the body
            bite.transform.SetParent(model.transform, false);
            bite.transform.localPosition = new Vector3(0f, 0.9f, 1.1f);
            bite.transform.localScale = new Vector3(1.6f, 1.8f, 1.6f);
            var hitBoxGroup = model.AddComponent<HitBoxGroup>();
            hitBoxGroup.groupName = "Bite";
            hitBoxGroup.hitBoxes = new[] { bite.AddComponent<HitBox>() };
            var modelLocator = go.AddComponent<ModelLocator>();
            modelLocator.modelTransform = model.transform;
            modelLocator.modelBaseTransform = modelBase.transform;
            direction.targetTransform = modelBase.transform;
            return go;
        }

        // The host monsters' base health (the game's values); other bodies 110.
        private static float BaseHealth(string body)
        {
            switch (body)
            {
                case "LemurianBody": case "BeetleBody": return 80f;
                case "WispBody": return 35f;
                case "ImpBody": return 140f;
                case "GolemBody": return 480f;
                case "BeetleQueen2Body": case "VagrantBody": case "TitanBody": return 2100f;
                default: return 110f;
            }
        }

        // The host monsters' plain attacks: every monster bites (primary), the Lemurian also spits a fireball
        // (secondary); survivors' templates and the egg keep Idle.
        private static Type AttackState(string body, int slot)
        {
            bool monster = Array.IndexOf(hostBodies, body) >= 0 && body != "CommandoBody" && body != "VultureEggBody";
            // Every host monster except the egg gets the Lemurian's Bite as its primary, instead
            // of its own attack as in the game. Every other slot, apart from the Lemurian's
            // fireball, stays Idle.
            if (monster && slot == 0) return typeof(EntityStates.LemurianMonster.Bite);
            if (body == "LemurianBody" && slot == 1) return typeof(EntityStates.LemurianMonster.FireFireball);
            return typeof(Idle);
        }

        private static GameObject BuildMaster(string name, bool player)
        {
            var go = NewTemplate(name);
            go.AddComponent<NetworkIdentity>();
            go.AddComponent<Inventory>();
            var master = go.AddComponent<CharacterMaster>();
            master.teamIndex = player ? TeamIndex.Player : TeamIndex.Monster;
            if (player)
            {
                go.AddComponent<PlayerCharacterMasterController>();
                master.bodyPrefab = Body("CommandoBody");
                return go;
            }
            var bodyName = name.EndsWith("MonsterMaster") ? name.Substring(0, name.Length - "MonsterMaster".Length) + "Body"
                : name.EndsWith("Master") ? name.Substring(0, name.Length - "Master".Length) + "Body" : name + "Body";
            if (bodyName == "BeetleQueenBody") bodyName = "BeetleQueen2Body";
            master.bodyPrefab = Body(bodyName);
            // The AI is one BaseAI with a generic set of two or three drivers: fireball, chase or
            // bite, and wander. It replaces each monster's own driver set from the game.
            go.AddComponent<BaseAI>();
            bool bites = AttackState(bodyName, 0) == typeof(EntityStates.LemurianMonster.Bite);
            if (AttackState(bodyName, 1) == typeof(EntityStates.LemurianMonster.FireFireball))
            {
                var shoot = go.AddComponent<AISkillDriver>();
                shoot.customName = "Fireball";
                shoot.skillSlot = SkillSlot.Secondary;
                shoot.requireSkillReady = true;
                shoot.maxDistance = 40f;
                shoot.moveTargetType = AISkillDriver.TargetType.CurrentEnemy;
                shoot.movementType = AISkillDriver.MovementType.Stop;
                shoot.aimType = AISkillDriver.AimType.AtCurrentEnemy;
            }
            var chase = go.AddComponent<AISkillDriver>();
            chase.customName = bites ? "Bite" : "ChaseAndShoot";
            chase.skillSlot = SkillSlot.Primary;
            chase.maxDistance = bites ? 4f : 40f;
            chase.moveTargetType = AISkillDriver.TargetType.CurrentEnemy;
            chase.movementType = AISkillDriver.MovementType.ChaseMoveTarget;
            chase.aimType = AISkillDriver.AimType.AtCurrentEnemy;
            var wander = go.AddComponent<AISkillDriver>();
            wander.customName = "Wander";
            wander.skillSlot = SkillSlot.None;
            wander.moveTargetType = AISkillDriver.TargetType.CurrentEnemy;
            wander.movementType = AISkillDriver.MovementType.ChaseMoveTarget;
            return go;
        }

        private static GameObject BuildProjectile(string name)
        {
            var go = NewTemplate(name);
            go.layer = LayerIndex.projectile.intVal;
            go.AddComponent<NetworkIdentity>();
            var rb = go.AddComponent<Rigidbody>();
            rb.useGravity = name.Contains("Grenade");
            var sphere = go.AddComponent<SphereCollider>();
            sphere.radius = 0.3f;
            go.AddComponent<TeamFilter>();
            var controller = go.AddComponent<ProjectileController>();
            controller.ghostPrefab = Get<GameObject>(name.Replace("Projectile", "") + "Ghost", Kind.Ghost);
            controller.procCoefficient = 1f;
            go.AddComponent<ProjectileDamage>();
            var simple = go.AddComponent<ProjectileSimple>();
            simple.desiredForwardSpeed = name.Contains("Grenade") ? 40f : 80f;
            simple.lifetime = 5f;
            var impact = go.AddComponent<ProjectileImpactExplosion>();
            impact.blastRadius = name.Contains("Grenade") ? 11f : 3f;
            impact.blastDamageCoefficient = 1f;
            impact.blastProcCoefficient = 1f;
            impact.lifetime = 5f;
            impact.destroyOnEnemy = true;
            impact.destroyOnWorld = !name.Contains("Grenade");
            impact.impactEffect = Effect(name.Contains("Grenade") ? "OmniExplosionVFXCommandoGrenade" : "OmniExplosionVFXQuick");
            return go;
        }

        private static GameObject BuildGhost(string name)
        {
            var go = NewTemplate(name);
            go.AddComponent<ProjectileGhostController>();
            var mesh = new GameObject("Mesh");
            mesh.transform.SetParent(go.transform, false);
            mesh.AddComponent<MeshFilter>();
            mesh.AddComponent<MeshRenderer>();
            return go;
        }

        private static GameObject BuildCrosshair(string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(Root, false);
            go.AddComponent<RoR2.UI.CrosshairController>();
            return go;
        }

        private static GameObject BuildEffect(string name)
        {
            var go = NewTemplate(name);
            var effect = go.AddComponent<EffectComponent>();
            effect.applyScale = true;
            var vfx = go.AddComponent<VFXAttributes>();
            vfx.vfxPriority = VFXAttributes.VFXPriority.Always;
            vfx.vfxIntensity = VFXAttributes.VFXIntensity.Low;
            var particles = new GameObject("Particles");
            particles.transform.SetParent(go.transform, false);
            particles.AddComponent<ParticleSystem>();
            go.AddComponent<DestroyOnTimer>().duration = 2f;
            return go;
        }

        private static T Def<T>(string name) where T : ScriptableObject
        {
            var key = typeof(T).FullName + ":" + name;
            if (cache.TryGetValue(key, out var cached) && cached) return (T)cached;
            var def = ScriptableObject.CreateInstance<T>();
            def.name = name;
            cache[key] = def;
            return def;
        }

        public static BuffDef Buff(string name)
        {
            var found = BuffCatalog.FindBuffIndex(name);
            if (found != BuffIndex.None) return BuffCatalog.GetBuffDef(found);
            var def = Def<BuffDef>(name);
            def.canStack = name == "Bleeding" || name == "OnFire" || name == "Pulverized" || name == "ClayGoo";
            def.isDebuff = name.StartsWith("Slow") || name == "DeathMark" || name == "Pulverized" || name == "Weak" || name == "Cripple" || name == "Bleeding" || name == "OnFire";
            def.isHidden = name.StartsWith("Hidden");
            def.buffColor = Color.white;
            return def;
        }

        public static ItemDef Item(string name)
        {
            var found = ItemCatalog.FindItemIndex(name);
            if (found != ItemIndex.None) return ItemCatalog.GetItemDef(found);
            var def = Def<ItemDef>(name);
            def.nameToken = "ITEM_" + name.ToUpperInvariant() + "_NAME";
            def.pickupToken = "ITEM_" + name.ToUpperInvariant() + "_PICKUP";
            def.descriptionToken = "ITEM_" + name.ToUpperInvariant() + "_DESC";
            return def;
        }

        public static EquipmentDef Equipment(string name)
        {
            var found = EquipmentCatalog.FindEquipmentIndex(name);
            if (found != EquipmentIndex.None) return EquipmentCatalog.GetEquipmentDef(found);
            var def = Def<EquipmentDef>(name);
            def.nameToken = "EQUIPMENT_" + name.ToUpperInvariant() + "_NAME";
            def.cooldown = 45f;
            return def;
        }

        public static GameEndingDef GameEnding(string name, bool isWin)
        {
            var def = Def<GameEndingDef>(name);
            def.cachedName = name;
            def.isWin = isWin;
            def.endingTextToken = "GAME_RESULT_" + (isWin ? "WON" : "LOST");
            return def;
        }

        public static SceneDef EnsureScene(string name)
        {
            if (string.IsNullOrEmpty(name)) name = "golemplains";
            var found = SceneCatalog.FindSceneDef(name);
            // An unknown name never gives null here. A new SceneDef is built with no scene asset
            // behind it, and an empty name becomes golemplains.
            if (found) return found;
            var def = Def<SceneDef>(name);
            def.cachedName = name;
            def.nameToken = "MAP_" + name.ToUpperInvariant() + "_TITLE";
            def.sceneType = name == "title" || name == "lobby" ? SceneType.Menu : name == "bazaar" ? SceneType.Intermission : SceneType.Stage;
            def.isOfflineScene = name == "title";
            def.stageOrder = StageOrder(name);
            return def;
        }

        private static int StageOrder(string name)
        {
            switch (name)
            {
                case "golemplains": case "golemplains2": case "blackbeach": return 1;
                case "foggyswamp": case "goolake": return 2;
                case "frozenwall": case "wispgraveyard": return 3;
                case "dampcavesimple": case "shipgraveyard": case "rootjungle": return 4;
                case "skymeadow": return 5;
                case "moon2": return 6;
                default: return 0;
            }
        }

        // The host's own content pack: templates and defs, loaded before the mods' packs.
        public class Provider : IContentPackProvider
        {
            public string identifier => "RoR2.BaseContent";

            public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
            {
                RegisterResolvers();
                yield break;
            }

            public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
            {
                var pack = args.output;
                foreach (var b in hostBodies) Body(b);
                foreach (var m in hostMasters) Master(m);
                Projectile("CommandoGrenadeProjectile");
                Projectile("Fireball");
                foreach (var e in new[] { "OmniExplosionVFX", "OmniExplosionVFXQuick", "OmniExplosionVFXCommandoGrenade" }) Effect(e);
                foreach (var obj in cache.Values.OfType<GameObject>().ToList())
                {
                    if (!obj) continue;
                    if (obj.GetComponent<CharacterBody>()) pack.bodyPrefabs.Add(obj);
                    else if (obj.GetComponent<CharacterMaster>()) pack.masterPrefabs.Add(obj);
                    else if (obj.GetComponent<ProjectileController>()) pack.projectilePrefabs.Add(obj);
                    else if (obj.GetComponent<EffectComponent>()) pack.effectDefs.Add(new EffectDef(obj));
                }
                foreach (var b in hostBuffs) pack.buffDefs.Add(Buff(b));
                foreach (var i in hostItems.Concat(hostDlc1Items)) pack.itemDefs.Add(Item(i));
                foreach (var e in hostEquipment.Concat(hostDlc1Equipment)) pack.equipmentDefs.Add(Equipment(e));
                foreach (var s in hostScenes) pack.sceneDefs.Add(EnsureScene(s));
                // Only two endings are listed, a win named MainEnding and StandardLoss, and the
                // commando below is the only SurvivorDef in the host pack.
                pack.gameEndingDefs.Add(GameEnding("MainEnding", true));   // the run won
                pack.gameEndingDefs.Add(RoR2Content.GameEndings.StandardLoss);
                foreach (var d in cache.Values.OfType<BuffDef>()) pack.buffDefs.Add(d);
                foreach (var d in cache.Values.OfType<ItemDef>()) pack.itemDefs.Add(d);
                foreach (var d in cache.Values.OfType<EquipmentDef>()) pack.equipmentDefs.Add(d);
                foreach (var d in cache.Values.OfType<SceneDef>()) pack.sceneDefs.Add(d);
                var commando = ScriptableObject.CreateInstance<SurvivorDef>();
                commando.name = commando.cachedName = "Commando";
                commando.bodyPrefab = Body("CommandoBody");
                // The display prefab is a built effect template named CommandoDisplay, not a
                // character display model.
                commando.displayPrefab = Effect("CommandoDisplay");
                commando.displayNameToken = "COMMANDO_BODY_NAME";
                commando.desiredSortPosition = 1f;
                pack.survivorDefs.Add(commando);
                foreach (var t in new[] { typeof(GenericCharacterMain), typeof(GenericCharacterDeath), typeof(Idle) }) pack.entityStateTypes.Add(t);
                foreach (var go in pack.bodyPrefabs)
                    foreach (var skill in go.GetComponents<GenericSkill>())
                        if (skill.skillFamily)
                        {
                            pack.skillFamilies.Add(skill.skillFamily);
                            foreach (var v in skill.skillFamily.variants) pack.skillDefs.Add(v.skillDef);
                        }
                yield break;
            }

            public IEnumerator FinalizeAsync(FinalizeAsyncArgs args)
            {
                yield break;
            }
        }
    }

    public static class RoR2Content
    {
        public static class Buffs
        {
            /// <summary>
            /// These fields are filled on first use of this class, from the catalog or from
            /// HostContent templates. In the game they are assigned from its loaded content pack.
            /// Only some of the game's buffs are present here.
            /// </summary>
            public static BuffDef HiddenInvincibility = HostContent.Buff("HiddenInvincibility");
            public static BuffDef Pulverized = HostContent.Buff("Pulverized");
            public static BuffDef Slow50 = HostContent.Buff("Slow50");
            public static BuffDef Slow60 = HostContent.Buff("Slow60");
            public static BuffDef Slow80 = HostContent.Buff("Slow80");
            public static BuffDef PowerBuff = HostContent.Buff("PowerBuff");
            public static BuffDef DeathMark = HostContent.Buff("DeathMark");
            public static BuffDef CloakSpeed = HostContent.Buff("CloakSpeed");
            public static BuffDef ArmorBoost = HostContent.Buff("ArmorBoost");
            public static BuffDef Cloak = HostContent.Buff("Cloak");
            public static BuffDef Immune = HostContent.Buff("Immune");
            public static BuffDef Intangible = HostContent.Buff("Intangible");
            public static BuffDef Weak = HostContent.Buff("Weak");
            public static BuffDef Cripple = HostContent.Buff("Cripple");
            public static BuffDef OnFire = HostContent.Buff("OnFire");
            public static BuffDef Bleeding = HostContent.Buff("Bleeding");
            public static BuffDef Entangle = HostContent.Buff("Entangle");
            public static BuffDef Nullified = HostContent.Buff("Nullified");
            public static BuffDef Energized = HostContent.Buff("Energized");
            public static BuffDef WarCryBuff = HostContent.Buff("WarCryBuff");
        }

        public static class Items
        {
            public static ItemDef Feather = HostContent.Item("Feather");
            public static ItemDef AlienHead = HostContent.Item("AlienHead");
            public static ItemDef Hoof = HostContent.Item("Hoof");
            public static ItemDef ExtraLife = HostContent.Item("ExtraLife");
            public static ItemDef ExtraLifeConsumed = HostContent.Item("ExtraLifeConsumed");
            public static ItemDef Syringe = HostContent.Item("Syringe");
            public static ItemDef BoostHp = HostContent.Item("BoostHp");
            public static ItemDef BoostDamage = HostContent.Item("BoostDamage");
            public static ItemDef Crowbar = HostContent.Item("Crowbar");
            public static ItemDef Bear = HostContent.Item("Bear");
            public static ItemDef TeleportWhenOob = HostContent.Item("TeleportWhenOob");
        }

        public static class GameEndings
        {
            public static GameEndingDef StandardLoss = HostContent.GameEnding("StandardLoss", false);
        }
    }

    public static class DLC1Content
    {
        public static class Items
        {
            public static ItemDef EquipmentMagazineVoid = HostContent.Item("EquipmentMagazineVoid");
            public static ItemDef ExtraLifeVoid = HostContent.Item("ExtraLifeVoid");
            public static ItemDef ExtraLifeVoidConsumed = HostContent.Item("ExtraLifeVoidConsumed");
        }

        public static class Equipment
        {
            public static EquipmentDef GummyClone = HostContent.Equipment("GummyClone");
        }
    }
}
