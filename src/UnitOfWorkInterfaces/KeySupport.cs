using Rendazo.MeinGeld.DatabaseAccess.ModelInterfaces;

namespace Rendazo.MeinGeld.DatabaseAccess.UnitOfWorkInterfaces
{
/// <summary>
/// What the units of work of one provider share about keys: ids, foreign keys and the model's sets.
/// </summary>
public interface IPocoKeySupport
{
    IIdGenerator IdGenerator { get; }

    ForeignKeyDefs? ForeignKeyDefs { get; }

    IModelSetInfos? ModelSetInfos { get; }
}

public interface IIdGenerator
{
    /// <summary>
    /// In the tests ids go on after the table's highest, 4 and 5 after rows 1 to 3, and start at 1
    /// in an empty table.
    /// </summary>
    int GetNextId(IUnitOfWork unitOfWork, string tableName, string nameOfPrimaryColumn);

    int GetNextId(IPocoBase entity);

    int GetMaxId(string tableName);

    void Reset();
}

public interface IUnitOfWorkIdGenerator
{
    int GetNextId(IPocoBase entity);

    int GetNextId(string tableName, string nameOfPrimaryColumn);
}
}
