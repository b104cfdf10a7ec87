/*
 * Creates, caches and hands out units of work, one per name, each tied to the thread that created
 * it. All GetUnitOfWork overloads lead into the overload taking name, notification method and
 * create flag. Under _padlock, that overload either returns the cached entry or builds a new
 * UnitOfWorkWithNotifications over a fresh ObjectContext from the injected factory, then wires its
 * events and stores it. When one unit of work saves, the provider passes the saved-event arguments
 * to every other registered unit of work and then raises its own DataSaved. A disposing unit of
 * work removes its own entry, and disposing the provider disposes any entries that remain.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity.Core.Objects;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Threading;
using Rendazo.MeinGeld.DatabaseAccess.ModelInterfaces;
using Rendazo.MeinGeld.DatabaseAccess.UnitOfWorkInterfaces;
using Rendazo.Utils.Classes;

namespace Rendazo.MeinGeld.DatabaseAccess.UnitOfWork
{
[UsedImplicitly]
public class UnitOfWorkProvider : IUnitOfWorkProvider, IDisposable, IPocoKeySupport
{
    /// <summary>
    /// Holds the stacks of creations that are still running, per name, so that a nested
    /// GetUnitOfWork for the same name during creation can be logged.
    /// </summary>
    private readonly WatchGetUnitOfWorkCalls _watchGetUnitOfWorkCalls;

    // ReSharper disable once InconsistentNaming
    private readonly Func<ObjectContext> _objectContextCreator;

    // ReSharper disable once InconsistentNaming
    private readonly object _padlock = new object();

    /// <summary>
    /// Guards only _disposed. Dispose holds this lock while it reads and sets Disposed, which works
    /// because a Monitor lock can be re-entered by the thread that holds it.
    /// </summary>
    private readonly object _padLockDisposed = new object();

    private bool _disposed;

    public UnitOfWorkProvider([NotNull] Func<ObjectContext> objectContextCreator)
    {
        NameOfDefaultUnitOfWork = UnitOfWork.DefaultUnitOfWorkName;
        // Keyed by unit-of-work name. Each value also records the thread that owns that unit of
        // work.
        UnitOfWorkContainer = new Dictionary<string, UnitOfWorkInfo>();

        _watchGetUnitOfWorkCalls = new WatchGetUnitOfWorkCalls();

        _objectContextCreator = objectContextCreator;

        IdGenerator = new IdGenerator();
    }

    public IIdGenerator IdGenerator { get; }

    /// <summary>
    /// Stays null until InitForeignKeys builds it from the first unit of work created. Later units
    /// of work reuse it.
    /// </summary>
    public ForeignKeyDefs? ForeignKeyDefs { get; private set; }

    public IModelSetInfos? ModelSetInfos { get; set; }

    private Dictionary<string, UnitOfWorkInfo> UnitOfWorkContainer { get; }

    /// <summary>
    /// The name used by every overload that takes no name.
    /// </summary>
    public string NameOfDefaultUnitOfWork { get; set; }

    public bool Disposed
    {
        get {
            lock (_padLockDisposed) {
                return _disposed;
            }
        }
        private set {
            lock (_padLockDisposed) {
                _disposed = value;
            }
        }
    }

    public IUnitOfWork GetUnitOfWork()
    {
        return GetUnitOfWork(true);
    }

    /// <summary>
    /// With create false this returns null if the default unit of work has not been created yet.
    /// </summary>
    public IUnitOfWork GetUnitOfWork(bool create)
    {
        return GetUnitOfWork(NameOfDefaultUnitOfWork, NotificationMethod.NoNotification, create);
    }

    public IUnitOfWork GetUnitOfWork(NotificationMethod notificationMethod)
    {
        return GetUnitOfWork(notificationMethod, true);
    }

    public IUnitOfWork GetUnitOfWork(NotificationMethod notificationMethod, bool create)
    {
        return GetUnitOfWork(NameOfDefaultUnitOfWork, notificationMethod, create);
    }

    // ReSharper disable once InconsistentNaming
    public event Action? DataSaved;

    public IUnitOfWork? GetUnitOfWork(string name, NotificationMethod notificationMethod)
    {
        return GetUnitOfWork(name, notificationMethod, true);
    }

    // ReSharper disable once FunctionComplexityOverflow
    // ReSharper disable once CyclomaticComplexity
    public IUnitOfWork? GetUnitOfWork(string name, NotificationMethod notificationMethod, bool create)
    {
        // Lookup and creation run under one lock, so two threads asking for the same name cannot
        // both create it. A second Add for the same key would throw.
        lock (_padlock) {
            if (UnitOfWorkContainer.TryGetValue(name, out UnitOfWorkInfo unitOfWorkInfo)) {
                // A cached unit of work may only be used by its creating thread. Any other thread
                // gets an exception, even when create is false.
                if (unitOfWorkInfo.UnitOfWorkThread != Thread.CurrentThread) {
                    throw new InvalidUnitOfWorkThreadException($"This UnitOfWork instance ({unitOfWorkInfo.Name}) belongs to another thread ({unitOfWorkInfo.UnitOfWorkThread.ManagedThreadId} statt {Thread.CurrentThread.ManagedThreadId}).");
                }

                return unitOfWorkInfo.UnitOfWork;
            }

            // Nothing is cached and create is false, so callers of the create=false overloads must
            // handle null.
            if (!create) {
                return null;
            }

            try {
                // The call is registered here and unregistered in finally, so the watch list holds
                // only creations still inside this block. Other threads wait on the lock, so a
                // count above one means creation re-entered GetUnitOfWork for this name on the
                // same thread.
                RegisterGetUnitOfWorkCall(name);
                IUnitOfWork unitOfWork = CreateUnitOfWork(name, notificationMethod);
                // The provider acts as key support for the new unit of work. UnitOfWorkDisposing
                // clears this link again.
                unitOfWork.PocoKeySupport = this;
                try {
                    // If foreign-key setup fails, the new unit of work is disposed and the
                    // exception rethrown. It is not in the container yet, so nothing stays cached
                    // under this name.
                    InitForeignKeys(unitOfWork);
                } catch (Exception ex) {
                    DefaultLogging.LogExceptionMessage("GetUnitOfWork: Exception bei InitForeignKeys - " + name);
                    DefaultLogging.Log(ex);
                    unitOfWork.Dispose();
                    throw;
                }

                UnitOfWorkInfo info;
                try {
                    info = new UnitOfWorkInfo {
                                                  Name = name,
                                                  UnitOfWork = unitOfWork,
                                                  UnitOfWorkThread = Thread.CurrentThread
                                              };
                } catch (Exception ex) {
                    DefaultLogging.LogExceptionMessage("GetUnitOfWork: Exception bei new UnitOfWorkInfo - " + name);
                    DefaultLogging.Log(ex);
                    throw;
                }

                try {
                    // A nested call for the same name during creation could already have stored an
                    // entry. In that case Add throws, and the exception is logged and rethrown.
                    UnitOfWorkContainer.Add(name, info);
                } catch (Exception ex) {
                    DefaultLogging.LogExceptionMessage("GetUnitOfWork: Exception bei UnitOfWorkContainer.Add - " + name);
                    DefaultLogging.Log(ex);
                    throw;
                }

                return unitOfWork;
            }
            finally {
                // Runs on success and on every rethrow, so a failed creation does not leave a
                // stale entry that would be miscounted as recursion later.
                UnregisterGetUnitOfWorkCall(name);
            }
        }
    }

    /// <summary>
    /// When more than one creation for the name is active, logs every recorded stack, numbered from
    /// 1 in registration order. For example, a count of 2 logs two numbered headers, each followed
    /// by its stack.
    /// </summary>
    private void RegisterGetUnitOfWorkCall(string name)
    {
        _watchGetUnitOfWorkCalls.Register(name);
        int cnt = _watchGetUnitOfWorkCalls.Count(name);
        if (cnt > 1) {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("GetUnitOfWork: rekursiver Aufruf gefunden:");
            for (int i = 0; i < cnt; i++) {
                builder.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0}. Aufruf:", i + 1));
                builder.AppendLine(_watchGetUnitOfWorkCalls.Stack(name, i));
            }

            DefaultLogging.LogExceptionMessage(builder.ToString());
        }
    }

    private void UnregisterGetUnitOfWorkCall(string name)
    {
        _watchGetUnitOfWorkCalls.Unregister(name);
    }

    private void InitForeignKeys(IUnitOfWork unitOfWork)
    {
        // Only the first unit of work is used to build the definitions. Its IDirectSql view is
        // null if it does not implement that interface.
        if (ForeignKeyDefs == null) {
            ForeignKeyDefs = new ForeignKeyDefs(unitOfWork as IDirectSql);
        }
    }

    /// <summary>
    /// Returns true only for a UnitOfWorkWithNotifications whose name equals
    /// NameOfDefaultUnitOfWork. Null and any other type give false.
    /// </summary>
    public bool IsUnitOfWorkDefault(IUnitOfWork? unitOfWorkToCheck)
    {
        if (unitOfWorkToCheck is UnitOfWorkWithNotifications uowNotif) {
            if (uowNotif.Name == NameOfDefaultUnitOfWork) {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The event handlers wired here are removed again in UnitOfWorkDisposing.
    /// </summary>
    private IUnitOfWork CreateUnitOfWork(string name, NotificationMethod notificationMethod)
    {
        UnitOfWorkWithNotifications uow = new UnitOfWorkWithNotifications(name, new ObjectContextAdapter(CreateObjectContext()), notificationMethod);
        uow.Disposing += UnitOfWorkDisposing;
        uow.DataSaved += UnitOfWorkDataSaved;
        return uow;
    }

    /// <summary>
    /// Runs under _padlock, so forwarding cannot overlap with units of work being created or
    /// removed. The sender is matched by reference and skipped. Every other entry that implements
    /// IUnitOfWorkSaved gets the same args and the sender's name, or an empty name when the sender
    /// is null or not IUnitOfWorkSaved. The provider's own DataSaved fires after all of them.
    /// </summary>
    private void UnitOfWorkDataSaved(IUnitOfWork unitOfWork, UnitOfWorkSavedEventArgs args)
    {
        lock (_padlock) {
            IUnitOfWorkSaved? unitOfWorkSaved = unitOfWork as IUnitOfWorkSaved;
            foreach (KeyValuePair<string, UnitOfWorkInfo> kvp in UnitOfWorkContainer) {
                if (unitOfWork != kvp.Value.UnitOfWork) {
                    if (kvp.Value.UnitOfWork is IUnitOfWorkSaved otherUnitOfWork) {
                        otherUnitOfWork.OtherUnitOfWorkSaved(unitOfWorkSaved == null ? "" : unitOfWorkSaved.Name, args);
                    }
                }
            }

            DataSaved?.Invoke();
        }
    }

    /// <summary>
    /// Lets outside code announce changed entity sets. The null sender means no registered unit of
    /// work is skipped, and null is passed as the second constructor argument.
    /// </summary>
    public void InformUnitOfWorksAboutChanges(IEnumerable<string> entitySetNames)
    {
        // ReSharper disable once AssignNullToNotNullAttribute
        UnitOfWorkSavedEventArgs args = new UnitOfWorkSavedEventArgs(entitySetNames, null);
        UnitOfWorkDataSaved(null, args);
    }

    /// <summary>
    /// Finds the entry by reference rather than by name, then unhooks the provider's handlers and
    /// key support, so the disposed object no longer refers back to the provider.
    /// </summary>
    private void UnitOfWorkDisposing(IUnitOfWork unitOfWork)
    {
        lock (_padlock) {
            KeyValuePair<string, UnitOfWorkInfo> first = UnitOfWorkContainer.FirstOrDefault(u => u.Value.UnitOfWork != null && u.Value.UnitOfWork == unitOfWork);
            // FirstOrDefault on a dictionary yields a default pair with a null Key when nothing
            // matches, hence the null check.
            if (first.Key != null && UnitOfWorkContainer.ContainsKey(first.Key)) {
                UnitOfWorkContainer.Remove(first.Key);
            }

            if (unitOfWork is UnitOfWork u) {
                u.PocoKeySupport = null;
                u.Disposing -= UnitOfWorkDisposing;
                u.DataSaved -= UnitOfWorkDataSaved;
            }
        }
    }

    private ObjectContext CreateObjectContext()
    {
        return _objectContextCreator();
    }

    /// <summary>
    /// The flag is checked and set under _padLockDisposed, so the body runs once.
    /// PocoBase.ClassCleanup runs for both explicit disposal and finalization, but units of work
    /// are disposed only when disposing is true. The loop walks a ToList copy because disposing a
    /// unit of work can raise Disposing, whose handler removes entries from the container.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        lock (_padLockDisposed) {
            if (!Disposed) {
                Disposed = true;

                PocoBase.ClassCleanup();
                if (disposing) {
                    foreach (KeyValuePair<string, UnitOfWorkInfo> element in UnitOfWorkContainer.ToList()) {
                        element.Value?.UnitOfWork?.Dispose();
                    }
                }
            }
        }
    }

    // This code added to correctly implement the disposable pattern.
    public void Dispose()
    {
        // Do not change this code. Put clean-up code in Dispose(bool disposing) above.
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    ~UnitOfWorkProvider()
    {
        // On finalization only the class-level cleanup runs. Cached units of work are left alone.
        Dispose(false);
    }
}

/// <summary>
/// Container entry pairing a unit of work with its name and creating thread. In the shown code it
/// is only built by the object initializer in GetUnitOfWork, which sets all three properties.
/// </summary>
internal class UnitOfWorkInfo
{
    public string Name { get; set; } = null!;

    public IUnitOfWork UnitOfWork { get; set; } = null!;

    public Thread UnitOfWorkThread { get; set; } = null!;
}
}
