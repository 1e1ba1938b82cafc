// The mod's content: everything the survivors create is collected here and handed to the host by ContentPacks.
using System;
using System.Collections;
using System.Collections.Generic;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;

namespace EvriNia.Modules
{
    /// <summary>
    /// Each Add method here writes into a static list of ContentPacks; the lists are copied into
    /// the pack once LoadStaticContentAsync runs, so content added after that point is not part of
    /// it.
    /// </summary>
    public static class Content
    {
        /// <summary>
        /// Skips a null item and one already in the list, so registering the same object from
        /// several places leaves a single entry.
        /// </summary>
        private static void AddOnce<T>(List<T> list, T item)
        {
            if (item != null && !list.Contains(item)) list.Add(item);
        }

        public static void AddCharacterBodyPrefab(GameObject bodyPrefab)
        {
            AddOnce(ContentPacks.bodyPrefabs, bodyPrefab);
        }

        public static void AddMasterPrefab(GameObject masterPrefab)
        {
            AddOnce(ContentPacks.masterPrefabs, masterPrefab);
        }

        public static void AddProjectilePrefab(GameObject projectilePrefab)
        {
            AddOnce(ContentPacks.projectilePrefabs, projectilePrefab);
        }

        public static void AddSurvivorDef(SurvivorDef survivorDef)
        {
            AddOnce(ContentPacks.survivorDefs, survivorDef);
        }

        /// <summary>
        /// Builds a SurvivorDef for the body and display and registers it once; each text token is
        /// the prefix followed by a fixed suffix.
        /// </summary>
        public static void CreateSurvivor(GameObject bodyPrefab, GameObject displayPrefab, Color charColor, string tokenPrefix, UnlockableDef unlockableDef, float sortPosition)
        {
            SurvivorDef survivorDef = ScriptableObject.CreateInstance<SurvivorDef>();
            survivorDef.bodyPrefab = bodyPrefab;
            survivorDef.displayPrefab = displayPrefab;
            survivorDef.primaryColor = charColor;
            // Replace removes every "Body" in the name, not only a trailing one: "ExampleBody"
            // gives "Example", but "BodyguardBody" gives "guard".
            survivorDef.cachedName = bodyPrefab.name.Replace("Body", "");
            survivorDef.displayNameToken = tokenPrefix + "NAME";
            survivorDef.descriptionToken = tokenPrefix + "DESCRIPTION";
            survivorDef.outroFlavorToken = tokenPrefix + "OUTRO_FLAVOR";
            survivorDef.mainEndingEscapeFailureFlavorToken = tokenPrefix + "OUTRO_FAILURE";
            survivorDef.desiredSortPosition = sortPosition;
            // Stored as given; a null unlockable leaves the survivor available from the start.
            survivorDef.unlockableDef = unlockableDef;

            AddSurvivorDef(survivorDef);
        }

        public static void AddUnlockableDef(UnlockableDef unlockableDef)
        {
            AddOnce(ContentPacks.unlockableDefs, unlockableDef);
        }

        // Spelled as its callers spell it.
        public static UnlockableDef CreateAndAddUnlockbleDef(string identifier, string nameToken, Sprite achievementIcon)
        {
            UnlockableDef unlockableDef = ScriptableObject.CreateInstance<UnlockableDef>();
            unlockableDef.cachedName = identifier;
            unlockableDef.nameToken = nameToken;
            unlockableDef.achievementIcon = achievementIcon;

            AddUnlockableDef(unlockableDef);
            return unlockableDef;
        }

        public static void AddSkillDef(SkillDef skillDef)
        {
            AddOnce(ContentPacks.skillDefs, skillDef);
        }

        public static void AddSkillFamily(SkillFamily skillFamily)
        {
            AddOnce(ContentPacks.skillFamilies, skillFamily);
        }

        public static void AddEntityState(Type entityState)
        {
            AddOnce(ContentPacks.entityStates, entityState);
        }

        public static void AddBuffDef(BuffDef buffDef)
        {
            AddOnce(ContentPacks.buffDefs, buffDef);
        }

        /// <summary>
        /// Creates a BuffDef and registers it; the returned def is the registered one.
        /// </summary>
        public static BuffDef CreateAndAddBuff(string buffName, Sprite buffIcon, Color buffColor, bool canStack, bool isDebuff)
        {
            BuffDef buffDef = ScriptableObject.CreateInstance<BuffDef>();
            buffDef.name = buffName;
            buffDef.buffColor = buffColor;
            buffDef.canStack = canStack;
            buffDef.isDebuff = isDebuff;
            // Set to null so the buff is not linked to any elite.
            buffDef.eliteDef = null;
            buffDef.iconSprite = buffIcon;

            AddBuffDef(buffDef);
            return buffDef;
        }

        public static void AddItemDef(ItemDef itemDef)
        {
            AddOnce(ContentPacks.itemDefs, itemDef);
        }

        /// <summary>
        /// Matches on the prefab, not the def instance: a second def for an already-registered
        /// prefab is dropped, while the list keeps the first one.
        /// </summary>
        public static void AddEffectDef(EffectDef effectDef)
        {
            foreach (EffectDef known in ContentPacks.effectDefs)
            {
                if (known.prefab == effectDef.prefab) return;
            }
            ContentPacks.effectDefs.Add(effectDef);
        }

        public static EffectDef CreateAndAddEffectDef(GameObject effectPrefab)
        {
            // A new EffectDef is made on every call, so when the prefab is already registered the
            // returned def is not the one in the list.
            EffectDef effectDef = new EffectDef(effectPrefab);
            AddEffectDef(effectDef);
            return effectDef;
        }

        public static void AddNetworkSoundEventDef(NetworkSoundEventDef networkSoundEventDef)
        {
            AddOnce(ContentPacks.networkSoundEventDefs, networkSoundEventDef);
        }

        public static NetworkSoundEventDef CreateAndAddNetworkSoundEventDef(string eventName)
        {
            NetworkSoundEventDef networkSoundEventDef = ScriptableObject.CreateInstance<NetworkSoundEventDef>();
            // The sound engine's numeric id for the event name, stored alongside the name itself.
            networkSoundEventDef.akId = AkSoundEngine.GetIDFromString(eventName);
            networkSoundEventDef.eventName = eventName;

            AddNetworkSoundEventDef(networkSoundEventDef);
            return networkSoundEventDef;
        }
    }

    // The mod's content pack provider: registered with the host's content manager, it hands over the lists above.
    public class ContentPacks : IContentPackProvider
    {
        /// <summary>
        /// Static, so the Content helpers fill these before any provider object exists; every
        /// provider reads the same lists.
        /// </summary>
        public static List<GameObject> bodyPrefabs = new List<GameObject>();
        public static List<GameObject> masterPrefabs = new List<GameObject>();
        public static List<GameObject> projectilePrefabs = new List<GameObject>();
        public static List<SurvivorDef> survivorDefs = new List<SurvivorDef>();
        public static List<UnlockableDef> unlockableDefs = new List<UnlockableDef>();
        public static List<SkillFamily> skillFamilies = new List<SkillFamily>();
        public static List<SkillDef> skillDefs = new List<SkillDef>();
        public static List<Type> entityStates = new List<Type>();
        public static List<BuffDef> buffDefs = new List<BuffDef>();
        public static List<EffectDef> effectDefs = new List<EffectDef>();
        public static List<NetworkSoundEventDef> networkSoundEventDefs = new List<NetworkSoundEventDef>();
        public static List<ItemDef> itemDefs = new List<ItemDef>();

        /// <summary>
        /// Filled by LoadStaticContentAsync and copied into the host's output by
        /// GenerateContentPackAsync, so the loading step must run first.
        /// </summary>
        internal ContentPack contentPack = new ContentPack();

        /// <summary>
        /// Also stamped on the content pack, so the pack carries the plugin's unique id.
        /// </summary>
        public string identifier => HenryPlugin.MODUID;

        public void Initialize()
        {
            // The host raises this event to gather providers and hands over an add callback; this
            // provider passes itself to it. Each call of Initialize adds another subscription.
            ContentManager.collectContentPackProviders += add => add(this);
        }

        /// <summary>
        /// ToArray takes a snapshot of each list at this moment, then reports full progress and
        /// ends without waiting a frame.
        /// </summary>
        public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
        {
            contentPack.identifier = identifier;
            contentPack.bodyPrefabs.Add(bodyPrefabs.ToArray());
            contentPack.masterPrefabs.Add(masterPrefabs.ToArray());
            contentPack.projectilePrefabs.Add(projectilePrefabs.ToArray());
            contentPack.survivorDefs.Add(survivorDefs.ToArray());
            contentPack.unlockableDefs.Add(unlockableDefs.ToArray());
            contentPack.skillDefs.Add(skillDefs.ToArray());
            contentPack.skillFamilies.Add(skillFamilies.ToArray());
            contentPack.entityStateTypes.Add(entityStates.ToArray());
            contentPack.buffDefs.Add(buffDefs.ToArray());
            contentPack.effectDefs.Add(effectDefs.ToArray());
            contentPack.networkSoundEventDefs.Add(networkSoundEventDefs.ToArray());
            contentPack.itemDefs.Add(itemDefs.ToArray());

            args.ReportProgress(1f);
            yield break;
        }

        public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
        {
            // Copies the pack assembled in LoadStaticContentAsync into the output the host
            // supplied.
            ContentPack.Copy(contentPack, args.output);
            args.ReportProgress(1f);
            yield break;
        }

        /// <summary>
        /// Nothing is left to finish, so it only reports completion.
        /// </summary>
        public IEnumerator FinalizeAsync(FinalizeAsyncArgs args)
        {
            args.ReportProgress(1f);
            yield break;
        }
    }
}
