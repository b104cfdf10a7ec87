using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Core;
using System.Diagnostics;
using Rendazo.MeinGeld.DatabaseAccess.UnitOfWorkInterfaces;

namespace Rendazo.MeinGeld.DatabaseAccess.UnitOfWork
{
    /// <summary>
    /// Infos zu einer in beim SaveChanges gefundenen Entity
    /// Die Daten sind Lazy zu ermitteln.
    /// </summary>
    [DebuggerDisplay("StateInfo State {State}")]
    public class StateInfo : IStateInfo
    {
        public StateInfo()
        {
            // The setter is private, so this list is the only instance. Callers add names to it,
            // and Summarize reads it with AddRange, so it must never be null.
            ModifiedProperties = new List<string>();
        }

        /// <summary>
        /// Der State
        /// </summary>
        public EntityState State { get; set; }

        /// <summary>
        /// Die geänderte Entity (bei State Deleted, Modified oder Added)
        /// Bei StateAdded ist hier die gespeicherte Entity vorhanden, die bei State Added auch ganz normal bereits  einen Key haben kann.
        /// Auf diese Entity wird in DetachedEntitiesAndState verwiesen, also zum Beispiel von der Insert Anweisung!
        /// Der Originale Poco wird als EntityKey in AddedShadowKeys gespeichert.
        /// </summary>
        public IPocoBase Entity { get; set; }

        /// <summary>
        /// Enthält den oder die Propertynamen, die modifiziert wurden
        /// derzeit nur gefüllt, wenn  Entity.Friendly nicht null ist und
        /// Entry.CurrentValues.GetModifiedProperties() nichts liefert (wird später auf jeden fall in ASAs (assoziierten Objekten notwendig,
        /// allerdings wird SaveChanges hier auch im Debugger abgefackelt...
        /// </summary>
        public List<string> ModifiedProperties { get; private set; } 

    }
}
