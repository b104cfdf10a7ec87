using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Core;

namespace Rendazo.MeinGeld.DatabaseAccess.UnitOfWork
{
    /// <summary>
    /// Infos zu den Poco's die von SaveChanges geändert wurden.
    /// </summary>
    public class ChangedEntityInfo
    {
        /// <summary>
        /// Der Key
        /// </summary>
        public EntityKey Key { get; set; }
        /// <summary>
        /// Der State
        /// </summary>
        public EntityState State { get; set; }
        /// <summary>
        /// Bei Änderungen ist dies der PrimaryKey des PocoTypes.
        /// </summary>
        public int PrimaryKey { get; set; }

        public ChangedEntityInfo()
        {
        }
    }

    /// <summary>
    /// Container für Infos zu den Entities deren Inhalte von SaveChanges geändert wurden.
    /// </summary>
    public class ChangedEntityInfoContainer
    {
        /// <summary>
        /// C-Tor
        /// </summary>
        public ChangedEntityInfoContainer() : this(null)
        {

        }

        public ChangedEntityInfoContainer(IEnumerable<ChangedEntityInfo> changedEntityInfos)
        {
            // A null sequence gives an empty list. Otherwise the items are copied into a new list,
            // so later changes to the caller's collection do not show up here.
            EntityInfosOfChangedEntities = changedEntityInfos == null ? new List<ChangedEntityInfo>() : new List<ChangedEntityInfo>(changedEntityInfos);
        }

        /// <summary>
        /// Infos zu den Entities die von SaveChanges geändert wurden.
        /// </summary>
        public IEnumerable<ChangedEntityInfo> EntityInfosOfChangedEntities { get; set; }
    }
}
