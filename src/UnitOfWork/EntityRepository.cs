/*
 * Keeps an in-memory collection (Data) of the entities of type T, which every query method
 * refreshes first through CheckAndUpdateData. A refresh rereads the database only when Data
 * reports that an update is required. The read goes through the object set, or through a
 * hand-built SELECT when the unit of work's parameters ask for direct SQL and the unit of work
 * implements IDirectSql. Add, Delete, Attach and Detach change the object set and Data together,
 * then set the entity's own flags and notify the unit of work and ObjectSetChanged subscribers.
 * ContextChanged is where the unit of work reports saves and cancellations.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Core.Objects.DataClasses;
using System.Linq;
using Rendazo.MeinGeld.DatabaseAccess.ModelInterfaces;
using Rendazo.MeinGeld.DatabaseAccess.RepositoryInterfaces;
using Rendazo.MeinGeld.DatabaseAccess.UnitOfWorkInterfaces;
using Rendazo.Utils.Classes;
using Rendazo.Utils.Interfaces;
using System;
using System.Linq.Expressions;

namespace Rendazo.MeinGeld.DatabaseAccess.UnitOfWork
{
    public class EntityRepository<T>: IEntityRepository<T>,
        IEntityRepository where T : class, IPocoBase
    {
        #region Konstruktoren 

        /// <summary>
        /// Created once in the constructor; used for adding, deleting, attaching, detaching and for
        /// the non-SQL read.
        /// </summary>
        private readonly IObjectSet<T> _objectSet;
        private readonly IObjectContextAdapter _objectContextAdapter;

        /// <summary>
        /// Data is created before UnitOfWork is assigned through its property, so the setter
        /// already fills _directSql and _entitySetInfo during construction.
        /// </summary>
        public EntityRepository(IObjectContextAdapter objectContextAdapter, IUnitOfWork unitOfWork)
        {
            Data = new EntityRepositoryCollection<T>();
            _objectSet = objectContextAdapter.CreateObjectSet<T>();
            _objectContextAdapter = objectContextAdapter;
            UnitOfWork = unitOfWork;
        }



        #endregion

        #region UnitOfWork

        private IUnitOfWork _unitOfWork;

        public IUnitOfWork UnitOfWork
        {
            get { return _unitOfWork; }
            // Assigning null keeps the previous _directSql and _entitySetInfo. If PocoKeySupport
            // or its ModelSetInfos is null, _entitySetInfo is left unchanged, and while it is null
            // TypeName, EntitySetName and TableName throw NullReferenceException.
            set
            {
                _unitOfWork = value;
                // Hier muss eine Änderung der Beziehungen zum UnitOfWork berücksichtigt werden.
                if (_unitOfWork != null)
                {
                    _directSql = _unitOfWork as IDirectSql;

                    if (_unitOfWork.PocoKeySupport != null && UnitOfWork.PocoKeySupport.ModelSetInfos != null)
                    {
                        // Matches on exact type; when no set info is registered for T, this yields
                        // null.
                        _entitySetInfo = _unitOfWork.PocoKeySupport.ModelSetInfos.FirstOrDefault(i => i.Type == typeof(T));
                    }

                }
            }
        }

        private IDirectSql _directSql;
        private IModelSetInfo _entitySetInfo;

        #endregion

        #region Datenobjekt

        /// <summary>
        /// Cached entities served by all query methods; also the lock object for reloads.
        /// </summary>
        internal EntityRepositoryCollection<T> Data { get; set; }

        #endregion


        #region IContextChanged

        /// <summary>
        /// Holds the subscribers; Target is null when nobody is subscribed, and then
        /// OnObjectSetChanged raises nothing.
        /// </summary>
        private readonly RendazoWeakDelegate<ObjectSetChangedDelegate> _weakObjectSetChanged =
            new RendazoWeakDelegate<ObjectSetChangedDelegate>();


        public event ObjectSetChangedDelegate ObjectSetChanged
        {
            add { _weakObjectSetChanged.Add(value); }
            remove { _weakObjectSetChanged.Remove(value); }
        }

        #endregion

        #region Basisinformationen

        public string TypeName
        {
            get { return _entitySetInfo.FullElementTypename; }
        }

        public string EntitySetName
        {
            get { return _entitySetInfo.EntitySetName; }
        }

        public string TableName
        {
            get { return _entitySetInfo.TableName; }
        }

        public T CreateObject()
        {
            return UnitOfWork.CreateObject<T>();
        }

        /// <summary>
        /// Changes are detected first so that edits made to POCOs since the last detection are
        /// visible to the adapter's per-type check.
        /// </summary>
        public bool Changed()
        {
            UnitOfWork.DetectChanges();

            return _objectContextAdapter.Changed(TypeName);
        }

        public void CancelEdit()
        {
            UnitOfWork.CancelEdit(TypeName);
        }


        /// <summary>
        /// Starts at -1 so the first row-version query takes every row with SSMA_TimeStamp above
        /// -1. After a non-empty read it becomes the highest RowVersion: rows with versions 5 and 9
        /// make the next query use SSMA_TimeStamp &gt; 9. Nothing in this class lowers or resets
        /// it.
        /// </summary>
        private long _lastRowVersion = -1;


        public void ResetReferencesInPocos()
        {
            Data.ResetReferencesInPocos();
        }


        /// <summary>
        /// For its own unit of work, Data is brought in line with the context's state entries. From
        /// another unit of work, only InformAlways marks Data stale (passing the deleted keys), so
        /// the next query reloads; other change types leave Data as it is. The event is raised with
        /// a null entity unless dontCallObjectSetChanged is set.
        /// </summary>
        public void ContextChanged(ObjectSetChangedTypes objectSetChangedType, bool invokedByOtherUnitOfWork,
            IEnumerable<int> keysOfDeletedEntities, bool dontCallObjectSetChanged, object stateInfos)
        {
            if (!invokedByOtherUnitOfWork)
            {
                UpdateDataFromStateEntries(objectSetChangedType);
            }
            else
            {
                if (objectSetChangedType == ObjectSetChangedTypes.InformAlways)
                {
                    Data.SetUpdateRequired(keysOfDeletedEntities);
                }
            }

            if (!dontCallObjectSetChanged)
            {
                OnObjectSetChanged(objectSetChangedType, null, invokedByOtherUnitOfWork, stateInfos);
            }
        }

        /// <summary>
        /// Raises the event only; Data is not touched.
        /// </summary>
        public void DoObjectSetChanged(ObjectSetChangedTypes objectSetChangedType, bool invokedByOtherUnitOfWork,
            object stateInfos)
        {
            OnObjectSetChanged(objectSetChangedType, null, invokedByOtherUnitOfWork, stateInfos);
        }

        #region private 

        /// <summary>
        /// Only entries whose entity type equals T exactly are handled; derived types are skipped
        /// by the GetType comparison.
        /// </summary>
        private void UpdateDataFromStateEntries(ObjectSetChangedTypes objectSetChangedType)
        {
            foreach (ObjectStateEntry s in UnitOfWork.GetObjectStateEntries())
            {
                if (s.Entity == null || s.Entity.GetType() != typeof(T))
                {
                    continue;
                }

                // While cancelling, pending changes are reversed in Data: entries still marked
                // Deleted go back into Data, and entries marked Added are taken out and their
                // navigation properties and dependent sets undone.
                if (objectSetChangedType == ObjectSetChangedTypes.Cancelling)
                {
                    if (s.State == EntityState.Deleted)
                    {
                        if (s.Entity is T addedPoco)
                        {
                            Data.Add(addedPoco);
                        }
                    }
                    
                    if (s.State == EntityState.Added)
                    {
                        if (s.Entity is T deletedPoco)
                        {
                            Data.Remove(deletedPoco);

                            deletedPoco.UpdateNavPropsOnDelete();
                            deletedPoco.ResetDependendSets();
                        }
                    }
                }

                // After cancellation, each entity returns to the snapshot taken by SavePocoState,
                // and the snapshot is then dropped.
                if (objectSetChangedType == ObjectSetChangedTypes.Cancelled)
                {
                    if (s.Entity is T cancelledPoco)
                    {
                        cancelledPoco.RestorePocoState();
                        cancelledPoco.ResetDependendSets();
                        cancelledPoco.DropSavedState();
                    }
                }

                if (objectSetChangedType == ObjectSetChangedTypes.Saved)
                {
                    (s.Entity as T)?.DropSavedState();
                }
            }

            // Sorting is checked once after all saved entries have dropped their snapshots, not
            // per entry.
            if (objectSetChangedType == ObjectSetChangedTypes.Saved)
            {
                Data.CheckSort();
            }
        }

        protected void OnObjectSetChanged(ObjectSetChangedTypes objectSetChangedType, object entity,
            bool invokedByOtherUnitOfWork, object stateInfos)
        {
            _weakObjectSetChanged.Target?.Invoke(this,
                new ObjectSetChangedEventArgs(objectSetChangedType, entity, invokedByOtherUnitOfWork, stateInfos));
        }
        #endregion



        #endregion

        #region IQueryable

        /// <summary>
        /// Like every query method below, this first calls CheckAndUpdateData and then answers from
        /// Data, so the query runs in memory and not in the database.
        /// </summary>
        public IQueryable<T> AsQueryable()
        {
            CheckAndUpdateData();

            return Data.GetData().AsQueryable();
        }

        public IEnumerable<T> GetAll()
        {
            CheckAndUpdateData();

            return Data.GetData();
        }

        public IEnumerable<T> Where(Expression<Func<T, bool>> expression)
        {
            CheckAndUpdateData();

            return Data.Where(expression);
        }

        public IEnumerable<T> Where(string expression)
        {
            CheckAndUpdateData();

            return Data.Where(expression);
        }

        public T Single(Expression<Func<T, bool>> expression)
        {
            CheckAndUpdateData();

            return Data.Single(expression);
        }

        public T First()
        {
            CheckAndUpdateData();

            return Data.First();
        }

        public T First(Expression<Func<T, bool>> expression)
        {
            CheckAndUpdateData();

            return Data.First(expression);
        }

        public T FirstOrDefault()
        {
            CheckAndUpdateData();

            return Data.FirstOrDefault();
        }

        public T FirstOrDefault(Expression<Func<T, bool>> expression)
        {
            CheckAndUpdateData();

            return Data.FirstOrDefault(expression);
        }

        public T GetById(int id)
        {
            CheckAndUpdateData();

            return Data.GetById(id);
        }

        public IEnumerable<TResult> Select<TResult>(Expression<Func<T, TResult>> selector)
        {
            CheckAndUpdateData();

            return Data.Select(selector);
        }

        public IQueryable<T> Distinct(IEqualityComparer<T> comparer)
        {
            CheckAndUpdateData();

            return Data.Distinct(comparer);
        }

        public int Count()
        {
            CheckAndUpdateData();

            return Data.Count();
        }

        public int Count(Expression<Func<T, bool>> expression)
        {
            CheckAndUpdateData();

            return Data.Count(expression);
        }

        public bool All(Expression<Func<T, bool>> expression)
        {
            CheckAndUpdateData();

            return Data.All(expression);
        }


        public bool Any(Expression<Func<T, bool>> expression)
        {
            CheckAndUpdateData();

            return Data.Any(expression);
        }


        #endregion

        #region Wartung

        /// <summary>
        /// A null entity is ignored. Data is refreshed before the entity is put into it.
        /// </summary>
        public void Add(T entity)
        {
            if (entity == null)
            {
                return;
            }

            CheckAndUpdateData();

            // An entity that already has a unit of work keeps it, so the EntityAdded notice below
            // goes to that unit of work, which need not be this repository's.
            if (entity.UnitOfWork == null)
            {
                entity.UnitOfWork = UnitOfWork;
            }

            _objectSet.AddObject(entity);

            // GetId is called only for its effect when the entity has no id yet; its result is
            // discarded.
            if (!entity.HasId())
            {
                entity.GetId();
            }
 


            Data.Add(entity);

            // Clears the delete markers, so an entity added again after Delete no longer counts as
            // deleted.
            entity.DeleteStack = null;
            entity.IsDeletedNotYetSaved = false;
            entity.ResetDependendSets();
            entity.UnitOfWork.EntityAdded(entity);
            OnObjectSetChanged(ObjectSetChangedTypes.AddedDirectly, entity, false, null);
        }

        /// <summary>
        /// The state entry is read first; a persisted entity that the context does not track is
        /// attached so that it can be marked deleted. New entities are never attached here.
        /// </summary>
        public void Delete(T entity)
        {
            if (entity == null)
            {
                return;
            }

            var stateEntry = UnitOfWork.GetObjectStateEntry(entity);

            if (!entity.IsNew)
            {
                CheckAndUpdateData();
                if (stateEntry == null)
                {
                    Attach(entity);
                    stateEntry = UnitOfWork.GetObjectStateEntry(entity);
                }
            }

            entity.BeforeDelete();
            entity.UpdateNavPropsOnDelete();
            Data.Remove(entity);
            // Changes are detected after the navigation properties are updated, before the entry's
            // state is checked.
            UnitOfWork.DetectChanges();

            if (stateEntry != null)
            {
                if (stateEntry.State != EntityState.Deleted)
                {
                    // DeleteObject runs only when the entry is not already Deleted and the entity
                    // is either persisted or in the Added state; a new entity in any other state
                    // is left to the context.
                    if (!entity.IsNew || stateEntry.State == EntityState.Added)
                    {
                        _objectSet.DeleteObject(entity);
                    }
                }
            }

            
            // Stores a stack text on the entity only when the unit of work's parameters ask for
            // it; otherwise the value from any earlier call stays.
            if (UnitOfWork.EntityRepositoryParameter.SaveStackOnDelete)
            {
                entity.DeleteStack = Rendazo.Utils.Classes.Utils.GetStackAsString(Int32.MaxValue, 0, b => b.Contains("Rendazo")).Trim();
            }

            entity.IsDeletedNotYetSaved = true;
            entity.ResetDependendSets();
            entity.AfterDelete();
            entity.UnitOfWork.EntityDeleted(entity);
            OnObjectSetChanged(ObjectSetChangedTypes.DeletedDirectly, entity, false, null);
        }


        /// <summary>
        /// The index refers to the enumeration order of Data; ElementAt throws
        /// ArgumentOutOfRangeException when it is out of range.
        /// </summary>
        public void RemoveAt(int index)
        {
            CheckAndUpdateData();
            var toDelete = Data.GetData().ElementAt(index);
            Delete(toDelete);
        }

        /// <summary>
        /// Changes are detected once up front, and BlockDetectChanges is held true for the loop.
        /// The finally block restores the previous value even if a Delete throws. GetAll is re-read
        /// on every pass because each Delete removes one entity from Data.
        /// </summary>
        public void Clear()
        {
            UnitOfWork.DetectChanges();

            var blockDetectChanges = UnitOfWork.BlockDetectChanges;
            
            UnitOfWork.BlockDetectChanges = true;
            try
            {
                while (GetAll().Any())
                {
                    Delete(FirstOrDefault());
                }
            }
            finally
            {
                UnitOfWork.BlockDetectChanges = blockDetectChanges;
            }
        }

        /// <summary>
        /// Attaching stays true for the whole call and is reset in finally, including the early
        /// returns.
        /// </summary>
        public void Attach(T entity)
        {
            entity.Attaching = true;

            try
            {
                // An entity that is already tracked is left as it is, and no event is raised.
                if (UnitOfWork.GetObjectStateEntry(entity) != null)
                {
                    return;
                }

                try
                {
                    _objectSet.Attach(entity);
                }
                catch (InvalidOperationException)
                {
                    if (DefaultLogging.LogLevel != RendazoLogLevel.NONE)
                    {
                        DefaultLogging.LogExceptionMessage("InvalidOperation in Attach");
                    }

                    return;
                }

                // The snapshot taken here is the state that RestorePocoState returns to when a
                // Cancelled notice reaches UpdateDataFromStateEntries.
                entity.SavePocoState();
                entity.UnitOfWork = UnitOfWork;
                OnObjectSetChanged(ObjectSetChangedTypes.Attached, entity, false, null);
            }
            finally
            {
                entity.Attaching = false;
            }
        }

        /// <summary>
        /// Only tracked entities are detached; Data keeps the entity either way.
        /// </summary>
        public void Detach(T entity)
        {
            entity.Detaching = true;

            try
            {
                if (UnitOfWork.GetObjectStateEntry(entity) != null)
                {
                    _objectSet.Detach(entity);
                    OnObjectSetChanged(ObjectSetChangedTypes.Detached, entity, false, null);
                }
            }
            finally
            {
                entity.Detaching = false;
            }
        }

        /// <summary>
        /// Reads the context's tracked entities directly, bypassing Data and any reload.
        /// </summary>
        public IEnumerable<T> ManagedEntities(bool skipDeleted = false)
        {
            return _objectContextAdapter.ManagedEntities<T>(skipDeleted);
        }


        #endregion

        #region private 

        /// <summary>
        /// The flag is tested without the lock, so the common no-reload path stays cheap; reading
        /// and replacing the data happen under the lock on Data.
        /// </summary>
        private void CheckAndUpdateData()
        {
            if (!Data.IsUpdateRequired)
            {
                return;
            }

            lock (Data)
            {
                var newData = ReadDataFromDb();
                Data.UpdateData(newData, UnitOfWork);
            }
        }

        /// <summary>
        /// LoadingHandler is set for T during the read and reset in finally, even if the read
        /// throws. Direct SQL is used only when the parameter is on and the unit of work implements
        /// IDirectSql; otherwise the whole object set is loaded.
        /// </summary>
        private IList<T> ReadDataFromDb()
        {
            LoadingHandler.Set(typeof(T));
            try
            {
                if (UnitOfWork.EntityRepositoryParameter.UseDirectSqlForRead && _directSql != null)
                {
                    return ReadDataFromDbDirect().ToList();
                }

                return _objectSet.ToList();
            }
            finally
            {
                LoadingHandler.Reset(typeof(T));
            }
        }

        private IEnumerable<T> ReadDataFromDbDirect()
        {
            // Rows are ordered by the primary column, which is looked up by table name.
            var primaryColumnName = UnitOfWork.PocoKeySupport.ModelSetInfos.GetNameOfPrimaryColumn(TableName);

            string selectCommand;
            if (UnitOfWork.EntityRepositoryParameter.UseLastRowVersion)
            {
                selectCommand = $"SELECT * FROM {TableName} WHERE SSMA_TimeStamp > {_lastRowVersion} ORDER BY {primaryColumnName};";
            }
            else
            {
                selectCommand = $"SELECT * FROM {TableName} ORDER BY {primaryColumnName};";
            }

            IList<T> freshItems;

            // Both mapping paths move _lastRowVersion only when row versions are in use and rows
            // came back, so an empty result keeps the previous mark.
            if (UnitOfWork.EntityRepositoryParameter.UseOwnDataMapping)
            {
                if (UnitOfWork.EntityRepositoryParameter.UseLastRowVersion)
                {
                    freshItems = UseOwnDataMapping(selectCommand);
                    if (freshItems.Any())
                    {
                        _lastRowVersion = freshItems.Max(p => p.RowVersion);
                    }
                }
                else
                {
                    freshItems = UseOwnDataMapping(selectCommand);
                }
            }
            else
            {
                if (UnitOfWork.EntityRepositoryParameter.UseLastRowVersion)
                {
                    freshItems = _directSql.ExecuteStoreQuery<T>(selectCommand).OfType<T>().ToList();
                    if (freshItems.Any())
                    {
                        _lastRowVersion = freshItems.Max(p => p.RowVersion);
                    }
                }
                else
                {
                    freshItems = _directSql.ExecuteStoreQuery<T>(selectCommand).OfType<T>().ToList();
                }
            }

            return freshItems;
        }

        /// <summary>
        /// Each row is mapped by PocoBase.LoadDataFromReader, and rows that do not yield a T are
        /// skipped. The adapter is cast to ObjectContextAdapter so each mapped entity can be passed
        /// to OnObjectMaterialized, so any other adapter type throws InvalidCastException here. The
        /// reader is disposed by the using block.
        /// </summary>
        private IList<T> UseOwnDataMapping(string sql)
        {
            var newList = new List<T>();
            using (var reader = _directSql.ExecuteSqlReader(sql))
            {
                bool pocosLoaded = false;
                while (reader.Read())
                {
                    var newPoco = PocoBase.LoadDataFromReader(typeof(T), reader) as T;
                    if (newPoco != null)
                    {
                        ((ObjectContextAdapter)_objectContextAdapter).OnObjectMaterialized(newPoco);
                        newList.Add(newPoco);
                        pocosLoaded = true;
                    }
                }

                // When no row produced an entity, InitFieldIdxDict is still given the reader.
                if (!pocosLoaded)
                {
                    PocoBase.InitFieldIdxDict(typeof(T), reader);
                }
            }

            return newList;
        }

        #endregion
    }
}
