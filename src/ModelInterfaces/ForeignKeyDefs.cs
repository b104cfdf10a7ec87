using System;
using System.Collections.Generic;
using System.Linq;
using Rendazo.MeinGeld.DatabaseAccess.UnitOfWorkInterfaces;

namespace Rendazo.MeinGeld.DatabaseAccess.ModelInterfaces
{
/// <summary>
/// One foreign key of the database, as INFORMATION_SCHEMA gives it.
/// </summary>
public class ForeignKeyDef
{
    public string ConstraintName { get; set; } = null!;

    public string ConstraintTableName { get; set; } = null!;

    public string ColumnName { get; set; } = null!;

    public string UniqueConstraintTableName { get; set; } = null!;

    public string UniqueColumnName { get; set; } = null!;
}

/// <summary>
/// A foreign key with the statements that drop it and add it again.
/// </summary>
public class ForeignKeyDefExt
{
    public ForeignKeyDefExt(ForeignKeyDef keyDef)
    {
        KeyDef = keyDef;
    }

    public ForeignKeyDef KeyDef { get; }

    public string DropConstraintStatement()
    {
        return $"ALTER TABLE [{KeyDef.ConstraintTableName}] DROP CONSTRAINT [{KeyDef.ConstraintName}]";
    }

    public string AddConstraintStatement()
    {
        return $"ALTER TABLE [{KeyDef.ConstraintTableName}] ADD CONSTRAINT [{KeyDef.ConstraintName}] FOREIGN KEY ([{KeyDef.ColumnName}]) "
               + $"REFERENCES [{KeyDef.UniqueConstraintTableName}] ([{KeyDef.UniqueColumnName}])";
    }
}

/// <summary>
/// The foreign keys of the database (SQL Server Compact's INFORMATION_SCHEMA), read once.
/// </summary>
public class ForeignKeyDefs
{
    private const string ForeignKeyQuery =
        "SELECT rc.CONSTRAINT_NAME AS ConstraintName, rc.CONSTRAINT_TABLE_NAME AS ConstraintTableName, fk.COLUMN_NAME AS ColumnName, "
        + "rc.UNIQUE_CONSTRAINT_TABLE_NAME AS UniqueConstraintTableName, pk.COLUMN_NAME AS UniqueColumnName "
        + "FROM INFORMATION_SCHEMA.REFERENTIAL_CONSTRAINTS rc "
        + "INNER JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE fk ON fk.CONSTRAINT_NAME = rc.CONSTRAINT_NAME "
        + "INNER JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE pk ON pk.CONSTRAINT_NAME = rc.UNIQUE_CONSTRAINT_NAME";

    public ForeignKeyDefs(IDirectSql directSql)
    {
        ForeignKeys = directSql.ExecuteStoreQuery<ForeignKeyDef>(ForeignKeyQuery)
                               .OfType<ForeignKeyDef>()
                               .Select(k => new ForeignKeyDefExt(k))
                               .ToList();
    }

    public IList<ForeignKeyDefExt> ForeignKeys { get; }

    /// <summary>
    /// The foreign keys of the table and those that reference it.
    /// </summary>
    public IEnumerable<ForeignKeyDefExt> GetForeignKeys(string tableName)
    {
        return ForeignKeys.Where(k => string.Equals(k.KeyDef.ConstraintTableName, tableName, StringComparison.OrdinalIgnoreCase)
                                      || string.Equals(k.KeyDef.UniqueConstraintTableName, tableName, StringComparison.OrdinalIgnoreCase));
    }
}

public enum LinkedEntityType
{
    ManyToOne,
    ForeignKey
}

/// <summary>
/// An entity that another references, with the foreign key property and its value.
/// </summary>
public interface ILinkedEntity
{
    IPocoBase? Entity { get; }

    string IdName { get; }

    int Id { get; }
}
}
