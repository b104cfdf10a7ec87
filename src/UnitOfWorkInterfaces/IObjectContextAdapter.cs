/*
 * Puts the ObjectContext behind an interface for the unit of work. It covers direct SQL, refresh,
 * state entries, change detection, cancelling, object creation and saving, and raises
 * ObjectMaterialized for loaded entities. As an IDisposable, the adapter is disposed by whoever
 * owns it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core;
using System.Data.Entity.Core.Objects;

namespace Rendazo.MeinGeld.DatabaseAccess.UnitOfWorkInterfaces
{
public delegate void PocoMaterializedDelegate(object sender, object args);

/// <summary>
/// The unit of work's access to its ObjectContext.
/// </summary>
public interface IObjectContextAdapter : IDisposable
{
    event PocoMaterializedDelegate ObjectMaterialized;

    void ExecuteStoreCommand(string commandText, params object[] parameter);

    ObjectResult<T> ExecuteStoreQuery<T>(string commandText, params object[] parameter);

    /// <summary>
    /// Unlike the two calls above, this one takes its parameter array without params, so callers
    /// pass an array explicitly.
    /// </summary>
    DbDataReader ExecuteSqlReader(string commandText, object[] parameter);

    void Refresh(RefreshMode refreshMode, object entity);

    void Refresh(RefreshMode refreshMode, IEnumerable collection);

    IEnumerable<ObjectStateEntry> GetObjectStateEntries();

    IEnumerable<ObjectStateEntry> GetObjectStateEntries(EntityState state);

    void AddEntityByEntitySetName(string entitySetName, object entity);

    IObjectSet<T> CreateObjectSet<T>() where T : class;

    IEnumerable<string> GetTypeNamesOfChangedEntities();

    IEnumerable<string> GetModifiedProperties<T>(T entity);

    /// <summary>
    /// detectChanges defaults to true; pass false to read the modified entities without asking for
    /// change detection first.
    /// </summary>
    IEnumerable<T> GetModifiedEntities<T>(bool detectChanges = true);

    IEnumerable<T> GetAddedEntities<T>() where T : class;

    IEnumerable<T> GetDeletedEntities<T>() where T : class;

    IEnumerable<T> GetEntitiesFromStateEntries<T>(IEnumerable<ObjectStateEntry> stateEntries);

    /// <summary>
    /// Takes Entity Framework's SaveOptions; the support argument is optional and defaults to null.
    /// </summary>
    int SaveChanges(SaveOptions saveOptions, IObjectContextSaveChangesSupport support = null);

    void DetectChanges();

    bool Changed();

    bool Changed(string elementTypeName);

    bool Changed(object entity);

    void CancelEdit();

    bool CancelEdit(string fullTypeName);

    /// <summary>
    /// Unlike the other CancelEdit overloads, the per-entity form returns a string.
    /// </summary>
    string CancelEdit(object entity);

    T CreateObject<T>() where T : class;

    IEnumerable<T> ManagedEntities<T>(bool skipDeleted);

    ObjectStateEntry GetObjectStateEntry(object entity);

    ObjectStateEntry GetObjectStateEntryByKey(EntityKey key);

    void Detach(ObjectStateEntry stateEntry);
}
}
