/*
 * Puts a bold seconds label on a status icon and shows the curse's remaining seconds, rounded up,
 * only while that icon displays the curse buff. Awake builds a text child stretched over the icon,
 * using the icon's stack-count font when it has one. LateUpdate then walks each frame from the
 * icon up to its BuffDisplay, to the body it shows, to that body's SasukeCurseTimer.
 */
using R2API;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;

namespace EvriNia
{
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Performance", "CA1812", Justification = "Unity instantiates this component reflectively.")]
    public class SasukeBuffCountdown : MonoBehaviour
    {
        private BuffIcon icon;
        private TextMeshProUGUI label;

        private void Awake()
        {
            icon = GetComponent<BuffIcon>();
            var labelObject = new GameObject("Curse remaining seconds", typeof(RectTransform));
            labelObject.transform.SetParent(transform, false);
            label = labelObject.AddComponent<TextMeshProUGUI>();
            if (icon.stackCount) label.font = icon.stackCount.font;
            label.fontSize = 15; label.fontStyle = FontStyles.Bold;
            label.alignment = TextAlignmentOptions.BottomRight; label.color = Color.white;
            label.outlineWidth = 0.2f; label.outlineColor = Color.black;
            // The label does not catch pointer events, so hovering still reaches the icon
            // underneath.
            label.raycastTarget = false;
            var rect = labelObject.GetComponent<RectTransform>();
            rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one;
            // Moving the top-right corner 3 right and 1 up pushes the bottom-right-aligned digits
            // slightly past the icon's edge.
            rect.offsetMin = Vector2.zero; rect.offsetMax = new Vector2(3f, 1f);
        }

        private void LateUpdate()
        {
            var display = GetComponentInParent<BuffDisplay>();
            var body = display ? display.source : null;
            var timer = body ? body.GetComponent<SasukeCurseTimer>() : null;
            float seconds = timer ? timer.Remaining : 0f;
            bool show = icon && icon.buffDef == SasukeKit.curse && seconds > 0f;
            label.enabled = show;
            // Ceiling rounding means 2.1 seconds shows as 3 and 0.2 shows as 1; zero never shows
            // because of the check above.
            if (show) label.text = Mathf.CeilToInt(seconds).ToString();
        }
    }
}
