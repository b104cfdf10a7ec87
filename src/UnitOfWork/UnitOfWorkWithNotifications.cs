/*
 * Extends the base unit of work so it reacts to saves made by other units of work. Each instance
 * captures the Dispatcher of the thread that constructs it and moves OtherUnitOfWorkSaved onto
 * that thread before reading its object state. There it first looks for its own changed entries
 * among the keys the other unit of work saved. If any are found, it raises a conflict notification
 * whose handlers can stop further handling. Otherwise NotificationMethod decides what happens: the
 * saved entity-set names are recorded for later retrieval, repositories are informed on the
 * dispatcher or on the thread pool, or nothing is done.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Core;
using System.Data.Entity.Core.Objects;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using Rendazo.MeinGeld.DatabaseAccess.ModelInterfaces;
using Rendazo.MeinGeld.DatabaseAccess.RepositoryInterfaces;
using Rendazo.MeinGeld.DatabaseAccess.UnitOfWorkInterfaces;
using Rendazo.Utils.Classes;

namespace Rendazo.MeinGeld.DatabaseAccess.UnitOfWork
{
/// <summary>
/// A thread-safe set of entity-set names kept in insertion order.
/// </summary>
internal class NotificationList
{
    private readonly object _padLock = new object();
    private readonly List<string> _list = new List<string>();

    internal void Add(IEnumerable<string> namesOfSavedEntitySets)
    {
        foreach (string name in namesOfSavedEntitySets) {
            Add(name);
        }
    }

    private void Add(string name)
    {
        lock (_padLock) {
            // Comparison is ordinal and case-sensitive, so "Accounts" and "accounts" are kept as
            // two entries.
            if (!_list.Exists(x => string.Compare(name, x, StringComparison.Ordinal) == 0)) {
                _list.Add(name);
            }
        }
    }

    public IEnumerable<string> GetAll()
    {
        lock (_padLock) {
            // Returns a copy, so callers can enumerate it while other threads add names or clear
            // the list.
            return _list.ToArray();
        }
    }

    internal void Clear()
    {
        lock (_padLock) {
            _list.Clear();
        }
    }
}

[DebuggerDisplay("Name={Name} Notification={NotificationMethod} Hash={GetHashCode()}")]
// ReSharper disable once InconsistentNaming
internal class UnitOfWorkWithNotifications : UnitOfWork, IUnitOfWorkSaved, IUnitOfWorkNotificationList
{
    private readonly Dispatcher _dispatcher;

    public UnitOfWorkWithNotifications(string name, [NotNull] IObjectContextAdapter objectContextAdapter, NotificationMethod notificationMethod)
        : base(name, objectContextAdapter)
    {
        NotificationMethod = notificationMethod;
        // For units of work made by UnitOfWorkProvider, this is the thread the provider ties them
        // to.
        _dispatcher = Dispatcher.CurrentDispatcher;
        NamesOfChangedEntities = new NotificationList();
    }

    private NotificationList NamesOfChangedEntities { get; }

    public NotificationMethod NotificationMethod { get; set; }

    public void OtherUnitOfWorkSaved(string nameOfOtherUnitOfWork, UnitOfWorkSavedEventArgs args)
    {
        // the object state of this unit of work belongs to its own thread: read it there, unless it is disposed by then
        if (!_dispatcher.CheckAccess()) {
            // Queued at background priority. The callback re-enters this method on the owning
            // thread, where CheckAccess is true, and is skipped if the unit of work was disposed
            // in the meantime.
            _dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => {
                if (!Disposed) {
                    OtherUnitOfWorkSaved(nameOfOtherUnitOfWork, args);
                }
            }));
            return;
        }

        // ReSharper disable once PossibleMultipleEnumeration
        if (GetKeysOfConflictingEntities(nameOfOtherUnitOfWork, args).ToList().Any()) {
            // Handlers of the conflict notification can set SuppressRepositoryInformation to stop
            // the NotificationMethod handling below.
            HandleEntityConflicts(nameOfOtherUnitOfWork, args, out bool suppressRepositoryInformation);
            if (suppressRepositoryInformation) {
                return;
            }
        }

        // Switch cases match by value, so NoNotification reaches its own case even though it is
        // listed after default. Only values outside the enum throw.
        switch (NotificationMethod) {
            case NotificationMethod.RecordEntityChangesAndWaitForInformRepositoriesCall:
                UpdateNotificationList(args.NamesOfSavedEntitySets);
                break;

            case NotificationMethod.InformRepositoriesWithBackgroundPriority:
                if (_dispatcher.CheckAccess()) {
                    UpdateChangedEntriesAndInformRepositories(args);
                } else {
                    _dispatcher.BeginInvoke(
                                            DispatcherPriority.Background,
                                            new Action(() => UpdateChangedEntriesAndInformRepositories(args)));
                }

                break;

            case NotificationMethod.InformRepositoriesWithThreadPool:
                // Repositories are informed on a pool thread rather than on the owning thread.
                ThreadPool.QueueUserWorkItem(state => InformRepositories(args));
                break;

            default:
                throw new InvalidEnumValueException("NotificationMethod", (int)NotificationMethod, typeof(NotificationMethod));

            case NotificationMethod.NoNotification:
                break;
        }
    }

    private void HandleEntityConflicts(string nameOfOtherUnitOfWork, UnitOfWorkSavedEventArgs args, out bool suppressRepositoryInformation) // NOSONAR
    {
        ConflictsOnSaveEventArgs e = new ConflictsOnSaveEventArgs(nameOfOtherUnitOfWork, args.EntityKeysOfChangedEntities);
        InformUnitOfWorkAboutConflicts(e);
        suppressRepositoryInformation = e.SuppressRepositoryInformation;
    }

    /// <summary>
    /// Collects keys of local entries that are modified or deleted, or whose values differ from the
    /// originals, and that are among the keys the other unit of work saved.
    /// </summary>
    private IEnumerable<EntityKey> GetKeysOfConflictingEntities(string nameOfOtherUnitOfWork, UnitOfWorkSavedEventArgs args)
    {
        List<EntityKey> conflictingKeys = new List<EntityKey>();
        // ReSharper disable once PossibleMultipleEnumeration
        foreach (ObjectStateEntry o in GetAllModifiedEntitiesWithOutDetectChanges(args.EntityKeysOfChangedEntities)) {
            // ReSharper disable once PossibleMultipleEnumeration
            if (args.EntityKeysOfChangedEntities.Contains(o.EntityKey)) {
                conflictingKeys.Add(o.EntityKey);
            }
        }

        return conflictingKeys;
    }

    /// <summary>
    /// Inspects only entries for the given keys and compares values field by field instead of
    /// detecting changes across the whole context. Keys for which GetObjectStateEntryByKey returns
    /// null are skipped.
    /// </summary>
    protected IEnumerable<ObjectStateEntry> GetAllModifiedEntitiesWithOutDetectChanges(IEnumerable<EntityKey> changedEntitiesKeysFromOtherUnitOfWork)
    {
        List<ObjectStateEntry> objectStateEntries = new List<ObjectStateEntry>();

        // ReSharper disable once LoopCanBeConvertedToQuery
        foreach (EntityKey key in changedEntitiesKeysFromOtherUnitOfWork) {
            ObjectStateEntry? entry = GetObjectStateEntryByKey(key);
            if (entry != null) {
                // an entry already marked as modified or deleted counts as changed without comparing its values
                if (entry.State == EntityState.Modified || entry.State == EntityState.Deleted) {
                    objectStateEntries.Add(entry);
                } else {
                    // check if the current values are different than the original value from the database
                    for (int i = 0; i < entry.CurrentValues.FieldCount; i++) {
                        object currentValue = entry.CurrentValues[i];
                        object originalValue = entry.OriginalValues[i];
                        // The first differing field adds the entry and ends the scan. For example,
                        // a current value of 6 against an original of 5 adds it, while 5 against 5
                        // moves on to the next field.
                        if (!currentValue.Equals(originalValue)) {
                            objectStateEntries.Add(entry);
                            break;
                        }
                    }
                }
            }
        }

        return objectStateEntries;
    }

    private void UpdateChangedEntriesAndInformRepositories(UnitOfWorkSavedEventArgs args)
    {
        // Nothing is informed when args is null or carries no saved entity-set names.
        if (args == null) {
            return; // actual null check NOSONAR
        }

        if (args.NamesOfSavedEntitySets != null) {
            InformRepositories(args);
        }
    }

    private void InformRepositories(UnitOfWorkSavedEventArgs args)
    {
        InformRepositories(args, ObjectSetChangedTypes.InformAlways, true);
    }

    private void UpdateNotificationList(IEnumerable<string> namesOfSavedEntitySets)
    {
        NamesOfChangedEntities.Add(namesOfSavedEntitySets);
    }

    /// <summary>
    /// Used with RecordEntityChangesAndWaitForInformRepositoriesCall. Returns a snapshot of the
    /// names collected since the last ClearNamesOfChangedEntities.
    /// </summary>
    public IEnumerable<string> GetNamesOfChangedEntities()
    {
        return NamesOfChangedEntities.GetAll();
    }

    public void ClearNamesOfChangedEntities()
    {
        NamesOfChangedEntities.Clear();
    }
}
}
