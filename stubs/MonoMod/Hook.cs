// Stand-in for MonoMod's Hook: a detour on a method, honoured wherever the stand-in engine dispatches that method.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace MonoMod.RuntimeDetour
{
    public class Hook : IDisposable
    {
        // Live hooks per original method, the newest last; the newest runs first and its orig reaches the next.
        private static readonly Dictionary<RuntimeMethodHandle, List<Hook>> Live = new Dictionary<RuntimeMethodHandle, List<Hook>>();

        private readonly MethodBase from;
        private readonly MethodInfo to;

        // `to` is static and takes (orig, self, args...): orig is a delegate with the original's signature plus self.
        public Hook(MethodBase from, MethodInfo to)
        {
            this.from = from ?? throw new ArgumentNullException(nameof(from));
            this.to = to ?? throw new ArgumentNullException(nameof(to));
            var ps = to.GetParameters();
            int expected = from.GetParameters().Length + (from.IsStatic ? 1 : 2);
            if (!to.IsStatic || ps.Length != expected || !typeof(Delegate).IsAssignableFrom(ps[0].ParameterType))
                throw new ArgumentException($"Hook target {to.Name} must be static and take (orig, self, args...) for {from.Name}.");
            lock (Live)
            {
                if (!Live.TryGetValue(from.MethodHandle, out var list)) Live[from.MethodHandle] = list = new List<Hook>();
                list.Add(this);
            }
        }

        public bool IsApplied { get; private set; } = true;

        public void Undo()
        {
            lock (Live)
            {
                if (!IsApplied) return;
                IsApplied = false;
                if (Live.TryGetValue(from.MethodHandle, out var list) && list.Remove(this) && list.Count == 0)
                    Live.Remove(from.MethodHandle);
            }
        }

        public void Dispose() => Undo();

        // Called by the stand-in engine before it sends a message: true when a live hook handled the call.
        internal static bool TryInvoke(MethodBase m, object self, out object result)
        {
            Hook[] chain;
            lock (Live)
            {
                if (!Live.TryGetValue(m.MethodHandle, out var list)) { result = null; return false; }
                chain = list.ToArray();
            }
            result = Call(chain, chain.Length - 1, self, new object[0]);
            return true;
        }

        // Runs hook `index` of the chain; its orig runs hook index-1, and below the first, the original method.
        private static object Call(Hook[] chain, int index, object self, object[] args)
        {
            if (index < 0) return Invoke(chain[0].from, self, args);
            Hook hook = chain[index];
            Type origType = hook.to.GetParameters()[0].ParameterType;
            Delegate orig = MakeOrig(origType, hook.from.IsStatic, (s, a) => Call(chain, index - 1, s, a));
            var all = new List<object> { orig };
            if (!hook.from.IsStatic) all.Add(self);
            all.AddRange(args);
            return Invoke(hook.to, null, all.ToArray());
        }

        private static object Invoke(MethodBase m, object target, object[] args)
        {
            try { return m.Invoke(target, args); }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        // Builds a delegate of the orig type whose parameters (self first, for instance methods) go to `next`.
        private static Delegate MakeOrig(Type origType, bool isStatic, Func<object, object[], object> next)
        {
            MethodInfo invoke = origType.GetMethod("Invoke");
            var ps = invoke.GetParameters().Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();
            Expression self = isStatic ? (Expression)Expression.Constant(null) : Expression.Convert(ps[0], typeof(object));
            var rest = ps.Skip(isStatic ? 0 : 1).Select(p => (Expression)Expression.Convert(p, typeof(object)));
            Expression call = Expression.Invoke(Expression.Constant(next), self, Expression.NewArrayInit(typeof(object), rest));
            Expression body = invoke.ReturnType == typeof(void) ? call : Expression.Convert(call, invoke.ReturnType);
            return Expression.Lambda(origType, body, ps).Compile();
        }
    }
}
