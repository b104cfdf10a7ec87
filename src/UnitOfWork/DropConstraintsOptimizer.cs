using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;

namespace Rendazo.MeinGeld.DatabaseAccess.UnitOfWork
{
/// <summary>
/// Keeps of SaveChangesSupport.DroppedConstraints those that this save needs dropped: a constraint whose
/// referenced table gets inserts while its own table gets inserts or updates, as the tables are saved one after another.
/// </summary>
internal class DropConstraintsOptimizer
{
    private readonly SaveChangesSupport _saveChangesSupport;

    public DropConstraintsOptimizer(SaveChangesSupport saveChangesSupport)
    {
        _saveChangesSupport = saveChangesSupport;
    }

    public void Optimize()
    {
        // Infos without an entity name no table, so they are left out before the table sets are
        // built.
        var infos = _saveChangesSupport.SavedStateInfos.Infos.Where(i => i.Entity != null).ToList();
        HashSet<string> TablesWith(params EntityState[] states) =>
            new HashSet<string>(infos.Where(i => states.Contains(i.State)).Select(i => i.Entity.TableName), StringComparer.OrdinalIgnoreCase);

        var insertTables = TablesWith(EntityState.Added);
        var changedTables = TablesWith(EntityState.Added, EntityState.Modified);
        // Table names match ignoring case, so a constraint naming "a" still counts when the saved
        // entity reports "A".
        _saveChangesSupport.DroppedConstraints.RemoveAll(c => !insertTables.Contains(c.KeyDef.UniqueConstraintTableName)
                                                             || !changedTables.Contains(c.KeyDef.ConstraintTableName));
    }
}
}
