/*
 * Keeps objects alive until the next garbage collection and raises a weakly held Collected event
 * after each collection. A sentinel object that nothing references runs its finalizer on each
 * collection, re-registers itself, swaps in a fresh keep-alive set and signals StopEvent. A
 * dedicated thread wakes on that signal, prunes handlers whose targets have been collected, and
 * invokes the rest outside any lock. Handlers sit in lists bucketed by delegate hash.
 * WrappedHandlersLock guards the dictionary and each list's own lock guards its contents. Process
 * exit or domain unload sets a flag and the same signal, which stops both the sentinel and the
 * thread.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ElroLio.Extensions.MonitorLockExtensions;
using System.Runtime.CompilerServices;
using System.Threading;
using ElroLio.Threading;
#region Pfz
#region Pfz.Caching
#region class GCUtils
using System.Reflection;

namespace ElroLio.Caching
{
    public static class GCUtils
    {

        /// <summary>
        /// Set by process exit or domain unload. The sentinel and the collection thread check it so
        /// they stop instead of re-arming.
        /// </summary>
        static bool ProcessIsExiting;
        /// <summary>
        /// Manual-reset, so the thread resets it itself when a pass starts. A Set that arrives
        /// during a pass leaves it signaled and causes another pass.
        /// </summary>
        static readonly ManualResetEvent StopEvent;
        /// <summary>
        /// The sentinel's finalizer replaces this set wholesale, so anything added by KeepAlive
        /// stays reachable only until the next collection finalizes the sentinel.
        /// </summary>
        static HashSet<object> DoNotCollectList;
        /// <summary>
        /// Maps a delegate hash to the weak handlers sharing it. It is volatile because the
        /// collection thread replaces the whole dictionary with a pruned copy.
        /// </summary>
        private static volatile Dictionary<int, List<WeakDelegateBase>> _EventHandlers;


        static readonly IEqualityComparer<object> Comparer;
        private static object WrappedHandlersLock;

        static GCUtils()
        {
            StopEvent = new ManualResetEvent(false);
            Comparer = new IdentityComparer();
            DoNotCollectList = new HashSet<object>(Comparer);
            new Thread(DeadCollection) { Name = "GCUtils.DeadCollection" }.Start();
            // No field holds this object, so the next collection can finalize it. Its finalizer
            // re-registers it, so it fires again on each later collection.
            new FinalizerSentinel();
            AppDomain currentDomain = AppDomain.CurrentDomain;
            currentDomain.DomainUnload += OnAppDomainUnload;
            currentDomain.ProcessExit += OnAppDomainProcessExit;

            _EventHandlers = new Dictionary<int, List<WeakDelegateBase>>();
            WrappedHandlersLock = new object();

        }
        static void OnAppDomainProcessExit(object sender, EventArgs e)
        {
            // The flag is set before the event so the woken thread sees it and returns.
            ProcessIsExiting = true;
            StopEvent.Set();
        }
        static void OnAppDomainUnload(object sender, EventArgs e)
        {
            ProcessIsExiting = true;
            StopEvent.Set();
        }

        private sealed class FinalizerSentinel
        {
            ~FinalizerSentinel()
            {
                // During shutdown it neither re-registers nor signals, so this chain of
                // finalizations ends.
                if(ProcessIsExiting)
                {
                    return;
                }
                GC.ReRegisterForFinalize(this);
                StopEvent.Set();
                // Dropping the old set releases every object passed to KeepAlive since the last
                // collection.
                DoNotCollectList = new HashSet<object>(Comparer);
            }
        }

        private sealed class IdentityComparer : IEqualityComparer<object>
        {
            bool IEqualityComparer<object>.Equals(object x, object y)
            {
                // Reference equality, paired with the identity hash below, so distinct objects
                // that compare equal are still kept separately.
                return x == y;
            }
            int IEqualityComparer<object>.GetHashCode(object x)
            {
                // Identity hash, so an item whose own hash changes is still found by Expire.
                return RuntimeHelpers.GetHashCode(x);
            }
        }
        public static void KeepAlive(object item)
        {
            if(item == null)
            {
                return;
            }
            // Reads the field once so the lock and the add use the same set even if the finalizer
            // swaps it meanwhile.
            HashSet<object> myDNCL = DoNotCollectList;
            AbortSafe.UnabortableLock(
                myDNCL,
                delegate()
                {
                    myDNCL.Add(item);
                });
        }
        /// <summary>
        /// Returns true only if the item is in the current set. After a collection has swapped the
        /// set, earlier items are gone and this returns false.
        /// </summary>
        public static bool Expire(object item)
        {
            if(item == null)
            {
                return false;
            }
            HashSet<object> myDNCL = DoNotCollectList;
            bool retVal = false;
            AbortSafe.UnabortableLock(
                myDNCL,
                delegate()
                {
                    retVal = myDNCL.Remove(item);
                });
            return retVal;
        }
        static void DeadCollection()
        {
            Thread currentThread = Thread.CurrentThread;
            while(true)
            {
                // Background while idle so a waiting thread does not keep the process alive. It is
                // switched to foreground while a pass runs.
                currentThread.IsBackground = true;
                StopEvent.WaitOne();

                if(!ProcessIsExiting)
                {
                    StopEvent.Reset();
                    currentThread.IsBackground = false;

                    List<WeakDelegateBase> collectedList = null;

                    try
                    {
                        var listOfHandlers = new List<List<WeakDelegateBase>>();
                        // The first phase rebuilds the dictionary without empty lists and gathers
                        // the non-empty ones, which are pruned after the global lock is released.
                        AbortSafe.Lock(
                            WrappedHandlersLock,
                            delegate
                            {
                                var eventHandlers = _EventHandlers;
                                var newEventHandlers = new Dictionary<int, List<WeakDelegateBase>>(eventHandlers.Count);
                                collectedList = new List<WeakDelegateBase>(eventHandlers.Count);

                                foreach (var pair in eventHandlers)
                                {
                                    var currHandlers = pair.Value;

                                    PfzMonitorLockExtensions.TryLockWithTimeout(
                                        currHandlers,
                                        delegate
                                        {
                                            if (currHandlers.Count > 0)
                                            {
                                                newEventHandlers.Add(pair.Key, currHandlers);
                                                listOfHandlers.Add(currHandlers);
                                            }
                                        });
                                }

                                _EventHandlers = newEventHandlers;
                            });

                        foreach (var handlerList in listOfHandlers)
                        {
                            
                            AbortSafe.UnabortableLock(
                                handlerList,
                                delegate
                                {
                                    // Walks backwards so RemoveAt never shifts an unvisited entry.
                                    // With [A dead, B alive, C dead], j=2 removes C, j=1 queues B
                                    // and j=0 removes A, which leaves [B].
                                    for(int j = handlerList.Count - 1; j >= 0; j -= 1)
                                    {
                                        WeakDelegateBase wdb = handlerList[j];
                                        if(wdb.Target == null)
                                        {
                                            // A static method has no target, so a null Target only
                                            // means a dead subscriber for instance methods.
                                            if(!wdb.Method.IsStatic)
                                            {
                                                handlerList.RemoveAt(j);
                                                continue;
                                            }
                                        }
                                        // Live instance handlers and static handlers are queued
                                        // for invocation.
                                        collectedList.Add(wdb);
                                    }
                                    // Shrinks the list's capacity after removals so pruned buckets
                                    // do not keep their old capacity.
                                    handlerList.TrimExcess();
                                });

                            }


                    }
                    catch { }

                    if(collectedList != null)
                    {
                        // Handlers run after every lock is released, so a handler can add or
                        // remove Collected handlers without waiting on a lock this thread holds.
                        var n = collectedList.Count;
                        for(var i = 0; i < n; i += 1)
                        {
                            // A handler that throws neither skips the rest nor ends this thread.
                            try
                            {
                                collectedList[i].Invoke(null);
                            }
                            catch { }
                        }
                    }
                }
                else
                {
                    return;
                }
            }
        }
        public static event Action Collected
        {
            add
            {
                // Delegates with the same target and method hash alike, so a duplicate lands in
                // the same bucket. Unrelated delegates can also share a bucket, hence the scan
                // below.
                var hash = value.GetHashCode();

                List<WeakDelegateBase> handlers = null;
                bool bucketCreated = false;

                AbortSafe.UnabortableLock(
                    WrappedHandlersLock, delegate()
                                             {
                                                 
                                                 var eh = _EventHandlers;
                                                 // On a miss the bucket is created already holding
                                                 // the new handler, all inside the global lock.
                                                 if (!eh.TryGetValue(hash, out handlers))
                                                 {
                                                     var wdb = new WeakDelegateBase(value);
                                                     handlers = new List<WeakDelegateBase>(1);
                                                     handlers.Add(wdb);
                                                     eh.Add(hash, handlers);
                                                     bucketCreated = true;
                                                 }
                                             });

                // A freshly created bucket already contains the handler, so the duplicate scan is
                // skipped.
                if(bucketCreated)
                {
                    return;
                }
                AbortSafe.UnabortableLock(
                    handlers,
                    delegate()
                    {
                        WeakDelegateBase handler;
                        using(var handlersEnumerator = handlers.GetEnumerator())
                        {
                            while(handlersEnumerator.MoveNext())
                            {
                                handler = handlersEnumerator.Current;
                                // Matches on method and the weakly held target. Re-adding a
                                // handler that is already stored does nothing.
                                if((handler.Method != value.Method) || (handler.Target != value.Target))
                                {
                                    continue;
                                }
                                return;
                            }
                        }
                        handler = new WeakDelegateBase(value);
                        handlers.Add(handler);
                    });
            }
            remove
            {
                // Looks up the bucket the add path would have used for an equal delegate.
                var hash = value.GetHashCode();
                List<WeakDelegateBase> handlers = null;
                AbortSafe.Lock(WrappedHandlersLock, () =>
                                                   {
                                                       _EventHandlers.TryGetValue(hash, out handlers);
                                                   });
                // No bucket for this hash means the handler was never added or its bucket was
                // pruned as empty.
                if (handlers == null)
                {
                    return;
                }

                AbortSafe.Lock(
                    handlers,
                    delegate()
                    {
                        var n = handlers.Count;
                        for(var i = 0; i < n;)
                        {
                            WeakDelegateBase currentHandler = handlers[i];
                            // Only the first matching entry is removed, and the loop then ends.
                            if((currentHandler.Method == value.Method) && (currentHandler.Target == value.Target))
                            {
                                AbortSafe.Run(
                                    delegate()
                                    {
                                        handlers.RemoveAt(i);
                                    });
                                return;
                            }

                            i += 1;
                        }

                    });

            }
        }
    }
}
#endregion

#region class WeakDelegateBase
namespace ElroLio.Caching
{
    using System.Reflection;

    /// <summary>
    /// Holds a delegate's target weakly and its method strongly, so subscribing to Collected does
    /// not keep the subscriber alive.
    /// </summary>
    public class WeakDelegateBase : WeakReference
    {
        public WeakDelegateBase(Delegate handler)
            : base(handler.Target)
        {
            // Only the MethodInfo is kept. The delegate itself is not stored, because it would
            // hold the target strongly.
            Method = handler.Method;
        }

        public MethodInfo Method { get; private set; }

        public void Invoke(object[] parameters)
        {
            var target = this.Target;
            // A dead instance target makes the call do nothing. Static methods have a null target
            // and are still invoked. The collection thread passes null parameters, which matches a
            // parameterless Action.
            if ((target != null) || (Method.IsStatic))
            {
                Method.Invoke(target, parameters);
            }
        }
    }
}
#endregion
#endregion
#endregion
