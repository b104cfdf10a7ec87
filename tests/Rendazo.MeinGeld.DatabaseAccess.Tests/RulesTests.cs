/*
 * Exercises library classes directly without a database: state summaries of a save, the list of
 * entities not yet added, and the per-name count of GetUnitOfWork calls. InitKontoFields fills the
 * static field index for Konto that property indexes are read from. The assembly attribute turns
 * off parallel runs for every test class in the assembly, so tests never overlap on static state
 * such as that index or the global Trace listeners.
 */
using System;
using System.Data;
using System.Data.Entity;
using System.Linq;
using MeinGeld.Example;
using Rendazo.MeinGeld.DatabaseAccess.UnitOfWork;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Rendazo.MeinGeld.DatabaseAccess.Tests
{
/// <summary>
/// Rules of the library that need no database.
/// </summary>
public class RulesTests
{
    /// <summary>
    /// The columns of Konto, as a read with UseOwnDataMapping notes them.
    /// </summary>
    private static void InitKontoFields()
    {
        // Id is at index 0 and Name at index 1, which is why IsModified(1) and IsModified("Name")
        // agree below.
        var table = new DataTable();
        table.Columns.Add("Id", typeof(int));
        table.Columns.Add("Name", typeof(string));
        PocoBase.InitFieldIdxDict(typeof(Konto), table.CreateDataReader());
    }

    private static StateInfo Info(PocoBase entity, EntityState state, params string[] modified)
    {
        var info = new StateInfo { Entity = entity, State = state };
        // With no names given, AddRange leaves ModifiedProperties empty.
        info.ModifiedProperties.AddRange(modified);
        return info;
    }

    [Fact]
    public void SummarizedStateInfos_CountsStatesAndCollectsModifiedProperties()
    {
        InitKontoFields();
        // Two added, one deleted, one modified on Name and one unchanged give counts of 2, 1 and
        // 1; the unchanged entry is counted nowhere.
        var infos = new StateInfos(new[] {
            Info(new Konto(), EntityState.Added), Info(new Konto(), EntityState.Added), Info(new Konto(), EntityState.Deleted),
            Info(new Konto(), EntityState.Modified, "Name"), Info(new Konto(), EntityState.Unchanged)
        }) { SummarizedWithModifiedProperties = true };

        var summary = (SummarizedStateInfos)infos.SummarizedInfos;

        Assert.Equal(new[] { 2, 1, 1 }, new[] { summary.NewCount, summary.DeleteCount, summary.ModifiedCount });
        Assert.True(summary.IsModified("Name") && summary.IsModified(1));
        Assert.False(summary.IsModified("Id") || summary.IsModified(0));
    }

    [Fact]
    public void SummarizedStateInfos_WithoutModifiedPropertiesSetting_CollectsNone()
    {
        InitKontoFields();
        var infos = new StateInfos(new[] { Info(new Konto(), EntityState.Modified, "Name") });

        // Modified names are gathered only while SummarizedWithModifiedProperties is true; after
        // setting it, a new read of SummarizedInfos reflects the change.
        Assert.False(infos.SummarizedInfos.IsModified("Name"));
        infos.SummarizedWithModifiedProperties = true;
        Assert.True(infos.SummarizedInfos.IsModified("Name"));
    }

    [Fact]
    public void SummarizedStateInfos_RefusesTwoPocoTypes()
    {
        var infos = new StateInfos(new[] { Info(new Konto(), EntityState.Added), Info(new Buchung(), EntityState.Added) });

        // A mix of Konto and Buchung makes reading SummarizedInfos throw.
        Assert.Throws<ArgumentOutOfRangeException>(() => infos.SummarizedInfos);
    }

    [Fact]
    public void NotAddedPocos_FindsByIdAndKeepsOnlyTheGivenOnes()
    {
        var pocos = new NotAddedPocos();
        Konto first = new Konto { Id = 7 }, second = new Konto { Id = 3 };
        var buchung = new Buchung { Id = 7 };
        NotAddedPoco firstEntry = pocos.Add(first);
        pocos.Add(second);
        pocos.Add(buchung).Deleted = true;

        // Lookup goes by type and Id: Konto 7 and Buchung 7 live side by side, an unknown Konto 5
        // gives null, and a second Konto with Id 3 is refused even though it is another object.
        Assert.Same(firstEntry, pocos[first]);
        Assert.Null(pocos[new Konto { Id = 5 }]);
        Assert.Throws<ArgumentException>(() => pocos.Add(new Konto { Id = 3 }));

        // Only second is kept; first and the deleted buchung are dropped, so looking them up gives
        // null.
        pocos.RemoveAllBut(pocos.GetAllAlive().Where(p => p.Poco == second).ToList());

        Assert.Null(pocos[first]);
        Assert.NotNull(pocos[second]);
        Assert.Null(pocos[buchung]);
    }

    [Fact]
    public void NotAddedPocos_CancelAndResetStates()
    {
        var pocos = new NotAddedPocos();
        var konto = new Konto { Id = 1 };
        NotAddedPoco entry = pocos.Add(konto);
        entry.MustBeAdded = true;
        entry.Deleted = true;

        // Cancel marks the entry, and ResetStates then clears Canceled, MustBeAdded and Deleted
        // together.
        pocos.Cancel();
        Assert.True(entry.Canceled);

        pocos.ResetStates();
        Assert.False(entry.Canceled || entry.MustBeAdded || entry.Deleted);
        // Keeps konto reachable until the entry's states have been checked.
        GC.KeepAlive(konto);
    }

    [Fact]
    public void WatchGetUnitOfWorkCalls_CountsNestedCallsPerName()
    {
        var watch = new WatchGetUnitOfWorkCalls();
        watch.Register("A");
        watch.Register("A");
        watch.Register("B");

        // Two registrations of A count 2, and Stack("A", 1) holds a call stack that names this
        // test, while Stack("A", 2) is empty.
        Assert.Equal(2, watch.Count("A"));
        Assert.Contains(nameof(WatchGetUnitOfWorkCalls_CountsNestedCallsPerName), watch.Stack("A", 1));
        Assert.Equal(string.Empty, watch.Stack("A", 2));

        watch.Unregister("A");
        // Unregistering C, which was never registered, changes no count; A drops from 2 to 1 and B
        // stays at 1.
        watch.Unregister("C");
        Assert.Equal(1, watch.Count("A"));
        Assert.Equal(1, watch.Count("B"));
    }
}
}
