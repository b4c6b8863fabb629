/*
 * Routes string-keyed messages between loosely coupled objects through one process-wide table of
 * callbacks. Subscribers Register a callback under a token, and publishers call NotifyColleagues
 * with that token and a payload, which runs every callback listed under it in registration order.
 * Unregister takes a callback out again. The table is static and unsynchronized, so the Dispatcher
 * and SynchronizationContext overloads move delivery onto a chosen thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Windows.Threading;

namespace BTRUpdater.MVVM
{
    public static class Mediator
    {
        /// <summary>
        /// Maps each token to its callbacks; a token's list stays in the table even after
        /// Unregister empties it.
        /// </summary>
        private static IDictionary<string, List<Action<object>>> actions = new Dictionary<string, List<Action<object>>>();

        public static void Register(string token, Action<object> callback)
        {
            if (!actions.ContainsKey(token))
            {
                List<Action<object>> actionList = new List<Action<object>>();
                actionList.Add(callback);
                actions.Add(token, actionList);
            }
            else
            {
                // Two delegates count as the same callback when they share a target instance and
                // the same method signature text, so registering one handler twice under a token
                // keeps a single entry.
                bool found = false;
                foreach (Action<object> a in actions[token])
                {
                    if (a.Target == callback.Target && a.Method.ToString() == callback.Method.ToString())
                    {
                        found = true;
                    }
                }

                if (!found)
                {
                    actions[token].Add(callback);
                }
            }
        }

        public static void Unregister(string token, Action<object> callback)
        {
            try
            {
                if (actions.ContainsKey(token))
                {
                    // Only the first matching entry is removed; an unknown token or handler is
                    // ignored.
                    for (int n = 0; n < actions[token].Count; n++)
                    {
                        var action = actions[token][n];
                        if (action.Target == callback.Target && action.Method.ToString() == callback.Method.ToString())
                        {
                            actions[token].RemoveAt(n);
                            return;
                        }
                    }
                }
            }
            catch
            {
                Debug.WriteLine("Exception unregistering token " + token);
            }
        }

        public static void NotifyColleagues(string token, object args)
        {
            if (actions.ContainsKey(token))
            {
                // Iterating a copy lets a callback register or unregister during delivery without
                // breaking the loop; a throwing callback is logged and the remaining ones still
                // run.
                var callbackList = new List<Action<object>>(actions[token]);
                foreach (Action<object> callback in callbackList)
                {
                    try
                    {
                        callback(args);
                    }
                    catch
                    {
                        Debug.WriteLine("EXCEPTION in Notify Colleagues for token " + token);
                    }
                }
            }
        }

        public static void NotifyColleagues(string token, object args, Dispatcher dispatcher)
        {
            // Invoke blocks the caller until all callbacks have run on the dispatcher's thread.
            dispatcher.Invoke(new Action(() =>
            {
                NotifyColleagues(token, args);
            }));
        }

        public static void NotifyColleagues(string token, object args, SynchronizationContext context)
        {
            // Post returns at once; the callbacks run later on the context's thread, with token
            // and args captured by the closure.
            context.Post(o =>
            {
                NotifyColleagues(token, args);
            }, null);
        }


    }
}
