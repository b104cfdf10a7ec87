using System.Collections.Generic;

namespace Rendazo.MeinGeld.DatabaseAccess.UnitOfWorkInterfaces
{
/// <summary>
/// How the repositories of a unit of work read and delete.
/// </summary>
public class EntityRepositoryParameter
{
    public bool PreloadAtStartup { get; set; }

    /// <summary>reads again only rows whose rowversion is newer than the newest one read</summary>
    public bool UseLastRowVersion { get; set; }

    public bool SaveStackOnDelete { get; set; }

    /// <summary>reads with SELECT * instead of through Entity Framework</summary>
    public bool UseDirectSqlForRead { get; set; }

    /// <summary>with UseDirectSqlForRead: PocoBase maps the rows itself</summary>
    public bool UseOwnDataMapping { get; set; }
}

/// <summary>
/// The live entities of a type in a unit of work.
/// </summary>
public interface IActiveEntities<out T> : IEnumerable<T>
{
}
}
