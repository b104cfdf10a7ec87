using System.Data.Common;
using System.Data.Entity.Core.Objects;

namespace Rendazo.MeinGeld.DatabaseAccess.UnitOfWorkInterfaces
{
/// <summary>
/// SQL sent to the database as it stands; a statement that failed stays in LastFailed...
/// </summary>
public interface IDirectSql
{
    void ExecuteStoreCommand(string commandText, params object[] parameter);

    ObjectResult ExecuteStoreQuery<T>(string commandText, params object[] parameter);

    DbDataReader ExecuteSqlReader(string commandText, params object[] parameter);

    string LastFailedStoreCommand { get; }

    string LastFailedStoreQuery { get; }

    string LastFailedSqlReader { get; }
}
}
