/*
 * Applies a Harmony patch class one method at a time and hands out field accessors that fall back
 * to a dummy instead of failing. Apply sorts each declared method into Prefix, Postfix or
 * Finalizer, merges the class's patch attributes with the method's own, resolves the target and
 * groups the methods by target. Patch then applies each group in its own call, catching and
 * reporting any failure. FieldRef and StaticFieldRef return a ref into a private one-element array
 * when the field is missing. Every message goes through Warn, which uses the caller's callback or
 * else Unity's log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace VargheimProfessions
{
    /// <summary>
    /// Applies a patch class one method at a time, so one missing target or bad parameter costs
    /// only that method and not the whole class (Harmony's own PatchAll stops at the first).
    /// </summary>
    public static class SafePatch
    {
        private sealed class Fix
        {
            public MethodInfo Method;
            public string Kind;
            public HarmonyMethod Info;
            /// <summary>
            /// True when the method declares a __state parameter; only such methods are put into
            /// the shared call.
            /// </summary>
            public bool State => Method.GetParameters().Any(p => p.Name == "__state");
        }

        /// <summary>
        /// Reads the class's and each method's HarmonyPatch, HarmonyPriority and
        /// Prefix/Postfix/Finalizer attributes (or those method names). A prefix and a
        /// postfix or finalizer of the same target that share __state go in one Patch call. The
        /// last argument is not used; callers pass null.
        /// </summary>
        public static void Apply(Harmony h, Type patchClass, Action<string> warn, object extra = null)
        {
            if (h == null || patchClass == null) { Warn(warn, "SafePatch: nothing to patch."); return; }
            var byTarget = new Dictionary<MethodBase, List<Fix>>();
            // The class-level attributes are merged into every method's, so a target named only on
            // the class applies to each method.
            HarmonyMethod outer = HarmonyMethod.Merge(HarmonyMethodExtensions.GetFromType(patchClass));
            foreach (MethodInfo m in AccessTools.GetDeclaredMethods(patchClass))
            {
                string where = patchClass.Name + "." + m.Name;
                try
                {
                    string kind = KindOf(m);
                    // Methods of none of the three kinds, such as helpers, are passed over without
                    // a warning.
                    if (kind == null) continue;
                    HarmonyMethod info = outer.Merge(HarmonyMethod.Merge(HarmonyMethodExtensions.GetFromMethod(m)));
                    MethodBase target = Target(info);
                    if (target == null)
                    {
                        // For example "Pins.Prefix: target Player.Foo(Int32) not found, skipped."
                        Warn(warn, where + ": target " + (info.declaringType != null ? info.declaringType.Name : "?") + "." + (info.methodName ?? "?")
                            + (info.argumentTypes != null ? "(" + string.Join(", ", info.argumentTypes.Select(t => t?.Name)) + ")" : "") + " not found, skipped.");
                        continue;
                    }
                    if (!m.IsStatic) { Warn(warn, where + ": a patch method must be static, skipped."); continue; }
                    // Several methods can hit one target, so each target keeps a list.
                    if (!byTarget.TryGetValue(target, out var list)) byTarget[target] = list = new List<Fix>();
                    list.Add(new Fix { Method = m, Kind = kind, Info = info });
                }
                catch (Exception e) { Warn(warn, where + ": " + e.Message.TrimEnd('.') + ", skipped."); }
            }
            foreach (var kv in byTarget)
            {
                var fixes = kv.Value;
                // the __state pair first, in one call, then every other method alone
                Fix pre = fixes.FirstOrDefault(f => f.Kind == "Prefix" && f.State);
                var pair = pre == null ? new List<Fix>() : new List<Fix> { pre,
                    fixes.FirstOrDefault(f => f.Kind == "Postfix" && f.State), fixes.FirstOrDefault(f => f.Kind == "Finalizer" && f.State) };
                pair.RemoveAll(f => f == null);
                if (pair.Count > 0) Patch(h, kv.Key, pair, warn);
                // Each remaining method gets its own call, so one that fails leaves the others
                // applied.
                foreach (Fix f in fixes)
                    if (!pair.Contains(f)) Patch(h, kv.Key, new List<Fix> { f }, warn);
            }
        }

        private static string KindOf(MethodInfo m)
        {
            // The kinds are tried in this order, and a method matches by its name or by an
            // attribute named HarmonyPrefix, HarmonyPostfix or HarmonyFinalizer.
            foreach (string k in new[] { "Prefix", "Postfix", "Finalizer" })
                if (m.Name == k || m.GetCustomAttributes(true).Any(a => a.GetType().Name == "Harmony" + k)) return k;
            return null;
        }

        private static MethodBase Target(HarmonyMethod info)
        {
            // DeclaredMethod looks only at methods declared on that type, and when argumentTypes
            // is set it uses them to pick one overload.
            return info.declaringType == null || info.methodName == null ? null : AccessTools.DeclaredMethod(info.declaringType, info.methodName, info.argumentTypes);
        }

        private static void Patch(Harmony h, MethodBase target, List<Fix> fixes, Action<string> warn)
        {
            HarmonyMethod Of(string kind)
            {
                Fix f = fixes.FirstOrDefault(x => x.Kind == kind);
                if (f == null) return null;
                var hm = new HarmonyMethod(f.Method);
                // A negative priority means the method itself sets none, so the merged
                // class-and-method priority is used instead.
                if (hm.priority < 0) hm.priority = f.Info.priority;
                return hm;
            }
            // The transpiler slot stays null because only the three kinds are collected.
            try { h.Patch(target, Of("Prefix"), Of("Postfix"), null, Of("Finalizer")); }
            catch (Exception e)
            {
                // The inner exception's message is preferred when there is one.
                Warn(warn, string.Join(" + ", fixes.Select(f => f.Method.DeclaringType.Name + "." + f.Method.Name)) + " on "
                    + target.DeclaringType?.Name + "." + target.Name + ": " + (e.InnerException ?? e).Message.TrimEnd('.') + ", skipped.");
            }
        }

        /// <summary>
        /// A field accessor that never fails: for a missing field it warns and hands out a ref
        /// to a dummy value of its own.
        /// </summary>
        public static AccessTools.FieldRef<T, F> FieldRef<T, F>(string field, Action<string> warn)
        {
            try
            {
                FieldInfo fi = AccessTools.Field(typeof(T), field);
                // Static fields are refused here because StaticFieldRef handles those.
                if (fi != null && !fi.IsStatic) return AccessTools.FieldRefAccess<T, F>(fi);
                Warn(warn, typeof(T).Name + "." + field + " not found, using a dummy value.");
            }
            catch (Exception e) { Warn(warn, typeof(T).Name + "." + field + ": " + e.Message + ", using a dummy value."); }
            // The array is created once per accessor, so every instance passed in shares one slot,
            // and a write through one object is read back through any other.
            var box = new F[1];
            return (T o) => ref box[0];
        }

        public static AccessTools.FieldRef<F> StaticFieldRef<F>(Type type, string field, Action<string> warn)
        {
            try
            {
                FieldInfo fi = type != null ? AccessTools.Field(type, field) : null;
                if (fi != null && fi.IsStatic) return AccessTools.StaticFieldRefAccess<F>(fi);
                Warn(warn, (type != null ? type.Name : "?") + "." + field + " not found, using a dummy value.");
            }
            catch (Exception e) { Warn(warn, (type != null ? type.Name : "?") + "." + field + ": " + e.Message + ", using a dummy value."); }
            var box = new F[1];
            return () => ref box[0];
        }

        private static void Warn(Action<string> warn, string msg)
        {
            // A callback that throws is ignored, so reporting a problem never stops the patching.
            try { if (warn != null) warn(msg); else UnityEngine.Debug.LogWarning(msg); } catch { }
        }
    }
}
