using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Common;
using System.Data.Entity;
using System.Linq;
using System.Reflection;
using Rendazo.MeinGeld.DatabaseAccess.ModelInterfaces;
using Rendazo.MeinGeld.DatabaseAccess.UnitOfWorkInterfaces;

namespace Rendazo.MeinGeld.DatabaseAccess.UnitOfWork
{
/// <summary>
/// Base of the caller's entity classes: the key Id, the state the unit of work keeps on an entity,
/// a snapshot of its values, its links to other entities and reading it without Entity Framework.
/// Its own state properties are [NotMapped]: they are no columns.
/// </summary>
public abstract class PocoBase : IPocoBase
{
    /// <summary>
    /// Reflection results per type, shared by all instances and threads. ClassCleanup empties them.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, PocoTypeInfo> TypeInfos = new ConcurrentDictionary<Type, PocoTypeInfo>();
    /// <summary>
    /// Column positions per type. They are filled by the first reader for a type and reused for
    /// every later reader of that type, which must therefore return the same columns in the same
    /// order.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, Dictionary<string, int>> FieldIdxDicts = new ConcurrentDictionary<Type, Dictionary<string, int>>();

    private Dictionary<string, object?>? _savedState;
    private Dictionary<Type, object>? _dependendSets;

    /// <summary>
    /// Compares entities by id.
    /// </summary>
    public static IComparer<IPocoBase> Comparer { get; } = Comparer<IPocoBase>.Create((x, y) => (x?.GetId() ?? 0).CompareTo(y?.GetId() ?? 0));

    /// <summary>
    /// The key; 0 until the unit of work gives the next id.
    /// </summary>
    public int Id { get; set; }

    [NotMapped]
    public bool IsNew { get; set; } = true;

    [NotMapped]
    public IUnitOfWork UnitOfWork { get; set; } = null!;

    [NotMapped]
    public bool Attaching { get; set; }

    [NotMapped]
    public bool Detaching { get; set; }

    [NotMapped]
    public bool IsDeleted { get; set; }

    [NotMapped]
    public bool IsDeletedNotYetSaved { get; set; }

    [NotMapped]
    public string? DeleteStack { get; set; }

    [NotMapped]
    public string? DeleteSaveStack { get; set; }

    [NotMapped]
    public bool PropertyChangedLocked { get; set; }

    /// <summary>
    /// Text a subclass gives for the log of a failed save.
    /// </summary>
    public virtual string? ExceptionInfo => null;

    /// <summary>
    /// Name of the rowversion property, read and written by reflection. A subclass with another
    /// column overrides it.
    /// </summary>
    public virtual string RowVersionColumnName => "SSMA_TimeStamp";

    public string TableName => UnitOfWork?.PocoKeySupport?.ModelSetInfos?.FirstOrDefault(i => i.Type == GetType())?.TableName ?? string.Empty;

    /// <summary>
    /// The rowversion column's value as a number.
    /// </summary>
    public long RowVersion => GetType().GetProperty(RowVersionColumnName)?.GetValue(this) is byte[] bytes
                                  ? bytes.Aggregate(0L, (value, b) => (value << 8) | b)
                                  : 0;

    public Dictionary<string, int>? FieldIdxDict => FieldIdxDicts.TryGetValue(GetType(), out var dict) ? dict : null;

    private PocoTypeInfo Info => GetTypeInfo(GetType());

    public int GetId()
    {
        // An id is drawn only when the unit of work is also an id generator. A non-positive answer
        // leaves Id at 0.
        if (!HasId() && UnitOfWork is IUnitOfWorkIdGenerator idGenerator) {
            int nextId = idGenerator.GetNextId(this);
            if (nextId > 0) {
                Id = nextId;
            }
        }

        return Id;
    }

    public bool HasId()
    {
        return Id > 0;
    }

    public void UpdateRowVersion(long rowVersion)
    {
        byte[] bytes = BitConverter.GetBytes(rowVersion);
        // Reversed so the first byte is the most significant, matching RowVersion's reading on a
        // little-endian machine. For example, 258 is stored ending in 01 02 and reads back as
        // 1*256+2=258.
        Array.Reverse(bytes);
        GetType().GetProperty(RowVersionColumnName)?.SetValue(this, bytes);
    }

    #region snapshot
    public void SavePocoState()
    {
        // Only Values go into the snapshot, not references or collections. Byte arrays are kept by
        // reference.
        _savedState = Info.Values.ToDictionary(p => p.Name, p => p.GetValue(this));
    }

    public void RestorePocoState()
    {
        if (_savedState == null) {
            return;
        }

        foreach (PropertyInfo property in Info.Values) {
            property.SetValue(this, _savedState[property.Name]);
        }
    }

    public void DropSavedState()
    {
        _savedState = null;
    }

    /// <summary>
    /// Takes the values of a newer copy from the database, but keeps this entity's own unsaved changes.
    /// </summary>
    public void CopyFromWithPreserveChanges(IPocoBase other)
    {
        var entry = UnitOfWork?.GetObjectStateEntry(this);
        Func<PropertyInfo, object?>? original = null;
        // Original values come from Entity Framework for a tracked entity that is not Added,
        // otherwise from the snapshot. With neither, every value is copied.
        if (entry != null && entry.State != EntityState.Added) {
            original = p => entry.OriginalValues[p.Name];
        } else if (_savedState != null) {
            original = p => _savedState[p.Name];
        }

        foreach (PropertyInfo property in Info.Values) {
            // A property is overwritten only when it still equals its original value. For example,
            // with original "A", current "B" and other "C", "B" stays. The structural comparer
            // compares byte arrays such as the row version by content.
            if (original == null || StructuralComparisons.StructuralEqualityComparer.Equals(original(property), property.GetValue(this))) {
                property.SetValue(this, property.GetValue(other));
            }
        }

        if (original != null && entry != null) {
            // The newer row's values become the originals, so edits kept here still count as
            // Modified against that row.
            entry.ApplyOriginalValues(other);
        }
    }
    #endregion

    #region hooks
    public virtual void BeforeSave()
    {
    }

    public virtual void AfterSave(IStateInfo stateInfo)
    {
    }

    public virtual void BeforeDelete()
    {
    }

    public virtual void AfterDelete()
    {
    }

    public virtual void AfterLoadFromDb()
    {
    }
    #endregion

    #region links
    /// <summary>
    /// The entities this one references through its navigation properties, with their foreign key property (Nav + "Id").
    /// </summary>
    public IEnumerable<ILinkedEntity> GetLinkedEntities(LinkedEntityType linkedEntityType, bool skipNullSets)
    {
        // The foreign key is found by convention as the navigation name plus "Id". With
        // ForeignKey, references without such a property are left out. A missing or null key reads
        // as 0.
        foreach (PropertyInfo reference in Info.References) {
            var entity = reference.GetValue(this) as IPocoBase;
            PropertyInfo? idProperty = GetType().GetProperty(reference.Name + "Id");
            if ((skipNullSets && entity == null) || (linkedEntityType == LinkedEntityType.ForeignKey && idProperty == null)) {
                continue;
            }

            yield return new LinkedEntity(entity, idProperty?.Name ?? string.Empty, Convert.ToInt32(idProperty?.GetValue(this) ?? 0));
        }
    }

    /// <summary>
    /// Adds this entity to its unit of work's repository.
    /// </summary>
    public void AddToRepository()
    {
        object? repository = UnitOfWork?.GetRepositoryByEntityType(GetType());
        // Needs a public Add whose parameter is exactly the runtime type. Without such a method,
        // or without a unit of work, nothing happens.
        repository?.GetType().GetMethod("Add", new[] { GetType() })?.Invoke(repository, new object[] { this });
    }

    /// <summary>
    /// The entities of TDependent that depend on this one, taken from the repository once and kept until ResetDependendSets.
    /// </summary>
    protected IEnumerable<TDependent> DependendSet<TDependent>(Func<TDependent, bool> isDependent) where TDependent : class, IPocoBase
    {
        // Cached per dependent type. Later changes in the repository are not seen until
        // ResetDependendSets.
        _dependendSets ??= new Dictionary<Type, object>();
        if (!_dependendSets.TryGetValue(typeof(TDependent), out object set)) {
            set = UnitOfWork.GetRepository<TDependent>().GetAll().Where(isDependent).ToList();
            _dependendSets[typeof(TDependent)] = set;
        }

        return (IEnumerable<TDependent>)set;
    }

    public void ResetDependendSets()
    {
        _dependendSets = null;
    }

    /// <summary>
    /// Lets go of the unit of work and the referenced entities.
    /// </summary>
    public void ResetReferences()
    {
        foreach (PropertyInfo reference in Info.References) {
            reference.SetValue(this, null);
        }

        ResetDependendSets();
        UnitOfWork = null!;
    }

    /// <summary>
    /// Takes this deleted entity out of the collections of the entities it references.
    /// </summary>
    public void UpdateNavPropsOnDelete()
    {
        foreach (object parent in Info.References.Select(r => r.GetValue(this)).Where(p => p != null)) {
            foreach (PropertyInfo collection in GetTypeInfo(parent.GetType()).Collections) {
                // Only collections implementing IList are updated. Contains and Remove use the
                // element's Equals.
                if (collection.GetValue(parent) is IList list && list.Contains(this)) {
                    list.Remove(this);
                }
            }
        }
    }
    #endregion

    #region reading without Entity Framework
    /// <summary>
    /// A new entity of the type with the values of the reader's current row.
    /// </summary>
    public static object LoadDataFromReader(Type type, DbDataReader reader)
    {
        // A cached column map is reused even if this reader's columns differ.
        Dictionary<string, int> fieldIdxDict = FieldIdxDicts.TryGetValue(type, out var dict) ? dict : InitFieldIdxDict(type, reader);
        object poco = Activator.CreateInstance(type);
        foreach (PropertyInfo property in GetTypeInfo(type).Values) {
            if (fieldIdxDict.TryGetValue(property.Name, out int idx)) {
                object value = reader.GetValue(idx);
                Type target = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                // DBNull becomes null, and other values are converted to the property's underlying
                // type. Columns without a property are ignored, and properties without a column
                // keep their defaults.
                property.SetValue(poco, value is DBNull ? null : target.IsInstanceOfType(value) ? value : Convert.ChangeType(value, target));
            }
        }

        return poco;
    }

    /// <summary>
    /// Notes which column of the reader holds which property of the type.
    /// </summary>
    public static Dictionary<string, int> InitFieldIdxDict(Type type, DbDataReader reader)
    {
        var dict = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < reader.FieldCount; i++) {
            // Names match case-insensitively. For a duplicate column name, the last index wins.
            dict[reader.GetName(i)] = i;
        }

        // Replaces any earlier map for the type.
        return FieldIdxDicts[type] = dict;
    }

    /// <summary>
    /// true when an entity type known here has a navigation property of this name.
    /// </summary>
    public static bool NavProperty(string name)
    {
        // Only types whose info was already built here are searched.
        return TypeInfos.Values.Any(i => i.References.Concat(i.Collections).Any(p => p.Name == name));
    }

    public static void ClassCleanup()
    {
        TypeInfos.Clear();
        FieldIdxDicts.Clear();
    }

    private static PocoTypeInfo GetTypeInfo(Type type)
    {
        return TypeInfos.GetOrAdd(type, t => new PocoTypeInfo(t));
    }
    #endregion

    private class PocoTypeInfo
    {
        public PocoTypeInfo(Type type)
        {
            // Only public, readable and writable, non-indexer properties without [NotMapped].
            var properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                                 .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0 && !p.IsDefined(typeof(NotMappedAttribute)))
                                 .ToList();
            // Value types include enums, DateTime and nullables, plus string and byte[].
            Values = properties.Where(p => p.PropertyType.IsValueType || p.PropertyType == typeof(string) || p.PropertyType == typeof(byte[])).ToArray();
            References = properties.Where(p => typeof(IPocoBase).IsAssignableFrom(p.PropertyType)).ToArray();
            // Generic collections whose first type argument is an entity type.
            Collections = properties.Where(p => p.PropertyType.IsGenericType && typeof(IEnumerable).IsAssignableFrom(p.PropertyType)
                                                && typeof(IPocoBase).IsAssignableFrom(p.PropertyType.GetGenericArguments()[0]))
                                    .ToArray();
        }

        public PropertyInfo[] Values { get; }

        public PropertyInfo[] References { get; }

        public PropertyInfo[] Collections { get; }
    }

    private class LinkedEntity : ILinkedEntity
    {
        public LinkedEntity(IPocoBase? entity, string idName, int id)
        {
            Entity = entity;
            IdName = idName;
            Id = id;
        }

        public IPocoBase? Entity { get; }

        public string IdName { get; }

        public int Id { get; }
    }
}
}
