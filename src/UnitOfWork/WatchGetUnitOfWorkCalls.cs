/*
 * Tracks open named calls, each with the stack captured when it was registered, so that repeated
 * registration of one name can be detected and every stack reported. Unregister removes the latest
 * entry for a name, pairing last-in-first-out with Register. There is no locking here; the shown
 * callers hold UnitOfWorkProvider's lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rendazo.Utils.Classes;

namespace Rendazo.MeinGeld.DatabaseAccess.UnitOfWork
{
public class WatchGetUnitOfWorkCallsItem
{
    public WatchGetUnitOfWorkCallsItem(string name, string stack)
    {
        Name = name;
        Stack = stack;
    }

    public string Name { get; }

    public string Stack { get; }
}

public class WatchGetUnitOfWorkCalls
{
    private readonly List<WatchGetUnitOfWorkCallsItem> _liste = new List<WatchGetUnitOfWorkCallsItem>();

    public void Register(string name)
    {
        _liste.Add(new WatchGetUnitOfWorkCallsItem(name, Rendazo.Utils.Classes.Utils.GetStackAsString(100)));
    }

    public void Unregister(string name)
    {
        WatchGetUnitOfWorkCallsItem? item = _liste.LastOrDefault(i => i.Name == name);
        if (item == null) {
            return;
        }

        _liste.Remove(item);
    }

    public int Count(string name)
    {
        return _liste.Count(i => i.Name == name);
    }

    /// <summary>
    /// The index is zero-based among the entries for this name, in registration order. An index out
    /// of range gives an empty string.
    /// </summary>
    public string Stack(string name, int index)
    {
        List<WatchGetUnitOfWorkCallsItem> names = _liste.Where(i => i.Name == name).ToList();
        if (index >= 0 && index < names.Count) {
            return names[index].Stack;
        }

        return string.Empty;
    }
}
}
