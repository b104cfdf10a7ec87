/*
 * Tests the editing side of a unit of work against a new test database for each test, with a unit
 * of work and the Konto and Buchung repositories built in the constructor and the database
 * disposed afterwards. Most tests start from EditKonten, which leaves one added, one renamed and
 * one deleted Konto and a Buchung created through the unit of work. They then check what
 * CancelEdit, Changed, Attach, Detach, Save and Dispose make of that state, both in memory and in
 * the rows read back from the database. The seeded Konten are Girokonto, Sparbuch and Bargeld with
 * ids 1 to 3.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeinGeld.Example;
using Rendazo.MeinGeld.DatabaseAccess.RepositoryInterfaces;
using Rendazo.MeinGeld.DatabaseAccess.UnitOfWorkInterfaces;
using Xunit;

namespace Rendazo.MeinGeld.DatabaseAccess.Tests
{
/// <summary>
/// Cancel, change detection, attach and detach, active entities, dispose.
/// </summary>
public class EditTests : IDisposable
{
    /// <summary>
    /// xUnit creates one instance of the class per test, so each test gets its own TestDb and sees
    /// no other test's changes.
    /// </summary>
    private readonly TestDb _db = new TestDb();
    private readonly IUnitOfWork _unitOfWork;
    private readonly IEntityRepository<Konto> _konten;
    private readonly IEntityRepository<Buchung> _buchungen;
    /// <summary>
    /// Holds the ObjectSetChanged kinds of the Konto repository in the order they were raised; only
    /// AttachAndDetach subscribes to it.
    /// </summary>
    private readonly List<ObjectSetChangedTypes> _kontoEvents = new List<ObjectSetChangedTypes>();

    public EditTests()
    {
        _unitOfWork = _db.Provider.GetUnitOfWork();
        _konten = _unitOfWork.GetRepository<Konto>();
        _buchungen = _unitOfWork.GetRepository<Buchung>();
    }

    public void Dispose() => _db.Dispose();

    private void KontoChanged(object sender, ObjectSetChangedEventArgs e) => _kontoEvents.Add(e.ObjectSetChangedType);

    /// <summary>
    /// Adds a Konto, changes one, deletes one and creates a Buchung of the new Konto.
    /// </summary>
    private (Konto Added, Konto Changed, Konto Deleted, Buchung NotAdded) EditKonten()
    {
        var depot = _unitOfWork.CreateObject<Konto>();
        depot.Name = "Depot";
        _konten.Add(depot);
        Konto giro = _konten.GetById(1), bargeld = _konten.GetById(3);
        giro.Name = "Giro";
        _konten.Delete(bargeld);
        var kauf = _unitOfWork.CreateObject<Buchung>();
        // Through the Konto setter this also sets kauf's KontoId to giro's id 1.
        kauf.Konto = giro;
        return (depot, giro, bargeld, kauf);
    }

    [Fact]
    public void CancelEdit_PutsBackTheStateOfTheLastSave()
    {
        var (depot, giro, bargeld, kauf) = EditKonten();

        _unitOfWork.CancelEdit();

        // depot is gone and bargeld is back, so the ids are again the seeded 1, 2 and 3.
        Assert.Equal(new[] { 1, 2, 3 }, _konten.Select(k => k.Id));
        Assert.Equal("Girokonto", giro.Name);
        Assert.Same(bargeld, _konten.GetById(3));
        Assert.Null(_konten.GetById(depot.Id));
        Assert.Null(_buchungen.GetById(kauf.Id));
        Assert.False(_unitOfWork.Changed());
        // Nothing is left to save, and each table still holds its three rows.
        Assert.Equal(0, _unitOfWork.Save());
        Assert.Equal(3, _db.Count("Konto"));
        Assert.Equal(3, _db.Count("Buchung"));
    }

    [Fact]
    public void CancelEdit_BringsBackAnEntityChangedAndDeletedAfterAttachWithItsSavedValues()
    {
        Konto bargeld = _konten.GetById(3);
        _konten.Detach(bargeld);
        // After Detach and Attach, the rename and delete that follow must still be undone, with
        // the same object back in the repository.
        _konten.Attach(bargeld);
        bargeld.Name = "Kasse";
        _konten.Delete(bargeld);

        _unitOfWork.CancelEdit();

        Assert.Same(bargeld, _konten.GetById(3));
        Assert.Equal("Bargeld", bargeld.Name);
    }

    [Fact]
    public void CancelEdit_OfOneType_LeavesTheOtherTypesChanges()
    {
        var (depot, giro, _, kauf) = EditKonten();
        Buchung miete = _buchungen.GetById(2);
        miete.Betrag = -950m;

        // Only the Konto changes are undone; miete's new Betrag and kauf stay, so the save reports
        // 2.
        Assert.True(_unitOfWork.CancelEdit(_konten.TypeName));

        Assert.Equal("Girokonto", giro.Name);
        Assert.Null(_konten.GetById(depot.Id));
        Assert.Same(kauf, _buchungen.GetById(kauf.Id));
        Assert.Equal(2, _unitOfWork.Save());
        Assert.Equal(-950m, Convert.ToDecimal(_db.Scalar("SELECT Betrag FROM Buchung WHERE Id = 2")));
        Assert.Equal("Girokonto", _db.Scalar("SELECT Name FROM Konto WHERE Id = 1"));
    }

    [Fact]
    public void CancelEdit_OfOneEntity_PutsBackOnlyIt()
    {
        Konto giro = _konten.GetById(1), sparbuch = _konten.GetById(2);
        giro.Name = "Giro";
        sparbuch.Name = "Tagesgeld";

        // Only giro is put back; sparbuch keeps its rename, so the save writes one row.
        _unitOfWork.CancelEdit(giro);

        Assert.Equal("Girokonto", giro.Name);
        Assert.Equal(1, _unitOfWork.Save());
        Assert.Equal("Tagesgeld", _db.Scalar("SELECT Name FROM Konto WHERE Id = 2"));
    }

    [Fact]
    public void ChangeDetection_FollowsChangeSaveAndCancel()
    {
        Assert.False(_unitOfWork.Changed());
        var (depot, giro, bargeld, _) = EditKonten();

        Assert.True(_unitOfWork.Changed() && _unitOfWork.Changed(giro) && _konten.Changed());
        Assert.False(_unitOfWork.Changed(_konten.GetById(2)));
        Assert.Equal(new[] { depot }, _unitOfWork.GetAddedEntities<Konto>());
        // The added depot is listed as modified too; ordering by id keeps the check independent of
        // the enumeration order.
        Assert.Equal(new[] { giro, depot }, _unitOfWork.GetModifiedEntities<Konto>().OrderBy(k => k.Id));
        Assert.Equal(new[] { bargeld }, _unitOfWork.GetDeletedEntities<Konto>());
        Assert.Equal(new[] { "Name" }, _unitOfWork.GetModifiedProperties(giro));
        Assert.Equal(3, _konten.ManagedEntities(true).Count());
        // With true the count is 3, without it 4; after the save the plain call gives none.
        Assert.Equal(4, _konten.ManagedEntities().Count());

        _unitOfWork.Save();
        Assert.False(_unitOfWork.Changed() || _unitOfWork.Changed(giro));
        Assert.Empty(_konten.ManagedEntities());

        // giro is attached again after the save, so the new rename is tracked and CancelEdit
        // clears it.
        _konten.Attach(giro);
        giro.Name = "Giro neu";
        Assert.True(_konten.Changed());
        _unitOfWork.CancelEdit();
        Assert.False(_unitOfWork.Changed());
        Assert.Empty(_unitOfWork.GetModifiedEntities<Konto>());
    }

    [Fact]
    public void AttachAndDetach_DecideWhatIsSaved()
    {
        _konten.ObjectSetChanged += KontoChanged;
        Konto giro = _konten.GetById(1), sparbuch = _konten.GetById(2);

        _konten.Detach(giro);
        _konten.Detach(sparbuch);
        sparbuch.Name = "Tagesgeld";
        // Both Konten are detached, so the rename of sparbuch is not saved and row 2 keeps
        // Sparbuch.
        Assert.Equal(0, _unitOfWork.Save());

        _konten.Attach(giro);
        giro.Name = "Giro";
        Assert.Equal(1, _unitOfWork.Save());

        Assert.Equal("Giro", _db.Scalar("SELECT Name FROM Konto WHERE Id = 1"));
        Assert.Equal("Sparbuch", _db.Scalar("SELECT Name FROM Konto WHERE Id = 2"));
        // One event for each Detach and for the Attach, then one for the save.
        Assert.Equal("Detached Detached Attached Saved", string.Join(" ", _kontoEvents));
    }

    [Fact]
    public void CreateActiveEntities_GivesTheLiveEntities()
    {
        // Created before the edits, yet the assert sees depot and not the deleted bargeld, so it
        // follows later changes.
        IActiveEntities<Konto> active = _unitOfWork.CreateActiveEntities<Konto>();
        var (depot, giro, _, _) = EditKonten();

        Assert.Equal(new[] { giro, _konten.GetById(2), depot }, active);
    }

    [Fact]
    public void Dispose_OfAUnitOfWork_LeavesTheProviderAndResetsThePocos()
    {
        IUnitOfWork? dialog = _db.Provider.GetUnitOfWork("Dialog", NotificationMethod.NoNotification);
        Buchung miete = dialog!.GetRepository<Buchung>().GetById(2);
        miete.Konto = dialog.GetRepository<Konto>().GetById(1);
        var disposing = new List<IUnitOfWork>();
        // Kept in a local and passed to GC.KeepAlive at the end, so the handler stays reachable
        // while Dispose raises Disposing.
        Action<IUnitOfWork> onDisposing = disposing.Add;
        dialog.Disposing += onDisposing;

        dialog.Dispose();

        Assert.Equal(new[] { dialog }, disposing);
        Assert.Null(miete.UnitOfWork);
        Assert.Null(miete.Konto);
        // A disposed unit of work saves nothing; asked with false the provider gives null for
        // Dialog, and asked again it gives a new one.
        Assert.Equal(0, dialog.Save());
        Assert.Null(_db.Provider.GetUnitOfWork("Dialog", NotificationMethod.NoNotification, false));
        Assert.NotSame(dialog, _db.Provider.GetUnitOfWork("Dialog", NotificationMethod.NoNotification));
        GC.KeepAlive(onDisposing);
    }

    [Fact]
    public void Dispose_OfTheProvider_DisposesAllUnitsOfWork()
    {
        IUnitOfWork? dialog = _db.Provider.GetUnitOfWork("Dialog", NotificationMethod.NoNotification);

        // Disposing the provider disposes the test's own unit of work too, not only Dialog.
        _db.Provider.Dispose();

        Assert.True(_unitOfWork.Disposed && dialog!.Disposed);
    }
}
}
