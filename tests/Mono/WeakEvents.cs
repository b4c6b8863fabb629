/*
 * Harmony prefixes take over five WeakEventManager methods, and each prefix returns false so the
 * library's own body is skipped. Two static dictionaries, guarded together by locking on managers,
 * hold all the state. Adding the first listener for a source makes that manager start listening to
 * it. DeliverEvent looks up the sender's listeners and hands the event to each one still alive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using HarmonyLib;

namespace MonoTests
{
    // Stand-in for the part of WPF's weak event machinery that Mono's WindowsBase leaves out:
    // WeakEventManager.GetCurrentManager and SetCurrentManager throw NotImplementedException there,
    // ProtectedAddListener never starts listening and DeliverEvent fails. The program's
    // LocalizationData (every text and log line) registers through a WeakEventManager, so the tests
    // fill these four in with Harmony before they touch the program.
    static class WeakEvents
    {
        /// <summary>
        /// Keyed by manager type. It is also the one lock object for both dictionaries.
        /// </summary>
        static readonly Dictionary<Type, WeakEventManager> managers = new Dictionary<Type, WeakEventManager>();
        /// <summary>
        /// Manager, then event source, then weak references to its listeners. A source's entry
        /// stays once created, even after its list empties.
        /// </summary>
        static readonly Dictionary<WeakEventManager, Dictionary<object, List<WeakReference>>> listeners = new Dictionary<WeakEventManager, Dictionary<object, List<WeakReference>>>();
        static bool installed;

        public static void Install()
        {
            lock (managers)
            {
                // Checked and set under the lock so only the first call patches; a second Install
                // would otherwise add every prefix again.
                if (installed) return;
                installed = true;
            }
            Harmony harmony = new Harmony("tests.weakevents");
            Type manager = typeof(WeakEventManager);
            harmony.Patch(AccessTools.Method(manager, "GetCurrentManager"), new HarmonyMethod(typeof(WeakEvents), nameof(GetCurrentManager)));
            harmony.Patch(AccessTools.Method(manager, "SetCurrentManager"), new HarmonyMethod(typeof(WeakEvents), nameof(SetCurrentManager)));
            harmony.Patch(AccessTools.Method(manager, "ProtectedAddListener"), new HarmonyMethod(typeof(WeakEvents), nameof(ProtectedAddListener)));
            harmony.Patch(AccessTools.Method(manager, "ProtectedRemoveListener"), new HarmonyMethod(typeof(WeakEvents), nameof(ProtectedRemoveListener)));
            harmony.Patch(AccessTools.Method(manager, "DeliverEvent"), new HarmonyMethod(typeof(WeakEvents), nameof(DeliverEvent)));
        }

        /// <summary>
        /// On a miss, TryGetValue leaves __result null for a type that has no manager yet, and the
        /// caller gets that null as the return value.
        /// </summary>
        static bool GetCurrentManager(Type managerType, ref WeakEventManager __result)
        {
            lock (managers) managers.TryGetValue(managerType, out __result);
            return false;
        }

        static bool SetCurrentManager(Type managerType, WeakEventManager manager)
        {
            lock (managers) managers[managerType] = manager;
            return false;
        }

        static bool ProtectedAddListener(WeakEventManager __instance, object source, IWeakEventListener listener)
        {
            bool first;
            lock (managers)
            {
                if (!listeners.TryGetValue(__instance, out Dictionary<object, List<WeakReference>> sources))
                    listeners[__instance] = sources = new Dictionary<object, List<WeakReference>>();
                // StartListening is due only when the source had no entry, so a second listener on
                // the same source just joins the list.
                first = !sources.ContainsKey(source);
                if (first) sources[source] = new List<WeakReference>();
                sources[source].Add(new WeakReference(listener));
            }
            // StartListening is protected, hence the reflective call. It runs after the lock is
            // released so the manager's own subscription code does not run while the lock is held.
            if (first) AccessTools.Method(typeof(WeakEventManager), "StartListening").Invoke(__instance, new[] { source });
            return false;
        }

        static bool ProtectedRemoveListener(WeakEventManager __instance, object source, IWeakEventListener listener)
        {
            lock (managers)
            {
                // An unknown manager or source is a no-op. The removal also drops references whose
                // listener has been collected.
                if (listeners.TryGetValue(__instance, out Dictionary<object, List<WeakReference>> sources) && sources.TryGetValue(source, out List<WeakReference> list))
                    list.RemoveAll(w => !w.IsAlive || w.Target == listener);
            }
            return false;
        }

        static bool DeliverEvent(WeakEventManager __instance, object sender, EventArgs args)
        {
            List<IWeakEventListener> targets;
            lock (managers)
            {
                // Copies the live listeners while locked, then delivers outside the lock, so a
                // listener that adds or removes listeners during delivery does not change the list
                // being walked.
                targets = listeners.TryGetValue(__instance, out Dictionary<object, List<WeakReference>> sources) && sources.TryGetValue(sender, out List<WeakReference> list)
                    ? list.Select(w => w.Target as IWeakEventListener).Where(l => l != null).ToList()
                    : new List<IWeakEventListener>();
            }
            foreach (IWeakEventListener listener in targets) listener.ReceiveWeakEvent(__instance.GetType(), sender, args);
            return false;
        }
    }
}
