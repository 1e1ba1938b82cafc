// Stand-in for RoR2's UI: HUD, buff and skill icons, character select, event system, main menu, lobby mannequins.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using RoR2.Skills;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RoR2.UI
{
    public class MPEventSystem : EventSystem
    {
        public LocalUser localUser;
        public int cursorOpenerCount;

        public static MPEventSystem Create(LocalUser user)
        {
            var go = new GameObject("MPEventSystem " + user.id);
            UnityEngine.Object.DontDestroyOnLoad(go);
            var es = go.AddComponent<MPEventSystem>();
            es.localUser = user;
            return es;
        }
    }

    public class HUD : MonoBehaviour
    {
        private static readonly List<HUD> instancesList = new List<HUD>();
        public static readonly ReadOnlyCollection<HUD> readOnlyInstanceList = instancesList.AsReadOnly();
        public static event Action<HUD> onHudTargetChangedGlobal;

        public GameObject mainContainer;
        public GameObject mainUIPanel;
        public Canvas canvas;
        public SkillIcon[] skillIcons = new SkillIcon[0];
        public BuffDisplay buffDisplay;
        public HealthBar healthBar;
        public LocalUser localUserViewer;
        public CameraRigController cameraRigController;
        private CharacterMaster master;

        public CharacterMaster targetMaster
        {
            get => master;
            set
            {
                if (master == value) return;
                master = value;
                onHudTargetChangedGlobal?.Invoke(this);
            }
        }

        public GameObject targetBodyObject => targetMaster ? targetMaster.GetBodyObject() : cameraRigController ? cameraRigController.target : null;

        protected void Awake()
        {
            instancesList.Add(this);
        }

        protected void OnDestroy() => instancesList.Remove(this);

        protected void Update()
        {
            if (localUserViewer != null && !master) targetMaster = localUserViewer.cachedMaster;
            var body = targetBodyObject ? targetBodyObject.GetComponent<CharacterBody>() : null;
            if (buffDisplay) buffDisplay.source = body;
            if (healthBar) healthBar.source = body ? body.healthComponent : null;
            var locator = body ? body.skillLocator : null;
            foreach (var icon in skillIcons)
            {
                if (!icon) continue;
                icon.targetSkill = locator ? locator.GetSkill(icon.targetSkillSlot) : null;
                icon.playerCharacterMasterController = master ? master.playerCharacterMasterController : null;
            }
        }

        private static GameObject Panel(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return go;
        }

        // Builds the plain HUD hierarchy the game's prefab has (main container, panel, skill icons, buffs, health).
        public static HUD Create(LocalUser user, CameraRigController rig)
        {
            var root = new GameObject("HUDSimple", typeof(RectTransform));
            root.SetActive(false);
            var hud = root.AddComponent<HUD>();
            hud.canvas = root.AddComponent<Canvas>();
            hud.localUserViewer = user;
            hud.cameraRigController = rig;
            hud.mainContainer = Panel("MainContainer", root.transform);
            hud.mainUIPanel = Panel("MainUIArea", hud.mainContainer.transform);
            var bottom = Panel("BottomRightCluster", hud.mainUIPanel.transform);
            var skills = Panel("Scaler", bottom.transform);
            var icons = new List<SkillIcon>();
            foreach (var slot in new[] { SkillSlot.Primary, SkillSlot.Secondary, SkillSlot.Utility, SkillSlot.Special })
            {
                var iconObject = Panel("Skill" + slot, skills.transform);
                var icon = iconObject.AddComponent<SkillIcon>();
                icon.targetSkillSlot = slot;
                icon.iconImage = Panel("IconImage", iconObject.transform).AddComponent<Image>();
                icon.stockText = Panel("StockText", iconObject.transform).AddComponent<TextMeshProUGUI>();
                icon.cooldownText = Panel("CooldownText", iconObject.transform).AddComponent<TextMeshProUGUI>();
                icons.Add(icon);
            }
            hud.skillIcons = icons.ToArray();
            var bottomLeft = Panel("BottomLeftCluster", hud.mainUIPanel.transform);
            hud.buffDisplay = Panel("BuffDisplayRoot", bottomLeft.transform).AddComponent<BuffDisplay>();
            hud.healthBar = Panel("HealthBar", bottomLeft.transform).AddComponent<HealthBar>();
            if (rig) rig.hud = hud;
            root.SetActive(true);
            return hud;
        }
    }

    /// <summary>
    /// Only holds the source HUD assigns; this stub draws no bar, whereas the game's health bar
    /// renders that component's health.
    /// </summary>
    public class HealthBar : MonoBehaviour
    {
        public HealthComponent source;
    }

    public class SkillIcon : MonoBehaviour
    {
        public SkillSlot targetSkillSlot;
        public GenericSkill targetSkill;
        public PlayerCharacterMasterController playerCharacterMasterController;
        public Image iconImage;
        public TextMeshProUGUI stockText;
        public TextMeshProUGUI cooldownText;
        public GameObject cooldownRemapPanel;
        public bool isReadyPanelObject;

        /// <summary>
        /// Shows only the sprite, the stock and the rounded-up cooldown as text; cooldownRemapPanel
        /// and isReadyPanelObject are never read in this stub, while the game's skill icon also
        /// drives its cooldown and ready visuals.
        /// </summary>
        protected void Update()
        {
            if (!targetSkill) return;
            if (iconImage) iconImage.sprite = targetSkill.icon;
            if (stockText) stockText.text = targetSkill.stock.ToString();
            if (cooldownText) cooldownText.text = Mathf.CeilToInt(targetSkill.cooldownRemaining).ToString();
        }
    }

    public class BuffIcon : MonoBehaviour
    {
        public BuffDef buffDef;
        public int buffCount;
        public Image iconImage;
        public TextMeshProUGUI stackCount;
        public RectTransform rectTransform;

        protected void Awake()
        {
            rectTransform = GetComponent<RectTransform>();
        }

        public void UpdateIcon() => On.RoR2.UI.BuffIcon.Invoke_UpdateIcon(s => s.UpdateIconCore(), this);

        private void UpdateIconCore()
        {
            if (!buffDef)
            {
                if (iconImage) iconImage.sprite = null;
                return;
            }
            if (iconImage)
            {
                iconImage.sprite = buffDef.iconSprite;
                iconImage.color = buffDef.buffColor;
            }
            if (stackCount)
            {
                stackCount.enabled = buffDef.canStack && buffCount > 1;
                stackCount.text = buffCount.ToString();
            }
        }
    }

    public class BuffDisplay : MonoBehaviour
    {
        public CharacterBody source;
        public GameObject buffIconPrefab;
        private readonly List<BuffIcon> icons = new List<BuffIcon>();
        public IReadOnlyList<BuffIcon> buffIcons => icons;

        protected void Update()
        {
            var shown = new List<(BuffDef def, int count)>();
            if (source)
                foreach (var def in BuffCatalog.buffDefs)
                {
                    if (!def || def.isHidden) continue;
                    int n = source.GetBuffCount(def);
                    if (n > 0) shown.Add((def, n));
                }
            // Icons are built here from a bare GameObject with an Image and a TextMeshProUGUI
            // child, and buffIconPrefab is never used, unlike the game's buff display, which
            // instantiates that prefab for each icon.
            while (icons.Count < shown.Count)
            {
                var go = new GameObject("BuffIcon", typeof(RectTransform));
                go.transform.SetParent(transform, false);
                var icon = go.AddComponent<BuffIcon>();
                icon.iconImage = go.AddComponent<Image>();
                var text = new GameObject("StackCount", typeof(RectTransform));
                text.transform.SetParent(go.transform, false);
                icon.stackCount = text.AddComponent<TextMeshProUGUI>();
                icons.Add(icon);
            }
            while (icons.Count > shown.Count)
            {
                Destroy(icons[icons.Count - 1].gameObject);
                icons.RemoveAt(icons.Count - 1);
            }
            for (int i = 0; i < shown.Count; i++)
            {
                icons[i].buffDef = shown[i].def;
                icons[i].buffCount = shown[i].count;
                icons[i].UpdateIcon();
            }
        }
    }

    public class CrosshairController : MonoBehaviour
    {
        public RectTransform rectTransform;
        public float maxSpreadAngle;
    }

    public class CharacterSelectController : MonoBehaviour
    {
        public GameObject loadoutHeaderButton;
        public SurvivorDef currentSurvivorDef;
        public LocalUser localUser => LocalUserManager.GetFirstLocalUser();

        public void SelectSurvivor(SurvivorIndex survivorIndex)
        {
            currentSurvivorDef = SurvivorCatalog.GetSurvivorDef(survivorIndex);
            var nu = localUser?.currentNetworkUser;
            if (nu && currentSurvivorDef) nu.SetBodyPreference(BodyCatalog.FindBodyIndex(currentSurvivorDef.bodyPrefab));
        }
    }
}

namespace RoR2.UI.MainMenu
{
    public class MainMenuController : MonoBehaviour
    {
        public static MainMenuController instance { get; private set; }
        protected void Awake() => instance = this;
        protected void OnDestroy()
        {
            if (instance == this) instance = null;
        }
    }
}

namespace RoR2.HudOverlay
{
    public struct OverlayCreationParams
    {
    }
}

namespace RoR2.SurvivorMannequins
{
    public class SurvivorMannequinSlotController : MonoBehaviour
    {
        public Transform mannequinInstanceTransform;
        public NetworkUser networkUser;
        private SurvivorDef survivorDef;
        private Loadout currentLoadout = new Loadout();
        private bool needsRebuild;

        public SurvivorDef currentSurvivorDef
        {
            get => survivorDef;
            set
            {
                if (survivorDef == value) return;
                survivorDef = value;
                needsRebuild = true;
            }
        }

        protected void Update()
        {
            if (networkUser && networkUser.localUser?.userProfile != null)
                networkUser.localUser.userProfile.CopyLoadout(currentLoadout);
            if (needsRebuild) RebuildMannequinInstance();
        }

        private void RebuildMannequinInstance()
        {
            needsRebuild = false;
            if (mannequinInstanceTransform) Destroy(mannequinInstanceTransform.gameObject);
            mannequinInstanceTransform = null;
            if (!survivorDef || !survivorDef.displayPrefab) return;
            var instance = Instantiate(survivorDef.displayPrefab, transform.position, transform.rotation, transform);
            mannequinInstanceTransform = instance.transform;
            ApplyLoadoutToMannequinInstance();
        }

        private void ApplyLoadoutToMannequinInstance()
        {
            if (!mannequinInstanceTransform || !survivorDef) return;
            var bodyIndex = BodyCatalog.FindBodyIndex(survivorDef.bodyPrefab);
            var skins = mannequinInstanceTransform.GetComponentInChildren<ModelSkinController>();
            if (skins) skins.ApplySkin((int)currentLoadout.bodyLoadoutManager.GetSkinIndex(bodyIndex));
        }
    }
}
