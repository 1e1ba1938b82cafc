/*
 * Builds and refreshes an on-screen overlay for the locally controlled Danny body: a vertical heat
 * meter with a status word and a percentage, plus an ammunition line. Nothing is built until
 * Update finds a running game, a local jetpack and a HUD whose target body is this object. Build
 * then creates every element under that HUD's main panel, sized to the panel's height. After that,
 * each frame hides the overlay unless the body is alive and still the HUD's target. Otherwise it
 * reads the meter height and label text from the jetpack's heat controller and the body driver.
 */
using System.Linq;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EvriNia.Survivors.Danny {
    /// <summary>
    /// Danny's in-game heat and ammunition readout.
    /// </summary>
    public sealed class DannyHud : MonoBehaviour {
        private CharacterBody body;
        private DannyJetpack jet;
        private DannyBodyDriver driver;
        private HUD hud;
        private RectTransform root, meterMask;
        private TMP_Text status, heat, ammunition;
        /// <summary>
        /// Size multiplier taken from the panel height relative to 1080 and clamped to 0.65–2;
        /// every position, size and font size is multiplied by it, e.g. a 720-pixel panel gives
        /// about 0.667.
        /// </summary>
        private float scale;

        /// <summary>
        /// Null until Build has run.
        /// </summary>
        public RectTransform Root => root;

        private void Awake() {
            body = GetComponent<CharacterBody>();
            jet = GetComponent<DannyJetpack>();
            driver = GetComponent<DannyBodyDriver>();
        }

        /// <summary>
        /// Creates a child anchored at the parent's centre and copies the parent's layer so it
        /// renders with the HUD; SetParent with false keeps the local values instead of preserving
        /// a world position.
        /// </summary>
        private RectTransform Rect(string name, Transform parent,
            Vector2 position, Vector2 size) {
            RectTransform rect = new GameObject(name,
                typeof(RectTransform)) { layer = parent.gameObject.layer }
                .GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.anchorMin = rect.anchorMax = new Vector2(.5f, .5f);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            return rect;
        }

        private RawImage Image(string name, Transform parent, Vector2 position,
            Vector2 size, Texture texture, Color color) {
            RawImage image = Rect(name, parent, position, size)
                .gameObject.AddComponent<RawImage>();
            // A missing texture falls back to plain white, so the colour alone still draws a
            // tinted rectangle.
            image.texture = texture ? texture : Texture2D.whiteTexture;
            image.color = color;
            image.raycastTarget = false;
            return image;
        }

        /// <summary>
        /// Labels are parented to root, so this is only usable after Build has assigned it; a null
        /// font leaves TextMeshPro's default.
        /// </summary>
        private TMP_Text Label(string name, Vector2 position, Vector2 size,
            TMP_FontAsset font) {
            TextMeshProUGUI text = Rect(name, root, position, size)
                .gameObject.AddComponent<TextMeshProUGUI>();
            if (font) text.font = font;
            text.fontSize = 18f * scale;
            text.alignment = TextAlignmentOptions.Center;
            text.color = Color.white;
            text.raycastTarget = false;
            text.enableWordWrapping = false;
            return text;
        }

        private void Build(HUD target) {
            hud = target;
            root = Rect("Danny gameplay HUD", hud.mainUIPanel.transform,
                Vector2.zero, Vector2.zero);
            // The root stretches over the whole panel with zero offsets, so child positions are
            // measured from the panel centre.
            root.anchorMin = Vector2.zero;
            root.anchorMax = Vector2.one;
            root.offsetMin = root.offsetMax = Vector2.zero;

            RectTransform panel = hud.mainUIPanel.GetComponent<RectTransform>();
            scale = Mathf.Clamp(panel.rect.height / 1080f, .65f, 2f);
            // Borrows the first non-null font from any text already in the HUD, including inactive
            // objects.
            TMP_FontAsset font = hud.GetComponentsInChildren<TMP_Text>(true)
                .Select(t => t.font).FirstOrDefault(f => f);

            Image("Heat frame", root, new Vector2(165f, 0f) * scale,
                new Vector2(22f, 166f) * scale, null,
                new Color(.02f, .025f, .03f, .85f));
            // The pivot sits at the bottom, so the bottom edge stays at -80 × scale and Update's
            // height changes grow the meter upward; at full height it spans -80 to +80, inside the
            // 166-tall frame.
            meterMask = Rect("Heat fill clipping", root,
                new Vector2(165f, -80f) * scale, new Vector2(16f, 160f) * scale);
            meterMask.pivot = new Vector2(.5f, 0f);
            meterMask.gameObject.AddComponent<RectMask2D>();
            // The fill is always full height and anchored to the mask's bottom; the RectMask2D
            // clips it, so only the lower part the mask covers is visible.
            RectTransform fill = Image("Original heat meter", meterMask,
                Vector2.zero, new Vector2(16f, 160f) * scale,
                jet.MeterFill, Color.white).rectTransform;
            fill.anchorMin = fill.anchorMax = new Vector2(.5f, 0f);
            fill.pivot = new Vector2(.5f, 0f);
            fill.anchoredPosition = Vector2.zero;
            if (jet.MeterScanlines)
                Image("Heat scanlines", root, new Vector2(165f, 0f) * scale,
                    new Vector2(16f, 160f) * scale, jet.MeterScanlines,
                    new Color(1f, 1f, 1f, .22f));

            status = Label("Heat status", new Vector2(165f, 104f) * scale,
                new Vector2(150f, 24f) * scale, font);
            heat = Label("Heat percent", new Vector2(165f, -96f) * scale,
                new Vector2(90f, 24f) * scale, font);
            ammunition = Label("Ammunition", new Vector2(0f, -61f) * scale,
                new Vector2(260f, 25f) * scale, font);
        }

        private void Update() {
            if (!body || !jet) return;
            // Building is retried every frame until a game is running, the jetpack is local and a
            // HUD targets this body.
            if (!root) {
                if (!jet.IsLocal || !Run.instance) return;
                HUD own = HUD.readOnlyInstanceList.FirstOrDefault(h =>
                    h && h.targetBodyObject == gameObject && h.mainUIPanel);
                if (!own) return;
                Build(own);
            }
            // Hidden when the body dies or the HUD switches to another target, e.g. while
            // spectating.
            bool shown = body.healthComponent && body.healthComponent.alive
                && hud && hud.targetBodyObject == gameObject;
            root.gameObject.SetActive(shown);
            if (!shown) return;
            // Meter height follows heat over 100, clamped to 0–1: heat 45 gives 72 × scale units,
            // and anything above 100 stays full.
            meterMask.sizeDelta = new Vector2(16f,
                160f * Mathf.Clamp01(jet.Heat.Heat / 100f)) * scale;
            // The first matching state wins: diving, cooling, overheating (any non-negative
            // remaining time), flying, then ready.
            status.text = jet.Heat.Diving ? "DIVING"
                : jet.Heat.Cooling ? "COOLING"
                : jet.Heat.OverheatRemaining >= 0f ? "OVERHEATING"
                : jet.Heat.Flying ? "CHIMERA" : "READY";
            // Rounded up, so heat 0.2 shows 1%.
            heat.text = Mathf.CeilToInt(jet.Heat.Heat) + "%";
            // While charging, a fraction of 0.456 gives "CHARGE 45%  " before the "ammo /
            // magazine" count.
            ammunition.text = (driver.Charging
                ? "CHARGE " + Mathf.FloorToInt(driver.ChargeFraction * 100f) + "%  "
                : "") + driver.Ammunition + " / " + DannyBodyDriver.MagazineSize;
        }

        private void OnDestroy() {
            // The root lives under the HUD panel rather than under this object, so it has to be
            // destroyed explicitly.
            if (root) Object.Destroy(root.gameObject);
        }
    }
}
