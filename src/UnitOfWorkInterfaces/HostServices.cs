using System;
using System.Collections.Generic;

namespace Rendazo.MeinGeld.DatabaseAccess.UnitOfWorkInterfaces
{
/// <summary>
/// Services that the host program hands in; with none registered, Resolve gives null.
/// </summary>
public static class DataProviderContainer
{
    private static readonly Dictionary<Type, object> Providers = new Dictionary<Type, object>();

    public static void Register<T>(T provider) where T : class
    {
        lock (Providers) {
            Providers[typeof(T)] = provider;
        }
    }

    public static T? Resolve<T>() where T : class
    {
        lock (Providers) {
            return Providers.TryGetValue(typeof(T), out object provider) ? (T)provider : null;
        }
    }
}

public enum BusyState
{
    Silent,
    WaitCursor
}

public interface IBusyStateProvider
{
    void Push(BusyState state, object? info);

    void Pop(BusyState state);
}

public interface IAdditionalErrorInfo
{
    IDictionary<string, string> Infos { get; }
}

/// <summary>
/// The types that are being loaded from the database just now.
/// </summary>
public static class LoadingHandler
{
    private static readonly HashSet<Type> Loading = new HashSet<Type>();

    public static void Set(Type type)
    {
        lock (Loading) {
            Loading.Add(type);
        }
    }

    public static void Reset(Type type)
    {
        lock (Loading) {
            Loading.Remove(type);
        }
    }
}
}
