// Stand-in for UnityEngine.UI controls (Selectable, Button, InputField): values and events, no input.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// Unity's Selectable also handles pointer, navigation and colour transitions. This stub only
    /// keeps the target graphic, the list of enabled instances and the CanvasGroup result.
    /// </summary>
    [DisallowMultipleComponent]
    public class Selectable : UIBehaviour
    {
        static readonly List<Selectable> s_Selectables = new List<Selectable>();
        [SerializeField] Graphic m_TargetGraphic;
        bool m_GroupsAllowInteraction = true;
        bool isPointerInside;
        bool isPointerDown;
        bool hasSelection;

        protected override void Awake()
        {
            if (m_TargetGraphic == null) m_TargetGraphic = GetComponent<Graphic>();
        }

        protected override void OnEnable()
        {
            s_Selectables.Add(this);
        }

        protected override void OnDisable()
        {
            s_Selectables.Remove(this);
            isPointerDown = isPointerInside = hasSelection = false;
        }

        protected override void OnCanvasGroupChanged()
        {
            bool allow = true;
            for (Transform t = transform; t != null; t = t.parent)
            {
                var g = t.GetComponent<CanvasGroup>();
                if (g && g.enabled && !g.interactable) allow = false;
                if (g && g.ignoreParentGroups) break;
            }
            m_GroupsAllowInteraction = allow;
        }
    }

    public class Button : Selectable
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent
        {
        }

        [SerializeField] ButtonClickedEvent m_OnClick = new ButtonClickedEvent();

        /// <summary>
        /// Unity's Button.onClick also has a setter. Here it can only be read.
        /// </summary>
        public ButtonClickedEvent onClick
        {
            get => m_OnClick;
        }
    }

    public class InputField : Selectable
    {
        [Serializable]
        public class SubmitEvent : UnityEvent<string>
        {
        }

        [Serializable]
        public class OnChangeEvent : UnityEvent<string>
        {
        }

        [SerializeField] protected string m_Text = "";
        [SerializeField] OnChangeEvent m_OnValueChanged = new OnChangeEvent();

        public Text textComponent { get; set; }

        public int characterLimit { get; set; }

        public string text
        {
            get => m_Text;
            set => SetText(value, true);
        }

        void SetText(string value, bool sendCallback)
        {
            value ??= "";
            // Unity's InputField also strips null characters and refreshes its label through its
            // own update. This stub only truncates the value and copies it as is into
            // textComponent.
            if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
            if (m_Text == value) return;
            m_Text = value;
            if (textComponent) textComponent.text = value;
            if (sendCallback) m_OnValueChanged.Invoke(value);
        }
    }
}
