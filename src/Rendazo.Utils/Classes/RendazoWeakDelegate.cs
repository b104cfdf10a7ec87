/*
 * Stores each delegate of an invocation list as a weak reference to its target plus its
 * MethodInfo, so a subscription does not keep the target alive. Reading Target prunes dead entries
 * and rebuilds one combined delegate from the live ones. Every access locks the subscriber list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Rendazo.Utils.Classes
{
/// <summary>
/// Holds the subscribers of an event weakly: a subscriber that is collected leaves the list.
/// </summary>
public class RendazoWeakDelegate<TDelegate> where TDelegate : class
{
    private readonly List<Tuple<WeakReference, MethodInfo>> _subscribers = new List<Tuple<WeakReference, MethodInfo>>();

    public void Add(TDelegate? value)
    {
        if (!(value is Delegate d)) {
            return;
        }

        lock (_subscribers) {
            foreach (Delegate single in d.GetInvocationList()) {
                // A static method has a null target whose weak reference never counts as alive.
                // This is why pruning and rebuilding in Target exempt static methods.
                _subscribers.Add(Tuple.Create(new WeakReference(single.Target), single.Method));
            }
        }
    }

    public void Remove(TDelegate? value)
    {
        if (!(value is Delegate d)) {
            return;
        }

        lock (_subscribers) {
            foreach (Delegate single in d.GetInvocationList()) {
                // Matches on the same method and the same target instance and removes only the
                // last match, so a handler added twice needs two removals.
                int idx = _subscribers.FindLastIndex(s => s.Item2 == single.Method && s.Item1.Target == single.Target);
                if (idx >= 0) {
                    _subscribers.RemoveAt(idx);
                }
            }
        }
    }

    /// <summary>
    /// The live subscribers as one delegate, or null; set null to remove all.
    /// </summary>
    public TDelegate? Target
    {
        get {
            lock (_subscribers) {
                _subscribers.RemoveAll(s => !s.Item2.IsStatic && !s.Item1.IsAlive);
                IEnumerable<Delegate> live = _subscribers.Select(s => new { Target = s.Item1.Target, Method = s.Item2 })
                                                         .Where(s => s.Method.IsStatic || s.Target != null)
                                                         .Select(s => Delegate.CreateDelegate(typeof(TDelegate), s.Target, s.Method));
                // Delegate.Combine of an empty array returns null, so with no live subscribers
                // Target is null.
                return Delegate.Combine(live.ToArray()) as TDelegate;
            }
        }
        set {
            lock (_subscribers) {
                _subscribers.Clear();
                // Add takes the same lock again, which works because Monitor locks are reentrant
                // on one thread.
                Add(value);
            }
        }
    }
}
}
