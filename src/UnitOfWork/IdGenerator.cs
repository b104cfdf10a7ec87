using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rendazo.MeinGeld.DatabaseAccess.UnitOfWorkInterfaces;

namespace Rendazo.MeinGeld.DatabaseAccess.UnitOfWork
{
    /// <summary>
    /// Klasse zur eindeutigen / fortlaufenden Vergabe von IDs
    /// </summary>
    /// <remarks>
    /// Es gibt ein statischen UnitOfWork, die das letztvergebene ID verwaltet. Da mehrere Tabellen mit dem seleben
    /// Namen auf verschiedenen UnitOfWork-Instanzen existieren können, darf die Instanzierung dieser Klasse nicht
    /// über eine spezielle UnitOfWork-Instanz laufen, sondern muss über eine zentrale Methode erfolgen.
    /// </remarks>
    public class IdGenerator : IIdGenerator
    {
        /// <summary>
        /// letztvergebene IDs je Tabelle
        /// </summary>
        private Dictionary<string, CurrentIdInfo> CurrentIds { get; set; }

        /// <summary>
        /// Dient zum Synchronisieren des Zugriffs auf das Verzeichnis der IDs
        /// </summary>
        private readonly object _lockObject = new object();


        public IdGenerator()
        {
            CurrentIds = new Dictionary<string, CurrentIdInfo>();
        }


        /// <summary>
        /// ermittelt für eine Tabelle die nächste freie ID
        /// </summary>
        /// <param name="unitOfWork">Aktueller unitOfWork</param>
        /// <param name="tableName">Tabelle für die die nächste ID ermittelt werden soll</param>
        /// <param name="nameOfPrimaryColumn">Name der Primärspalte</param>
        /// <returns>Neue ID</returns>
        public int GetNextId(IUnitOfWork unitOfWork, string tableName, string nameOfPrimaryColumn)
        {
            // The first request for a table reads MAX from the database; later requests only count
            // up in memory. Example: MAX 41 gives 42, then 43. Rows inserted elsewhere after that
            // first read are not seen.
            if (!CurrentIds.TryGetValue(tableName, out var currentIdInfo))
            {
                currentIdInfo = InitNextId(unitOfWork, tableName);
            }

            // CurrentIdInfo is a class, so this increment updates the entry stored in the
            // dictionary.
            currentIdInfo.CurrentId++;

            return currentIdInfo.CurrentId;
        }

        /// <summary>
        /// ermittelt eine neue ID für einen Tabelleneintrag
        /// </summary>
        /// <param name="entity">Datensatz für den eine neue ID benötigt wird</param>
        /// <returns>Neue ID, ist -1 bei einem Fehler</returns>
        public int GetNextId(IPocoBase entity)
        {
            // The whole lookup and increment run under the lock, so concurrent callers of this
            // overload get distinct ids.
            lock (_lockObject)
            {
                if (entity == null)
                {
                    return -1;
                }

                if (entity.UnitOfWork == null)
                {
                    return -1;
                }

                // Counters are keyed by table name only, compared case-sensitively. Same-named
                // tables in different units of work share one counter.
                var tableName = entity.UnitOfWork.GetRepositoryByEntityType(entity.GetType()).TableName;
                var nameOfPrimaryColumn = entity.UnitOfWork.PocoKeySupport.ModelSetInfos.GetNameOfPrimaryColumn(tableName);

                return GetNextId(entity.UnitOfWork, tableName, nameOfPrimaryColumn);
            }
        }


        /// <summary>
        /// ermittelt für eine Tabelle die letztvergebene ID
        /// </summary>
        /// <param name="tableName">Tabelle für die die letzte vorhandene ID ermittelt werden soll</param>
        /// <returns>Höchste ID, ist -1 bei einem Fehler</returns>
        public int GetMaxId(string tableName)
        {
            lock (_lockObject)
            {
                // Returns -1 for a table that has not yet been asked for an id. The database is
                // never queried here.
                if (!CurrentIds.TryGetValue(tableName, out var currentIdInfo))
                {
                    return -1;
                }

                return currentIdInfo.CurrentId;
            }
        }

        /// <summary>
        /// ermittelt in der Datenbank die letztvergebene Id für einen Typ
        /// </summary>
        /// <param name="unitOfWork">der verwendete unitOfWork</param>
        /// <param name="tableName">Name der Tabelle</param>
        /// <returns>Die letztvergebene Id, die in der Datenbank gefunden wurde</returns>
        /// <remarks>da diese Methode nicht über unitOfWork instanziiert wird, ist keine exklusionslogik notwendig.</remarks>
        private CurrentIdInfo InitNextId(IUnitOfWork unitOfWork,
            string tableName)
        {
            if (unitOfWork == null)
            {
                throw new ArgumentNullException("unitOfWork", "UnitOfWork benötigt.");
            }

            if (!(unitOfWork is IDirectSql directSql))
            {
                throw new ArgumentException("Der übergebene Parameter muss das Interface IDirectSql erfüllen.");
            }

            var primaryColumnName = unitOfWork.PocoKeySupport.ModelSetInfos.GetNameOfPrimaryColumn(tableName);

            // MAX is NULL for an empty table. The fallback to 0 makes the first id 1.
            int? maxId = directSql.ExecuteStoreQuery<int?>(string.Format(CultureInfo.InvariantCulture, "SELECT MAX({0}) FROM [{1}]", primaryColumnName, tableName))
                .AsQueryable()
                .OfType<int?>()
                .FirstOrDefault();

            return AddCurrentIdInfo(tableName, maxId ?? 0);
        }


        /// <summary>
        /// Fügt eine neue Tabelle in das Verzeichnis der vergebenen IDs ein
        /// </summary>
        /// <param name="tableName">einzufügende Tabelle</param>
        /// <param name="currentId">aktueller ID-Wert</param>
        /// <returns>die angelgete IDTable.</returns>
        private CurrentIdInfo AddCurrentIdInfo(string tableName, int currentId)
        {
            var newCurrentInfo = new CurrentIdInfo() { CurrentId = currentId };

            // Dictionary.Add throws on a duplicate name; it is reached only after a failed
            // TryGetValue.
            CurrentIds.Add(tableName, newCurrentInfo);

            return newCurrentInfo;
        }


        /// <summary>
        /// Löscht das Verzeichnis der aktuellen IDs
        /// </summary>
        public void Reset()
        {
            // After a reset, the next request for each table reads MAX from the database again.
            CurrentIds.Clear();
        }

    }

    /// <summary>
    /// Informationen zur aktuellen ID in einer Tabelle (ist verantwortlich für die Vergabe neuer IDs)
    /// </summary>
    public class CurrentIdInfo
    {
        /// <summary>
        /// Zuletzt vergebene ID
        /// </summary>
        public int CurrentId { get; set; }
    }
}
