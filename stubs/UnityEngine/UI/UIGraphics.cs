// Stand-in for UnityEngine.UI graphics (Graphic, MaskableGraphic, Image, Text): plain holders of colour, sprite, text; nothing drawn.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        [SerializeField] Color m_Color = Color.white;
        [SerializeField] bool m_RaycastTarget = true;

        /// <summary>
        /// Unity's Graphic can read color and raycastTarget back. This stub has setters only.
        /// </summary>
        public virtual Color color
        {
            set => m_Color = value;
        }

        public virtual bool raycastTarget
        {
            set => m_RaycastTarget = value;
        }

        public RectTransform rectTransform => transform as RectTransform ?? (RectTransform)gameObject.AddComponent(typeof(RectTransform));
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        public enum Type
        {
            Simple,
            Sliced,
            Tiled,
            Filled
        }

        [SerializeField] Sprite m_Sprite;
        [NonSerialized] Sprite m_OverrideSprite;
        [SerializeField] Type m_Type;

        /// <summary>
        /// This is set-only, unlike Unity's Image.sprite. Only overrideSprite reads the sprite
        /// back.
        /// </summary>
        public Sprite sprite
        {
            set => m_Sprite = value;
        }

        public Sprite overrideSprite
        {
            get => m_OverrideSprite ? m_OverrideSprite : m_Sprite;
            set => m_OverrideSprite = value;
        }

        public Type type
        {
            get => m_Type;
            set => m_Type = value;
        }
    }

    public class Text : MaskableGraphic
    {
        [SerializeField] protected string m_Text = "";

        public virtual string text
        {
            get => m_Text;
            set => m_Text = value ?? "";
        }
    }
}
