// Stand-in for UnityEngine.Component, Behaviour and MonoBehaviour: owner object, enabled, coroutines, Invoke.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject gameObjectRef;

        public GameObject gameObject => gameObjectRef;

        public Transform transform => gameObjectRef?.transform;

        public string tag
        {
            get => gameObjectRef.tag;
            set => gameObjectRef.tag = value;
        }

        public override string name
        {
            get => gameObjectRef != null ? gameObjectRef.name : base.name;
            set
            {
                if (gameObjectRef != null) gameObjectRef.name = value;
                else base.name = value;
            }
        }

        public T GetComponent<T>() => gameObjectRef.GetComponent<T>();

        public Component GetComponent(Type type) => gameObjectRef.GetComponent(type);


        public T[] GetComponents<T>() => gameObjectRef.GetComponents<T>();

        public T GetComponentInChildren<T>() => gameObjectRef.GetComponentInChildren<T>();

        public T GetComponentInChildren<T>(bool includeInactive) => gameObjectRef.GetComponentInChildren<T>(includeInactive);

        public Component GetComponentInChildren(Type type) => gameObjectRef.GetComponentInChildren(type);

        public T[] GetComponentsInChildren<T>() => gameObjectRef.GetComponentsInChildren<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObjectRef.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>() => gameObjectRef.GetComponentInParent<T>();

        public T GetComponentInParent<T>(bool includeInactive) => gameObjectRef.GetComponentInParent<T>(includeInactive);

        internal override void DestroyNow()
        {
            if (destroyed) return;
            // Destroying a Transform here destroys its whole GameObject, unlike Unity, which
            // refuses to destroy a Transform and logs an error instead.
            if (this is Transform)
            {
                if (gameObjectRef != null) gameObjectRef.DestroyNow();
                return;
            }
            EngineLoop.Deactivate(this);
            EngineLoop.SendDestroy(this);
            gameObjectRef?.RemoveComponent(this);
            base.DestroyNow();
        }
    }

    public class Behaviour : Component
    {
        internal bool enabledFlag = true;

        public bool enabled
        {
            get => enabledFlag;
            set
            {
                if (enabledFlag == value) return;
                enabledFlag = value;
                if (gameObjectRef == null || destroyed || !gameObjectRef.Live) return;
                if (value) EngineLoop.Activate(this);
                else EngineLoop.Deactivate(this, false);
            }
        }

        public bool isActiveAndEnabled => enabledFlag && !destroyed && gameObjectRef != null && gameObjectRef.Live;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;
        internal bool started;
        internal bool onEnableCalled;
        internal bool inLoop;

        public bool useGUILayout { get; set; } = true;

        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.StartCoroutine(this, routine);

        public void Invoke(string methodName, float time) => EngineLoop.AddInvoke(this, methodName, time, -1f);
    }
}
