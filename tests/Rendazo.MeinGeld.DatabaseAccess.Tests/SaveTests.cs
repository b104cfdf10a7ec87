/*
 * Writes through a unit of work on the seeded database and checks the results with SQL through
 * TestDb. The tests cover ids from CreateObject and Add, saves of added, changed and deleted
 * entities, a failing save that is rolled back, saves when the database file cannot be opened, and
 * the direct SQL interface. The constructor gives each test its own unit of work on a new TestDb.
 * KontoChanged gathers repository events for the test that subscribes it.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Core.Objects;
using System.Diagnostics;
using System.IO;
using System.Linq;
using MeinGeld.Example;
using Rendazo.MeinGeld.DatabaseAccess.RepositoryInterfaces;
using Rendazo.MeinGeld.DatabaseAccess.UnitOfWorkInterfaces;
using SqlCeStandIn;
using Xunit;

namespace Rendazo.MeinGeld.DatabaseAccess.Tests
{
/// <summary>
/// Create, delete, save and direct SQL.
/// </summary>
public class SaveTests : IDisposable
{
    private readonly TestDb _db = new TestDb();
    private readonly IUnitOfWork _unitOfWork;
    private readonly List<ObjectSetChangedEventArgs> _kontoEvents = new List<ObjectSetChangedEventArgs>();

    public SaveTests()
    {
        _unitOfWork = _db.Provider.GetUnitOfWork();
    }

    public void Dispose() => _db.Dispose();

    private void KontoChanged(object sender, ObjectSetChangedEventArgs e) => _kontoEvents.Add(e);

    /// <summary>
    /// Scalar returns the raw column value, so the row version goes through Convert.ToInt64 before
    /// it is compared with an entity's RowVersion.
    /// </summary>
    private long DbRowVersion(string table, int id) => Convert.ToInt64(_db.Scalar($"SELECT SSMA_TimeStamp FROM {table} WHERE Id = {id}"));

    [Fact]
    public void CreateObjectAndAdd_GiveTheNextIdsAndPutTheEntitiesInTheRepository()
    {
        var konten = _unitOfWork.GetRepository<Konto>();
        var depot = _unitOfWork.CreateObject<Konto>();
        depot.Name = "Depot";
        konten.Add(depot);
        var kasse = new Konto { Name = "Kasse" };
        konten.Add(kasse);

        // Both ids follow the highest seed id 3: CreateObject gives depot 4, and Add gives 5 to
        // kasse, which was made with new, so Add assigns ids too.
        Assert.Equal(new[] { 4, 5 }, new[] { depot.Id, kasse.Id });
        Assert.Same(kasse, konten.GetById(5));
        Assert.Equal(5, konten.Count());
        Assert.Equal(2, _unitOfWork.Save());
        Assert.Equal("Kasse", _db.Scalar("SELECT Name FROM Konto WHERE Id = 5"));
    }

    [Fact]
    public void IdGenerator_StartsAtOneInAnEmptyTable()
    {
        ((IDirectSql)_unitOfWork).ExecuteStoreCommand("DELETE FROM Buchung");

        // In the emptied table ids start at 1, and a second CreateObject through the repository
        // goes on with 2 although the first object was never added.
        Assert.Equal(1, _unitOfWork.CreateObject<Buchung>().Id);
        Assert.Equal(2, _unitOfWork.GetRepository<Buchung>().CreateObject().Id);
    }

    [Fact]
    public void Save_AddsANewChildWithItsNewParentByTheParentLink()
    {
        var depot = _unitOfWork.CreateObject<Konto>();
        depot.Name = "Depot";
        _unitOfWork.GetRepository<Konto>().Add(depot);
        var kauf = _unitOfWork.CreateObject<Buchung>();
        // kauf is linked only through its Konto and never added to a repository; the save still
        // writes it with depot, two rows in all.
        kauf.Konto = depot;
        kauf.Text = "Kauf";
        var buchungen = _unitOfWork.GetRepository<Buchung>();
        Assert.Null(buchungen.GetById(kauf.Id));

        Assert.Equal(2, _unitOfWork.Save());

        Assert.Same(kauf, buchungen.GetById(kauf.Id));
        // Buchung 4 is the first id after the three seed rows, and its KontoId is depot's id 4.
        Assert.Equal(4, Convert.ToInt32(_db.Scalar("SELECT KontoId FROM Buchung WHERE Id = 4")));
        Assert.Same(kauf, depot.Buchungen.Single());
    }

    [Fact]
    public void Save_WritesAddedChangedAndDeletedEntitiesAndTellsTheRepository()
    {
        var konten = _unitOfWork.GetRepository<Konto>();
        konten.ObjectSetChanged += KontoChanged;
        // Nothing is pending yet, so the save writes 0 rows.
        Assert.Equal(0, _unitOfWork.Save());
        var depot = _unitOfWork.CreateObject<Konto>();
        // The saved name is expected as Depot, so the surrounding spaces are dropped on the way to
        // the database.
        depot.Name = " Depot ";
        konten.Add(depot);
        Konto sparbuch = konten.GetById(2), bargeld = konten.GetById(3);
        sparbuch.Name = "Tagesgeld";
        konten.Delete(bargeld);
        Assert.True(depot.IsNew);

        // One add, one change and one delete count as 3 written rows.
        Assert.Equal(3, _unitOfWork.Save());

        Assert.Equal(new object[] { "Girokonto", "Tagesgeld", "Depot" }, new[] { 1, 2, 4 }.Select(id => _db.Scalar($"SELECT Name FROM Konto WHERE Id = {id}")));
        Assert.Equal(0L, _db.Scalar("SELECT COUNT(*) FROM Konto WHERE Id = 3"));
        // Saved entities carry the database's row versions afterwards.
        Assert.Equal(new[] { DbRowVersion("Konto", 2), DbRowVersion("Konto", 4) }, new[] { sparbuch.RowVersion, depot.RowVersion });
        Assert.False(depot.IsNew);
        Assert.True(bargeld.IsDeleted);
        Assert.Equal(new EntityState?[] { EntityState.Added, EntityState.Modified, EntityState.Deleted },
                     new[] { depot.LastSavedState, sparbuch.LastSavedState, bargeld.LastSavedState });
        // The single Saved event summarises one entity of each state.
        var saved = _kontoEvents.Single(e => e.ObjectSetChangedType == ObjectSetChangedTypes.Saved).StateInfos!.SummarizedInfos;
        Assert.Equal(new[] { 1, 1, 1 }, new[] { saved.NewCount, saved.ModifiedCount, saved.DeleteCount });
        Assert.Equal(new[] { 1, 2, 4 }, konten.Select(k => k.Id));
        // A second save right away finds nothing left to write.
        Assert.Equal(0, _unitOfWork.Save());
    }

    [Fact]
    public void Save_OfAnEntityChangedAfterAnEarlierSave_WritesItAgain()
    {
        var konten = _unitOfWork.GetRepository<Konto>();
        Konto giro = konten.GetById(1);
        giro.Name = "Giro";
        _unitOfWork.Save();
        long firstRowVersion = giro.RowVersion;

        // The test attaches giro again before the second change, which then writes one row with a
        // higher row version.
        konten.Attach(giro);
        giro.Name = "Girokonto neu";

        Assert.Equal(1, _unitOfWork.Save());
        Assert.Equal("Girokonto neu", _db.Scalar("SELECT Name FROM Konto WHERE Id = 1"));
        Assert.True(giro.RowVersion > firstRowVersion);
    }

    [Fact]
    public void DeleteRemoveAtAndClear_TakeEntitiesOutAtOnceAndFromTheDatabaseOnSave()
    {
        var buchungen = _unitOfWork.GetRepository<Buchung>();

        // After Delete of id 1 the list is 2, 3, so RemoveAt(1) takes id 3; the table keeps 3 rows
        // until Save writes both deletes.
        buchungen.Delete(buchungen.GetById(1));
        buchungen.RemoveAt(1);

        Assert.Equal(new[] { 2 }, buchungen.Select(b => b.Id));
        Assert.Equal(3, _db.Count("Buchung"));
        Assert.Equal(2, _unitOfWork.Save());
        Assert.Equal(2L, _db.Scalar("SELECT Id FROM Buchung"));

        // Clear empties the repository at once; the remaining row goes on the next save.
        buchungen.Clear();

        Assert.Equal(0, buchungen.Count());
        Assert.Equal(1, _unitOfWork.Save());
        Assert.Equal(0, _db.Count("Buchung"));
    }

    [Fact]
    public void Save_RefusedByTheDatabase_RollsBackLogsAndThrows()
    {
        var log = new StringWriter();
        var listener = new TextWriterTraceListener(log);
        // Trace output is captured in log; finally removes the listener so later tests do not
        // write into it.
        Trace.Listeners.Add(listener);
        try {
            var depot = _unitOfWork.CreateObject<Konto>();
            depot.Name = "Depot";
            _unitOfWork.GetRepository<Konto>().Add(depot);
            var waise = _unitOfWork.CreateObject<Buchung>();
            // No Konto has id 99, and the test expects the whole save to fail and roll back, Depot
            // included, leaving 3 rows in each table.
            waise.KontoId = 99;
            _unitOfWork.GetRepository<Buchung>().Add(waise);

            Assert.ThrowsAny<Exception>(() => _unitOfWork.Save());
        } finally {
            Trace.Listeners.Remove(listener);
        }

        Assert.Equal(3, _db.Count("Konto"));
        Assert.Equal(3, _db.Count("Buchung"));
        // The failure is logged with the name SaveChangesSupport.
        Assert.Contains("SaveChangesSupport", log.ToString());
    }

    [Fact]
    public void Save_WhenTheDatabaseCannotBeOpened_AsksWhatNext()
    {
        var konten = _unitOfWork.GetRepository<Konto>();
        konten.GetById(1).Name = "Giro";
        byte[] database = File.ReadAllBytes(_db.File);
        // The file is overwritten so the connection cannot open; the handler restores the saved
        // bytes and asks for a retry, after which the save writes one row.
        File.WriteAllText(_db.File, "no database");
        var asked = new List<ExceptionOnOpenConnectionForSaveArgs>();
        _unitOfWork.ExceptionOnOpenConnectionForSave += args => {
            asked.Add(args);
            File.WriteAllBytes(_db.File, database);
            args.WhatNext = ExceptionOnOpenConnectionForSaveArgs.ToDo.Retry;
        };

        Assert.Equal(1, _unitOfWork.Save());
        // The handler is called once, with RetryCount 5.
        Assert.Equal(5, asked.Single().RetryCount);
        Assert.Equal("Giro", _db.Scalar("SELECT Name FROM Konto WHERE Id = 1"));
    }

    [Fact]
    public void Save_WhenTheDatabaseCannotBeOpened_ThrowsByDefault()
    {
        var konten = _unitOfWork.GetRepository<Konto>();
        konten.GetById(1).Name = "Giro";
        File.WriteAllText(_db.File, "no database");

        // Without a handler, the failure to open ends the save with an exception.
        Assert.ThrowsAny<Exception>(() => _unitOfWork.Save());
    }

    [Fact]
    public void DirectSql_RunsStatementsAndKeepsTheFailedOnes()
    {
        var sql = (IDirectSql)_unitOfWork;
        Konto giro = _unitOfWork.GetRepository<Konto>().GetById(1);

        sql.ExecuteStoreCommand("UPDATE Konto SET Name = 'Giro' WHERE Id = 1");
        Assert.Equal("Giro", sql.ExecuteStoreQuery<string>("SELECT Name FROM Konto WHERE Id = 1").OfType<string>().Single());
        using (var reader = sql.ExecuteSqlReader("SELECT COUNT(*) FROM Buchung")) {
            Assert.True(reader.Read());
            Assert.Equal(3, reader.GetInt32(0));
        }

        // The parameter comes from CeFactory.Instance and is bound by the name @id.
        var id = CeFactory.Instance.CreateParameter();
        id.ParameterName = "@id";
        id.Value = 2;
        using (var reader = sql.ExecuteSqlReader("SELECT Name FROM Konto WHERE Id = @id", id)) {
            Assert.True(reader.Read());
            Assert.Equal("Sparbuch", reader.GetString(0));
        }

        // Direct SQL leaves tracked entities as they are: giro keeps Girokonto until Refresh with
        // StoreWins reloads it from the row.
        Assert.Equal("Girokonto", giro.Name);
        _unitOfWork.Refresh(RefreshMode.StoreWins, giro);
        Assert.Equal("Giro", giro.Name);

        // Each failing call throws and leaves its SQL text in the matching LastFailed property,
        // one property per kind of call.
        Assert.Null(sql.LastFailedStoreCommand);
        Assert.ThrowsAny<Exception>(() => sql.ExecuteStoreCommand("UPDATE Nichts SET A = 1"));
        Assert.ThrowsAny<Exception>(() => sql.ExecuteStoreQuery<int>("SELECT A FROM Nichts"));
        Assert.ThrowsAny<Exception>(() => sql.ExecuteSqlReader("SELECT B FROM Nichts"));
        Assert.Equal(new[] { "UPDATE Nichts SET A = 1", "SELECT A FROM Nichts", "SELECT B FROM Nichts" },
                     new[] { sql.LastFailedStoreCommand, sql.LastFailedStoreQuery, sql.LastFailedSqlReader });
    }
}
}
