using System.Collections.Generic;
using System.Data.Entity;
using System.Diagnostics;
using System.Linq;

namespace Rendazo.MeinGeld.DatabaseAccess.UnitOfWork
{
    using UnitOfWorkInterfaces;

    /// <summary>
    /// Enthält alle Infos zu Zustandsänderungen der Pocos im ContextDb
    /// </summary>
    [DebuggerDisplay("SavedStateInfos: Count {Count} SummarizedWithModifiedProperties {SummarizedWithModifiedProperties} SummarizedInfos {SummarizedInfos}")]
    public class StateInfos : IStateInfos
    {
        /// <summary>
        /// Zusammengefasste Info. Wird unter Verwendung von Infos erstellt.
        /// </summary>
        private ISummarizedStateInfos _summarizedInfos;

        /// <summary>
        /// StateInfos
        /// </summary>
        private readonly List<IStateInfo> _infos;
        private bool _summarizedWithModifiedProperties;

        /// <summary>
        /// CTOR
        /// </summary>
        public StateInfos()
        {
            _infos = new List<IStateInfo>();
        }

        public StateInfos(IEnumerable<IStateInfo> liste)
        {
            // The items are copied, so later changes to the caller's sequence do not affect these
            // infos. A null sequence makes the List constructor throw.
            _infos = new List<IStateInfo>(liste);
        }

        /// <summary>
        /// Zugriff
        /// </summary>
        public IEnumerable<IStateInfo> Infos
        {
            // The list is exposed as a sequence without copying. Calling Add while it is being
            // enumerated makes that enumeration throw.
            get { return _infos.AsEnumerable(); }
        }

        /// <summary>
        /// Verwendet bei der Generierung von SummarizedInfos die SummarizedStateInfos.ModifiedProperties.
        /// muss vor Verwendung von SummarizedInfos gesetzt werden!
        /// </summary>
        public bool SummarizedWithModifiedProperties
        {
            get { return _summarizedWithModifiedProperties; }
            set
            {
                // Setting the same value again keeps the cached summary.
                if (_summarizedWithModifiedProperties != value)
                {
                    // Dropping the cached summary forces a rebuild on the next SummarizedInfos
                    // access with the new flag. Without this, a summary built without property
                    // names would still be returned.
                    _summarizedInfos = null;
                    _summarizedWithModifiedProperties = value;
                }
            }
        }

        /// <summary>
        /// Kann in Abhängigkeit von SummarizedWithModifiedProperties auch ModifiedProperties ermitteln.
        /// </summary>
        public ISummarizedStateInfos SummarizedInfos
        {
            // The summary is built on first access and then cached. Only changing
            // SummarizedWithModifiedProperties clears the cache; Add leaves it untouched.
            get { return _summarizedInfos ?? (_summarizedInfos = new SummarizedStateInfos(this)); }
        }

        internal void Add(StateInfo stateInfo)
        {
            _infos.Add(stateInfo);
        }

        /// <summary>
        /// Anzahl der Existierenden State infos
        /// </summary>
        public int Count { get { return _infos.Count; } }
    }
}
