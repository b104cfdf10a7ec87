using Rendazo.MeinGeld.DatabaseAccess.UnitOfWorkInterfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using Rendazo.Utils.Classes;
using Rendazo.Utils.Interfaces;

namespace Rendazo.MeinGeld.DatabaseAccess.UnitOfWork
{
    /// <summary>
    /// Orders entries by Id alone, so a sorted list can find an entry with a probe that only
    /// carries an Id. Nulls sort first.
    /// </summary>
    internal class NotAddedPocoPocoComparer<T> : IComparer<T>
        where T : NotAddedPoco
    {
        public int Compare(T x, T y)
        {
            if (x == null && y == null)
            {
                return 0;
            }

            if (x == null)
            {
                return -1;
            }

            if (y == null)
            {
                return 1;
            }

            if (ReferenceEquals(x, y))
            {
                return 0;
            }

            // Two different entries with the same Id compare as equal.
            return Comparer<int>.Default.Compare(x.Id, y.Id);
        }
    }

    /// <summary>
    /// Liste der Pocos, deren Erstellung oder Änderung noch nicht der Datenbank bekannt ist.
    /// </summary>
    /// <remarks>
    /// Die Liste ist inividuell für jede UnitOfWork-Instanz. Beim Start ist die Liste initial leer.
    /// Beim Commit werden alle Pocos der Datenbank bekannt gemacht. In der Liste müssen dann die Einträge
    /// gelöscht werden mit Ausnahme derjenigen, die nachträglich geändert wurden.
    /// </remarks>
    internal class NotAddedPocos : IDisposable
    {
        /// <summary>
        /// One sorted list per runtime type of the poco, so a subclass gets its own list. This is
        /// null until the first Add and again after Dispose.
        /// </summary>
        private Dictionary<Type, RendazoSortedList<NotAddedPoco>> _dict;

        /// <summary>
        /// Singleton zum Sortieren der Liste nach ID
        /// </summary>
        private static readonly NotAddedPocoPocoComparer<NotAddedPoco> NotAddedPocoComparer =
            new NotAddedPocoPocoComparer<NotAddedPoco>();

        /// <summary>
        /// Für Suchaufträge genutzte Instanz
        /// </summary>
        private static readonly SearchPocoDummy SearchPoco = new SearchPocoDummy();

        /// <summary>
        /// Search probe for IndexOf: the comparer looks only at its Id. It is shared by all
        /// instances, and the indexer overwrites its Id before every lookup.
        /// </summary>
        private class SearchPocoDummy : NotAddedPoco
        {

        }


        /// <summary>
        /// fügt ein Poject hinzu
        /// </summary>
        /// <param name="entity">hinzuzufügendes Objekt</param>
        internal NotAddedPoco Add(IPocoBase entity)
        {
            // Setting Poco also copies the poco's id through GetId, which for a PocoBase may draw
            // a new id from its unit of work.
            var newEntry = new NotAddedPoco { Poco = entity };

            // Creates the dictionary and this type's list on first use.
            GetDictEntry(entity.GetType(), true).Add(newEntry);

            return newEntry;
        }



        /// <summary>
        /// aktuelle pocos holen
        /// </summary>
        internal IList<NotAddedPoco> GetAllAlive()
        {
            var pocosList = new List<NotAddedPoco>();

            if (_dict == null)
            {
                return pocosList;
            }

            foreach (var kpv in _dict)
            {
                // An entry whose poco was already collected reads Poco as null and is left out.
                pocosList.AddRange(kpv.Value.Where(n => n.Poco != null));
            }

            return pocosList;
        }



        /// <summary>
        /// gibt die liste frei
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// dispose
        /// </summary>
        /// <param name="disposing">disposed</param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_dict != null)
                {
                    _dict.Clear();
                    _dict = null;
                }
            }
        }


        /// <summary>
        /// alle Einträge außer den zu löschenden behalten
        /// </summary>
        /// <param name="notDeleteList">die zu behaltenden</param>
        internal void RemoveAllBut(List<NotAddedPoco> notDeleteList)
        {
            if (_dict == null)
            {
                return;
            }
            // The lists are rebuilt from scratch. Entries missing from notDeleteList are dropped,
            // and so are entries whose poco was collected.
            _dict.Clear();

            // Grouped by the poco's runtime type, the same key Add uses.
            foreach (var g in notDeleteList.Where(n => n.Poco != null).GroupBy(n => n.Poco.GetType()).ToList())
            {
                _dict.Add(g.Key, CreateList(g.ToList()));
            }
        }


        /// <summary>
        /// Dictionarty zum Prüfen ob Einträge schon vorhanden sind
        /// </summary>
        private RendazoSortedList<NotAddedPoco> GetDictEntry(Type typeOfPoco, bool createIfMissing)
        {
            if (_dict == null)
            {
                if (createIfMissing)
                {
                    _dict = new Dictionary<Type, RendazoSortedList<NotAddedPoco>>();
                }
                else
                {
                    return null;
                }
            }

            // With createIfMissing false, an unknown type yields null.
            if (!_dict.TryGetValue(typeOfPoco, out var val) && createIfMissing)
            {
                val = CreateList();
                _dict.Add(typeOfPoco, val);
            }

            return val;
        }


        /// <summary>
        /// Liste für bekannte Pocos anlegen
        /// </summary>
        private RendazoSortedList<NotAddedPoco> CreateList(IList<NotAddedPoco> entries = null)
        {
            var newList = new RendazoSortedList<NotAddedPoco>(Duplicates.DenyDuplicates, NotAddedPocoComparer);

            if (entries != null)
            {

                newList.Load(entries, false, false, entries.Count);
            }

            return newList;
        }

        /// <summary>
        /// Indexer
        /// </summary>
        internal NotAddedPoco this[IPocoBase poco]
        {
            get
            {
                var collection = GetDictEntry(poco.GetType(), false);
                if (collection == null)
                {
                    return null;
                }
                // The lookup matches by id only, not by reference. GetId may give the poco a new
                // id here.
                SearchPoco.Id = poco.GetId();
                int idx = collection.IndexOf(SearchPoco);

                if (idx >= 0)
                {
                    return collection[idx];
                }

                return null;
            }
        }

        /// <summary>
        /// alle Pocos überschreiben für alive-Prüfung
        /// </summary>
        internal void ResetStates()
        {
            foreach (var p in GetAllAlive())
            {
                // Clears the flags but keeps the weak reference and the Id.
                p.ResetState();
            }
        }

        internal void Cancel()
        {
            foreach (var p in GetAllAlive())
            {
                // Marks only entries whose poco is still alive.
                p.Canceled = true;
            }
        }
    }

    internal class NotAddedPoco
    {
        #region Properties

        /// <summary>
        /// A weak reference, so this list never keeps a poco alive. A collected poco reads as null.
        /// </summary>
        private WeakReference _weakReference;

        /// <summary>
        /// Id des Pocos
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// der POCO musste der Datenbankverwaltung noch bekannt gemacht werden.
        /// </summary>
        public bool MustBeAdded { get; set; }

        /// <summary>
        /// Wendet zur Referenz auf den POCO
        /// </summary>
        public IPocoBase Poco
        {
            get
            {
                if (_weakReference != null && _weakReference.IsAlive)
                {
                    return (IPocoBase)_weakReference.Target;
                }

                return null;
            }

            set
            {
                if (value != null)
                {
                    _weakReference = new WeakReference(value);
                    // The Id is taken once here, and the list order rests on it. A later change of
                    // the poco's id is not seen.
                    Id = value.GetId();
                }
                else
                {
                    // Setting null keeps the previous Id.
                    _weakReference = null;
                }
            }
        }

        /// <summary>
        /// Objekt erhielt Löschanforderung, in der Datenbank aber noch nicht vermerkt
        /// </summary>
        public bool Deleted { get; set; }

        /// <summary>
        /// Objekt wurde in etwaigen Prozessen verworfen.
        /// </summary>
        public bool Canceled { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// Objekt von jedem Zustand befreien, mit Ausnahme des Alive
        /// </summary>
        public void ResetState()
        {
            Deleted = false;
            MustBeAdded = false;
            Canceled = false;

        }

        #endregion
    }
}
