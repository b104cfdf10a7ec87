/*
 * Gives each test its own database file: it is created in the temp folder from the example's
 * schema, then a unit-of-work provider is built on it. The provider's ModelSetInfos is set before
 * any test uses it. Scalar and Count read the file over their own connection, not through the
 * provider, so tests can check what was really written. Dispose closes the provider, then deletes
 * the file.
 */
using System;
using System.IO;
using MeinGeld.Example;
using Rendazo.MeinGeld.DatabaseAccess.ModelInterfaces;
using Rendazo.MeinGeld.DatabaseAccess.UnitOfWork;
using SqlCeStandIn;

namespace Rendazo.MeinGeld.DatabaseAccess.Tests
{
/// <summary>
/// A new database from the example's schema and a provider on it, as a caller joins them.
/// </summary>
internal sealed class TestDb : IDisposable
{
    public TestDb()
    {
        // The "N" format gives 32 hex digits without dashes, so each instance gets a new file
        // name.
        File = Path.Combine(Path.GetTempPath(), "MeinGeldTest-" + Guid.NewGuid().ToString("N") + ".sdf");
        MeinGeldModel.CreateDatabase(File);
        // The provider gets a factory rather than a context, so it can open a new context on the
        // same file whenever it needs one.
        Provider = new UnitOfWorkProvider(() => MeinGeldModel.CreateObjectContext(File));
        // This context lives only long enough to build ModelSetInfos and is disposed right after.
        using (var context = MeinGeldModel.CreateObjectContext(File)) {
            Provider.ModelSetInfos = new ModelSetInfos(context);
        }
    }

    public string File { get; }

    public UnitOfWorkProvider Provider { get; }

    /// <summary>
    /// A value read past the library.
    /// </summary>
    public object Scalar(string sql)
    {
        // Each call opens and closes its own connection, apart from any context the provider
        // holds.
        using (var connection = new CeConnection("Data Source=" + File)) {
            connection.Open();
            using (var command = connection.CreateCommand()) {
                command.CommandText = sql;
                return command.ExecuteScalar();
            }
        }
    }

    public long Count(string table) => Convert.ToInt64(Scalar("SELECT COUNT(*) FROM " + table));

    public void Dispose()
    {
        Provider.Dispose();
        // This runs after the provider is disposed.
        System.IO.File.Delete(File);
    }
}
}
