/*
 * Checks how a save in unit of work A reaches a second unit of work B on the same provider, with
 * one or more tests per notification method. A typical test opens B, hooks Changed to B's Konto
 * repository and lets SaveInA add, rename and delete rows. It then either waits on _informed or
 * reads B's repository to see whether B read the rows again. Changed can run on a thread other
 * than the test thread, so it locks _events and releases waiters only for InformAlways. xUnit
 * builds a new instance for every test, so each test gets its own TestDb and its own A.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity.Core;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using MeinGeld.Example;
using Rendazo.MeinGeld.DatabaseAccess.RepositoryInterfaces;
using Rendazo.MeinGeld.DatabaseAccess.UnitOfWorkInterfaces;
using Xunit;

namespace Rendazo.MeinGeld.DatabaseAccess.Tests
{
/// <summary>
/// Unit of work B hears of A's saves; save events deferred.
/// </summary>
public class NotificationTests : IDisposable
{
    private readonly TestDb _db = new TestDb();
    private readonly IUnitOfWork _a;
    /// <summary>
    /// Event types that reached Changed, in arrival order; the list is filled from whichever thread
    /// raises the event, which is why Changed locks it.
    /// </summary>
    private readonly List<ObjectSetChangedTypes> _events = new List<ObjectSetChangedTypes>();
    /// <summary>
    /// Set when B's repository reports InformAlways; tests wait on it for up to 10000 ms instead of
    /// sleeping, and the provider test resets it before a second round.
    /// </summary>
    private readonly ManualResetEventSlim _informed = new ManualResetEventSlim();

    public NotificationTests()
    {
        // A takes no notifications itself, so only B's reaction is tested; the name "A" later
        // comes back to B as NameOfOtherUnitOfWork.
        _a = _db.Provider.GetUnitOfWork("A", NotificationMethod.NoNotification)!;
    }

    public void Dispose() => _db.Dispose();

    private void Changed(object sender, ObjectSetChangedEventArgs e)
    {
        // Lock, because inform events may arrive on a pool or dispatcher thread while the test
        // thread reads the list.
        lock (_events) {
            _events.Add(e.ObjectSetChangedType);
        }

        // Only InformAlways signals that B was told to read again; other types, such as Saved, go
        // into _events but release no waiter.
        if (e.ObjectSetChangedType == ObjectSetChangedTypes.InformAlways) {
            _informed.Set();
        }
    }

    private IUnitOfWork B(NotificationMethod notificationMethod) => _db.Provider.GetUnitOfWork("B", notificationMethod)!;

    /// <summary>
    /// B's Konto repository, listened to and read once.
    /// </summary>
    private IEntityRepository<Konto> ReadKontenInB(NotificationMethod notificationMethod)
    {
        var konten = B(notificationMethod).GetRepository<Konto>();
        konten.ObjectSetChanged += Changed;
        // Reading first loads B's three seed rows, so a later reread shows as the ids changing
        // from 1, 2, 3 to 1, 2, 4.
        Assert.Equal(3, konten.Count());
        return konten;
    }

    /// <summary>
    /// A adds Depot, renames Giro and deletes Bargeld, and saves.
    /// </summary>
    private void SaveInA()
    {
        // Afterwards the table holds ids 1, 2 and 4: Depot takes the next id 4, row 1 is named
        // Giro and row 3 is gone.
        var konten = _a.GetRepository<Konto>();
        var depot = _a.CreateObject<Konto>();
        depot.Name = "Depot";
        konten.Add(depot);
        konten.GetById(1).Name = "Giro";
        konten.Delete(konten.GetById(3));
        _a.Save();
    }

    [Fact]
    public void ThreadPool_MakesTheRepositoriesOfBReadAgain()
    {
        var konten = ReadKontenInB(NotificationMethod.InformRepositoriesWithThreadPool);

        SaveInA();

        // With the thread pool the inform arrives on another thread, so the test waits before it
        // reads B.
        Assert.True(_informed.Wait(10000));
        Assert.Equal(new[] { 1, 2, 4 }, konten.Select(k => k.Id));
        Assert.Equal("Giro", konten.GetById(1).Name);
    }

    [Fact]
    public void ThreadPool_KeepsTheUnsavedChangesOfB()
    {
        IUnitOfWork b = B(NotificationMethod.InformRepositoriesWithThreadPool);
        // Direct SQL reads with the last row version; the attach and rename below give B an
        // unsaved change that the reread must keep.
        b.EntityRepositoryParameter.UseDirectSqlForRead = true;
        b.EntityRepositoryParameter.UseLastRowVersion = true;
        var konten = b.GetRepository<Konto>();
        konten.ObjectSetChanged += Changed;
        Konto giro = konten.GetById(1), sparbuch = konten.GetById(2);
        konten.Attach(sparbuch);
        sparbuch.Name = "Tagesgeld";
        var a = _a.GetRepository<Konto>();
        // A also renames row 2, so B's pending Tagesgeld meets a newer row; B's later save of that
        // one row is still expected to win in the database.
        a.GetById(2).Name = "Sparbuch 2";
        SaveInA();

        Assert.True(_informed.Wait(10000));
        Assert.Equal(new[] { 1, 2, 4 }, konten.Select(k => k.Id));
        // The same instance: the reread updates B's entities in place, so references B already
        // holds stay current.
        Assert.Same(giro, konten.GetById(1));
        Assert.Equal("Giro", giro.Name);
        Assert.Equal("Tagesgeld", sparbuch.Name);
        // The reread copied the database row version of row 1 into giro, not only its name.
        Assert.Equal(giro.RowVersion, Convert.ToInt64(_db.Scalar("SELECT SSMA_TimeStamp FROM Konto WHERE Id = 1")));
        Assert.Equal(1, b.Save());
        Assert.Equal("Tagesgeld", _db.Scalar("SELECT Name FROM Konto WHERE Id = 2"));
    }

    [Fact]
    public void ThreadPool_AfterTheOwnSaveOfB_TakesTheNewerValues()
    {
        IUnitOfWork b = B(NotificationMethod.InformRepositoriesWithThreadPool);
        var konten = b.GetRepository<Konto>();
        konten.ObjectSetChanged += Changed;
        Konto giro = konten.GetById(1);
        // Detach and Attach put giro back under B's tracking before the rename, and B saves Giro B
        // before A saves Giro, so A's value is the newer one that B must take.
        konten.Detach(giro);
        konten.Attach(giro);
        giro.Name = "Giro B";
        b.Save();

        SaveInA();

        Assert.True(_informed.Wait(10000));
        Assert.Equal("Giro", konten.GetById(1).Name);
    }

    [Fact]
    public void BackgroundPriority_OnTheThreadOfB_InformsAtOnce()
    {
        var konten = ReadKontenInB(NotificationMethod.InformRepositoriesWithBackgroundPriority);

        SaveInA();

        // No wait: B was created on this thread, and the test expects _informed to be set by the
        // time SaveInA returns.
        Assert.True(_informed.IsSet);
        Assert.Equal("Giro", konten.GetById(1).Name);
    }

    [Fact]
    public void BackgroundPriority_FromAnotherThread_InformsThroughTheDispatcherOfB()
    {
        IEntityRepository<Konto>? konten = null;
        Dispatcher? dispatcher = null;
        // B lives on its own thread with a running dispatcher; PushFrame keeps that thread pumping
        // until frame.Continue is set to false.
        var frame = new DispatcherFrame();
        var ready = new ManualResetEventSlim();
        string? nameAfterInform = null;
        Thread? conflictThread = null;
        var thread = new Thread(() => {
            IUnitOfWork b = B(NotificationMethod.InformRepositoriesWithBackgroundPriority);
            konten = b.GetRepository<Konto>();
            konten.ObjectSetChanged += Changed;
            konten.GetById(1).Name = "Mein Giro";
            // Records the thread that raises ConflictsOnSave; B's unsaved Mein Giro on row 1 meets
            // A's rename of the same row.
            b.ConflictsOnSave += (sender, e) => conflictThread = Thread.CurrentThread;
            dispatcher = Dispatcher.CurrentDispatcher;
            ready.Set();
            Dispatcher.PushFrame(frame);
        });
        thread.Start();
        // A must not save before B's thread has its dispatcher and handlers in place.
        Assert.True(ready.Wait(10000));

        SaveInA();

        Assert.True(_informed.Wait(10000));
        // The read is posted to B's dispatcher so it runs on B's thread; ending the frame there
        // lets the thread finish so Join returns.
        dispatcher!.BeginInvoke(DispatcherPriority.Normal, new Action(() => {
            nameAfterInform = konten!.GetById(1).Name;
            frame.Continue = false;
        }));
        Assert.True(thread.Join(10000));
        // Giro and not Mein Giro: without a handler that suppresses it, the reread takes A's value
        // over B's unsaved change.
        Assert.Equal("Giro", nameAfterInform);
        // The conflict handler ran on B's thread, not on the test thread that saved A.
        Assert.Same(thread, conflictThread);
    }

    [Fact]
    public void BackgroundPriority_ShowsTheNewEntityOfAWhileBHoldsANewerOne()
    {
        var konten = ReadKontenInB(NotificationMethod.InformRepositoriesWithBackgroundPriority);
        var depot = _a.CreateObject<Konto>();
        depot.Name = "Depot";
        _a.GetRepository<Konto>().Add(depot);
        // B adds Kasse from its own CreateObject before A saves Depot; A's Depot is still expected
        // to appear among B's ids.
        var kasse = konten.CreateObject();
        kasse.Name = "Kasse";
        konten.Add(kasse);

        _a.Save();

        Assert.Contains(depot.Id, konten.Select(k => k.Id));
    }

    [Fact]
    public void RecordEntityChanges_ListsTheSavedTypesUntilCleared()
    {
        // With this method B only records the names of changed types; it neither reads again nor
        // raises ObjectSetChanged until it is told to.
        var konten = ReadKontenInB(NotificationMethod.RecordEntityChangesAndWaitForInformRepositoriesCall);
        var b = (IUnitOfWorkNotificationList)konten.UnitOfWork;

        SaveInA();

        Assert.Equal(new[] { konten.TypeName }, b.GetNamesOfChangedEntities());
        // Still the seed name, because recording alone does not reread.
        Assert.Equal("Girokonto", konten.GetById(1).Name);
        b.ClearNamesOfChangedEntities();
        Assert.Empty(b.GetNamesOfChangedEntities());
        Assert.Empty(_events);
    }

    [Fact]
    public void NoNotification_LeavesBAlone()
    {
        var konten = ReadKontenInB(NotificationMethod.NoNotification);

        SaveInA();

        // B keeps the seed name and the three rows and gets no events at all.
        Assert.Equal("Girokonto", konten.GetById(1).Name);
        Assert.Equal(3, konten.Count());
        Assert.Empty(_events);
    }

    [Fact]
    public void ConflictsOnSave_TellsBOfTheKeysAndMaySuppressTheInformation()
    {
        IUnitOfWork b = B(NotificationMethod.InformRepositoriesWithBackgroundPriority);
        var konten = b.GetRepository<Konto>();
        konten.ObjectSetChanged += Changed;
        konten.GetById(1).Name = "Mein Giro";
        var conflicts = new List<ConflictsOnSaveEventArgs>();
        b.ConflictsOnSave += (sender, e) => {
            conflicts.Add(e);
            // Setting SuppressRepositoryInformation stops B from reading again, so B's Mein Giro
            // and its three rows stay and Changed gets nothing.
            e.SuppressRepositoryInformation = true;
        };

        SaveInA();

        ConflictsOnSaveEventArgs conflict = conflicts.Single();
        Assert.Equal("A", conflict.NameOfOtherUnitOfWork);
        // The keys are the ids of A's renamed row 1 and deleted row 3, not of the new row 4;
        // ordering makes the check independent of the order in which keys arrive.
        Assert.Equal(new object[] { 1, 3 }, conflict.Keys.Select(k => k.EntityKeyValues.Single().Value).OrderBy(v => v));
        Assert.Empty(_events);
        Assert.Equal("Mein Giro", konten.GetById(1).Name);
        Assert.Equal(3, konten.Count());
    }

    [Fact]
    public void ConflictsOnSave_TellsBOfAnEntityThatBDeleted()
    {
        IUnitOfWork b = B(NotificationMethod.NoNotification);
        var konten = b.GetRepository<Konto>();
        // B deleted row 1 without saving; A's rename of that row still raises one conflict even
        // though B takes no notifications.
        konten.Delete(konten.GetById(1));
        var conflicts = new List<ConflictsOnSaveEventArgs>();
        b.ConflictsOnSave += (sender, e) => conflicts.Add(e);

        SaveInA();

        Assert.Single(conflicts);
    }

    [Fact]
    public void Provider_TellsOfEverySaveAndInformsAllUnitsOfWorkOnRequest()
    {
        int saves = 0;
        // DataSaved counts every save on the provider, so A's two saves give 2.
        _db.Provider.DataSaved += () => saves++;
        var konten = ReadKontenInB(NotificationMethod.InformRepositoriesWithBackgroundPriority);
        SaveInA();
        var buchungen = _a.GetRepository<Buchung>();
        buchungen.Delete(buchungen.GetById(3));
        _a.Save();
        Assert.Equal(2, saves);

        // Reset so that the next check sees only the inform caused by the explicit call below.
        _informed.Reset();
        ((IDirectSql)_a).ExecuteStoreCommand("UPDATE Konto SET Name = 'Spar' WHERE Id = 2");
        // The direct SQL update changed row 2 outside the repositories; naming the Konto type here
        // makes B read again and see Spar.
        _db.Provider.InformUnitOfWorksAboutChanges(new[] { konten.TypeName });

        Assert.True(_informed.IsSet);
        Assert.Equal("Spar", konten.GetById(2).Name);
    }

    [Fact]
    public void DisableSaveEvent_DefersTheSaveEventsUntilTheLastEnable()
    {
        var konten = _a.GetRepository<Konto>();
        konten.ObjectSetChanged += Changed;
        // Two Disable calls need two Enable calls: the first Enable leaves events held back, and
        // only the last releases the two saves as a single Saved event.
        _a.DisableSaveEvent();
        _a.DisableSaveEvent();
        konten.GetById(1).Name = "Giro";
        _a.Save();
        // Attach before the rename so that the second save writes row 2 again.
        konten.Attach(konten.GetById(2));
        konten.GetById(2).Name = "Tagesgeld";
        _a.Save();

        _a.EnableSaveEvent();
        Assert.DoesNotContain(ObjectSetChangedTypes.Saved, _events);

        _a.EnableSaveEvent();
        Assert.Equal(1, _events.Count(e => e == ObjectSetChangedTypes.Saved));
    }
}
}
