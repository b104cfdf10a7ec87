/*
 * Wraps an Entity Framework ObjectContext behind IObjectContextAdapter, switching off lazy loading
 * and proxy creation and re-raising each materialized entity through its own ObjectMaterialized
 * event. Most members pass straight through to the context or its ObjectStateManager. The state
 * queries filter tracked entries by EntityState and CLR type, and the Changed and CancelEdit
 * overloads call DetectChanges first so edits to plain objects are seen as Modified. SaveChanges
 * either delegates directly or, given a support object, opens the connection with retries and runs
 * the support's before, save and after steps inside an explicit transaction. The _dontClose flag,
 * set while opening, carries to the finally block so a connection that was already open stays
 * open.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core;
using System.Data.Entity.Core.EntityClient;
using System.Data.Entity.Core.Mapping;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Core.Objects;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using Rendazo.MeinGeld.DatabaseAccess.ModelInterfaces;
using Rendazo.MeinGeld.DatabaseAccess.RepositoryInterfaces;
using Rendazo.MeinGeld.DatabaseAccess.UnitOfWorkInterfaces;
using Rendazo.Utils.Classes;

namespace Rendazo.MeinGeld.DatabaseAccess.UnitOfWork
{
    /// <summary>
    /// Carries the materialized entity to ObjectMaterialized subscribers.
    /// </summary>
    public class PocoMaterializedEventArgs : EventArgs
    {
        public PocoMaterializedEventArgs(object entity)
        {
            Entity = entity;
        }

        public object Entity { get; }
    }

    public class ObjectContextAdapter : IObjectContextAdapter
    {
        /// <summary>
        /// Owned by the adapter: disposed and set to null in Dispose, after which the other members
        /// dereference it without a check.
        /// </summary>
        private ObjectContext _context;
        /// <summary>
        /// Set by TryOpenConnection and read in the finally block of SaveChanges, so it describes
        /// only the most recent supported save.
        /// </summary>
        private bool _dontClose = false;
        public ObjectContextAdapter(ObjectContext context)
        {
            _context = context;
            // With lazy loading and proxies off, entities materialize as plain instances whose
            // navigation properties stay unloaded until LoadProperty is called, and edits are
            // found only by snapshot comparison in DetectChanges.
            _context.ContextOptions.LazyLoadingEnabled = false;
            _context.ContextOptions.ProxyCreationEnabled = false;
            _context.ObjectMaterialized += ContextObjectMaterialized;
        }

        private void ContextObjectMaterialized(object sender, ObjectMaterializedEventArgs e)
        {
           OnObjectMaterialized(e.Entity);
        }

        public event PocoMaterializedDelegate ObjectMaterialized;

        internal void OnObjectMaterialized(object entity)
        {
            // With no subscribers the null-conditional call skips the whole invocation, so no
            // event args object is created.
            ObjectMaterialized?.Invoke(this, new PocoMaterializedEventArgs(entity));
        }
        
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing && _context != null)
            {
                // Unhooking before disposal keeps the context from referencing this adapter;
                // nulling the field makes a second Dispose a no-op.
                _context.ObjectMaterialized -= ContextObjectMaterialized;
                _context.Dispose();
                _context = null;
            }
        }

        public void ExecuteStoreCommand(string commandText, params object[] parameter)
        {
            _context.ExecuteStoreCommand(commandText, parameter);
        }

        public ObjectResult<T> ExecuteStoreQuery<T>(string commandText, params object[] parameter)
        {
            return _context.ExecuteStoreQuery<T>(commandText, parameter);
        }

        /// <summary>
        /// Runs raw SQL on the store connection under the EntityConnection, bypassing the object
        /// context. The connection is opened if needed and not closed here, and the reader is
        /// returned undisposed. The objects in parameter are added as-is to the command's parameter
        /// collection, so they need to be parameter objects of the store provider. Returns null
        /// when the context's connection is not an EntityConnection.
        /// </summary>
        public DbDataReader ExecuteSqlReader(string commandText, object[] parameter)
        {
            var conn = _context.Connection as EntityConnection;
            if (conn != null)
            {
                var sqlConn = conn.StoreConnection;

                if (sqlConn.State != ConnectionState.Open)
                    sqlConn.Open();

                var cmd = sqlConn.CreateCommand();
                cmd.CommandText = commandText;
                cmd.Parameters.AddRange(parameter);

                return cmd.ExecuteReader();
            }

            return null;
        }

        public void Refresh(RefreshMode refreshMode, object entity)
        {
            _context.Refresh(refreshMode, entity);
        }

        public void Refresh(RefreshMode refreshMode, System.Collections.IEnumerable collection)
        {
            _context.Refresh(refreshMode, collection);
        }

        public IEnumerable<ObjectStateEntry> GetObjectStateEntries()
        {
            // Combines every state except Detached, so all tracked entries are returned.
            return _context.ObjectStateManager.GetObjectStateEntries(EntityState.Added | EntityState.Modified | EntityState.Deleted | EntityState.Unchanged);
        }

        public IEnumerable<ObjectStateEntry> GetObjectStateEntries(EntityState state)
        {
            return _context.ObjectStateManager.GetObjectStateEntries(state);
        }

        public void AddEntityByEntitySetName(string entitySetName, object entity)
        {
            _context.AddObject(entitySetName, entity);
        }

        public void LoadProperty(object entity, string navigationProperty)
        {
            _context.LoadProperty(entity, navigationProperty);
        }

        public void LoadProperty(object entity, string navigationProperty, MergeOption mergeOption)
        {
            _context.LoadProperty(entity, navigationProperty, mergeOption);
        }

        public void LoadProperty<TEntity>(TEntity entity, Expression<Func<TEntity, object>> selector) where TEntity : class
        {
            _context.LoadProperty(entity, selector);
        }

        public void LoadProperty<TEntity>(TEntity entity, Expression<Func<TEntity, object>> selector, MergeOption mergeOption) where TEntity : class
        {
            _context.LoadProperty<TEntity>(entity, selector, mergeOption);
        }

        public IObjectSet<T> CreateObjectSet<T>() where T : class
        {
            var ret = _context.CreateObjectSet<T>();
            // OverwriteChanges makes queries through this set replace the values of already
            // tracked entities with database values, discarding their unsaved edits.
            ret.MergeOption = MergeOption.OverwriteChanges;
            return ret;
        }

        /// <summary>
        /// Returns each distinct element type name of added, deleted or modified entries once, in
        /// first-seen order; e.g. two modified entries of type A and one added B give [A, B]. No
        /// DetectChanges runs first, so edits not yet detected are missed.
        /// </summary>
        public IEnumerable<string> GetTypeNamesOfChangedEntities()
        {
            var ret = new List<string>();
            var entries = this.GetObjectStateEntries(EntityState.Added | EntityState.Deleted | EntityState.Modified);

            foreach (var item in entries)
            {
                if (!ret.Contains(item.EntitySet.ElementType.FullName))
                    ret.Add(item.EntitySet.ElementType.FullName);
            }

            return ret;
        }

        public IEnumerable<string> GetModifiedProperties<T>(T entity)
        {
            ObjectStateEntry osEntry;
            // An untracked entity yields an empty list rather than an exception.
            if (!_context.ObjectStateManager.TryGetObjectStateEntry(entity, out osEntry))
                return new List<string>();

            return osEntry.GetModifiedProperties();
        }

        private static bool IsOfType<T>(ObjectStateEntry entry)
        {
            // Also true for subclasses of T; false when Entity is null, because null is never of a
            // type.
            return entry.Entity is T;
        }

        public IEnumerable<T> GetModifiedEntities<T>(bool detectChanges = true)
        {
            // Passing false relies on an earlier DetectChanges; otherwise edited entities may
            // still be Unchanged and be left out.
            if(detectChanges)
                DetectChanges();

            // Added entities count as modified here.
            var entries = GetObjectStateEntries(EntityState.Added | EntityState.Modified);
            return GetEntitiesFromStateEntries<T>(entries);
        }

        public IEnumerable<T> GetAddedEntities<T>() where T : class
        {
            var entries = GetObjectStateEntries(EntityState.Added);
            return GetEntitiesFromStateEntries<T>(entries);
        }

        public IEnumerable<T> GetDeletedEntities<T>() where T : class
        {
            var entries = GetObjectStateEntries(EntityState.Deleted);
            return GetEntitiesFromStateEntries<T>(entries);
        }

        /// <summary>
        /// Skips entries with no entity object and entities not assignable to T. The result is a
        /// new list, so later state changes do not alter it.
        /// </summary>
        public IEnumerable<T> GetEntitiesFromStateEntries<T>(IEnumerable<ObjectStateEntry> stateEntries)
        {
            var ret = new List<T>();

            foreach (var entry in stateEntries)
            {
                if (entry.Entity != null && IsOfType<T>(entry))
                {
                    ret.Add((T)entry.Entity);
                }
            }

            return ret;
        }

        public int SaveChanges(SaveOptions saveOptions, IObjectContextSaveChangesSupport support = null)
        {
            // Without support, the context saves in its own way, with no retry, no explicit
            // transaction, and _dontClose left untouched.
            if (support == null)
                return _context.SaveChanges(saveOptions);

            try
            {
                // Connection muss schon offen sein, auf jeden Fall 5 Versuche mit Pause von 1000 ms je Versuch
                TryOpenConnection(5, 1000, support);
            }
            catch (Exception ex)
            {
                // Open failures are logged and rethrown, so no transaction is begun.
                DefaultLogging.Log(ex);
                throw;
            }

            try
            {
                // Hier steuern wir die Transaction explizit
                DbTransaction trans = _context.Connection.BeginTransaction();

                // SaveChangesSupport mit Informationen versorgen
                support.SetObjectContext(_context);

                // While the EntityConnection holds this transaction, SaveChanges on the same
                // context runs in it instead of starting its own.
                int ret;

                try
                {
                    // Hier soll zusätzlich verarbeitet werden!
                    support.DoBeforeSave();

                    // Save ausführen, SaveOptions werden durchgereicht
                    ret = support.DoSave(saveOptions);

                    // Auch nach dem Save kann zusätzlich verarbeitet werden
                    support.DoAfterSave();
                }
                catch (Exception ex)
                {
                    // Im Fehlerfall wird die Transaction zurückgerollt
                    trans.Rollback();

                    // Und wir verpacken die Exception in eine Entity-Exception
                    throw new UpdateException("Rollback: Siehe InnerException", ex);
                }

                // Reached only when no step threw. CommitOk lets the support veto the commit; in
                // that case DoAfterRollback runs and LastException is wrapped. An exception thrown
                // by a step rolls back without calling DoAfterRollback.
                if (support.CommitOk)
                {
                    // Wenn alles erfolgreich, dann wird die Transaction bestätigt
                    trans.Commit();
                }
                else
                {
                    // Und im Fehlerfall zurückgerollt
                    trans.Rollback();
                    support.DoAfterRollback();
                    throw new UpdateException("Siehe InnerException", support.LastException);
                }
                // The count from DoSave is returned only after a commit. The finally block then
                // closes the connection unless TryOpenConnection found it already open.
                return ret;
            }
            finally
            {
                // Connection muss geschlossen werden. Ansonsten setzt der RowVersionCheck nicht richtig auf
                if(!_dontClose)
                    _context.Connection.Close();
            }
        }

        /// <summary>
        /// Es wird aktiv die Connection geöffnet
        /// bei Fehler können Wiederholversuche konfiguriert werden
        /// von einer vom Aufrufer gegebenen Connection kann OHNE fehler nicht geöffnet werden
        /// </summary>
        private void TryOpenConnection(int retryCount, int sleepms, IObjectContextSaveChangesSupport support)
        {
            // A connection opened by the caller is left as found: _dontClose stops SaveChanges
            // from closing it.
            if (_context.Connection.State == ConnectionState.Open)
            {
                _dontClose = true;
                return;
            }

            // Reset so a connection opened here is closed after the save.
            _dontClose = false;
            var actRetry = 0;
            while (true)
            {
                // With retryCount 5, failures 1 to 5 are logged and followed by a sleep; the sixth
                // failure has actRetry 6 > 5, giving six open attempts in total before the handler
                // or rethrow.
                actRetry++;
                try
                {
                    _context.Connection.Open();
                    break;
                }
                catch (Exception ex)
                {
                    // An exception with an empty message skips retries and the handler and is
                    // rethrown at once.
                    if (!string.IsNullOrEmpty(ex.Message))
                    {
                        if (actRetry <= retryCount)
                        {
                            DefaultLogging.Log(ex);
                            DefaultLogging.LogExceptionMessage(string.Format("TryOpenConnection: Start Retry {0} von {1} (Sleep {2} ms", actRetry, retryCount, sleepms));
                            if (sleepms > 0)
                                Thread.Sleep(sleepms);
                            continue;
                        }

                        // Aufbereiten der Exception-Info
                        if (support is ISaveChangesSupport iSupport && iSupport.UnitOfWork != null)
                        {
                            // Throw is preset, so a handler that changes nothing leads to the
                            // rethrow below.
                            var ea = new ExceptionOnOpenConnectionForSaveArgs(ex)
                            {
                                RetryCount = retryCount,
                                SleepMs = sleepms,
                                WhatNext = ExceptionOnOpenConnectionForSaveArgs.ToDo.Throw
                            };

                            iSupport.UnitOfWork.HandleExceptionOnOpenConnectionForSave(ea);
                            switch (ea.WhatNext)
                            {
                                case ExceptionOnOpenConnectionForSaveArgs.ToDo.Throw:
                                    // Leaves the switch and reaches the rethrow.
                                    break;
                                case ExceptionOnOpenConnectionForSaveArgs.ToDo.Retry:
                                    // Resetting the counter grants a fresh round of retryCount
                                    // retries.
                                    actRetry = 0;
                                    continue;
                                case ExceptionOnOpenConnectionForSaveArgs.ToDo.Ignore:
                                    // Returns without an open connection, and _dontClose stays
                                    // false.
                                    return;
                                default:
                                    throw new InvalidEnumValueException("WhatNext", (int)ea.WhatNext, typeof(ExceptionOnOpenConnectionForSaveArgs.ToDo));
                            }
                        }
                    }
                    // Rethrows the original exception with its stack trace kept.
                    throw;
                }
            }
        }

        public void DetectChanges()
        {
            _context.DetectChanges();
        }

        /// <summary>
        /// True when any entry is added, deleted or modified after detection.
        /// </summary>
        public bool Changed()
        {
            DetectChanges();
            return GetObjectStateEntries(EntityState.Added | EntityState.Deleted | EntityState.Modified).Any();
        }

        /// <summary>
        /// Matches the entry's element type full name without regard to case.
        /// </summary>
        public bool Changed(string elementTypeName)
        {
            DetectChanges();
            return GetObjectStateEntries(
                EntityState.Added | EntityState.Deleted | EntityState.Modified).Any(entity =>
                    string.Compare(entity.EntitySet.ElementType.FullName, elementTypeName, StringComparison.OrdinalIgnoreCase) == 0);
        }

        public bool Changed(object entity)
        {
            DetectChanges();
            ObjectStateEntry objState;
            // Untracked entities count as unchanged.
            if (!_context.ObjectStateManager.TryGetObjectStateEntry(entity, out objState))
                return false;
            return !(objState.State == EntityState.Unchanged);
        }

        /// <summary>
        /// Reverts every pending change; see CancelEntityModifications for what each state means.
        /// </summary>
        public void CancelEdit()
        {
            DetectChanges();
            var changedEntities = GetObjectStateEntries(EntityState.Added | EntityState.Deleted | EntityState.Modified);
            foreach (var entity in changedEntities)
                CancelEntityModifications(entity);
        }

        public bool CancelEdit(string fullTypeName)
        {
            DetectChanges();
            // ToList fixes the set before reverting, so the Any below reports whether anything
            // matched even though the states change during the loop.
            var changedEntities = GetObjectStateEntries(EntityState.Added | EntityState.Deleted | EntityState.Modified)
                .Where(x => string.Compare(fullTypeName, x.EntitySet.ElementType.FullName, StringComparison.OrdinalIgnoreCase) == 0).ToList();
            foreach (var entity in changedEntities)
                CancelEntityModifications(entity);
            return changedEntities.Any();
        }

        /// <summary>
        /// Returns the reverted entity's type full name, or an empty string when it is untracked or
        /// unchanged.
        /// </summary>
        public string CancelEdit(object entity)
        {
            DetectChanges();
            var objectEntry = GetObjectStateEntry(entity);
            if (objectEntry != null)
            {
                var fullName = objectEntry.EntitySet.ElementType.FullName;
                if (objectEntry.State != EntityState.Detached && objectEntry.State != EntityState.Unchanged)
                {
                    CancelEntityModifications(objectEntry);
                    return fullName;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Modified entities are reloaded from the database, a round trip per entity. Deleted ones
        /// become Unchanged with their current values kept. Added ones are detached and stay in
        /// memory, untracked. Entries with a null Entity in Added state are skipped.
        /// </summary>
        private void CancelEntityModifications(ObjectStateEntry changedEntity)
        {
            if (changedEntity != null)
            {
                if (changedEntity.State == EntityState.Modified)
                    _context.Refresh(RefreshMode.StoreWins, changedEntity.Entity);
                else if (changedEntity.State == EntityState.Deleted)
                    changedEntity.ChangeState(EntityState.Unchanged);
                else if (changedEntity.State == EntityState.Added)
                {
                    if (changedEntity.Entity != null)
                        _context.Detach(changedEntity.Entity);
                }
            }
        }

        public T CreateObject<T>()  where T : class
        {
            return _context.CreateObject<T>();
        }

        /// <summary>
        /// The query is deferred: states are read when the result is enumerated, not when this
        /// method returns.
        /// </summary>
        public IEnumerable<T> ManagedEntities<T>(bool skipDeleted)
        {
            EntityState state = EntityState.Added | EntityState.Modified | EntityState.Unchanged;
            if (!skipDeleted)
                state = state | EntityState.Deleted;

            return GetObjectStateEntries(state)
                .Where(IsOfType<T>)
                .Select(entry => (T)entry.Entity);
        }

        public ObjectStateEntry GetObjectStateEntry(object entity)
        {
            ObjectStateEntry oEntry;
            // Null instead of an exception for untracked entities; GetObjectStateEntryByKey
            // follows the same rule for keys.
            return _context.ObjectStateManager.TryGetObjectStateEntry(entity, out oEntry) ? oEntry : null;
        }

        public ObjectStateEntry GetObjectStateEntryByKey(EntityKey key)
        {
            ObjectStateEntry oEntry;
            return _context.ObjectStateManager.TryGetObjectStateEntry(key, out oEntry) ? oEntry : null;
        }

        public object GetObjectByKey(EntityKey key)
        {
            // Returns the tracked object when present, otherwise queries the store.
            return _context.GetObjectByKey(key);
        }

        public void Detach(ObjectStateEntry stateEntry)
        {
            _context.Detach(stateEntry.Entity);
        }
    }
}
