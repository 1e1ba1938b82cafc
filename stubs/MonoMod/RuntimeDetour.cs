// Stand-in for MonoMod.RuntimeDetour: hooks are kept in a table and run by the stand-ins' own methods, which dispatch through Hook.Invoke.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace MonoMod.RuntimeDetour
{
    public class Hook : IDisposable
    {
        static readonly Dictionary<MethodBase, List<Hook>> live = new Dictionary<MethodBase, List<Hook>>();

        public MethodBase Method { get; }
        public Delegate Target { get; }
        public bool IsApplied { get; private set; }
        bool disposed;

        public Hook(MethodBase from, Delegate to) : this(from, to, true) { }

        /// <summary>
        /// Unlike MonoMod, which checks that the detour's signature fits the hooked method and
        /// throws when it does not, this stub takes any non-null delegate, so a mismatch only shows
        /// up later when Invoke calls it with the wrong arguments.
        /// </summary>
        public Hook(MethodBase from, Delegate to, bool applyByDefault)
        {
            if (from == null) throw new ArgumentNullException(nameof(from));
            if (to == null) throw new ArgumentNullException(nameof(to));
            Method = Normalize(from);
            Target = to;
            if (applyByDefault) Apply();
        }

        public Hook(MethodBase from, MethodInfo to) : this(from, to, null) { }

        public Hook(MethodBase from, MethodInfo to, object target)
            : this(from, HookChain.CreateFromMethod(to, target)) { }

        public void Apply()
        {
            // In this stub, Apply on a disposed hook silently does nothing, where MonoMod's Hook
            // throws ObjectDisposedException.
            if (IsApplied || disposed) return;
            lock (live)
            {
                if (!live.TryGetValue(Method, out var list)) live[Method] = list = new List<Hook>();
                list.Add(this);
            }
            IsApplied = true;
        }

        public void Undo()
        {
            if (!IsApplied) return;
            lock (live)
            {
                if (live.TryGetValue(Method, out var list)) list.Remove(this);
            }
            IsApplied = false;
        }

        public void Dispose()
        {
            Undo();
            disposed = true;
        }

        static MethodBase Normalize(MethodBase m) => m is MethodInfo mi && mi.ReflectedType != mi.DeclaringType && mi.DeclaringType != null
            ? mi.DeclaringType.GetMethod(mi.Name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static, null, mi.GetParameters().Select(p => p.ParameterType).ToArray(), null) ?? m
            : m;

        // Runs the live hooks of target chained (last applied outermost) down to original; selfAndArgs = instance (if any) then the arguments.
        public static object Invoke(MethodBase target, Delegate original, params object[] selfAndArgs)
        {
            Hook[] hooks;
            lock (live)
            {
                hooks = live.TryGetValue(Normalize(target), out var list) ? list.ToArray() : Array.Empty<Hook>();
            }
            Func<object[], object> next = args => HookChain.DynamicCall(original, args);
            foreach (var hook in hooks)
            {
                var inner = next;
                var detour = hook.Target;
                var invokeParams = detour.GetType().GetMethod("Invoke").GetParameters();
                var origType = invokeParams.Length > 0 ? invokeParams[0].ParameterType : null;
                if (origType == null || !typeof(Delegate).IsAssignableFrom(origType))
                {
                    next = args => HookChain.DynamicCall(detour, args);
                    continue;
                }
                var typedInner = HookChain.MakeTyped(origType, inner);
                next = args =>
                {
                    var all = new object[args.Length + 1];
                    all[0] = typedInner;
                    Array.Copy(args, 0, all, 1, args.Length);
                    return HookChain.DynamicCall(detour, all);
                };
            }
            return next(selfAndArgs ?? Array.Empty<object>());
        }
    }

    public static class HookChain
    {
        static readonly MethodInfo funcInvoke = typeof(Func<object[], object>).GetMethod("Invoke");

        public static object DynamicCall(Delegate d, object[] args)
        {
            if (d == null) return null;
            try
            {
                return d.DynamicInvoke(args);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        // Builds a delegate of delegateType whose arguments are boxed into an array and passed to body; the result is converted back.
        public static Delegate MakeTyped(Type delegateType, Func<object[], object> body)
        {
            var invoke = delegateType.GetMethod("Invoke");
            var ps = invoke.GetParameters().Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();
            var array = Expression.NewArrayInit(typeof(object), ps.Select(p => (Expression)Expression.Convert(p, typeof(object))));
            Expression call = Expression.Call(Expression.Constant(body), funcInvoke, array);
            if (invoke.ReturnType == typeof(void)) call = Expression.Block(typeof(void), call);
            else call = Expression.Convert(call, invoke.ReturnType);
            return Expression.Lambda(delegateType, call, ps).Compile();
        }

        // Wraps a (possibly static) method as a delegate of a matching Func/Action type.
        public static Delegate CreateFromMethod(MethodInfo method, object target)
        {
            var types = method.GetParameters().Select(p => p.ParameterType).ToList();
            Type type;
            if (method.ReturnType == typeof(void)) type = Expression.GetActionType(types.ToArray());
            else { types.Add(method.ReturnType); type = Expression.GetFuncType(types.ToArray()); }
            return target == null ? Delegate.CreateDelegate(type, method) : Delegate.CreateDelegate(type, target, method);
        }

        // Chains the invocation list of a multicast hook event (first added innermost) around original.
        public static TOrig Chain<THook, TOrig>(THook hooks, TOrig original, Func<THook, TOrig, TOrig> wrap)
            where THook : Delegate where TOrig : Delegate
        {
            if (hooks == null) return original;
            var next = original;
            foreach (var d in hooks.GetInvocationList()) next = wrap((THook)d, next);
            return next;
        }
    }
}
