/*
 * Defines the repository contract. The untyped IEntityRepository is what the unit of work calls to
 * tell each repository that the context changed. The typed IEntityRepository<T> offers queries,
 * add, delete, attach, detach and change checks over one entity type. Repositories report changes
 * through ObjectSetChanged, whose arguments carry the kind of change, the entity if there is one,
 * whether another unit of work caused it, and the StateInfos of a save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Rendazo.MeinGeld.DatabaseAccess.UnitOfWorkInterfaces;

namespace Rendazo.MeinGeld.DatabaseAccess.RepositoryInterfaces
{
/// <summary>
/// What the unit of work calls on each of its repositories.
/// </summary>
public interface IEntityRepository
{
    string TypeName { get; }

    string EntitySetName { get; }

    string TableName { get; }

    /// <summary>
    /// stateInfos is typed as object here; ObjectSetChangedEventArgs turns anything that is not an
    /// IStateInfos into null.
    /// </summary>
    void ContextChanged(ObjectSetChangedTypes objectSetChangedType, bool invokedByOtherUnitOfWork,
                        IEnumerable<int> keysOfDeletedEntities, bool dontCallObjectSetChanged, object stateInfos);

    void DoObjectSetChanged(ObjectSetChangedTypes objectSetChangedType, bool invokedByOtherUnitOfWork, object stateInfos);

    void ResetReferencesInPocos();
}

/// <summary>
/// The entities of one type in a unit of work: read on first use, kept sorted by id.
/// </summary>
public interface IEntityRepository<T> : IEntityRepository where T : class, IPocoBase
{
    /// <summary>
    /// Handlers can use InvokedByOtherUnitOfWork to tell a change caused by another unit of work
    /// from one caused in this one.
    /// </summary>
    event ObjectSetChangedDelegate ObjectSetChanged;

    IUnitOfWork UnitOfWork { get; set; }

    T CreateObject();

    bool Changed();

    void CancelEdit();

    IQueryable<T> AsQueryable();

    IEnumerable<T> GetAll();

    IEnumerable<T> Where(Expression<Func<T, bool>> expression);

    /// <summary>
    /// Besides the expression overload there is a string form of the filter.
    /// </summary>
    IEnumerable<T> Where(string expression);

    T Single(Expression<Func<T, bool>> expression);

    T First();

    T First(Expression<Func<T, bool>> expression);

    T FirstOrDefault();

    T FirstOrDefault(Expression<Func<T, bool>> expression);

    T GetById(int id);

    IEnumerable<TResult> Select<TResult>(Expression<Func<T, TResult>> selector);

    IQueryable<T> Distinct(IEqualityComparer<T> comparer);

    int Count();

    int Count(Expression<Func<T, bool>> expression);

    bool All(Expression<Func<T, bool>> expression);

    bool Any(Expression<Func<T, bool>> expression);

    void Add(T entity);

    void Delete(T entity);

    void RemoveAt(int index);

    void Clear();

    void Attach(T entity);

    void Detach(T entity);

    IEnumerable<T> ManagedEntities(bool skipDeleted = false);
}

/// <summary>
/// The kinds of change an ObjectSetChangedEventArgs can report.
/// </summary>
public enum ObjectSetChangedTypes
{
    Saved,
    Cancelling,
    Cancelled,
    InformAlways,
    AddedDirectly,
    DeletedDirectly,
    Attached,
    Detached,
    DetectedChanges,
    UpdateAfterSaveChanges,
    CancelEdit
}

public delegate void ObjectSetChangedDelegate(object sender, ObjectSetChangedEventArgs e);

/// <summary>
/// What changed in a repository: the kind of change, the entity if one, and the StateInfos of a save.
/// </summary>
public class ObjectSetChangedEventArgs : EventArgs
{
    public ObjectSetChangedEventArgs(ObjectSetChangedTypes objectSetChangedType, object? entity, bool invokedByOtherUnitOfWork, object? stateInfos)
    {
        ObjectSetChangedType = objectSetChangedType;
        Entity = entity;
        InvokedByOtherUnitOfWork = invokedByOtherUnitOfWork;
        // The cast uses "as", so a wrong type becomes null instead of throwing.
        StateInfos = stateInfos as IStateInfos;
    }

    public ObjectSetChangedTypes ObjectSetChangedType { get; }

    public object? Entity { get; }

    public bool InvokedByOtherUnitOfWork { get; }

    public IStateInfos? StateInfos { get; }
}
}
