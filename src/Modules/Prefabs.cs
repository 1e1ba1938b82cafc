// The mod's prefab builders: a survivor body cloned from the host's template around the mod's model, its model,
// hit boxes, state machines, display and doppelganger master.
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using EvriNia.Modules.Characters;
using R2API;
using RoR2;
using UnityEngine;

namespace EvriNia.Modules
{
    /// <summary>
    /// Body, model, display and master setup all start from host prefabs or bundle assets and
    /// change them in place.
    /// </summary>
    public static class Prefabs
    {
        /// <summary>
        /// The host's body used as the template for every body made here; its components (health,
        /// motor, death behaviour and others) are carried into each clone.
        /// </summary>
        private const string BodyTemplatePath = "Prefabs/CharacterBodies/CommandoBody";

        #region body setup
        // The model prefab in a bundle, named as its body expects; null (logged) when absent.
        public static GameObject LoadCharacterModel(AssetBundle assetBundle, string modelName)
        {
            // The Unity bool check also rejects a destroyed bundle; LoadAsset returns null when
            // the name is not in the bundle, which is then logged.
            GameObject model = assetBundle ? assetBundle.LoadAsset<GameObject>(modelName) : null;
            if (!model) Log.Error("Trying to load a null model - check to see if the name " + modelName + " in your code matches the prefab name of the object in Unity");
            return model;
        }

        // Clones the host's body template, puts the model under a new ModelBase, sets the BodyInfo stats and
        // registers the body.
        public static GameObject CreateBodyPrefab(GameObject model, BodyInfo bodyInfo)
        {
            GameObject template = LegacyResourcesAPI.Load<GameObject>(BodyTemplatePath);
            // When the template cannot be loaded, the method returns null and no body is
            // registered.
            if (!template)
            {
                Log.Error("Could not load the host's body template " + BodyTemplatePath);
                return null;
            }

            // The clone is named after bodyInfo.bodyName, and CreateSurvivor later derives the
            // survivor's cachedName from that name.
            GameObject newBodyPrefab = PrefabAPI.InstantiateClone(template, bodyInfo.bodyName);

            // The template's own model goes; the mod's model takes its place.
            ModelLocator modelLocator = newBodyPrefab.GetComponent<ModelLocator>();
            // The template's model is destroyed first; its model base goes too, unless it is the
            // root, because destroying the root would destroy the whole clone.
            if (modelLocator && modelLocator.modelTransform)
            {
                Transform oldModel = modelLocator.modelTransform;
                Transform oldBase = modelLocator.modelBaseTransform;
                UnityEngine.Object.DestroyImmediate(oldModel.gameObject);
                if (oldBase && oldBase != newBodyPrefab.transform) UnityEngine.Object.DestroyImmediate(oldBase.gameObject);
            }
            // Walks the children backwards so that destroying one does not shift the index of the
            // ones still to visit. This also removes leftovers of these names, so the ones
            // SetupModel makes are the only ones.
            for (int i = newBodyPrefab.transform.childCount - 1; i >= 0; i--)
            {
                Transform child = newBodyPrefab.transform.GetChild(i);
                if (child.name == "ModelBase" || child.name == "CameraPivot" || child.name == "AimOrigin")
                {
                    UnityEngine.Object.DestroyImmediate(child.gameObject);
                }
            }

            Transform modelBase = null;
            // With no model, modelBase stays null and the body gets none of the model-dependent
            // setup below, though it is still registered.
            if (model) modelBase = SetupModel(newBodyPrefab, model.transform, bodyInfo);

            CharacterBody bodyComponent = newBodyPrefab.GetComponent<CharacterBody>();
            bodyComponent.baseNameToken = bodyInfo.bodyNameToken;
            bodyComponent.subtitleNameToken = bodyInfo.subtitleNameToken;
            bodyComponent.portraitIcon = bodyInfo.characterPortrait;
            bodyComponent.bodyColor = bodyInfo.bodyColor;
            bodyComponent.defaultCrosshairPrefab = bodyInfo.crosshair;
            bodyComponent.preferredPodPrefab = bodyInfo.podPrefab;

            bodyComponent.baseMaxHealth = bodyInfo.maxHealth;
            bodyComponent.baseRegen = bodyInfo.healthRegen;
            bodyComponent.baseArmor = bodyInfo.armor;
            bodyComponent.baseMaxShield = bodyInfo.shield;
            bodyComponent.baseDamage = bodyInfo.damage;
            bodyComponent.baseAttackSpeed = bodyInfo.attackSpeed;
            bodyComponent.baseCrit = bodyInfo.crit;
            bodyComponent.baseMoveSpeed = bodyInfo.moveSpeed;
            bodyComponent.baseJumpPower = bodyInfo.jumpPower;
            bodyComponent.baseAcceleration = bodyInfo.acceleration;
            bodyComponent.baseJumpCount = bodyInfo.jumpCount;

            // Read through BodyInfo's getters, so health, regen and damage growth fall back to
            // their shares of the base values when not set.
            bodyComponent.levelMaxHealth = bodyInfo.healthGrowth;
            bodyComponent.levelMaxShield = bodyInfo.shieldGrowth;
            bodyComponent.levelRegen = bodyInfo.regenGrowth;
            bodyComponent.levelArmor = bodyInfo.armorGrowth;
            bodyComponent.levelDamage = bodyInfo.damageGrowth;
            bodyComponent.levelAttackSpeed = bodyInfo.attackSpeedGrowth;
            bodyComponent.levelCrit = bodyInfo.critGrowth;
            bodyComponent.levelMoveSpeed = bodyInfo.moveSpeedGrowth;
            bodyComponent.levelJumpPower = bodyInfo.jumpPowerGrowth;

            // Fixed for every body made here; BodyInfo has no field for it.
            bodyComponent.sprintingSpeedMultiplier = 1.45f;

            // Direction, hurt box and footsteps all live on the model, so they are set up only
            // when a model was given.
            if (model)
            {
                SetupCharacterDirection(newBodyPrefab, modelBase, model);
                SetupMainHurtbox(newBodyPrefab, model);
                SetupFootstepController(model);
            }

            // The body is registered whether or not it has a model.
            Content.AddCharacterBodyPrefab(newBodyPrefab);
            return newBodyPrefab;
        }

        private static Transform SetupModel(GameObject bodyPrefab, Transform modelTransform, BodyInfo bodyInfo)
        {
            // modelBasePosition is given for a body centred on its capsule (-0.9: the feet); the model's feet are put
            // at the bottom of this body's capsule, and the aim origin and camera pivot are heights above those feet.
            CapsuleCollider capsule = bodyPrefab.GetComponent<CapsuleCollider>();
            // The capsule's bottom in body space: centre 0 and height 1.82 give -0.91. Without a
            // capsule, -0.9 is assumed, which makes the adjustment below zero.
            float feet = capsule ? capsule.center.y - capsule.height * 0.5f : -0.9f;
            Vector3 toFeet = new Vector3(0f, feet, 0f);

            Transform modelBase = new GameObject("ModelBase").transform;
            modelBase.SetParent(bodyPrefab.transform, false);
            // The extra (feet + 0.9) moves an offset meant for a bottom at -0.9 onto this
            // capsule's real bottom; for a bottom at exactly -0.9 it adds nothing.
            modelBase.localPosition = bodyInfo.modelBasePosition + new Vector3(0f, feet + 0.9f, 0f);
            modelBase.localRotation = Quaternion.identity;

            // worldPositionStays false keeps the model's local values, which are then reset so it
            // sits exactly on ModelBase.
            modelTransform.SetParent(modelBase, false);
            modelTransform.localPosition = Vector3.zero;
            modelTransform.localRotation = Quaternion.identity;

            Transform cameraPivot = new GameObject("CameraPivot").transform;
            cameraPivot.SetParent(bodyPrefab.transform, false);
            cameraPivot.localPosition = toFeet + bodyInfo.cameraPivotPosition;
            cameraPivot.localRotation = Quaternion.identity;

            Transform aimOrigin = new GameObject("AimOrigin").transform;
            aimOrigin.SetParent(bodyPrefab.transform, false);
            aimOrigin.localPosition = toFeet + bodyInfo.aimOriginPosition;
            aimOrigin.localRotation = Quaternion.identity;
            // The CharacterBody aims from this transform; it replaces the one destroyed with the
            // template's children.
            bodyPrefab.GetComponent<CharacterBody>().aimOriginTransform = aimOrigin;

            ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
            // A ModelLocator is added only if the template lacked one; either way it is pointed at
            // the new model and base.
            if (!modelLocator) modelLocator = bodyPrefab.AddComponent<ModelLocator>();
            modelLocator.modelTransform = modelTransform;
            modelLocator.modelBaseTransform = modelBase;

            return modelBase;
        }

        // The body turns its ModelBase (and so the model's hit boxes) toward where it faces.
        private static void SetupCharacterDirection(GameObject bodyPrefab, Transform modelBase, GameObject model)
        {
            CharacterDirection characterDirection = bodyPrefab.GetComponent<CharacterDirection>();
            // A body without CharacterDirection is left unchanged.
            if (!characterDirection) return;
            // Turning ModelBase rather than the root keeps the capsule and camera pivot unrotated
            // while the model and its hit boxes turn.
            characterDirection.targetTransform = modelBase;
            characterDirection.modelAnimator = model.GetComponentInChildren<Animator>();
            characterDirection.turnSpeed = 720f;
        }

        // The hurt box the body is hit through: the model's "MainHurtbox" child, made if the model has none.
        private static void SetupMainHurtbox(GameObject bodyPrefab, GameObject model)
        {
            Transform hurtboxTransform = FindChild(model, "MainHurtbox");
            // An existing "MainHurtbox" keeps its own position; a new one is placed 0.9 above the
            // model's origin.
            if (!hurtboxTransform)
            {
                hurtboxTransform = new GameObject("MainHurtbox").transform;
                hurtboxTransform.SetParent(model.transform, false);
                hurtboxTransform.localPosition = new Vector3(0f, 0.9f, 0f);
            }
            // A collider is added only when the hurt box has none: a capsule 1.8 high with radius
            // 0.5, centred on the hurt box.
            if (!hurtboxTransform.GetComponent<Collider>())
            {
                CapsuleCollider capsule = hurtboxTransform.gameObject.AddComponent<CapsuleCollider>();
                capsule.radius = 0.5f;
                capsule.height = 1.8f;
            }
            // Put on the host's precise entity layer.
            hurtboxTransform.gameObject.layer = LayerIndex.entityPrecise.intVal;

            HurtBoxGroup hurtBoxGroup = model.GetComponent<HurtBoxGroup>();
            if (!hurtBoxGroup) hurtBoxGroup = model.AddComponent<HurtBoxGroup>();

            HurtBox mainHurtbox = hurtboxTransform.GetComponent<HurtBox>();
            if (!mainHurtbox) mainHurtbox = hurtboxTransform.gameObject.AddComponent<HurtBox>();
            // Links hits on this box to the body's HealthComponent.
            mainHurtbox.healthComponent = bodyPrefab.GetComponent<HealthComponent>();
            mainHurtbox.isBullseye = true;
            mainHurtbox.damageModifier = HurtBox.DamageModifier.Normal;
            mainHurtbox.hurtBoxGroup = hurtBoxGroup;
            mainHurtbox.indexInGroup = 0;

            // The group is replaced by this single box, so any other HurtBox in the model is not
            // listed in it; bullseyeCount 1 matches the one box flagged as bullseye.
            hurtBoxGroup.hurtBoxes = new HurtBox[] { mainHurtbox };
            hurtBoxGroup.mainHurtBox = mainHurtbox;
            hurtBoxGroup.bullseyeCount = 1;
        }

        private static void SetupFootstepController(GameObject model)
        {
            FootstepHandler footstepHandler = model.GetComponent<FootstepHandler>();
            if (!footstepHandler) footstepHandler = model.AddComponent<FootstepHandler>();
            // The same footstep sound event is set whether the handler was added here or already
            // on the model.
            footstepHandler.baseFootstepString = "Play_player_footstep";
        }
        #endregion

        #region character model
        // The model's CharacterModel: one renderer info per custom info (by child name, its material converted to the
        // host's shader, or the renderer's own), then one per other renderer of the model with its own material.
        public static CharacterModel SetupCharacterModel(GameObject bodyPrefab, CustomRendererInfo[] customInfos = null)
        {
            // Needs the ModelLocator's modelTransform that CreateBodyPrefab sets; this is why the
            // body must be built with a model before this runs.
            Transform modelTransform = bodyPrefab.GetComponent<ModelLocator>().modelTransform;
            CharacterModel characterModel = modelTransform.GetComponent<CharacterModel>();
            if (!characterModel) characterModel = modelTransform.gameObject.AddComponent<CharacterModel>();
            characterModel.body = bodyPrefab.GetComponent<CharacterBody>();

            List<CharacterModel.RendererInfo> rendererInfos = new List<CharacterModel.RendererInfo>();
            // Holds every renderer already given an entry, so a renderer listed twice, or listed
            // and also found below, gets only its first entry; custom entries come first and win.
            HashSet<Renderer> used = new HashSet<Renderer>();
            if (customInfos != null)
            {
                foreach (CustomRendererInfo info in customInfos)
                {
                    Transform child = FindChild(modelTransform.gameObject, info.childName);
                    Renderer renderer = child ? child.GetComponent<Renderer>() : null;
                    // A child that cannot be found, or that has no Renderer, is logged and
                    // skipped; the other entries still apply.
                    if (!renderer)
                    {
                        Log.Error("Trying to add a RendererInfo for a renderer that does not exist: " + info.childName);
                        continue;
                    }
                    if (!used.Add(renderer)) continue;
                    Material material = info.material;
                    if (!material)
                    {
                        // With no material given, the renderer's shared material is used:
                        // unchanged when dontHotpoo is set, otherwise passed through
                        // Materials.ConvertDefaultShaderToHopoo.
                        material = info.dontHotpoo ? renderer.sharedMaterial : Materials.ConvertDefaultShaderToHopoo(renderer.sharedMaterial);
                    }
                    rendererInfos.Add(new CharacterModel.RendererInfo
                    {
                        renderer = renderer,
                        defaultMaterial = material,
                        ignoreOverlays = info.ignoreOverlays,
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On
                    });
                }
            }
            // The true argument includes inactive renderers, so hidden parts also get entries,
            // each keeping its own material.
            foreach (Renderer renderer in modelTransform.GetComponentsInChildren<Renderer>(true))
            {
                if (!used.Add(renderer)) continue;
                rendererInfos.Add(new CharacterModel.RendererInfo
                {
                    renderer = renderer,
                    defaultMaterial = renderer.sharedMaterial,
                    ignoreOverlays = false,
                    defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On
                });
            }
            // The order is custom entries in the order given, then the remaining renderers in
            // hierarchy order.
            characterModel.baseRendererInfos = rendererInfos.ToArray();
            return characterModel;
        }

        // The lobby display: the bundle's display model with a CharacterModel whose renderer infos follow the body's
        // (matched by renderer name), and a preview controller pointing at the body.
        public static GameObject CreateDisplayPrefab(AssetBundle assetBundle, string displayModelName, GameObject bodyPrefab)
        {
            GameObject display = assetBundle ? assetBundle.LoadAsset<GameObject>(displayModelName) : null;
            if (!display)
            {
                Log.Error("Trying to load a null display model - check the name " + displayModelName);
                return null;
            }
            return CreateDisplayPrefab(display, bodyPrefab);
        }

        public static GameObject CreateDisplayPrefab(GameObject display, GameObject bodyPrefab)
        {

            // With a null body or no CharacterModel on it, no settings are found to copy, and
            // every display renderer gets a converted material.
            CharacterModel bodyModel = bodyPrefab ? bodyPrefab.GetComponentInChildren<CharacterModel>() : null;
            CharacterModel characterModel = display.GetComponent<CharacterModel>();
            if (!characterModel) characterModel = display.AddComponent<CharacterModel>();

            Dictionary<string, CharacterModel.RendererInfo> bodyInfos = new Dictionary<string, CharacterModel.RendererInfo>();
            if (bodyModel && bodyModel.baseRendererInfos != null)
            {
                foreach (CharacterModel.RendererInfo info in bodyModel.baseRendererInfos)
                {
                    // Keyed by the renderer's object name; when several renderers share a name,
                    // only the first one's settings are kept.
                    if (info.renderer && !bodyInfos.ContainsKey(info.renderer.gameObject.name)) bodyInfos[info.renderer.gameObject.name] = info;
                }
            }
            List<CharacterModel.RendererInfo> rendererInfos = new List<CharacterModel.RendererInfo>();
            foreach (Renderer renderer in display.GetComponentsInChildren<Renderer>(true))
            {
                CharacterModel.RendererInfo info;
                // A display renderer whose object name matches a body renderer takes that entry's
                // material, overlay and shadow settings, pointed at the display's own renderer.
                if (bodyInfos.TryGetValue(renderer.gameObject.name, out CharacterModel.RendererInfo bodyInfo))
                {
                    info = bodyInfo;
                    info.renderer = renderer;
                }
                else
                {
                    // A renderer with no match on the body gets its material converted by
                    // Materials.ConvertDefaultShaderToHopoo, with shadows on.
                    info = new CharacterModel.RendererInfo
                    {
                        renderer = renderer,
                        defaultMaterial = Materials.ConvertDefaultShaderToHopoo(renderer.sharedMaterial),
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On
                    };
                }
                rendererInfos.Add(info);
            }
            characterModel.baseRendererInfos = rendererInfos.ToArray();

            CharacterSelectSurvivorPreviewDisplayController preview = display.GetComponent<CharacterSelectSurvivorPreviewDisplayController>();
            if (!preview) preview = display.AddComponent<CharacterSelectSurvivorPreviewDisplayController>();
            // Links the lobby display to the body it stands for.
            preview.bodyPrefab = bodyPrefab;

            return display;
        }

        // Adds a HitBoxGroup named groupName to the model, made of a HitBox on each named child.
        public static void SetupHitBoxGroup(GameObject modelPrefab, string hitBoxGroupName, params string[] hitboxChildNames)
        {
            // Each named child found gets a HitBox, reusing one it already has; names that are not
            // found are logged and skipped.
            List<HitBox> hitBoxes = new List<HitBox>();
            foreach (string childName in hitboxChildNames)
            {
                Transform hitBoxTransform = FindChild(modelPrefab, childName);
                if (!hitBoxTransform)
                {
                    Log.Error("Hitbox " + childName + " not found in " + modelPrefab.name + " (group " + hitBoxGroupName + ")");
                    continue;
                }
                HitBox hitBox = hitBoxTransform.GetComponent<HitBox>();
                if (!hitBox) hitBox = hitBoxTransform.gameObject.AddComponent<HitBox>();
                hitBoxes.Add(hitBox);
            }
            // When no name matched, nothing is added to the model.
            if (hitBoxes.Count == 0)
            {
                Log.Error("No hitboxes found for " + hitBoxGroupName);
                return;
            }
            // A new group is added on every call, so calling twice with the same name leaves two
            // groups with that name.
            HitBoxGroup hitBoxGroup = modelPrefab.AddComponent<HitBoxGroup>();
            hitBoxGroup.hitBoxes = hitBoxes.ToArray();
            hitBoxGroup.groupName = hitBoxGroupName;
        }

        // A child by the model's ChildLocator name, else by object name anywhere under the model.
        public static Transform FindChild(GameObject root, string childName)
        {
            // The ChildLocator lookup comes first; the fallback searches every descendant,
            // inactive ones and the root included, and returns the first name match in hierarchy
            // order, or null.
            ChildLocator childLocator = root.GetComponent<ChildLocator>();
            Transform found = childLocator ? childLocator.FindChild(childName) : null;
            if (found) return found;
            return root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == childName);
        }
        #endregion

        #region entity state machines
        public static void ClearEntityStateMachines(GameObject bodyPrefab)
        {
            // Removes every state machine the template brought, then clears the death and hurt
            // references to them, which the Add methods below fill again.
            EntityStateMachine[] machines = bodyPrefab.GetComponents<EntityStateMachine>();
            // Walks the array backwards; the array is a copy, so each destroy only removes a
            // component.
            for (int i = machines.Length - 1; i >= 0; i--)
            {
                UnityEngine.Object.DestroyImmediate(machines[i]);
            }

            CharacterDeathBehavior deathBehavior = bodyPrefab.GetComponent<CharacterDeathBehavior>();
            if (deathBehavior)
            {
                deathBehavior.deathStateMachine = null;
                deathBehavior.idleStateMachine = new EntityStateMachine[0];
            }

            SetStateOnHurt setStateOnHurt = bodyPrefab.GetComponent<SetStateOnHurt>();
            if (setStateOnHurt)
            {
                setStateOnHurt.targetStateMachine = null;
                setStateOnHurt.idleStateMachine = new EntityStateMachine[0];
            }
        }

        private static EntityStateMachine GetOrAddMachine(GameObject prefab, string machineName)
        {
            // Reuses a machine with the same customName, so naming one twice does not add a second
            // component.
            foreach (EntityStateMachine machine in prefab.GetComponents<EntityStateMachine>())
            {
                if (machine.customName == machineName) return machine;
            }
            EntityStateMachine added = prefab.AddComponent<EntityStateMachine>();
            added.customName = machineName;
            return added;
        }

        // The body's main machine: the death behaviour dies through it and hurt states are set on it.
        public static EntityStateMachine AddMainEntityStateMachine(GameObject bodyPrefab, string machineName = "Body", Type mainStateType = null, Type initialStateType = null)
        {
            EntityStateMachine entityStateMachine = GetOrAddMachine(bodyPrefab, machineName);
            // Defaults are GenericCharacterMain for the main state and SpawnTeleporterState for
            // the initial state.
            entityStateMachine.mainStateType = new SerializableEntityStateType(mainStateType ?? typeof(GenericCharacterMain));
            entityStateMachine.initialStateType = new SerializableEntityStateType(initialStateType ?? typeof(SpawnTeleporterState));

            CharacterDeathBehavior deathBehavior = bodyPrefab.GetComponent<CharacterDeathBehavior>();
            if (deathBehavior) deathBehavior.deathStateMachine = entityStateMachine;

            SetStateOnHurt setStateOnHurt = bodyPrefab.GetComponent<SetStateOnHurt>();
            if (setStateOnHurt) setStateOnHurt.targetStateMachine = entityStateMachine;

            return entityStateMachine;
        }

        // Another machine (idle by default); it is idled when the body is stunned (addToHurt) and when it dies (addToDeath).
        public static EntityStateMachine AddEntityStateMachine(GameObject prefab, string machineName, Type mainStateType = null, Type initialStateType = null, bool addToHurt = true, bool addToDeath = true)
        {
            EntityStateMachine entityStateMachine = GetOrAddMachine(prefab, machineName);
            // Both states default to Idle.
            entityStateMachine.mainStateType = new SerializableEntityStateType(mainStateType ?? typeof(Idle));
            entityStateMachine.initialStateType = new SerializableEntityStateType(initialStateType ?? typeof(Idle));

            CharacterDeathBehavior deathBehavior = prefab.GetComponent<CharacterDeathBehavior>();
            if (deathBehavior && addToDeath)
            {
                // A null list is treated as empty and a new array is built with the machine at the
                // end; calling again for the same name appends the same machine again.
                deathBehavior.idleStateMachine = (deathBehavior.idleStateMachine ?? new EntityStateMachine[0]).Append(entityStateMachine).ToArray();
            }

            SetStateOnHurt setStateOnHurt = prefab.GetComponent<SetStateOnHurt>();
            if (setStateOnHurt && addToHurt)
            {
                setStateOnHurt.idleStateMachine = (setStateOnHurt.idleStateMachine ?? new EntityStateMachine[0]).Append(entityStateMachine).ToArray();
            }

            return entityStateMachine;
        }
        #endregion

        #region master
        // A registered copy of the host's "<masterToCopy>MonsterMaster" (its AI) that spawns bodyPrefab.
        public static GameObject CloneDopplegangerMaster(GameObject bodyPrefab, string masterName, string masterToCopy)
        {
            // The path is built from masterToCopy: "Merc" gives
            // "Prefabs/CharacterMasters/MercMonsterMaster". A missing master is logged and null is
            // returned without registering anything.
            GameObject template = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/" + masterToCopy + "MonsterMaster");
            if (!template)
            {
                Log.Error("Could not load the host's master " + masterToCopy + "MonsterMaster");
                return null;
            }
            // The true argument asks R2API to register the clone for networking.
            GameObject newMaster = PrefabAPI.InstantiateClone(template, masterName, true);
            // The copy keeps the template's AI and other components; only the body it spawns is
            // changed.
            newMaster.GetComponent<CharacterMaster>().bodyPrefab = bodyPrefab;

            Content.AddMasterPrefab(newMaster);
            return newMaster;
        }
        #endregion
    }
}
