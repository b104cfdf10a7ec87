using System.Collections.Generic;
using System.Data.Entity.Core;
using System.Linq;

namespace Rendazo.MeinGeld.DatabaseAccess.UnitOfWork
{
    using ModelInterfaces;

    using System;

    /// <summary>
    /// EventArgs für das UnitOfWorkSavedEvent
    /// </summary>
    public class UnitOfWorkSavedEventArgs : EventArgs
    {
        private readonly ChangedEntityInfoContainer _changedEntityInfos;

        /// <param name="namesOfSavedEntitySets">Die Namen der Pocos, deren EntitySets gesichert wurden.</param>
        public UnitOfWorkSavedEventArgs(IEnumerable<string> namesOfSavedEntitySets, ChangedEntityInfoContainer changedEntityInfos = null)
        {
            // Copies the names, so later changes to the caller's sequence do not show here. A null
            // sequence throws.
            NamesOfSavedEntitySets = new List<string>(namesOfSavedEntitySets);
            // A missing container becomes an empty one, so EntityKeysOfChangedEntities yields
            // nothing instead of throwing.
            _changedEntityInfos = changedEntityInfos ?? new ChangedEntityInfoContainer();
        }

        /// <summary>
        /// Die Namen der EntitySets, für die Save Changes im ContextDb aufgerufen wurde.
        /// </summary>
        public IEnumerable<string> NamesOfSavedEntitySets { get;}

        /// <summary>
        /// Enthält die Keys der Entities die nach dem Speichern geändert waren (State Detached wird hier natürlich nicht beachtet, da nach dem Speichern niemals dieser State vorhanden sein kann!.
        /// </summary>
        public IEnumerable<EntityKey> EntityKeysOfChangedEntities { get { return _changedEntityInfos.EntityInfosOfChangedEntities.Select(p => p.Key); } }

        public ChangedEntityInfoContainer ChangedEntityInfos { get { return _changedEntityInfos; } }
    }
}
