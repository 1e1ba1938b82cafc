// Stand-in for UnityEngine.EventSystems: UIBehaviour, the current EventSystem with its selection; no input routing.
using System;
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake()
        {
        }

        protected virtual void OnEnable()
        {
        }

        protected virtual void Start()
        {
        }

        protected virtual void OnDisable()
        {
        }

        protected virtual void OnDestroy()
        {
        }

        protected virtual void OnRectTransformDimensionsChange()
        {
        }

        protected virtual void OnTransformParentChanged()
        {
        }

        protected virtual void OnCanvasGroupChanged()
        {
        }
    }

    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> s_EventSystems = new List<EventSystem>();
        static EventSystem s_Current;
        GameObject m_CurrentSelected;

        public static EventSystem current
        {
            get
            {
                if (s_Current) return s_Current;
                s_EventSystems.RemoveAll(e => !e);
                return s_EventSystems.Count > 0 ? s_EventSystems[0] : null;
            }
            set => s_Current = value;
        }

        public bool sendNavigationEvents { get; set; } = true;

        public int pixelDragThreshold { get; set; } = 10;

        /// <summary>
        /// Always null here because nothing assigns m_CurrentSelected, whereas Unity returns the
        /// object last selected.
        /// </summary>
        public GameObject currentSelectedGameObject => m_CurrentSelected;

        protected override void OnEnable()
        {
            base.OnEnable();
            s_EventSystems.Add(this);
        }

        protected override void OnDisable()
        {
            s_EventSystems.Remove(this);
            if (s_Current == this) s_Current = null;
            base.OnDisable();
        }

        protected virtual void Update()
        {
            // Only claims current. Unlike Unity's EventSystem, no input module runs, so no input
            // events are sent.
            if (!s_Current) s_Current = this;
        }
    }
}
