/*
 * Declares the unit of work that the provider hands out. It offers typed repositories per entity
 * type, creation of entities that already carry ids, and Save returning a count. Edits can be
 * cancelled for all entities, for one type or for one entity, and changes can be queried through
 * Entity Framework state entries. Events report disposal, connection failures while saving and
 * save conflicts. The example uses GetRepository, CreateObject and Save, and reaches direct SQL by
 * casting to IDirectSql.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Core;
using System.Data.Entity.Core.Objects;
using Rendazo.MeinGeld.DatabaseAccess.RepositoryInterfaces;

namespace Rendazo.MeinGeld.DatabaseAccess.UnitOfWorkInterfaces
{
/// <summary>
/// A unit of work: cached repositories, new entities with ids, save, cancel and change detection.
/// </summary>
public interface IUnitOfWork : IDisposable
{
    string Name { get; }

    bool Disposed { get; }

    IPocoKeySupport PocoKeySupport { get; set; }

    EntityRepositoryParameter EntityRepositoryParameter { get; }

    bool BlockDetectChanges { get; set; }

    bool GetLinkedEntitiesSkipsNullSets { get; set; }

    bool SaveEventDisabled { get; }

    event Action<IUnitOfWork> Disposing;

    event Action<ExceptionOnOpenConnectionForSaveArgs> ExceptionOnOpenConnectionForSave;

    event ConflictsOnSaveDelegate ConflictsOnSave;

    /// <summary>
    /// Buchung.Konto depends on this returning an entity whose Id is set before Save, so the
    /// foreign key value can be copied at once.
    /// </summary>
    TEntity CreateObject<TEntity>() where TEntity : class, IPocoBase;

    IEntityRepository<T> GetRepository<T>() where T : class, IPocoBase;

    IEntityRepository GetRepositoryByEntityType(Type type);

    IActiveEntities<T> CreateActiveEntities<T>() where T : class, IPocoBase;

    int Save();

    void CancelEdit();

    bool CancelEdit(string fullTypeName);

    void CancelEdit(object entity);

    void DetectChanges();

    bool Changed();

    bool Changed(object entity);

    void Refresh(RefreshMode refreshMode, object entity);

    void Refresh(RefreshMode refreshMode, IEnumerable collection);

    /// <summary>
    /// Pairs with EnableSaveEvent; SaveEventDisabled reports which of the two was called last.
    /// </summary>
    void DisableSaveEvent();

    void EnableSaveEvent();

    IEnumerable<T> GetAddedEntities<T>() where T : class;

    IEnumerable<T> GetDeletedEntities<T>() where T : class;

    IEnumerable<T> GetModifiedEntities<T>(bool detectChanges = true) where T : class;

    IEnumerable<string> GetModifiedProperties<T>(T entity);

    IEnumerable<T> ManagedEntities<T>(bool skipDeleted = false);

    IEnumerable<ObjectStateEntry> GetObjectStateEntries();

    IEnumerable<ObjectStateEntry> GetObjectStateEntries(EntityState state);

    ObjectStateEntry GetObjectStateEntry(object entity);

    void EntityAdded(IPocoBase entity);

    void EntityDeleted(IPocoBase entity);

    void HandleExceptionOnOpenConnectionForSave(ExceptionOnOpenConnectionForSaveArgs args);
}
}
