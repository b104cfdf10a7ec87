using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Diagnostics;
using System.Linq;
using Rendazo.Utils.Classes;
using Rendazo.Utils.Interfaces;

namespace Rendazo.MeinGeld.DatabaseAccess.UnitOfWork
{
    using UnitOfWorkInterfaces;

    /// <summary>
    /// Fasst StateInfos zusammen. Enthält z.B. die Anzahl der Entities pro State und den Feldnamen der Modifizierten Felder
    /// </summary>
    [DebuggerDisplay("SummarizedStateInfos: New {NewCount} Deleted {DeleteCount} Modified {ModifiedCount} ModProps {ModifiedProperties.Count}")]
    public class SummarizedStateInfos : ISummarizedStateInfos
    {
        private readonly IStateInfos _stateInfos;

        /// <summary>
        /// NewCount
        /// </summary>
        public int NewCount { get; private set; }

        /// <summary>
        /// DeleteCount
        /// </summary>
        public int DeleteCount { get; private set; }

        /// <summary>
        /// Anzahl modifizierter Poco's
        /// </summary>
        public int ModifiedCount { get; private set; }

        /// <summary>
        /// FieldIdxDict
        /// </summary>
        public Dictionary<string, int> FieldIdxDict { get; private set; }

        /// <summary>
        /// ModifiedProperties
        /// Liste mit den FeldIndex, die betroffen sind.
        /// </summary>
        public RendazoSortedList<int> ModifiedProperties { get; private set; }

        /// <summary>
        /// ModifiedPropertyNames
        /// Liste mit den PropertyNames, die betroffen sind.
        /// </summary>
        public RendazoSortedList<string> ModifiedPropertyNames { get; private set; }

        /// <summary>
        /// Der Typ des Pocos
        /// </summary>
        public Type PocoType { get; private set; }

        public SummarizedStateInfos(StateInfos stateInfos)
        {
            ModifiedProperties = new RendazoSortedList<int>(Duplicates.NotAllowed, Comparer<int>.Default);
            ModifiedPropertyNames = new RendazoSortedList<string>(Duplicates.NotAllowed, Comparer<string>.Default);
            _stateInfos = stateInfos;
            // The summary is computed right away, from the infos present now and the current
            // SummarizedWithModifiedProperties value.
            Summarize();
        }

        /// <summary>
        /// Erstellt die Zusammenfassung.
        /// </summary>
        public void Summarize()
        {
            // Both lists are cleared first, so a repeated Summarize never keeps entries from an
            // earlier run, even when the flag is now off.
            ModifiedProperties.Clear();
            ModifiedPropertyNames.Clear();
            // With no infos, FieldIdxDict and PocoType keep their earlier values, which are null
            // on the first run, and all counts become 0.
            if (_stateInfos.Infos.Any())
            {
                // The first entity supplies the field index map and the type. Every other entity
                // must have exactly the same runtime type; a subclass counts as different and
                // causes the throw.
                var first = _stateInfos.Infos.First().Entity;
                FieldIdxDict = first.FieldIdxDict;
                PocoType = first.GetType();
                if (!_stateInfos.Infos.All(i => i.Entity.GetType() == PocoType))
                {
                    throw new ArgumentOutOfRangeException("Für Summarize darf nur ein PocoTyp enthalten sein.", innerException: null);
                }
            }
            NewCount = _stateInfos.Infos.Count(i => i.State == EntityState.Added);
            DeleteCount = _stateInfos.Infos.Count(i => i.State == EntityState.Deleted);
            // ToList evaluates the filter once; the same list gives the count and feeds
            // InitModifiedProperties.
            var modified = _stateInfos.Infos.Where(i => i.State == EntityState.Modified).ToList();
            ModifiedCount = modified.Count;
            // Without the flag, both lists stay empty and IsModified returns false for every
            // field.
            if (_stateInfos.SummarizedWithModifiedProperties)
            {
                InitModifiedProperties(modified);
            }

        }

        private void InitModifiedProperties(IList<IStateInfo> modified)
        {
            if (!modified.Any())
            {
                return;
            }
            // Without a field map, not even the names are filled in, although they do not need it.
            if (FieldIdxDict == null)
            {
                return;
            }
            /* #25360*/ // Bei ca. 70 Entities sind es schon ca. 27s. Deswegen nur die ersten 100 Entities prüfen. Danach ist die Liste wahrscheinlich eh immer gefüllt!
            List<string> modifiedProperties = new List<string>();
            // Only the first 100 modified entries are read, to limit the cost. With 250 modified
            // entities, names that changed only in entities 101 to 250 are not reported.
            foreach (var stateInfo in modified.Take(100))
            {
                modifiedProperties.AddRange(stateInfo.ModifiedProperties);
            }
            // The names end up unique and sorted.
            ModifiedPropertyNames.Load(modifiedProperties.Distinct().OrderBy(s => s),true,true);
            foreach (var modifiedProperty in modifiedProperties.Distinct())
            {
                int i;
                // A name that is missing from FieldIdxDict still appears in ModifiedPropertyNames
                // but gets no index. So IsModified(string) and IsModified(int) can disagree for
                // it.
                if (FieldIdxDict.TryGetValue(modifiedProperty, out i))
                {
                    ModifiedProperties.Add(i);
                }
            }
        }

        /// <summary>
        /// Prüft, ob das Feld modifiziert wurde
        /// </summary>
        /// <param name="fieldIndex"></param>
        /// <returns></returns>
        public bool IsModified(int fieldIndex)
        {
            return ModifiedProperties != null && ModifiedProperties.IndexOf(fieldIndex) >= 0;
        }

        /// <summary>
        /// Prüft, ob das Feld modifiziert wurde
        /// </summary>
        /// <param name="fieldName"></param>
        /// <returns></returns>
        public bool IsModified(string fieldName)
        {
            return ModifiedPropertyNames != null && ModifiedPropertyNames.IndexOf(fieldName) >= 0;
        }
    }
}
