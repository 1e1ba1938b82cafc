/*
 * Draws an extra skill icon with a cooldown countdown above the primary and special skill icons of
 * any HUD that follows a body carrying an InvokerRegentController. Attach scans the HUD instances
 * at most once every half second and adds this component where it is missing. Cleanup removes
 * every instance and resets the scan timer. In each LateUpdate, the component checks the body, the
 * HUD's visibility and the two skill icons. It then builds the view once, positions it from the
 * icons' rectangles and redraws it; if any check fails, it hides the view.
 */
using EvriNia.SkillStates.Henry;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;

namespace EvriNia.Survivors.Henry.Components
{
    public sealed class InvokerRegentHud : MonoBehaviour
    {
        /// <summary>
        /// This timer is static, so all HUDs share one scan schedule. It uses unscaled time, so
        /// pausing or a changed time scale does not stall it.
        /// </summary>
        static float nextScan;
        /// <summary>
        /// A reusable buffer for GetWorldCorners, which avoids allocating an array every frame.
        /// </summary>
        readonly Vector3[] corners = new Vector3[4];
        HUD hud;
        InvokerRegentHudView view;

        public static void Attach()
        {
            if (Time.unscaledTime < nextScan) return;
            nextScan = Time.unscaledTime + 0.5f;
            foreach (var candidate in HUD.readOnlyInstanceList)
                if (candidate && candidate.targetBodyObject && candidate.targetBodyObject.GetComponent<InvokerRegentController>() && !candidate.GetComponent<InvokerRegentHud>()) candidate.gameObject.AddComponent<InvokerRegentHud>();
        }

        static Sprite Icon() => HenryAssets.regentIcon;

        /// <summary>
        /// Converts the rect's four world corners into the parent's local space and takes their
        /// minimum and maximum, giving an axis-aligned box. For example, corners at (10,20),
        /// (10,60), (50,60) and (50,20) give x from 10 to 50 and y from 20 to 60.
        /// </summary>
        Rect Bounds(RectTransform rect, Transform parent)
        {
            rect.GetWorldCorners(corners);
            var min = (Vector2)parent.InverseTransformPoint(corners[0]);
            var max = min;
            for (var i = 1; i < 4; ++i)
            {
                var point = (Vector2)parent.InverseTransformPoint(corners[i]);
                min = Vector2.Min(min, point);
                max = Vector2.Max(max, point);
            }
            return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
        }

        void Awake() => hud = GetComponent<HUD>();
        void LateUpdate()
        {
            var controller = hud && hud.targetBodyObject ? hud.targetBodyObject.GetComponent<InvokerRegentController>() : null;
            // The body must be alive, and both the main container and the main UI panel must be
            // active in the hierarchy.
            var active = controller && controller.Body && controller.Body.healthComponent && controller.Body.healthComponent.alive && hud.mainContainer && hud.mainContainer.activeInHierarchy && hud.mainUIPanel && hud.mainUIPanel.activeInHierarchy;
            // HUDs whose local viewer is on a different body are excluded, so only that player's
            // own HUD shows the icon.
            active = active && hud.localUserViewer != null && hud.localUserViewer.cachedBody == controller.Body;
            SkillIcon primary = null, special = null;
            if (active)
            {
                // If several icons share a slot, the last one found wins.
                foreach (var icon in hud.skillIcons)
                    if (icon)
                    {
                        if (icon.targetSkillSlot == SkillSlot.Primary) primary = icon;
                        if (icon.targetSkillSlot == SkillSlot.Special) special = icon;
                    }
                // The special icon must also be active in the hierarchy, because the frame is
                // positioned relative to it.
                active = primary && primary.iconImage && special && special.iconImage && special.gameObject.activeInHierarchy;
            }
            if (!active)
            {
                // The view is hidden rather than destroyed, so it can be reused when the
                // conditions hold again.
                if (view != null) view.Root.gameObject.SetActive(false);
                return;
            }
            // The view is built once, under the main UI panel, using the built-in Arial font.
            if (view == null) view = InvokerRegentHudView.Create(hud.mainUIPanel.transform, Icon(), Resources.GetBuiltinResource<Font>("Arial.ttf"));
            view.Root.gameObject.SetActive(true);
            // Both icons are measured in the coordinate space of the root's parent, which is the
            // same space Draw positions the root in.
            var frame = InvokerRegentHudView.Place(Bounds(primary.iconImage.rectTransform, view.Root.parent), Bounds(special.iconImage.rectTransform, view.Root.parent));
            // 30 is the full cooldown length used for the shade ratio, while the remaining time
            // comes from the controller.
            view.Draw(frame, controller.Remaining, 30f, HenryConfig.RegentKeyLabel);
        }

        void OnDisable() { if (view != null) view.Root.gameObject.SetActive(false); }
        /// <summary>
        /// The view's objects sit under the HUD panel, not under this component, so they must be
        /// destroyed explicitly.
        /// </summary>
        void OnDestroy() { if (view != null && view.Root) Destroy(view.Root.gameObject); }
        /// <summary>
        /// Resetting nextScan lets the next Attach call scan immediately.
        /// </summary>
        public static void Cleanup()
        {
            foreach (var hud in HUD.readOnlyInstanceList)
                if (hud)
                {
                    var component = hud.GetComponent<InvokerRegentHud>();
                    if (component) Destroy(component);
                }
            nextScan = 0f;
        }
    }

    /// <summary>
    /// A plain container for the created UI objects, not a component; InvokerRegentHud owns it.
    /// </summary>
    public sealed class InvokerRegentHudView
    {
        public RectTransform Root { get; private set; }
        public Image Icon { get; private set; }
        public Image Shade { get; private set; }
        public Image Progress { get; private set; }
        public Text Countdown { get; private set; }
        public Text Binding { get; private set; }

        /// <summary>
        /// The frame is 1.2 times the special icon's height wide and 1.34 times that tall. It is
        /// centred between the primary icon's left edge and the special icon's right edge, and
        /// raised above the higher top by 12% of its width. For example, with primary at x 0–50,
        /// special at x 150–200 with height 50, and both tops at 50: size 60, x = 100 − 30 = 70, y
        /// = 50 + 7.2 = 57.2, giving a 60 by 80.4 frame.
        /// </summary>
        public static Rect Place(Rect primary, Rect special)
        {
            var size = special.height * 1.2f;
            return new Rect((primary.xMin + special.xMax) * 0.5f - size * 0.5f, Mathf.Max(primary.yMax, special.yMax) + size * 0.12f, size, size * 1.34f);
        }

        /// <summary>
        /// The bottom-centre pivot lets Draw place the root by its bottom centre. The CanvasGroup
        /// stops the overlay from taking clicks, and ignoreLayout keeps any layout group from
        /// moving it.
        /// </summary>
        public static InvokerRegentHudView Create(Transform parent, Sprite sprite, Font font)
        {
            var view = new InvokerRegentHudView();
            view.Root = new GameObject("Invoker Ossuary Regent HUD", typeof(RectTransform), typeof(CanvasGroup), typeof(LayoutElement)).GetComponent<RectTransform>();
            view.Root.SetParent(parent, false);
            view.Root.anchorMin = view.Root.anchorMax = Vector2.one * 0.5f;
            view.Root.pivot = new Vector2(0.5f, 0f);
            view.Root.GetComponent<CanvasGroup>().blocksRaycasts = false;
            view.Root.GetComponent<CanvasGroup>().interactable = false;
            view.Root.GetComponent<LayoutElement>().ignoreLayout = true;

            // Children are created in drawing order, so each later sibling draws over the earlier
            // ones: the shade covers the icon, and the text sits above both.
            view.Icon = view.Image("Ossuary Regent", Color.white);
            view.Icon.sprite = sprite;
            view.Shade = view.Image("Cooldown shade", new Color(0.01f, 0.02f, 0.03f, 0.79f));
            view.Progress = view.Image("Recharge", new Color(0.66f, 0.81f, 0.89f));
            view.Countdown = view.Label("Cooldown", font, FontStyle.Bold);
            var shadow = view.Countdown.gameObject.AddComponent<UnityEngine.UI.Shadow>();
            shadow.effectColor = Color.black;
            shadow.effectDistance = new Vector2(1f, -1f);
            view.Binding = view.Label("Binding", font, FontStyle.Bold);
            return view;
        }

        Image Image(string name, Color color)
        {
            var image = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image)).GetComponent<Image>();
            image.transform.SetParent(Root, false);
            image.color = color;
            image.raycastTarget = false;
            return image;
        }

        /// <summary>
        /// With overflow on both axes, text larger than its box is neither wrapped nor clipped.
        /// </summary>
        Text Label(string name, Font font, FontStyle style)
        {
            var text = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Text)).GetComponent<Text>();
            text.transform.SetParent(Root, false);
            text.font = font;
            text.fontStyle = style;
            text.alignment = TextAnchor.MiddleCenter;
            text.color = Color.white;
            text.raycastTarget = false;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            return text;
        }

        /// <summary>
        /// Setting the anchors and pivot at the bottom-left makes x and y offsets from the root's
        /// bottom-left corner, and makes sizeDelta equal the actual size.
        /// </summary>
        static void Rect(RectTransform target, float x, float y, float width, float height)
        {
            target.anchorMin = target.anchorMax = target.pivot = Vector2.zero;
            target.anchoredPosition = new Vector2(x, y);
            target.sizeDelta = new Vector2(width, height);
        }

        /// <summary>
        /// The root's height is 1.34 × size, which equals the binding strip (gap) plus the square
        /// icon above it. For example, with width 60 and 12 of 30 seconds left: gap is 20.4 and
        /// ratio is 0.4. The shade is 55.8 wide and 22.32 tall, growing up from the icon's inner
        /// bottom. The bar is 33.48 wide and widens as the cooldown ends. The countdown shows 12.
        /// </summary>
        public void Draw(Rect frame, float remaining, float duration, string binding)
        {
            var size = frame.width;
            var gap = size * 0.34f;
            // A negative remaining time is clamped to 0, so it counts as ready.
            remaining = Mathf.Max(0f, remaining);
            Root.localPosition = new Vector3(frame.center.x, frame.yMin, 0f);
            Root.sizeDelta = frame.size;
            Rect(Icon.rectTransform, 0f, gap, size, size);
            // The 0.01 floor avoids dividing by zero, and Clamp01 keeps the ratio between 0 and 1.
            var ratio = Mathf.Clamp01(remaining / Mathf.Max(0.01f, duration));
            Rect(Shade.rectTransform, size * 0.035f, gap + size * 0.035f, size * 0.93f, size * 0.93f * ratio);
            Rect(Progress.rectTransform, size * 0.035f, gap + size * 0.035f, size * 0.93f * (1f - ratio), size * 0.045f);
            Rect(Countdown.rectTransform, 0f, gap, size, size);
            // The binding label is 1.5 icons wide, and starting it a quarter icon to the left
            // keeps it centred under the icon.
            Rect(Binding.rectTransform, -size * 0.25f, 0f, size * 1.5f, gap);
            var ready = remaining <= 0f;
            Icon.color = ready ? Color.white : new Color(0.65f, 0.65f, 0.65f);
            Shade.enabled = !ready;
            // Rounding up means 0.2 seconds still shows 1, and the number disappears only when the
            // time reaches zero.
            Countdown.text = ready ? "" : Mathf.CeilToInt(remaining).ToString();
            Countdown.fontSize = Mathf.Max(12, Mathf.RoundToInt(size * 0.63f));
            Binding.fontSize = Mathf.Max(10, Mathf.RoundToInt(size * 0.28f));
            Binding.text = binding;
        }

    }
}
