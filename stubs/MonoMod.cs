// Stand-in for MonoMod's run-time hooks (MonoMod.RuntimeDetour), which no registry serves here,
// handed on to Harmony (Lib.Harmony). A Harmony prefix on the hooked method runs the newest hook
// with (orig, self, args) and skips the original; each orig calls the next older hook, and the
// oldest hook's orig lets one call pass the prefix to the original method.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.ExceptionServices;
using HarmonyLib;

namespace MonoMod.RuntimeDetour
{
    public class Hook
    {
        private readonly MethodBase from;
        private readonly Delegate to;

        // Only records the hook; Apply puts it on.
        public Hook(MethodBase from, Delegate to)
        {
            // MonoMod's Hook applies the detour as soon as it is constructed unless manual apply
            // is configured, whereas nothing is patched here until Apply.
            this.from = from;
            this.to = to;
        }

        /// <summary>
        /// This Hook has no Undo or Dispose, unlike MonoMod's Hook, so a hook added through it
        /// stays in the chain.
        /// </summary>
        public void Apply()
        {
            HookChain.Add(from, to);
        }
    }

    internal static class HookChain
    {
        private static readonly Harmony harmony = new Harmony("MonoMod.RuntimeDetour");
        private static readonly Dictionary<MethodBase, List<Delegate>> hooks = new Dictionary<MethodBase, List<Delegate>>();
        [ThreadStatic] private static MethodBase passing;

        internal static void Add(MethodBase method, Delegate hook)
        {
            if (!hooks.TryGetValue(method, out List<Delegate> chain))
            {
                chain = new List<Delegate>();
                hooks.Add(method, chain);
                harmony.Patch(method, prefix: new HarmonyMethod(typeof(HookChain).GetMethod(nameof(Prefix), BindingFlags.NonPublic | BindingFlags.Static)));
            }
            chain.Add(hook);
        }

        internal static void Remove(MethodBase method, Delegate hook)
        {
            if (hooks.TryGetValue(method, out List<Delegate> chain)) chain.Remove(hook);
        }

        private static bool Prefix(MethodBase __originalMethod, object __instance, object[] __args)
        {
            List<Delegate> chain = hooks[__originalMethod];
            if (passing == __originalMethod || chain.Count == 0)
            {
                passing = null;
                return true;
            }
            Call(__originalMethod, chain.ToArray(), chain.Count - 1, __instance, __args);
            return false;
        }

        private static object Call(MethodBase method, Delegate[] chain, int index, object instance, object[] args)
        {
            try
            {
                if (index < 0)
                {
                    passing = method;
                    return method.Invoke(instance, args);
                }
                Delegate hook = chain[index];
                Type origType = hook.GetType().GetMethod("Invoke").GetParameters()[0].ParameterType;
                MethodInfo origInvoke = origType.GetMethod("Invoke");
                ParameterExpression[] parameters = origInvoke.GetParameters().Select(parameter => Expression.Parameter(parameter.ParameterType)).ToArray();
                Expression call = Expression.Call(typeof(HookChain).GetMethod(nameof(CallNext), BindingFlags.NonPublic | BindingFlags.Static),
                    Expression.Constant(method, typeof(MethodBase)), Expression.Constant(chain), Expression.Constant(index - 1),
                    Expression.NewArrayInit(typeof(object), parameters.Select(parameter => Expression.Convert(parameter, typeof(object)))));
                if (origInvoke.ReturnType != typeof(void)) call = Expression.Convert(call, origInvoke.ReturnType);
                Delegate orig = Expression.Lambda(origType, call, parameters).Compile();
                IEnumerable<object> self = method.IsStatic ? Enumerable.Empty<object>() : new[] { instance };
                return hook.DynamicInvoke(new object[] { orig }.Concat(self).Concat(args).ToArray());
            }
            catch (TargetInvocationException ex)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }

        private static object CallNext(MethodBase method, Delegate[] chain, int index, object[] all)
        {
            return method.IsStatic ? Call(method, chain, index, null, all) : Call(method, chain, index, all[0], all.Skip(1).ToArray());
        }
    }
}

namespace MonoMod.RuntimeDetour.HookGen
{
    public static class HookEndpointManager
    {
        public static void Add(MethodBase method, Delegate hookDelegate)
        {
            HookChain.Add(method, hookDelegate);
        }

        public static void Remove(MethodBase method, Delegate hookDelegate)
        {
            HookChain.Remove(method, hookDelegate);
        }
    }
}
