/*
 * Wraps an object-context adapter as a unit of work: it tracks newly created pocos until they must
 * be added, saves under a named mutex, and notifies entity repositories of saves and
 * cancellations. Materialized and created pocos get this instance injected. Created ones sit in a
 * not-added list, which DetectChanges resolves before the adapter's own change detection, adding a
 * poco once a many-to-one parent is stored or will be added. Save locks the mutex and runs
 * InternalSave, which snapshots deleted and modified keys, calls SaveChanges (retrying once on an
 * optimistic concurrency conflict), informs repositories, detaches every entry and raises
 * DataSaved. While a counter disables the save event, Saved notifications are buffered in
 * DisableEventInfos and replayed when the counter returns to zero.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Core.Objects;
using System.Globalization;
using System.Linq;
using System.Threading;
using Rendazo.MeinGeld.DatabaseAccess.ModelInterfaces;
using Rendazo.MeinGeld.DatabaseAccess.RepositoryInterfaces;
using Rendazo.MeinGeld.DatabaseAccess.UnitOfWorkInterfaces;
using Rendazo.Utils.Classes;
using Rendazo.Utils.Interfaces;
// ReSharper disable ObjectCreationAsStatement
// ReSharper disable RedundantArgumentDefaultValue
// ReSharper disable UnusedMember.Local

namespace Rendazo.MeinGeld.DatabaseAccess.UnitOfWork
{
    /// <summary>
    /// Combines the unit-of-work operations, id generation delegated to PocoKeySupport, and direct
    /// SQL calls that keep the text of a command that did not return.
    /// </summary>
    public class UnitOfWork : IUnitOfWork, IUnitOfWorkIdGenerator, IDirectSql
    {
        #region private fields

        /// <summary>
        /// Marks the default instance: its saves push a silent busy state instead of a wait cursor,
        /// and at disposal its log entry is extended rather than removed.
        /// </summary>
        internal const string DefaultUnitOfWorkName = "DefaultUnitOfWork";

        // ReSharper disable once CollectionNeverQueried.Local
        private NotAddedPocos _notAddedPocos;

        #region SaveMutex & SaveableEntityRepositories
        /// <summary>
        /// Backing flag for Disposed; it is read and written only under _padLockDisposed.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// Created by the first LockSave, released by UnlockSave after each save, and disposed and
        /// cleared in Dispose(true).
        /// </summary>
        private RendazoMutex _saveMutex;
        /// <summary>
        /// Every instance passes this same name to RendazoMutex, so saves of different unit-of-work
        /// instances wait on a mutex of one name.
        /// </summary>
        private const string SaveMutexName = "UowSaveMutex";
        #endregion

        /// <summary>
        /// Holds the SaveChangesSupport state infos only while a save informs repositories; the
        /// finally in InternalSave resets it, so GetStateInfos returns null at all other times.
        /// </summary>
        private IStateInfos _savedStateInfos;
        /// <summary>
        /// Nesting depth of DisableSaveEvent calls; for example, two disables need two
        /// EnableSaveEvent calls before buffered Saved notifications are replayed.
        /// </summary>
        private int _saveEventDisabledCount;
        #endregion

        #region public properties and events

        /// <summary>
        /// Set only by the two-argument constructor; with a null or empty name LogInfos writes
        /// nothing.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// öffentliche Eigenschaft für EntityRepositoryParameter
        /// </summary>
        public EntityRepositoryParameter EntityRepositoryParameter { get; }

        /// <summary>
        /// Raised at the very end of a successful InternalSave, after repositories were informed
        /// and all entries detached; Dispose(true) drops its subscribers.
        /// </summary>
        internal event Action<IUnitOfWork, UnitOfWorkSavedEventArgs> DataSaved;
        /// <summary>
        /// Wraps the entity set names and the changed-entity infos captured before SaveChanges into
        /// the event arguments.
        /// </summary>
        protected virtual void OnSaved(IEnumerable<string> namesOfSavedEntitySets, IEnumerable<ChangedEntityInfo> entityKeysOfChangedEntities)
        {
            DataSaved?.Invoke(this
                , new UnitOfWorkSavedEventArgs(
                    namesOfSavedEntitySets
                    , new ChangedEntityInfoContainer(entityKeysOfChangedEntities)));
        }

        /// <summary>
        /// Raised by every CancelEdit overload as its last step, carrying only the type names of
        /// the cancelled entities.
        /// </summary>
        internal event Action<IUnitOfWork, UnitOfWorkSavedEventArgs> DataCancelled;
        /// <summary>
        /// Besides raising the event, resets GetLinkedEntitiesSkipsNullSets, just as Save does in
        /// its finally, so the flag never outlives one save or cancel.
        /// </summary>
        protected virtual void OnCancelled(IEnumerable<string> namesOfCancelledEntitySets)
        {
            DataCancelled?.Invoke(this
                , new UnitOfWorkSavedEventArgs(
                    namesOfCancelledEntitySets));
            GetLinkedEntitiesSkipsNullSets = false;
        }
        #endregion

        #region private parts

        /// <summary>
        /// Leaves Name null; the materialized handler is attached before anything can be loaded, so
        /// every poco read through this adapter gets this unit of work and IsNew cleared.
        /// </summary>
        public UnitOfWork(IObjectContextAdapter objectContextAdapter)
        {
            // A null adapter is rejected at once because every operation of the class delegates to
            // it.
            if (objectContextAdapter == null)
            {
                throw new ArgumentNullException("objectContextAdapter");
            }
            ObjectContextAdapter = objectContextAdapter;

            // Dispose(true) detaches this handler again before disposing the adapter.
            ObjectContextAdapter.ObjectMaterialized += ObjectContextObjectMaterialized;

            EntityRepositoryParameter = new EntityRepositoryParameter();

            // The repository cache shares the same adapter, so repositories and this unit of work
            // see one context.
            Repositories = new RepositoryCache(ObjectContextAdapter);

            _notAddedPocos = new NotAddedPocos();
        }

        /// <summary>
        /// Name is assigned after the chained constructor, so the Create log entry already carries
        /// it.
        /// </summary>
        public UnitOfWork(string name, IObjectContextAdapter objectContextAdapter) : this(objectContextAdapter)
        {
            Name = name;
            LogInfos(LogInfoTyp.Create);
        }

        /// <summary>
        /// Ignores arguments of any other type. Loaded pocos are marked not new because they come
        /// from the store, which PocoIsStoredOrWillBeAdded and the cancel handling rely on.
        /// </summary>
        private void ObjectContextObjectMaterialized(object sender, object args)
        {
            var entityArgs = args as PocoMaterializedEventArgs;
            if (entityArgs != null)
            {
                InjectUnitOfWorkInstanceInPoco(entityArgs.Entity);
                var eb = entityArgs.Entity as IPocoBase;
                if (eb != null)
                {
                    eb.IsNew = false;
                }
            }
        }

        /// <summary>
        /// Objects that are not IPocoBase get no back reference and are left unchanged.
        /// </summary>
        private void InjectUnitOfWorkInstanceInPoco(object entity)
        {
            var pocoBase = entity as IPocoBase;
            if (pocoBase != null)
            {
                pocoBase.UnitOfWork = this;
            }
        }

        #region Disposing

        /// <summary>
        /// Shared by the Disposed property and Dispose(bool); Dispose takes the lock and then the
        /// property takes it again, which works because C# locks are reentrant on the same thread.
        /// </summary>
        private readonly object _padLockDisposed = new object();

        public bool Disposed
        {
            get
            {
                lock (_padLockDisposed)
                {
                    return _disposed;
                }
            }
            private set
            {
                lock (_padLockDisposed)
                {
                    _disposed = value;
                }
            }
        }
        #endregion

        /// <summary>
        /// Set to null by Dispose(true); any repository lookup after disposal fails.
        /// </summary>
        private RepositoryCache Repositories { get; set; }

        private IObjectContextAdapter ObjectContextAdapter { get; set; }

        /// <summary>
        /// Holds the Disposing subscribers through RendazoWeakDelegate; Dispose(true) invokes its
        /// target once and then clears it.
        /// </summary>
        private readonly RendazoWeakDelegate<Action<IUnitOfWork>> _weakDisposing = new RendazoWeakDelegate<Action<IUnitOfWork>>();

        /// <summary>
        /// Handlers added after disposal are ignored, since the event has already fired; removal is
        /// always forwarded.
        /// </summary>
        public event Action<IUnitOfWork> Disposing
        {
            add
            {
                if (!Disposed)
                {
                    _weakDisposing.Add(value);
                }
            }
            remove
            {
                _weakDisposing.Remove(value);
            }
        }

        /// <summary>
        /// Raised only through HandleExceptionOnOpenConnectionForSave.
        /// </summary>
        public event Action<ExceptionOnOpenConnectionForSaveArgs> ExceptionOnOpenConnectionForSave;
        #endregion

        #region IUnitOfWork Members
        #region IDs

        /// <summary>
        /// May be null; both GetNextId overloads then return -1 instead of throwing.
        /// </summary>
        public IPocoKeySupport PocoKeySupport { get; set; }

        /// <summary>
        /// Returns -1 when either PocoKeySupport or its IdGenerator is missing.
        /// </summary>
        public int GetNextId(IPocoBase entity)
        {
            return PocoKeySupport?.IdGenerator?.GetNextId(entity) ?? -1;
        }

        /// <summary>
        /// Passes this unit of work along so the generator can work in the same context; -1 when no
        /// generator is available.
        /// </summary>
        public int GetNextId(string tableName, string nameOfPrimaryColumn)
        {
            return PocoKeySupport?.IdGenerator?.GetNextId(this, tableName, nameOfPrimaryColumn) ?? -1;
        }
        #endregion

        /// <summary>
        /// Save is called when data modification are done for the running dialog. Depending on the error handling settings it can throw a
        /// UnitOfWorkSaveException calling dialogs must be prepared to handle that!
        /// </summary>
        /// <exception cref="UnitOfWorkSaveException"></exception>
        /// <returns></returns>
        public int Save()
        {
            // Every exception, including the lock timeout, is logged and rethrown unchanged.
            try
            {
                // A disposed unit of work saves nothing and reports 0 changes without touching the
                // adapter or the mutex.
                if (Disposed)
                {
                    return 0;
                }
                // Up to 200 attempts, each waiting 100 on the mutex, before giving up with
                // UnitOfWorkSaveException.
                if (!LockSave(100, 200))
                { // maximal 20 Sekunden warten dann eine Ausnahme auslösen
                    throw new UnitOfWorkSaveException(
                        "Die Daten konnten nicht gespeichert werden, da ein anderer Speichervorgang unerwartet lange dauert. (" + Name + ")");
                }
                // The inner try guarantees that the flag reset and the mutex release run whether
                // InternalSave returns or throws.
                try
                {
                    return InternalSave();
                }
                finally
                {
                    // GetLinkedEntitiesSkipsNullSets only applies to one save; it is reset here
                    // and in OnCancelled.
                    GetLinkedEntitiesSkipsNullSets = false;
                    UnlockSave();
                }
            }
            catch (Exception ex)
            {
                DefaultLogging.Log(ex);
                throw; // hier bewusst keine Kapselung stattdesses direkter Durchgang, da ich nicht sicher bin, ob die Unterdrückung das Verhalten beeinflusst
            }
        }

        /// <summary>
        /// Creates the mutex on first use and retries WaitOne up to maxWaits times; a success on
        /// the third try (i = 2) logs "3 Zyklen", a first-try success logs nothing, and false is
        /// returned once every attempt has timed out.
        /// </summary>
        private bool LockSave(int wait, int maxWaits)
        {
            if (_saveMutex == null)
            {
                _saveMutex = new RendazoMutex(false, SaveMutexName);
            }
            for (var i = 0; i < maxWaits; i++)
            {
                if (_saveMutex.WaitOne(wait))
                {
                    if (i > 0) // extendedLogging nur auffällige Anzahl von Warte-Zyklen
                    {
                        DefaultLogging.LogExceptionMessage("UnitOfWork(" + Name + ").LockSave benötigte " + (i + 1) + " Zyklen");
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Does nothing when no mutex was ever created.
        /// </summary>
        private void UnlockSave()
        {
            _saveMutex?.ReleaseMutex();
        }


        /// <summary>
        /// Save sequence: resolve not-added pocos and detect changes, snapshot keys, save, inform
        /// repositories, detach all and raise DataSaved; the busy state spans everything after the
        /// empty check.
        /// </summary>
        private int InternalSave()
        {
            // Must run first so that pocos still in the not-added list are added and counted in
            // the changed type names.
            DetectChanges();
            var entitySetNames = ObjectContextAdapter.GetTypeNamesOfChangedEntities().ToList();
            // With no changed entity types there is no busy state, no SaveChanges call and no
            // DataSaved event.
            if (entitySetNames.Count == 0)
            {
                return 0;
            }
            // The default unit of work saves silently; every other one shows a wait cursor.
            var busyState = (Name == DefaultUnitOfWorkName) ? BusyState.Silent : BusyState.WaitCursor;
            var busyInstance = DataProviderContainer.Resolve<IBusyStateProvider>();
            // Every Push is matched by the Pop in the finally below, even when saving throws.
            busyInstance?.Push(busyState, null);
            try
            {
                List<ChangedEntityInfo> entityKeysOfChangedEntities;
                // Keys, states and ids are captured before SaveChanges so they describe the
                // pending deletions and modifications; each entity in these entries must be an
                // IPocoBase for the cast to GetId to succeed.
                var changedEntities = GetObjectStateEntries(EntityState.Deleted | EntityState.Modified);
                if (changedEntities != null)
                {
                    // One ChangedEntityInfo per deleted or modified entry; for example, a deleted
                    // entry with id 7 yields Key, State Deleted and PrimaryKey 7.
                    entityKeysOfChangedEntities = changedEntities
                        .Select(
                            p =>
                                new ChangedEntityInfo
                                {
                                    Key = p.EntityKey,
                                    State = p.State,
                                    PrimaryKey = ((IPocoBase)p.Entity).GetId()
                                })
                        .ToList();
                }
                else
                {
                    entityKeysOfChangedEntities = new List<ChangedEntityInfo>();
                }
                // A fresh SaveChangesSupport per attempt collects the state infos that
                // repositories receive after the save.
                var saveChangesSupport = new SaveChangesSupport(this);
                int saved;
                try
                {
                    saved = ObjectContextAdapter.SaveChanges(DefaultSaveOptions, saveChangesSupport);
                }
                catch (Exception ex)
                {
                    // Only an optimistic concurrency conflict wrapped as the inner exception
                    // triggers one more attempt after 100 ms with new support; any other
                    // exception, or a failure of the second attempt, propagates to Save.
                    if (ex.InnerException is OptimisticConcurrencyException)
                    { // noch ein Versuch
                        Thread.Sleep(100);
                        DefaultLogging.LogExceptionMessage("... 2. Versuch ... ");
                        saveChangesSupport = new SaveChangesSupport(this);
                        saved = ObjectContextAdapter.SaveChanges(DefaultSaveOptions, saveChangesSupport);
                    }
                    else
                    {
                        throw;
                    }
                }
                // Taken from the support of the attempt that succeeded and exposed to
                // GetStateInfos only while repositories are informed.
                _savedStateInfos = saveChangesSupport.SavedStateInfos;
                try
                {
                    // No changed-entity infos are passed on this path, so repositories receive
                    // null as the deleted primary keys.
                    InformRepositories(entitySetNames, ObjectSetChangedTypes.Saved);
                }
                finally
                {
                    // Cleared even if a repository throws, so later notifications never see stale
                    // state infos.
                    _savedStateInfos = null;
                }
                // After the save every state entry is detached; repositories have already been
                // informed at this point.
                DetachAll();
                // Subscribers get the names collected before the save and the keys snapshotted
                // before SaveChanges.
                OnSaved(entitySetNames, entityKeysOfChangedEntities);
                return saved;
            }
            finally
            {
                busyInstance?.Pop(busyState);
            }
        }

        /// <summary>
        /// Cancels one entity type in this order: detect changes, send Cancelling, mark new pocos
        /// of the type as canceled, cancel in the adapter, send Cancelled, detach that type's
        /// entries and raise DataCancelled; returns the adapter's result.
        /// </summary>
        public bool CancelEdit(string fullTypeName)
        {
            DetectChanges();
            var entityTypeNames = new List<string> { fullTypeName };
            InformRepositories(entityTypeNames, ObjectSetChangedTypes.Cancelling);
            // Runs before the adapter cancels because it reads the Added and Deleted entries that
            // the cancel changes.
            HandleNotAddedEntitiesOnCancel(fullTypeName);
            var res = ObjectContextAdapter.CancelEdit(fullTypeName);
            InformRepositories(entityTypeNames, ObjectSetChangedTypes.Cancelled);
            DetachAll(fullTypeName);
            OnCancelled(entityTypeNames);
            return res;
        }

        /// <summary>
        /// Cancels every changed type; the names are collected before cancelling, since afterwards
        /// nothing may be reported as changed.
        /// </summary>
        public void CancelEdit()
        {
            DetectChanges();
            var entityTypeNames = ObjectContextAdapter.GetTypeNamesOfChangedEntities().ToList();
            InformRepositories(entityTypeNames, ObjectSetChangedTypes.Cancelling);
            // Marks every new poco in Added or Deleted state and then the whole not-added list as
            // canceled, so the next DetectChanges does not add them again.
            HandleNotAddedEntitiesOnCancel();
            ObjectContextAdapter.CancelEdit();
            InformRepositories(entityTypeNames, ObjectSetChangedTypes.Cancelled);
            DetachAll();
            OnCancelled(entityTypeNames);
        }

        /// <summary>
        /// When the entity has no state entry the type list stays empty, repositories get no
        /// notification, but the adapter cancel and DataCancelled still run.
        /// </summary>
        public void CancelEdit(object entity)
        {
            DetectChanges();
            var entityTypeNames = new List<string>();
            var stateEntry = GetObjectStateEntry(entity);
            if (stateEntry != null)
            {
                var fullTypeName = stateEntry.EntitySet.ElementType.FullName;
                entityTypeNames.Add(fullTypeName);
                HandleNotAddedEntitiesOnCancel(stateEntry);
            }
            InformRepositories(entityTypeNames, ObjectSetChangedTypes.Cancelling);
            ObjectContextAdapter.CancelEdit(entity);
            InformRepositories(entityTypeNames, ObjectSetChangedTypes.Cancelled);
            // The entry is looked up again because the adapter cancel may have changed or removed
            // it.
            stateEntry = GetObjectStateEntry(entity);
            if (stateEntry != null)
            {
                Detach(stateEntry);
            }
            OnCancelled(entityTypeNames);
        }

        /// <summary>
        /// Marks the poco as Detaching for the adapter call and then restores the earlier value, so
        /// a poco already marked by DetachAllStateEntries stays marked until that method clears it;
        /// a null entry is ignored.
        /// </summary>
        private void Detach(ObjectStateEntry stateEntry)
        {
            if (stateEntry == null)
            {
                return;
            }
            var poco = stateEntry.Entity as IPocoBase;
            var pocoIsDetaching = false;
            if (poco != null)
            {
                pocoIsDetaching = poco.Detaching;
                poco.Detaching = true;
            }
            try
            {
                ObjectContextAdapter.Detach(stateEntry);
            }
            finally
            {
                if (poco != null)
                {
                    poco.Detaching = pocoIsDetaching;
                }
            }
        }

        /// <summary>
        /// Compares the entity set's element type full name; the list is materialized before
        /// detaching so the state manager is not enumerated while it changes.
        /// </summary>
        private void DetachAll(string fullTypeName)
        {
            var stateEntries = GetObjectStateEntries()
                .Where(
                    entry =>
                        entry.EntitySet.ElementType.FullName == fullTypeName)
                .ToList();
            DetachAllStateEntries(stateEntries);
        }

        /// <summary>
        /// Materializes all entries first for the same reason: detaching changes the set being
        /// enumerated.
        /// </summary>
        private void DetachAll()
        {
            var stateEntries = GetObjectStateEntries().ToList();
            DetachAllStateEntries(stateEntries);
        }

        /// <summary>
        /// Marks every affected poco as Detaching before the first detach, so a poco whose linked
        /// partner is being detached already sees the flag; at the end the flag is set to false
        /// rather than restored.
        /// </summary>
        private void DetachAllStateEntries(List<ObjectStateEntry> stateEntries)
        {
            var pocos = stateEntries.Select(stateEntry => stateEntry.Entity).OfType<IPocoBase>().ToList();
            foreach (var poco in pocos)
            {
                poco.Detaching = true;
            }
            foreach (var objectStateEntry in stateEntries)
            {
                Detach(objectStateEntry);
            }
            foreach (var poco in pocos)
            {
                poco.Detaching = false;
            }
        }

        /// <summary>
        /// Returns without work when BlockDetectChanges is set or after disposal; the not-added
        /// list is resolved before the adapter detects changes so that newly added pocos are
        /// included.
        /// </summary>
        public void DetectChanges()
        {
            if (BlockDetectChanges || Disposed)
            {
                return;
            }
            HandleNotAddedEntities();
            ObjectContextAdapter.DetectChanges();
        }

        /// <summary>
        /// A not-added record that is already decided wins: true unless Deleted. Otherwise a state
        /// entry decides: true unless Deleted. Without an entry a poco counts only if it is not
        /// new; for example, a fresh CreateObject result with no flags returns false.
        /// </summary>
        private bool PocoIsStoredOrWillBeAdded(IPocoBase poco)
        {
            var notAddedPoco = _notAddedPocos[poco];
            if (notAddedPoco != null
                && (notAddedPoco.MustBeAdded || notAddedPoco.Deleted))
            {
                return !notAddedPoco.Deleted;
            }
            var stateEntry = GetObjectStateEntry(poco);
            return stateEntry == null ? !poco.IsNew : stateEntry.State != EntityState.Deleted;
        }

        /// <summary>
        /// Marks a not-added poco for adding and recurses into its not-added many-to-one parents,
        /// skipping the caller; records already marked, deleted or without a live poco end the
        /// recursion, which also stops cycles.
        /// </summary>
        private void InformAdd(NotAddedPoco notAddedPoco, NotAddedPoco caller)
        {
            if (notAddedPoco.MustBeAdded)
            {
                return;
            }
            if (notAddedPoco.Deleted)
            {
                return;
            }
            var poco = notAddedPoco.Poco;
            if (poco == null)
            {
                return;
            }
            notAddedPoco.MustBeAdded = true;
            var pocoCaller = caller.Poco;
            foreach (var linkedEntity in poco.GetLinkedEntities(LinkedEntityType.ManyToOne, GetLinkedEntitiesSkipsNullSets).Where(le => le.Entity != null))
            {
                var linkedNotAddedPoco = _notAddedPocos[linkedEntity.Entity];
                if (linkedNotAddedPoco != null)
                {
                    if (linkedEntity.Entity != pocoCaller)
                    {
                        InformAdd(linkedNotAddedPoco, notAddedPoco);
                    }
                }
            }
        }

        /// <summary>
        /// Two passes: the first decides which not-added pocos must be added, the second adds them
        /// and trims the list.
        /// </summary>
        private void HandleNotAddedEntities()
        {
            // An empty list means no poco was created since the last run, so there is nothing to
            // decide.
            var notAddedEntities = _notAddedPocos.GetAllAlive();
            if (!notAddedEntities.Any())
            {
                return;
            }
            var rememberPocos = new List<NotAddedPoco>();
            // 1. Runde prüfen, ob viaManyToOne ein neuer Poco hängt ... wenn ja, dann der neue Poco und alle über OneToMany-Links hinzufügen
            foreach (var notAddedPoco in notAddedEntities)
            {
                // Records already marked or deleted were decided earlier in this pass, for example
                // by InformAdd.
                if (notAddedPoco.MustBeAdded || notAddedPoco.Deleted)
                {
                    continue;
                }
                var poco = notAddedPoco.Poco;
                if (poco == null)
                {
                    continue;
                }
                // A poco with a state entry is already tracked by the context and needs no adding.
                var stateEntry = GetObjectStateEntry(poco);
                if (stateEntry != null)
                {
                    continue;
                }
                // hier danach prüfen ob neue Objekte per ManyToOne referenziert werden
                var manyToOnes = poco.GetLinkedEntities(LinkedEntityType.ManyToOne, GetLinkedEntitiesSkipsNullSets)
                    .Where(le => le.Entity != null)
                    .ToList();
                // One parent that is stored or will be added is enough; for example, a new order
                // linked to a loaded customer is marked, while one linked only to other new pocos
                // waits.
                foreach (var manyToOne in manyToOnes)
                {
                    var parent = manyToOne.Entity;
                    if (!PocoIsStoredOrWillBeAdded(parent))
                    {
                        continue;
                    }
                    notAddedPoco.MustBeAdded = true;
                    break;
                }
                if (notAddedPoco.MustBeAdded)
                {
                    // ggf über ManyToOnes neue Poco hinzufügen
                    foreach (var manyToOne in manyToOnes)
                    {
                        var linkedNotAddedPoco = _notAddedPocos[manyToOne.Entity];
                        if (linkedNotAddedPoco != null)
                        {
                            InformAdd(linkedNotAddedPoco, notAddedPoco);
                        }
                    }
                }
            }
            // 2. Runde hinzufügen
            foreach (var notAddedPoco in notAddedEntities)
            {
                var poco = notAddedPoco.Poco;
                // Canceled records are never added; the flag is reset before AddToRepository so a
                // later run does not add the same poco twice.
                if (notAddedPoco.MustBeAdded
                    && (!notAddedPoco.Canceled))
                {
                    notAddedPoco.MustBeAdded = false;
                    poco?.AddToRepository();
                }
                else
                {
                    // Only pocos without an id and without a state entry stay listed for later
                    // runs; all other records leave the list.
                    if (poco != null
                        && !poco.HasId()
                        && GetObjectStateEntry(poco) == null)
                    {
                        // nur die übrig lassen, die noch nicht verarbeitet wurden und 
                        // was nicht im Context ist (kann im Ctor des Poco erzeugt worden sein)
                        rememberPocos.Add(notAddedPoco);
                    }
                }
            }
            _notAddedPocos.RemoveAllBut(rememberPocos);
        }

        /// <summary>
        /// Only new pocos matter here: a record is created if missing, its state is reset, and
        /// Canceled keeps the second pass of HandleNotAddedEntities from adding it.
        /// </summary>
        private void HandleNotAddedEntitiesOnCancel(ObjectStateEntry stateEntry)
        {
            var poco = stateEntry.Entity as IPocoBase;
            if (poco == null
                || !poco.IsNew)
            {
                return;
            }
            var np = _notAddedPocos[poco] ?? _notAddedPocos.Add(poco);
            np.ResetState();
            np.Canceled = true;
        }

        /// <summary>
        /// Covers the pocos already in the context via their entries, then resets and cancels the
        /// whole not-added list.
        /// </summary>
        private void HandleNotAddedEntitiesOnCancel()
        {
            // nach abgelehntem Save und Abbruch von Entities, die noch nicht in der ObjectStateManager eingetragen wurden
            // diese im NotAddedPoco als Cancelled markieren
            foreach (var stateEntry in GetObjectStateEntries(EntityState.Added | EntityState.Deleted).ToList())
            { // ToList wg Detach
                HandleNotAddedEntitiesOnCancel(stateEntry);
            }

            _notAddedPocos.ResetStates();
            _notAddedPocos.Cancel();
        }

        /// <summary>
        /// Restricts the entry marking to one entity type and, unlike the parameterless overload,
        /// does not call Cancel on the list.
        /// </summary>
        private void HandleNotAddedEntitiesOnCancel(string fullTypeName)
        {
            foreach (var stateEntry in GetObjectStateEntries(EntityState.Added | EntityState.Deleted)
                .Where(entry => entry.EntitySet.ElementType.FullName == fullTypeName)
                .ToList())
            {
                HandleNotAddedEntitiesOnCancel(stateEntry);
            }
            // und alle auf dem Stand setzen
            _notAddedPocos.ResetStates();
        }

        /// <summary>
        /// Detects changes first so not-added pocos are in the context before the adapter
        /// refreshes.
        /// </summary>
        public void Refresh(RefreshMode refreshMode, object entity)
        {
            DetectChanges();
            ObjectContextAdapter.Refresh(refreshMode, entity);
        }

        public void Refresh(RefreshMode refreshMode, IEnumerable collection)
        {
            DetectChanges();
            ObjectContextAdapter.Refresh(refreshMode, collection);
        }

        /// <summary>
        /// Resolves not-added pocos first, so a new poco that must be added counts as a change.
        /// </summary>
        public bool Changed()
        {
            DetectChanges();
            return ObjectContextAdapter.Changed();
        }

        public bool Changed(object entity)
        {
            DetectChanges();
            return ObjectContextAdapter.Changed(entity);
        }

        /// <summary>
        /// Goes straight to the adapter: no injection of this unit of work and no entry in the
        /// not-added list.
        /// </summary>
        public void AddEntityByEntitySetName(string entitySetName, object entity)
        {
            ObjectContextAdapter.AddEntityByEntitySetName(entitySetName, entity);
        }

        /// <summary>
        /// The new poco is only injected and listed; a later DetectChanges adds it to its
        /// repository once a many-to-one parent is stored or will be added.
        /// </summary>
        public TEntity CreateObject<TEntity>() where TEntity : class, IPocoBase
        {
            var poco = ObjectContextAdapter.CreateObject<TEntity>();
            InjectUnitOfWorkInstanceInPoco(poco);
            _notAddedPocos.Add(poco);
            return poco;
        }

        /// <summary>
        /// Repositories are served by the cache, which receives this unit of work to build them.
        /// </summary>
        public IEntityRepository<T> GetRepository<T>() where T : class, IPocoBase
        {
            return Repositories.Get<T>(this);
        }

        /// <summary>
        /// Looks up the public generic GetRepository by reflection; MakeGenericMethod throws
        /// ArgumentException for a type that breaks its class and IPocoBase constraints, and the
        /// result is null if the call yields no IEntityRepository.
        /// </summary>
        public IEntityRepository GetRepositoryByEntityType(Type type)
        {
            var method = GetType().GetMethod(nameof(GetRepository))?.MakeGenericMethod(type);
            return method?.Invoke(this, new object[0]) as IEntityRepository;
        }

        /// <summary>
        /// Returns a new instance on each call, bound to this unit of work.
        /// </summary>
        public IActiveEntities<T> CreateActiveEntities<T>() where T : class, IPocoBase
        {
            return new ActiveEntities4Performance<T>(this);
        }

        #region own ObjectContext-Methods

        #region wrapped ObjectContext-Methods

        /// <summary>
        /// These wrappers call the adapter directly without this class's DetectChanges, so pocos
        /// still in the not-added list are not considered.
        /// </summary>
        public IEnumerable<T> GetAddedEntities<T>() where T : class
        {
            return ObjectContextAdapter.GetAddedEntities<T>();
        }

        public IEnumerable<T> GetDeletedEntities<T>() where T : class
        {
            return ObjectContextAdapter.GetDeletedEntities<T>();
        }

        /// <summary>
        /// The flag is passed on to the adapter; it does not run this class's DetectChanges.
        /// </summary>
        public IEnumerable<T> GetModifiedEntities<T>(bool detectChanges = true) where T : class
        {
            return ObjectContextAdapter.GetModifiedEntities<T>(detectChanges);
        }

        public IEnumerable<string> GetModifiedProperties<T>(T entity)
        {
            return ObjectContextAdapter.GetModifiedProperties(entity);
        }

        public IEnumerable<T> GetEntitiesFromStateEntries<T>(IEnumerable<ObjectStateEntry> stateEntries)
        {
            return ObjectContextAdapter.GetEntitiesFromStateEntries<T>(stateEntries);
        }

        /// <summary>
        /// liefert alle stateEntries
        /// </summary>
        /// <returns></returns>
        public IEnumerable<ObjectStateEntry> GetObjectStateEntries()
        {
            return ObjectContextAdapter.GetObjectStateEntries();
        }

        /// <summary>
        /// liefert alle stateEntries der gesuchten states
        /// </summary>
        /// <param name="state"></param>
        /// <returns></returns>
        public IEnumerable<ObjectStateEntry> GetObjectStateEntries(EntityState state)
        {
            return ObjectContextAdapter.GetObjectStateEntries(state);
        }

        public IEnumerable<T> ManagedEntities<T>(bool skipDeleted = false)
        {
            return ObjectContextAdapter.ManagedEntities<T>(skipDeleted);
        }

        /// <summary>
        /// A null result is treated throughout this class as "not tracked by the context".
        /// </summary>
        public ObjectStateEntry GetObjectStateEntry(object entity)
        {
            return ObjectContextAdapter.GetObjectStateEntry(entity);
        }

        public ObjectStateEntry GetObjectStateEntryByKey(EntityKey entityKey)
        {
            return ObjectContextAdapter.GetObjectStateEntryByKey(entityKey);
        }
        #endregion
        #endregion

        /// <summary>
        /// conflicts on write
        /// </summary>
        public event ConflictsOnSaveDelegate ConflictsOnSave;

        /// <summary>
        /// When true, DetectChanges returns early, so Save, Changed, Refresh and the CancelEdit
        /// overloads also skip resolving not-added pocos.
        /// </summary>
        public bool BlockDetectChanges { get; set; }

        /// <summary>
        /// The text is recorded before the call and cleared only after it returns, so if the
        /// adapter throws, LastFailedStoreCommand keeps the text.
        /// </summary>
        public void ExecuteStoreCommand(string commandText, params object[] parameter)
        {
            LastFailedStoreCommand = commandText;
            ObjectContextAdapter.ExecuteStoreCommand(commandText, parameter);
            LastFailedStoreCommand = null;
        }

        /// <summary>
        /// Same recording rule as ExecuteStoreCommand, kept in LastFailedStoreQuery.
        /// </summary>
        public ObjectResult ExecuteStoreQuery<T>(string commandText, params object[] parameter)
        {
            LastFailedStoreQuery = commandText;
            var resultList = ObjectContextAdapter.ExecuteStoreQuery<T>(commandText, parameter);
            LastFailedStoreQuery = null;
            return resultList;
        }

        /// <summary>
        /// Same recording rule, kept in LastFailedSqlReader; the reader goes to the caller as the
        /// adapter returns it.
        /// </summary>
        public DbDataReader ExecuteSqlReader(string commandText, params object[] parameter)
        {
            LastFailedSqlReader = commandText;
            var dataReader = ObjectContextAdapter.ExecuteSqlReader(commandText, parameter);
            LastFailedSqlReader = null;
            return dataReader;
        }

        /// <summary>
        /// Used for both SaveChanges attempts in InternalSave.
        /// </summary>
        private SaveOptions DefaultSaveOptions = SaveOptions.AcceptAllChangesAfterSave;
        #endregion

        #region IDirectSql Members

        /// <summary>
        /// Null after every successful call; holds a command text only when the adapter threw.
        /// </summary>
        public string LastFailedStoreCommand { get; private set; }

        public string LastFailedStoreQuery { get; private set; }

        public string LastFailedSqlReader { get; private set; }
        #endregion

        #region IUnitOfWork Member

        /// <summary>
        /// Passed to every GetLinkedEntities call during not-added handling and reset to false
        /// after each save and each cancel.
        /// </summary>
        public bool GetLinkedEntitiesSkipsNullSets { get; set; }

        /// <summary>
        /// Forwards the arguments to ExceptionOnOpenConnectionForSave subscribers; without
        /// subscribers nothing happens.
        /// </summary>
        public void HandleExceptionOnOpenConnectionForSave(
            ExceptionOnOpenConnectionForSaveArgs args)
        {
            ExceptionOnOpenConnectionForSave?.Invoke(args);
        }
        #endregion

        /// <summary>
        /// Raises ConflictsOnSave with a null sender.
        /// </summary>
        protected void InformUnitOfWorkAboutConflicts(ConflictsOnSaveEventArgs conflictsOnSaveEventArgs)
        {
            ConflictsOnSave?.Invoke(null, conflictsOnSaveEventArgs);
        }

        #region InformRepositories

        /// <summary>
        /// Unlike the other overload this forwards ChangedEntityInfos, so repositories can receive
        /// the primary keys of deleted entities.
        /// </summary>
        protected void InformRepositories(UnitOfWorkSavedEventArgs args, ObjectSetChangedTypes objectSetChangedType, bool invokedByOtherUnitOfWork = false)
        {
            InformRepositories(
                args.NamesOfSavedEntitySets.ToList(), objectSetChangedType, invokedByOtherUnitOfWork, args.ChangedEntityInfos);
        }

        /// <summary>
        /// Passes no entity infos, so every repository receives null as deleted primary keys.
        /// </summary>
        protected void InformRepositories(IList<string> changedEntitySets, ObjectSetChangedTypes objectSetChangedType, bool invokedByOtherUnitOfWork = false)
        {
            InformRepositories(
                changedEntitySets, objectSetChangedType, invokedByOtherUnitOfWork, null);
        }

        /// <summary>
        /// Names without a cached repository are skipped. Deleted keys are filtered per repository:
        /// with infos for Orders (deleted, id 7) and Customers (modified), the Orders repository
        /// gets [7] and the Customers repository gets an empty list.
        /// </summary>
        private void InformRepositories(
            IList<string> changedEntitySets,
            ObjectSetChangedTypes objectSetChangedType,
            bool invokedByOtherUnitOfWork,
            ChangedEntityInfoContainer changedEntityInfos)
        {
            if (changedEntitySets == null)
            {
                return;
            }
            var repositoriesToChange = new List<IEntityRepository>();
            foreach (var repository in changedEntitySets
                .Select(entitySetName => Repositories.GetRepositorybyEntityName(entitySetName)))
            {
                if (repository != null)
                {
                    IEnumerable<int> primaryKeysOfDeletedEntities = null;
                    if (changedEntityInfos != null)
                    {
                        primaryKeysOfDeletedEntities = changedEntityInfos.EntityInfosOfChangedEntities
                            .ToList()
                            .Where(info => info.Key.EntitySetName == repository.EntitySetName)
                            .ToList()
                            .Where(p => p.State == EntityState.Deleted)
                            .Select(p => p.PrimaryKey)
                            .ToList();
                    }
                    // Only Saved notifications are buffered while the save event is disabled;
                    // Cancelling and Cancelled always reach the repositories at once.
                    if (SaveEventDisabled
                        && objectSetChangedType == ObjectSetChangedTypes.Saved)
                    {
                        RememberContextChanged(repository, objectSetChangedType, invokedByOtherUnitOfWork, primaryKeysOfDeletedEntities);
                    }
                    else
                    {
                        repository.ContextChanged(objectSetChangedType, invokedByOtherUnitOfWork, primaryKeysOfDeletedEntities, invokedByOtherUnitOfWork
                            , GetStateInfos(repository));
                        repositoriesToChange.Add(repository);
                    }
                }
            }
            // For changes made by another unit of work, repositories that were notified directly
            // also get DoObjectSetChanged; buffered repositories do not.
            if (invokedByOtherUnitOfWork)
            {
                foreach (var entityRepository in repositoriesToChange)
                {
                    entityRepository.DoObjectSetChanged(objectSetChangedType, true, GetStateInfos(entityRepository));
                }
            }
        }

        /// <summary>
        /// Filters the saved state infos to those whose entity belongs to the repository's table;
        /// returns null outside a save notification.
        /// </summary>
        private IStateInfos GetStateInfos(IEntityRepository repository)
        {
            IStateInfos stateInfos = null;
            if (_savedStateInfos != null)
            {
                stateInfos = new StateInfos(_savedStateInfos.Infos.Where(
                    i => i.Entity != null && i.Entity.TableName == repository.TableName));
            }
            return stateInfos;
        }
        #endregion
        #region Dispose
        /// <summary>
        /// Hands this instance to whatever subscribers the weak delegate still holds.
        /// </summary>
        private void OnDisposing()
        {
            _weakDisposing.Target?.Invoke(this);
        }

        /// <summary>
        /// Runs once under the lock. The finalizer path only sets the flag; the disposing path
        /// raises Disposing first while everything is intact, then clears poco references, logs,
        /// and releases adapter, mutex, list and repositories.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            lock (_padLockDisposed)
            {
                if (!Disposed)
                {
                    Disposed = true;
                    if (disposing)
                    {
                        OnDisposing();
                        ResetReferencesInPocos();
                        LogInfos(LogInfoTyp.Dispose);
                        // The handler is detached before the adapter is disposed and dropped.
                        ObjectContextAdapter.ObjectMaterialized -= ObjectContextObjectMaterialized;
                        ObjectContextAdapter?.Dispose();
                        ObjectContextAdapter = null;
                        ClearDisposingSubscribers();
                        PocoKeySupport = null;
                        // A Save after this point returns 0 before reaching the mutex, because
                        // Disposed is already true.
                        if (_saveMutex != null)
                        {
                            _saveMutex.Dispose();
                            _saveMutex = null;
                        }
                        _notAddedPocos.Dispose();
                        _notAddedPocos = null;
                        Repositories.Dispose();
                        Repositories = null;
                        // Drops DataSaved subscribers so they are no longer referenced by this
                        // instance.
                        DataSaved = null;
                    }
                }
            }
        }

        /// <summary>
        /// Exceptions from repositories are swallowed; the first one also ends the loop, so later
        /// repositories keep their poco references.
        /// </summary>
        private void ResetReferencesInPocos()
        {
            try
            {
                foreach (var repository in Repositories)
                {
                    repository.ResetReferencesInPocos();
                }
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Drops all Disposing subscribers once they have been notified.
        /// </summary>
        private void ClearDisposingSubscribers()
        {
            _weakDisposing.Target = null;
        }

        /// <summary>
        /// Logs only for a named instance when an IAdditionalErrorInfo provider resolves; the key
        /// is Name plus hash code, for example "Edit:1234", and every exception here is swallowed.
        /// </summary>
        private void LogInfos(LogInfoTyp typ)
        {
            try
            {
                if (string.IsNullOrEmpty(Name))
                {
                    return;
                }
                var additionalErrorInfo = DataProviderContainer.Resolve<IAdditionalErrorInfo>();
                if (additionalErrorInfo == null)
                {
                    return;
                }
                var key = Name + ":" + GetHashCode();
                switch (typ)
                {
                    case LogInfoTyp.Create:
                        // "s" is the sortable date-time pattern; up to 15 stack frames are
                        // appended so the creator can be traced.
                        var info = "Create UnitOfWork \"" + key + "\"; " + DateTime.Now.ToString("s", CultureInfo.CurrentCulture)
                            + Environment.NewLine + Utils.Classes.Utils.GetStackAsString(15, 1).Trim();
                        additionalErrorInfo.Infos[key] = info;
                        break;
                    case LogInfoTyp.Dispose:
                        // The default instance keeps its entry and appends the dispose time and
                        // stack; every other instance removes its entry.
                        if (Name == DefaultUnitOfWorkName)
                        {
                            var disposeInfo = string.Format(CultureInfo.CurrentCulture, "{2}Dispose UnitOfWork \"{0}\"; {1}{2}{3}",
                                key, DateTime.Now.ToString("s", CultureInfo.CurrentCulture)
                                , Environment.NewLine, Utils.Classes.Utils.GetStackAsString(25, 1).Trim());
                            additionalErrorInfo.Infos[key] += disposeInfo;
                        }
                        else
                        {
                            additionalErrorInfo.Infos.Remove(key);
                        }
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(typ));
                }
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Suppresses finalization because the managed disposal has already run.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes with false, which only sets the Disposed flag.
        /// </summary>
        ~UnitOfWork()
        {
            Dispose(false);
        }
        #endregion

        #region IUnitOfWork
        /// <summary>
        /// Only new pocos are tracked: the record is created if missing and marked Deleted, so
        /// PocoIsStoredOrWillBeAdded reports false and HandleNotAddedEntities skips it.
        /// </summary>
        public void EntityDeleted(IPocoBase entity)
        {
            if (entity.IsNew)
            {
                (_notAddedPocos[entity] ?? _notAddedPocos.Add(entity)).Deleted = true;
            }
        }

        /// <summary>
        /// Clears the Deleted mark of a new poco, so a later DetectChanges can add it again.
        /// </summary>
        public void EntityAdded(IPocoBase entity)
        {
            if (entity.IsNew)
            {
                (_notAddedPocos[entity] ?? _notAddedPocos.Add(entity)).Deleted = false;
            }
        }

        #region SaveEventDisabled
        public bool SaveEventDisabled => _saveEventDisabledCount > 0;

        /// <summary>
        /// Each call must be matched by one EnableSaveEvent.
        /// </summary>
        public void DisableSaveEvent()
        {
            _saveEventDisabledCount++;
        }

        // ReSharper disable once RedundantAssignment
        // ReSharper disable JoinDeclarationAndInitializer
        public void EnableSaveEvent()
        // ReSharper restore JoinDeclarationAndInitializer
        {
            // Calls beyond the matching count are ignored; when the count reaches zero, buffered
            // notifications are replayed.
            if (SaveEventDisabled)
            {
                _saveEventDisabledCount--;
                if (!SaveEventDisabled)
                {
                    CheckInformRepositories();
                }
            }
        }

        /// <summary>
        /// Created eagerly, set to null after a replay, and created again by the next
        /// RememberContextChanged.
        /// </summary>
        private DisableEventInfos _disableEventInfos = new DisableEventInfos();

        /// <summary>
        /// Replays buffered notifications once, then empties and drops the buffer.
        /// </summary>
        private void CheckInformRepositories()
        {
            if (_disableEventInfos == null)
            {
                return;
            }
            _disableEventInfos.InformRepositories(this);
            _disableEventInfos.Clear();
            _disableEventInfos = null;
        }

        /// <summary>
        /// State infos are taken now because _savedStateInfos is cleared as soon as the save
        /// notification ends.
        /// </summary>
        private void RememberContextChanged(IEntityRepository repository, ObjectSetChangedTypes objectSetChangedType, 
            bool invokedByOtherUnitOfWork, IEnumerable<int> primaryKeysOfDeletedEntities)
        {
            if (_disableEventInfos == null)
            {
                _disableEventInfos = new DisableEventInfos();
            }
            _disableEventInfos.AddEventInfo(repository, objectSetChangedType
                                            , primaryKeysOfDeletedEntities, invokedByOtherUnitOfWork
                                            , GetStateInfos(repository));
        }

        /// <summary>
        /// One buffer entry per repository and per invokedByOtherUnitOfWork value.
        /// </summary>
        internal class DisableEventInfo
        {
            internal IEntityRepository Repository { get; }
            internal List<int> PrimaryKeysOfDeletedEntities { get; }
            internal bool InvokedByOtherUnitOfWork { get; }
            /// <summary>
            /// A sorted list that does not add duplicate change types, so repeated saves record
            /// Saved only once.
            /// </summary>
            internal RendazoSortedList<ObjectSetChangedTypes> ChangedTypes { get; }
            /// <summary>
            /// Stored as object so that later notifications for the same repository can merge into
            /// it.
            /// </summary>
            internal object StateInfos { get; set; }

            public DisableEventInfo(IEntityRepository repository, bool invokedByOtherUnitOfWork
                , object stateInfos)
            {
                Repository = repository;
                InvokedByOtherUnitOfWork = invokedByOtherUnitOfWork;
                StateInfos = stateInfos;
                PrimaryKeysOfDeletedEntities = new List<int>();
                ChangedTypes = new RendazoSortedList<ObjectSetChangedTypes>(Duplicates.DoNotAdd);
            }
        }

        /// <summary>
        /// Accumulates Saved notifications while the save event is disabled.
        /// </summary>
        internal class DisableEventInfos
        {
            private readonly List<DisableEventInfo> _list = new List<DisableEventInfo>();

            /// <summary>
            /// Merges into an existing entry for the same repository and flag; state infos are
            /// concatenated only when both the stored and the new value are IStateInfos, otherwise
            /// the stored value stays.
            /// </summary>
            internal void AddEventInfo(IEntityRepository repository, ObjectSetChangedTypes type
                , IEnumerable<int> primaryKeysOfDeletedEntities, bool invokedByOtherUnitOfWork
                , object stateInfos)
            {
                var info = _list.FirstOrDefault(e => e.Repository == repository
                                                     && e.InvokedByOtherUnitOfWork == invokedByOtherUnitOfWork);
                if (info == null)
                {
                    info = new DisableEventInfo(repository, invokedByOtherUnitOfWork, stateInfos);
                    _list.Add(info);
                }
                else if (info.StateInfos is IStateInfos earlierStateInfos && stateInfos is IStateInfos laterStateInfos)
                {
                    info.StateInfos = new StateInfos(earlierStateInfos.Infos.Concat(laterStateInfos.Infos));
                }
                if (primaryKeysOfDeletedEntities != null)
                {
                    // Deleted keys accumulate over all buffered saves, including repeats.
                    info.PrimaryKeysOfDeletedEntities.AddRange(primaryKeysOfDeletedEntities);
                }
                info.ChangedTypes.Add(type);
            }

            internal void Clear()
            {
                _list.Clear();
            }

            /// <summary>
            /// An entry containing Saved is replayed as a single Saved call; any other entry
            /// replays each recorded type in sorted order. The fourth argument is always false.
            /// </summary>
            internal void InformRepositories(UnitOfWork unitOfWork)
            {
                foreach (var disableEventInfo in _list)
                {
                    if (disableEventInfo.ChangedTypes.Contains(ObjectSetChangedTypes.Saved))
                    {
                        disableEventInfo.Repository.ContextChanged(ObjectSetChangedTypes.Saved
                            , disableEventInfo.InvokedByOtherUnitOfWork, 
                            disableEventInfo.PrimaryKeysOfDeletedEntities, false, disableEventInfo.StateInfos);
                    }
                    else
                    {
                        foreach (var objectSetChangedType in disableEventInfo.ChangedTypes)
                        {
                            disableEventInfo.Repository.ContextChanged(
                                objectSetChangedType, disableEventInfo.InvokedByOtherUnitOfWork, 
                                disableEventInfo.PrimaryKeysOfDeletedEntities, false, disableEventInfo.StateInfos);
                        }
                    }
                }
            }
        }
        #endregion

        #region debug
        /// <summary>
        /// Selects which entry LogInfos writes: creation or disposal.
        /// </summary>
        private enum LogInfoTyp { Create, Dispose };
        #endregion
        #endregion
    }
}
