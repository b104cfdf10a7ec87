/*
 * Reads an ObjectContext's mapping metadata once, in the constructor. For each entity set mapping
 * it keeps the CLR type, the conceptual element type name, the set name and the store table. It
 * also keeps that table's first key column, looked up by table name. Nothing refers back to the
 * context after construction, so the context may be disposed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Entity.Core.Mapping;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Core.Objects;
using System.Linq;

namespace Rendazo.MeinGeld.DatabaseAccess.ModelInterfaces
{
/// <summary>
/// One entity set of the model: its CLR type, element type, set name and store table.
/// </summary>
public interface IModelSetInfo
{
    Type Type { get; }

    string FullElementTypename { get; }

    string EntitySetName { get; }

    string TableName { get; }
}

/// <summary>
/// Enumerates the model's entity sets and maps a table name to its primary key column.
/// </summary>
public interface IModelSetInfos : IEnumerable<IModelSetInfo>
{
    string GetNameOfPrimaryColumn(string tableName);
}

/// <summary>
/// The entity sets of an ObjectContext's model, read from its metadata:
/// <c>provider.ModelSetInfos = new ModelSetInfos(objectContext);</c>
/// </summary>
public class ModelSetInfos : IModelSetInfos
{
    private readonly List<IModelSetInfo> _infos = new List<IModelSetInfo>();
    /// <summary>
    /// Keyed by table name ignoring case, so "buchung" and "Buchung" find the same column.
    /// </summary>
    private readonly Dictionary<string, string> _primaryColumns = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public ModelSetInfos(ObjectContext context)
    {
        MetadataWorkspace workspace = context.MetadataWorkspace;
        var objectItems = (ObjectItemCollection)workspace.GetItemCollection(DataSpace.OSpace);
        foreach (EntitySetMapping setMapping in workspace.GetItems<EntityContainerMapping>(DataSpace.CSSpace).SelectMany(c => c.EntitySetMappings)) {
            // Only the first fragment of the first type mapping is used, so a set mapped over
            // several tables is recorded under its first table only.
            EntitySet storeSet = setMapping.EntityTypeMappings.SelectMany(m => m.Fragments).First().StoreEntitySet;
            EntityTypeBase elementType = setMapping.EntitySet.ElementType;
            // Table is null when the store set carries no explicit table name; the store set's
            // Name is used then.
            string tableName = storeSet.Table ?? storeSet.Name;
            _infos.Add(new ModelSetInfo(objectItems.GetClrType(workspace.GetObjectSpaceType(elementType)), elementType.FullName,
                                        setMapping.EntitySet.Name, tableName));
            // Only the first key member is kept, so for a composite key the other columns are not
            // recorded. A later set mapped to the same table overwrites the entry.
            _primaryColumns[tableName] = storeSet.ElementType.KeyMembers.First().Name;
        }
    }

    public string GetNameOfPrimaryColumn(string tableName)
    {
        // An unknown table yields an empty string rather than an exception, so callers need to
        // test for it.
        return _primaryColumns.TryGetValue(tableName, out string column) ? column : string.Empty;
    }

    public IEnumerator<IModelSetInfo> GetEnumerator()
    {
        return _infos.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }

    private class ModelSetInfo : IModelSetInfo
    {
        public ModelSetInfo(Type type, string fullElementTypename, string entitySetName, string tableName)
        {
            Type = type;
            FullElementTypename = fullElementTypename;
            EntitySetName = entitySetName;
            TableName = tableName;
        }

        public Type Type { get; }

        public string FullElementTypename { get; }

        public string EntitySetName { get; }

        public string TableName { get; }
    }
}
}
