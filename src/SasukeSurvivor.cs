/*
 * Builds the Young Sasuke survivor: body YoungSasukeBody from the host's template around a plain
 * model (CharacterModel, ChildLocator, FootstepHandler) that SasukeVisual fills with the JSON
 * costumes, the lobby display, the survivor registration and the doppelganger master
 * YoungSasukeMonsterMaster. The kit comes from SasukeCombat.Setup and then SasukeKit.Setup, in
 * that order: SasukeCombat rebuilds the four skill families and adds the primary, and the later
 * steps (CML2Setup, DemonWindShuriken) clone the first variants of those families.
 */
using EntityStates;
using EvriNia.Modules;
using EvriNia.Modules.Characters;
using R2API;
using RoR2;
using UnityEngine;

namespace EvriNia
{
    public static class SasukeSurvivor
    {
        public const string BodyName = "YoungSasukeBody";
        public const string MasterName = "YoungSasukeMonsterMaster";
        public const string TokenPrefix = "YOUNG_SASUKE_";

        public static GameObject bodyPrefab;
        public static GameObject displayPrefab;
        public static GameObject masterPrefab;
        public static GameObject model;

        public static void Init()
        {
            Texts();

            model = new GameObject("mdlYoungSasuke");
            model.AddComponent<ChildLocator>();
            var bodyInfo = new BodyInfo
            {
                bodyName = BodyName,
                bodyNameToken = TokenPrefix + "NAME",
                bodyColor = new Color(.3f, .45f, .85f),
                characterPortrait = SasukeIcons.Get("skin_blue_white").texture,
                sortPosition = 101f,
                crosshair = Asset.LoadCrosshair("Standard"),
                podPrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/NetworkedObjects/SurvivorPod"),
                maxHealth = 110f,
                healthRegen = 1.5f,
                armor = 0f,
                damage = 12f,
                moveSpeed = 7f,
                jumpCount = 2
            };
            bodyPrefab = Prefabs.CreateBodyPrefab(model, bodyInfo);
            Prefabs.SetupCharacterModel(bodyPrefab);
            SasukeVisual.Build(model);

            Prefabs.ClearEntityStateMachines(bodyPrefab);
            Prefabs.AddMainEntityStateMachine(bodyPrefab, "Body", typeof(GenericCharacterMain), typeof(SpawnTeleporterState));
            Prefabs.AddEntityStateMachine(bodyPrefab, "Weapon");
            Prefabs.AddEntityStateMachine(bodyPrefab, "Weapon2");
            var death = bodyPrefab.GetComponent<CharacterDeathBehavior>();
            if (death) death.deathState = new SerializableEntityStateType(typeof(SasukeDeath));

            SasukeCombat.Setup(bodyPrefab, SasukeIcons.Get("primary"));
            SasukeKit.Setup(bodyPrefab, SasukeIcons.Get("secondary"));

            // The display is its own prefab with a second set of costumes and the lobby skin switch.
            var displaySource = new GameObject("YoungSasukeDisplay");
            displayPrefab = PrefabAPI.InstantiateClone(displaySource, "YoungSasukeDisplay", false);
            Object.Destroy(displaySource);
            Prefabs.CreateDisplayPrefab(displayPrefab, bodyPrefab);
            SasukeVisual.Build(displayPrefab, true);
            Content.CreateSurvivor(bodyPrefab, displayPrefab, bodyInfo.bodyColor, TokenPrefix, null, bodyInfo.sortPosition);

            masterPrefab = Prefabs.CloneDopplegangerMaster(bodyPrefab, MasterName, "Commando");
            SasukeLobbyWarm.Install(displayPrefab);
            Log.Info("Young Sasuke survivor built: " + bodyPrefab.name + " / " + (masterPrefab ? masterPrefab.name : "no master"));
        }

        static void Texts()
        {
            LanguageAPI.Add(TokenPrefix + "NAME", HenryPlugin.MODNAME);
        }
    }
}
