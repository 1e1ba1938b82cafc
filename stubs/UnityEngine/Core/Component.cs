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

        public bool CompareTag(string t) => gameObjectRef.tag == t;

        public T GetComponent<T>() => gameObjectRef.GetComponent<T>();

        public Component GetComponent(Type type) => gameObjectRef.GetComponent(type);

        public Component GetComponent(string type) => gameObjectRef.GetComponent(type);

        public bool TryGetComponent<T>(out T component) => gameObjectRef.TryGetComponent(out component);

        public bool TryGetComponent(Type type, out Component component) => gameObjectRef.TryGetComponent(type, out component);

        public T[] GetComponents<T>() => gameObjectRef.GetComponents<T>();

        public void GetComponents<T>(List<T> results) => gameObjectRef.GetComponents(results);

        public Component[] GetComponents(Type type) => gameObjectRef.GetComponents(type);

        public T GetComponentInChildren<T>() => gameObjectRef.GetComponentInChildren<T>();

        public T GetComponentInChildren<T>(bool includeInactive) => gameObjectRef.GetComponentInChildren<T>(includeInactive);

        public Component GetComponentInChildren(Type type) => gameObjectRef.GetComponentInChildren(type);

        public Component GetComponentInChildren(Type type, bool includeInactive) => gameObjectRef.GetComponentInChildren(type, includeInactive);

        public T[] GetComponentsInChildren<T>() => gameObjectRef.GetComponentsInChildren<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObjectRef.GetComponentsInChildren<T>(includeInactive);

        public void GetComponentsInChildren<T>(List<T> results) => gameObjectRef.GetComponentsInChildren(results);

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => gameObjectRef.GetComponentsInChildren(includeInactive, results);

        public Component[] GetComponentsInChildren(Type type) => gameObjectRef.GetComponentsInChildren(type);

        public Component[] GetComponentsInChildren(Type type, bool includeInactive) => gameObjectRef.GetComponentsInChildren(type, includeInactive);

        public T GetComponentInParent<T>() => gameObjectRef.GetComponentInParent<T>();

        public T GetComponentInParent<T>(bool includeInactive) => gameObjectRef.GetComponentInParent<T>(includeInactive);

        public Component GetComponentInParent(Type type) => gameObjectRef.GetComponentInParent(type);

        public T[] GetComponentsInParent<T>() => gameObjectRef.GetComponentsInParent<T>();

        public T[] GetComponentsInParent<T>(bool includeInactive) => gameObjectRef.GetComponentsInParent<T>(includeInactive);

        public Component[] GetComponentsInParent(Type type, bool includeInactive = false) => gameObjectRef.GetComponentsInParent(type, includeInactive);

        public void SendMessage(string methodName) => gameObjectRef.SendMessage(methodName);

        public void SendMessage(string methodName, object value) => gameObjectRef.SendMessage(methodName, value);

        public void SendMessage(string methodName, SendMessageOptions options) => gameObjectRef.SendMessage(methodName, options);

        public void SendMessage(string methodName, object value, SendMessageOptions options) => gameObjectRef.SendMessage(methodName, value, options);

        public void SendMessageUpwards(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) => gameObjectRef.SendMessageUpwards(methodName, value, options);

        public void BroadcastMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) => gameObjectRef.BroadcastMessage(methodName, value, options);

        internal override void DestroyNow()
        {
            if (destroyed) return;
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

        public static void print(object message) => Debug.Log(message);

        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.StartCoroutine(this, routine);

        public Coroutine StartCoroutine(string methodName) => StartCoroutine(methodName, null);

        public Coroutine StartCoroutine(string methodName, object value)
        {
            var m = EngineLoop.FindMethod(GetType(), methodName, value == null ? 0 : 1);
            if (m == null) return null;
            var e = m.Invoke(this, value == null ? null : new[] { value }) as IEnumerator;
            return e == null ? null : EngineLoop.StartCoroutine(this, e, methodName);
        }

        public void StopCoroutine(Coroutine routine) => EngineLoop.StopCoroutine(this, routine);

        public void StopCoroutine(IEnumerator routine) => EngineLoop.StopCoroutine(this, routine);

        public void StopCoroutine(string methodName) => EngineLoop.StopCoroutine(this, methodName);

        public void StopAllCoroutines() => EngineLoop.StopAllCoroutines(this);

        public void Invoke(string methodName, float time) => EngineLoop.AddInvoke(this, methodName, time, -1f);

        public void InvokeRepeating(string methodName, float time, float repeatRate) => EngineLoop.AddInvoke(this, methodName, time, repeatRate);

        public void CancelInvoke() => EngineLoop.CancelInvoke(this, null);

        public void CancelInvoke(string methodName) => EngineLoop.CancelInvoke(this, methodName);

        public bool IsInvoking() => EngineLoop.IsInvoking(this, null);

        public bool IsInvoking(string methodName) => EngineLoop.IsInvoking(this, methodName);
    }
}
