/*
 * Checks how UnitOfWorkProvider hands out units of work: per name, bound to a thread, and created
 * only on request. It also checks that the schema's foreign keys are loaded with the first unit of
 * work. xUnit creates a new instance of this class for each test and disposes it afterwards, so
 * each test works on a new database from its own TestDb.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Rendazo.MeinGeld.DatabaseAccess.UnitOfWorkInterfaces;
using Xunit;

namespace Rendazo.MeinGeld.DatabaseAccess.Tests
{
/// <summary>
/// Named, thread-bound units of work.
/// </summary>
public class UnitOfWorkProviderTests : IDisposable
{
    private readonly TestDb _db = new TestDb();

    public void Dispose() => _db.Dispose();

    [Fact]
    public void GetUnitOfWork_GivesDefaultAndNamedInstancesPerName()
    {
        IUnitOfWork defaultUnitOfWork = _db.Provider.GetUnitOfWork();
        IUnitOfWork? named = _db.Provider.GetUnitOfWork("Dialog", NotificationMethod.NoNotification);

        Assert.Same(defaultUnitOfWork, _db.Provider.GetUnitOfWork());
        // A second call with the same name but another notification method still returns the first
        // instance, so the method does not take part in the lookup.
        Assert.Same(named, _db.Provider.GetUnitOfWork("Dialog", NotificationMethod.InformRepositoriesWithThreadPool));
        Assert.NotSame(defaultUnitOfWork, named);
        Assert.True(_db.Provider.IsUnitOfWorkDefault(defaultUnitOfWork));
        Assert.False(_db.Provider.IsUnitOfWorkDefault(named));
        Assert.Equal("Dialog", named!.Name);
    }

    [Fact]
    public void GetUnitOfWork_WithoutCreate_GivesNullWhenThereIsNone()
    {
        // Passing false for create only looks up an existing unit of work, and a new provider has
        // none.
        Assert.Null(_db.Provider.GetUnitOfWork("Dialog", NotificationMethod.NoNotification, false));
        Assert.Null(_db.Provider.GetUnitOfWork(false));
    }

    [Fact]
    public void GetUnitOfWork_OnAnotherThread_Throws()
    {
        // Creating "Dialog" here binds it to the test's thread.
        _db.Provider.GetUnitOfWork("Dialog", NotificationMethod.NoNotification);

        // LongRunning runs the call on a dedicated thread rather than the test's thread, so the
        // lookup really happens on another thread.
        var other = Task.Factory.StartNew(() => _db.Provider.GetUnitOfWork("Dialog", NotificationMethod.NoNotification),
                                          CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);

        // GetResult rethrows the task's exception itself, not an AggregateException, so
        // Assert.Throws can match its type.
        Assert.Throws<InvalidUnitOfWorkThreadException>(() => other.GetAwaiter().GetResult());
    }

    [Fact]
    public void FirstUnitOfWork_ReadsTheForeignKeysOfTheSchema()
    {
        // The keys are not read when the provider is built, only when the first unit of work is
        // created.
        Assert.Null(_db.Provider.ForeignKeyDefs);

        _db.Provider.GetUnitOfWork();

        // The example schema has exactly one foreign key, Buchung.KontoId pointing to Konto.Id.
        var key = _db.Provider.ForeignKeyDefs!.ForeignKeys.Single().KeyDef;
        Assert.Equal(new[] { "Buchung", "KontoId", "Konto", "Id" },
                     new[] { key.ConstraintTableName, key.ColumnName, key.UniqueConstraintTableName, key.UniqueColumnName });
        // GetForeignKeys finds that one key from either side, by the referenced table Konto or by
        // the referencing table Buchung.
        Assert.Single(_db.Provider.ForeignKeyDefs.GetForeignKeys("Konto"));
        Assert.Single(_db.Provider.ForeignKeyDefs.GetForeignKeys("Buchung"));
    }
}
}
