// The mod's character template: a character built from its asset bundle (body, model, item displays) and, for a
// survivor, its lobby display and survivor registration.
using RoR2;
using UnityEngine;

namespace EvriNia.Modules.Characters
{
    /// <summary>
    /// T names the concrete character class itself, so every static member, including instance, is
    /// separate for each character type.
    /// </summary>
    public abstract class CharacterBase<T> where T : CharacterBase<T>, new()
    {
        /// <summary>
        /// Set by Initialize to the object it runs on and shared by all code that reaches the
        /// character through its type; null until Initialize has run.
        /// </summary>
        public static T instance;

        /// <summary>
        /// Read once, at the start of Initialize, to load the bundle every later prefab lookup
        /// uses.
        /// </summary>
        public abstract string assetBundleName { get; }
        public abstract string bodyName { get; }
        /// <summary>
        /// Looked up in assetBundle by Prefabs.LoadCharacterModel, which logs and yields null when
        /// the bundle has no prefab of this name.
        /// </summary>
        public abstract string modelPrefabName { get; }
        /// <summary>
        /// Read when the body prefab is built and again by SurvivorBase.InitializeSurvivor for its
        /// colour and sort position.
        /// </summary>
        public abstract BodyInfo bodyInfo { get; }

        /// <summary>
        /// Null by default, which SetupCharacterModel treats as no custom entries: every renderer
        /// then keeps its own shared material.
        /// </summary>
        public virtual CustomRendererInfo[] customRendererInfos { get; }
        /// <summary>
        /// Null by default, and then InitializeItemDisplays does nothing.
        /// </summary>
        public virtual ItemDisplaysBase itemDisplays { get; }

        /// <summary>
        /// Only a subclass can assign these five; InitializeCharacterBodyPrefab fills the last four
        /// in a fixed order, each from the one before.
        /// </summary>
        public abstract AssetBundle assetBundle { get; protected set; }
        public abstract GameObject bodyPrefab { get; protected set; }
        public abstract CharacterBody prefabCharacterBody { get; protected set; }
        public abstract GameObject characterModelObject { get; protected set; }
        public abstract CharacterModel prefabCharacterModel { get; protected set; }

        /// <summary>
        /// The bundle must be loaded before InitializeCharacter runs, because the model and, for a
        /// survivor, the display prefab are both read from it.
        /// </summary>
        public virtual void Initialize()
        {
            instance = this as T;
            assetBundle = Asset.LoadAssetBundle(assetBundleName);
            InitializeCharacter();
        }

        // Builds the body and its model; the character's own states, skills, skins and master are its own steps.
        public virtual void InitializeCharacter()
        {
            // Item displays are applied to prefabCharacterModel, which only exists once the body
            // prefab has been built, so this order cannot be swapped.
            InitializeCharacterBodyPrefab();
            InitializeItemDisplays();
        }

        protected virtual void InitializeCharacterBodyPrefab()
        {
            // The model is loaded first, the body is cloned around it (CreateBodyPrefab also
            // registers it), and the CharacterModel is set up last on the model the body's
            // ModelLocator now points at.
            characterModelObject = Prefabs.LoadCharacterModel(assetBundle, modelPrefabName);
            bodyPrefab = Prefabs.CreateBodyPrefab(characterModelObject, bodyInfo);
            prefabCharacterBody = bodyPrefab.GetComponent<CharacterBody>();
            prefabCharacterModel = Prefabs.SetupCharacterModel(bodyPrefab, customRendererInfos);
        }

        public virtual void InitializeItemDisplays()
        {
            // The Unity bool check is false both for null and for a destroyed model, so displays
            // are skipped when no model could be set up.
            if (itemDisplays != null && prefabCharacterModel)
            {
                itemDisplays.SetItemDisplays(prefabCharacterModel);
            }
        }

        /// <summary>
        /// None of these four is called by Initialize or InitializeCharacter; each subclass runs
        /// them itself.
        /// </summary>
        public abstract void InitializeEntityStateMachines();
        public abstract void InitializeSkills();
        public abstract void InitializeSkins();
        public abstract void InitializeCharacterMaster();
    }

    public abstract class SurvivorBase<T> : CharacterBase<T> where T : SurvivorBase<T>, new()
    {
        public abstract string masterName { get; }
        public abstract string displayPrefabName { get; }
        /// <summary>
        /// Joined to each token suffix with nothing in between, so "EX_" gives "EX_NAME"; the
        /// separator has to be part of the prefix.
        /// </summary>
        public abstract string survivorTokenPrefix { get; }
        public abstract UnlockableDef characterUnlockableDef { get; }
        public abstract GameObject displayPrefab { get; protected set; }

        /// <summary>
        /// Runs after base.InitializeCharacter because the display copies renderer settings from
        /// the body's CharacterModel, and the survivor def needs the finished display.
        /// </summary>
        public override void InitializeCharacter()
        {
            base.InitializeCharacter();
            InitializeDisplayPrefab();
            InitializeSurvivor();
        }

        protected virtual void InitializeDisplayPrefab()
        {
            // Null when the bundle is missing or has no prefab named displayPrefabName; the
            // survivor is registered with that null display.
            displayPrefab = Prefabs.CreateDisplayPrefab(assetBundle, displayPrefabName, bodyPrefab);
        }

        // Registers the survivor with <prefix>NAME, DESCRIPTION, OUTRO_FLAVOR, OUTRO_FAILURE and its unlockable
        // (null: unlocked from the start).
        protected virtual void InitializeSurvivor()
        {
            BodyInfo info = bodyInfo;
            Content.CreateSurvivor(bodyPrefab, displayPrefab, info.bodyColor, survivorTokenPrefix, characterUnlockableDef, info.sortPosition);
        }
    }

    // What a body is made from (Prefabs.CreateBodyPrefab).
    public class BodyInfo
    {
        public string bodyName = "";
        public string bodyNameToken = "";
        public string subtitleNameToken = "";

        public Color bodyColor = Color.white;
        public Texture characterPortrait = null;
        public float sortPosition = 100f;

        public GameObject crosshair = null;
        public GameObject podPrefab = null;

        public float maxHealth = 100f;
        public float healthRegen = 1f;
        public float armor = 0f;
        public float shield = 0f;

        public int jumpCount = 1;

        public float damage = 12f;
        public float attackSpeed = 1f;
        public float crit = 1f;

        public float moveSpeed = 7f;
        public float acceleration = 80f;
        public float jumpPower = 15f;

        // Per-level growth; by default the host's usual share of the base values.
        private float? healthGrowthSet, regenGrowthSet, damageGrowthSet;
        /// <summary>
        /// Unless set, growth follows the current base value: maxHealth 100 gives 30 per level, and
        /// 160 gives 48; once a value is set it stays fixed.
        /// </summary>
        public float healthGrowth { get => healthGrowthSet ?? maxHealth * 0.3f; set => healthGrowthSet = value; }
        /// <summary>
        /// Default healthRegen 1 gives 0.2 per level.
        /// </summary>
        public float regenGrowth { get => regenGrowthSet ?? healthRegen * 0.2f; set => regenGrowthSet = value; }
        /// <summary>
        /// Default damage 12 gives 2.4 per level.
        /// </summary>
        public float damageGrowth { get => damageGrowthSet ?? damage * 0.2f; set => damageGrowthSet = value; }
        public float shieldGrowth = 0f;
        public float armorGrowth = 0f;
        public float attackSpeedGrowth = 0f;
        public float critGrowth = 0f;
        public float moveSpeedGrowth = 0f;
        public float jumpPowerGrowth = 0f;

        /// <summary>
        /// SetupModel adds (capsule bottom + 0.9) to this offset: with a capsule centred at 0 and
        /// 1.82 high, the bottom is -0.91 and ModelBase sits at -0.9 - 0.91 + 0.9 = -0.91.
        /// </summary>
        public Vector3 modelBasePosition = new Vector3(0f, -0.9f, 0f);
        /// <summary>
        /// Measured up from the capsule bottom: with that bottom at -0.91, the aim origin lands at
        /// 0.69.
        /// </summary>
        public Vector3 aimOriginPosition = new Vector3(0f, 1.6f, 0f);
        public Vector3 cameraPivotPosition = new Vector3(0f, 0.8f, 0f);
    }

    // A renderer of the model, found by child name, and the material it is drawn with.
    public class CustomRendererInfo
    {
        /// <summary>
        /// Resolved by Prefabs.FindChild, so either a ChildLocator name or any descendant's object
        /// name works.
        /// </summary>
        public string childName;
        public Material material = null;
        /// <summary>
        /// When material is null, true keeps the renderer's shared material as it is instead of
        /// converting its shader.
        /// </summary>
        public bool dontHotpoo = false;
        public bool ignoreOverlays = false;
    }

    // A character's item display rules, applied to its model.
    public abstract class ItemDisplaysBase
    {
        /// <summary>
        /// Called by InitializeItemDisplays only when the body's CharacterModel exists.
        /// </summary>
        public abstract void SetItemDisplays(CharacterModel characterModel);
    }
}
