// Stand-in for UnityEngine.ScriptableObject: data objects created by CreateInstance, with Awake/OnEnable messages.
using System;
using System.Reflection;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.SendMessageSelf("Awake");
            so.SendMessageSelf("OnEnable");
            return so;
        }

        internal void SendMessageSelf(string message)
        {
            for (Type c = GetType(); c != null && c != typeof(ScriptableObject); c = c.BaseType)
            {
                var m = c.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try
                {
                    m.Invoke(this, null);
                }
                catch (Exception e)
                {
                    EngineLoop.LogException(e);
                }
                return;
            }
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            SendMessageSelf("OnDisable");
            SendMessageSelf("OnDestroy");
            base.DestroyNow();
        }
    }
}
