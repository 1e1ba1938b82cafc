// Stand-in for Unity's player loop: one fixed step = one frame (FixedUpdate, physics, Update, coroutines, LateUpdate, Destroy).
// Step(): time += fixedDeltaTime * timeScale; pending Starts; FixedUpdate messages, onFixedUpdate, Physics.Simulate and
// WaitForFixedUpdate coroutines for each fixed step due (one per frame at timeScale 1, none when paused); pending Starts;
// onUpdate, Update messages, Invokes, coroutines; LateUpdate, onLateUpdate, OnGUI (sendOnGUI); WaitForEndOfFrame
// coroutines; input edges; deferred Destroy. Run(seconds), RunFrames(n), RunUntil(cond, maxSeconds), Reset() (destroys
// every scene object, keeps prefab assets, zeroes Time/Input), MakePrefab(go) (outside the scene), LogException(e).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineLoop
    {
        public static event Action onFixedUpdate;
        public static event Action onUpdate;
        public static event Action onLateUpdate;
        public static event Action onReset;

        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<InvokeEntry> invokes = new List<InvokeEntry>();
        static readonly List<(Object obj, float time)> pendingDestroy = new List<(Object, float)>();
        static readonly Dictionary<(Type, string, int), MethodInfo> methodCache = new Dictionary<(Type, string, int), MethodInfo>();

        public static int stepCount { get; private set; }
        public static bool sendOnGUI = true;
        public static bool inFixedUpdate { get; private set; }

        class InvokeEntry
        {
            public MonoBehaviour owner;
            public string method;
            public float time;
            public float repeat;
        }

        /// <summary>
        /// Messages run through MethodInfo.Invoke, which wraps a thrown exception in
        /// TargetInvocationException, so it is unwrapped to log the script's own exception, as
        /// Unity shows it.
        /// </summary>
        public static void LogException(Exception e)
        {
            while (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
            Debug.LogException(e);
        }

        // ---- messages ----

        internal static MethodInfo FindMethod(Type t, string name, int argCount)
        {
            var key = (t, name, argCount);
            if (methodCache.TryGetValue(key, out var m)) return m;
            for (Type c = t; c != null && c != typeof(MonoBehaviour) && c != typeof(object); c = c.BaseType)
            {
                m = c.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == name && x.GetParameters().Length == argCount && !x.IsGenericMethodDefinition);
                if (m != null) break;
            }
            methodCache[key] = m;
            return m;
        }

        static readonly Dictionary<Type, int> orderCache = new Dictionary<Type, int>();

        static int OrderOf(Type t)
        {
            if (orderCache.TryGetValue(t, out int o)) return o;
            var a = (DefaultExecutionOrder)Attribute.GetCustomAttribute(t, typeof(DefaultExecutionOrder), true);
            o = a?.order ?? 0;
            orderCache[t] = o;
            return o;
        }

        internal static bool CallMessage(MonoBehaviour mb, string name, object arg = null)
        {
            var m = FindMethod(mb.GetType(), name, arg == null ? 0 : 1);
            if (m == null && arg != null) m = FindMethod(mb.GetType(), name, 0);
            if (m == null) return false;
            try
            {
                object r = m.Invoke(mb, m.GetParameters().Length == 0 ? null : new[] { arg });
                if (r is IEnumerator e && !Object.IsNull(mb)) StartCoroutine(mb, e);
            }
            catch (Exception e)
            {
                LogException(e);
            }
            return true;
        }

        internal static void Activate(Component c)
        {
            if (!(c is MonoBehaviour mb) || mb.destroyed) return;
            if (!mb.awoken)
            {
                mb.awoken = true;
                if (!mb.inLoop)
                {
                    mb.inLoop = true;
                    int order = OrderOf(mb.GetType());
                    // Scanning back from the end places the new behaviour after every one with the
                    // same or lower order: with orders 0, 0, 100, a new order-0 behaviour goes in
                    // at index 2. Equal orders therefore run in activation order, where Unity
                    // fixes no order among them.
                    int at = behaviours.Count;
                    while (at > 0 && OrderOf(behaviours[at - 1].GetType()) > order) at--;
                    behaviours.Insert(at, mb);
                }
                CallMessage(mb, "Awake");
            }
            if (mb.enabledFlag && !mb.onEnableCalled && !mb.destroyed && mb.gameObjectRef.Live)
            {
                mb.onEnableCalled = true;
                CallMessage(mb, "OnEnable");
            }
        }

        internal static void Deactivate(Component c, bool stopCoroutines = true)
        {
            if (!(c is MonoBehaviour mb)) return;
            if (stopCoroutines) StopAllCoroutines(mb);
            if (mb.onEnableCalled)
            {
                mb.onEnableCalled = false;
                CallMessage(mb, "OnDisable");
            }
        }

        internal static void SendDestroy(Component c)
        {
            if (!(c is MonoBehaviour mb)) return;
            StopAllCoroutines(mb);
            CancelInvoke(mb, null);
            if (mb.awoken) CallMessage(mb, "OnDestroy");
            mb.awoken = false;
        }

        static bool Runs(MonoBehaviour mb) => !mb.destroyed && mb.enabledFlag && mb.gameObjectRef != null && mb.gameObjectRef.Live && mb.onEnableCalled;

        static void RunStarts()
        {
            foreach (var mb in behaviours.ToArray())
            {
                if (!mb.started && Runs(mb))
                {
                    mb.started = true;
                    CallMessage(mb, "Start");
                }
            }
        }

        static void Broadcast(string message)
        {
            foreach (var mb in behaviours.ToArray())
            {
                if (mb.started && Runs(mb)) CallMessage(mb, message);
            }
        }

        // ---- the loop ----

        public static void Step()
        {
            float dt = Time.fixedDeltaTime;
            float scaled = dt * Time.timeScale;
            Time.frameCountValue++;
            stepCount++;
            Time.unscaledDeltaTimeValue = dt;
            Time.unscaledTimeValue += dt;
            Time.deltaTimeValue = scaled;
            Time.timeValue += scaled;
            behaviours.RemoveAll(b => b.destroyed);
            RunStarts();
            // Fixed steps catch up with the scaled time: one per frame at timeScale 1, fewer when slowed, none when paused.
            int guard = 0;
            // At most 8 fixed steps run per frame: with fixedDeltaTime 0.02 and timeScale 10, each
            // frame adds 0.2 s of scaled time, so 10 steps are due but only 8 run.
            while (Time.fixedTimeValue + dt <= Time.timeValue + 1e-5f && guard++ < 8)
            {
                Time.fixedTimeValue += dt;
                inFixedUpdate = true;
                Broadcast("FixedUpdate");
                SafeInvoke(onFixedUpdate);
                Physics.Simulate(dt);
                inFixedUpdate = false;
                RunCoroutines(Coroutine.Phase.FixedUpdate);
            }
            // When the cap is hit, the remaining backlog is dropped by moving fixed time up to
            // frame time; in that example it jumps the last 0.04 s without the two missing
            // FixedUpdate calls.
            if (guard >= 8) Time.fixedTimeValue = Time.timeValue;
            RunStarts();
            SafeInvoke(onUpdate);
            Broadcast("Update");
            RunInvokes();
            RunCoroutines(Coroutine.Phase.Update);
            Broadcast("LateUpdate");
            SafeInvoke(onLateUpdate);
            // OnGUI goes out once per frame, after LateUpdate, and can be switched off, whereas
            // Unity may call it several times a frame, once per GUI event.
            if (sendOnGUI) Broadcast("OnGUI");
            RunCoroutines(Coroutine.Phase.EndOfFrame);
            Input.EndFrame();
            FlushDestroy();
            Object.Compact();
        }

        public static void Run(float seconds)
        {
            // Run(0.1) at 0.02 s per step gives 5 steps; a duration under half a step rounds to 0
            // but still runs one step.
            int steps = Mathf.Max(1, Mathf.RoundToInt(seconds / Time.fixedDeltaTime));
            for (int i = 0; i < steps; i++) Step();
        }

        public static void RunUntil(Func<bool> condition, float maxSeconds)
        {
            // The limit is measured on unscaled time, so it still ends when timeScale is 0; the
            // condition is checked before each step, so one already true runs no step.
            float end = Time.unscaledTimeValue + maxSeconds;
            while (!condition() && Time.unscaledTimeValue < end) Step();
        }

        public static void Reset() => Reset(false);

        /// <summary>
        /// Only unparented, non-prefab objects are destroyed directly, and their children go with
        /// them; destroys still queued are dropped without running.
        /// </summary>
        public static void Reset(bool keepDontDestroyOnLoad)
        {
            foreach (var go in Object.allObjects.OfType<GameObject>().Where(g => !g.destroyed && g.transform.parent == null && !g.isPrefabAsset && !(keepDontDestroyOnLoad && g.dontDestroyOnLoad)).ToArray())
            {
                try
                {
                    go.DestroyNow();
                }
                catch (Exception e)
                {
                    LogException(e);
                }
            }
            behaviours.RemoveAll(b => b.destroyed);
            coroutines.RemoveAll(c => Object.IsNull(c.owner));
            invokes.RemoveAll(i => Object.IsNull(i.owner));
            pendingDestroy.Clear();
            SceneManagement.SceneManager.roots.RemoveAll(g => Object.IsNull(g));
            Object.Compact();
            Input.ResetAll();
            Time.ResetAll();
            Physics.ResetAll();
            Application.quitRequestedFlag = false;
            SafeInvoke(onReset);
        }

        static void SafeInvoke(Action a)
        {
            if (a == null) return;
            foreach (Action d in a.GetInvocationList())
            {
                try
                {
                    d();
                }
                catch (Exception e)
                {
                    LogException(e);
                }
            }
        }

        // Stand-in extra: make a root GameObject a prefab asset (kept out of the scene, survives Reset and LoadScene).
        public static void MakePrefab(GameObject go) => go.MakePrefabAsset();

        public static bool IsPrefab(GameObject go) => go != null && go.transform.root.gameObject.isPrefabAsset;

        internal static void ScheduleDestroy(Object obj, float delay)
        {
            pendingDestroy.Add((obj, Time.timeValue + Mathf.Max(0f, delay)));
        }

        public static void FlushDestroy()
        {
            if (pendingDestroy.Count == 0) return;
            var due = pendingDestroy.Where(p => p.time <= Time.timeValue + 1e-5f).ToList();
            pendingDestroy.RemoveAll(p => p.time <= Time.timeValue + 1e-5f);
            foreach (var (obj, _) in due)
            {
                if (Object.IsNull(obj)) continue;
                try
                {
                    obj.DestroyNow();
                }
                catch (Exception e)
                {
                    LogException(e);
                }
            }
        }

        // ---- invoke ----

        internal static void AddInvoke(MonoBehaviour mb, string method, float delay, float repeat)
        {
            invokes.Add(new InvokeEntry { owner = mb, method = method, time = Time.timeValue + delay, repeat = repeat });
        }

        internal static void CancelInvoke(MonoBehaviour mb, string method) => invokes.RemoveAll(i => i.owner == (object)mb && (method == null || i.method == method));

        static void RunInvokes()
        {
            foreach (var inv in invokes.ToArray())
            {
                if (inv.time > Time.timeValue + 1e-5f) continue;
                if (Object.IsNull(inv.owner))
                {
                    invokes.Remove(inv);
                    continue;
                }
                if (inv.repeat > 0f) inv.time += inv.repeat;
                else invokes.Remove(inv);
                if (inv.owner.gameObjectRef.Live || inv.repeat <= 0f) CallMessage(inv.owner, inv.method);
            }
        }

        // ---- coroutines ----

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) return null;
            var co = new Coroutine { owner = owner, root = routine };
            co.stack.Push(routine);
            if (owner == null || !owner.gameObjectRef.Live)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object is inactive!");
                co.done = true;
                return co;
            }
            coroutines.Add(co);
            Advance(co);
            return co;
        }

        internal static void StopCoroutine(MonoBehaviour owner, Coroutine co)
        {
            if (co == null) return;
            co.done = true;
            coroutines.Remove(co);
        }

        internal static void StopAllCoroutines(MonoBehaviour owner)
        {
            foreach (var co in coroutines.Where(c => c.owner == (object)owner).ToArray()) StopCoroutine(owner, co);
        }

        static void RunCoroutines(Coroutine.Phase phase)
        {
            foreach (var co in coroutines.ToArray())
            {
                if (co.done) continue;
                if (Object.IsNull(co.owner) || !co.owner.gameObjectRef.Live)
                {
                    StopCoroutine(co.owner, co);
                    continue;
                }
                if (co.startedFrame == Time.frameCountValue && co.phase != Coroutine.Phase.EndOfFrame) continue;
                if (co.phase != phase) continue;
                if (co.IsWaiting()) continue;
                Advance(co);
            }
        }

        static void Advance(Coroutine co)
        {
            co.startedFrame = Time.frameCountValue;
            while (true)
            {
                if (co.done) return;
                var top = co.stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    LogException(e);
                    co.done = true;
                    coroutines.Remove(co);
                    return;
                }
                if (co.done) return;
                if (!more)
                {
                    co.stack.Pop();
                    if (co.stack.Count == 0)
                    {
                        co.done = true;
                        coroutines.Remove(co);
                        return;
                    }
                    continue;
                }
                object cur = top.Current;
                co.phase = Coroutine.Phase.Update;
                co.waitUntilTime = -1f;
                co.waitUntilRealtime = -1f;
                co.waitOn = null;
                co.waitCondition = null;
                switch (cur)
                {
                    case null:
                        return;
                    case WaitForSeconds w:
                        co.waitUntilTime = Time.timeValue + w.seconds;
                        return;
                    case WaitForSecondsRealtime wr:
                        co.waitUntilRealtime = Time.unscaledTimeValue + wr.waitTime;
                        return;
                    case WaitForFixedUpdate _:
                        co.phase = Coroutine.Phase.FixedUpdate;
                        return;
                    case WaitForEndOfFrame _:
                        co.phase = Coroutine.Phase.EndOfFrame;
                        return;
                    case Coroutine inner:
                        co.waitOn = inner;
                        return;
                    case CustomYieldInstruction cy:
                        co.waitCondition = () => cy.keepWaiting;
                        return;
                    case AsyncOperation ao:
                        co.waitCondition = () => !ao.isDone;
                        return;
                    case IEnumerator nested:
                        co.stack.Push(nested);
                        continue;
                    default:
                        return;
                }
            }
        }
    }

    public static class Time
    {
        internal static float timeValue, fixedTimeValue, deltaTimeValue, unscaledTimeValue, unscaledDeltaTimeValue;
        internal static int frameCountValue;

        public static float time => timeValue;
        public static float fixedTime => fixedTimeValue;
        public static float deltaTime => EngineLoop.inFixedUpdate ? fixedDeltaTime : frameCountValue == 0 ? fixedDeltaTime * timeScale : deltaTimeValue;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float unscaledTime => unscaledTimeValue;
        public static float unscaledDeltaTime => unscaledDeltaTimeValue == 0f ? fixedDeltaTime : unscaledDeltaTimeValue;
        /// <summary>
        /// This follows the loop's unscaled time, which advances by fixedDeltaTime each step, and
        /// not the wall clock as in Unity.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTimeValue;

        public static float timeScale { get; set; } = 1f;
        /// <summary>
        /// The step loop never reads this value; it bounds catch-up with its own 8-step cap, where
        /// Unity uses this value to limit it.
        /// </summary>
        public static float maximumDeltaTime { get; set; } = 0.3333333f;

        internal static void ResetAll()
        {
            timeValue = fixedTimeValue = deltaTimeValue = unscaledTimeValue = unscaledDeltaTimeValue = 0f;
            frameCountValue = 0;
            fixedDeltaTime = 0.02f;
            timeScale = 1f;
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal enum Phase { Update, FixedUpdate, EndOfFrame }

        internal MonoBehaviour owner;
        internal IEnumerator root;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        internal Phase phase;
        internal float waitUntilTime = -1f;
        internal float waitUntilRealtime = -1f;
        internal Coroutine waitOn;
        internal Func<bool> waitCondition;
        internal int startedFrame = -1;

        internal bool IsWaiting()
        {
            if (waitUntilTime >= 0f && Time.timeValue + 1e-5f < waitUntilTime) return true;
            if (waitUntilRealtime >= 0f && Time.unscaledTimeValue + 1e-5f < waitUntilRealtime) return true;
            if (waitOn != null && !waitOn.done) return true;
            if (waitCondition != null)
            {
                try
                {
                    return waitCondition();
                }
                catch (Exception e)
                {
                    EngineLoop.LogException(e);
                    return false;
                }
            }
            return false;
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public sealed class WaitForFixedUpdate : YieldInstruction
    {
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current => null;

        public bool MoveNext() => keepWaiting;

        public virtual void Reset()
        {
        }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float waitUntil = -1f;

        public WaitForSecondsRealtime(float time)
        {
            waitTime = time;
        }

        public float waitTime { get; set; }

        public override bool keepWaiting
        {
            get
            {
                if (waitUntil < 0f) waitUntil = Time.unscaledTimeValue + waitTime;
                bool r = Time.unscaledTimeValue + 1e-5f < waitUntil;
                if (!r) waitUntil = -1f;
                return r;
            }
        }
    }

    public class AsyncOperation : YieldInstruction
    {
        /// <summary>
        /// The operation starts as done, so a coroutine yielding it resumes on the next frame's
        /// coroutine pass, whereas Unity's operations finish over later frames.
        /// </summary>
        public bool isDone { get; internal set; } = true;
        public bool allowSceneActivation { get; set; } = true;
    }
}
