using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Linq.Dynamic.Core;
using Rendazo.Utils.Interfaces;
using Rendazo.MeinGeld.DatabaseAccess.UnitOfWorkInterfaces;

namespace Rendazo.MeinGeld.DatabaseAccess.UnitOfWork
{
  /// <summary>
  /// In-memory cache of T, ordered by PocoBase.Comparer. Adding a duplicate throws.
  /// </summary>
  public class EntityRepositoryCollection<T> where T : class, IPocoBase
  {
    public EntityRepositoryCollection()
    {
      Data = CreateData();
      UpdateInfo = new UpdateInfo();
    }


    /// <summary>
    /// Get/set all entries.
    /// </summary>
    private PocoSortedList<T> Data { get; set; }

    private PocoSortedList<T> CreateData()
    {
      return new PocoSortedList<T>(Duplicates.THROW_EXCEPTION, PocoBase.Comparer);
    }
    public UpdateInfo UpdateInfo { get; private set; }
    public bool SortRequired { get; set; }

    public bool IsUpdateRequired { get { return UpdateInfo.UpdateRequired; } }


    public void CheckSort()
    {
      if (SortRequired)
      {
        Data.Sort();
        SortRequired = false;
      }
    }

    #region load from database
    /// <summary>
    /// Set the repository data to the given list.
    /// </summary>
    /// <param name="data">New data from database.</param>
    public void UpdateData(IList<T> data, IUnitOfWork uow)
    {
      var loadedData = CreateData();
      // Lists longer than 32 items get 10 spare slots: 100 rows give capacity 110, while 32 rows
      // give 32.
      int capacity = data.Count > 32 ? data.Count + 10 : data.Count;
      loadedData.Load(data.OrderBy(p => p.GetId()),
        sortList: true, checkDuplicates: true, capacity: capacity);

      MergeUpdateData(loadedData, uow);
      // The stale flag and the collected deleted keys are cleared only after the merge.
      // SortRequired is reset because Load already sorted the list.
      UpdateInfo.Clear();
      SortRequired = false;
    }

    /// <summary>
    /// Merge all new updated data to the list of pocos.
    /// </summary>
    /// <param name="updatedData">New data from database.</param>
    private void MergeUpdateData(PocoSortedList<T> updatedData, IUnitOfWork uow)
    {
      // An empty cache takes the loaded list as it is. This also applies when every entity had
      // been deleted earlier.
      if (!Data.Any())
      {
        // special case first load from database, simply copy updatedData to the intial repository.
        Data = updatedData;
        foreach (var poco in Data)
        {
          if (!uow.EntityRepositoryParameter.PreloadAtStartup)
          {
            // poco can have dependends when we save data (not executed at program start)
            poco.ResetDependendSets();
          }

          poco.AfterLoadFromDb();
        }
        return;
      }

      if (uow.EntityRepositoryParameter.UseLastRowVersion)
      {
        MergeUpdateDataWithRowVersion(updatedData);
      }
      else
      {
        MergeUpdateDataOldFashioned(updatedData);
      }
    }

    /// <summary>
    /// In row-version mode only changed rows arrive, so rows missing from updatedData stay.
    /// Deletions are known only from the keys collected by SetUpdateRequired.
    /// </summary>
    private void MergeUpdateDataWithRowVersion(PocoSortedList<T> updatedData)
    {
      // first handle deleted entities
      if (UpdateInfo.PrimaryKeysOfDeletedEntities.Any())
      {
        foreach (int key in UpdateInfo.PrimaryKeysOfDeletedEntities)
        {
          var p = GetById(key);

          // pocos could be already deleted because of cascade deletion.
          if (p != null)
          {
            p.ResetDependendSets();
            Data.Remove(p);
          }
        }
      }

      if (updatedData.Any())
      {
        foreach (var i in updatedData)
        {
          var p = GetById(i.GetId());

          if (p != null)
          {
            if (p.RowVersion < i.RowVersion)
            {
              p.ResetDependendSets();
              p.CopyFromWithPreserveChanges(i);
              p.ResetDependendSets();
              p.AfterLoadFromDb();
            }
          }
          else
          {
            Data.Add(i);
            i.ResetDependendSets();
            i.AfterLoadFromDb();
          }
        }
      }
    }

    /// <summary>
    /// Two-pointer merge of two lists ascending by GetId. Example: cache 1,3,5 and update 1,4,5
    /// give 1 refreshed if newer, 3 removed, 4 added, 5 refreshed if newer. Advancing idxData after
    /// an Add relies on the comparer placing the new entry at idxData.
    /// </summary>
    private void MergeUpdateDataOldFashioned(PocoSortedList<T> updatedData)
    {
      int idxData = 0;
      int idxUpdate = 0;
      var dataEntry = Data.FirstOrDefault();
      var updateEntry = updatedData.FirstOrDefault();

      while (dataEntry != null || updateEntry != null)
      {
        if (dataEntry == null)
        {
          // add the rest of the updateEntries to Data.
          Data.Add(updateEntry);
          updateEntry.ResetDependendSets();
          updateEntry.AfterLoadFromDb();

          idxUpdate++;
          updateEntry = GetEntry(updatedData, idxUpdate);
        }
        else if (updateEntry == null)
        {
          // no entry to update but still there are entries in the list
          // remove them
          while (idxData < Data.Count)
          {
            dataEntry = Data[idxData];
            dataEntry.ResetDependendSets();
            Data.RemoveAt(idxData);
          }
          dataEntry = default(T);
        }
        else
        {
          int key = dataEntry.GetId();
          int keyForUpd = updateEntry.GetId();

          if (key == keyForUpd)
          {
            if (dataEntry.RowVersion < updateEntry.RowVersion)
            {
              dataEntry.CopyFromWithPreserveChanges(updateEntry);
              dataEntry.ResetDependendSets();
              dataEntry.AfterLoadFromDb();
            }

            idxData++;
            idxUpdate++;
            dataEntry = GetEntry(Data, idxData);
            updateEntry = GetEntry(updatedData, idxUpdate);
          }
          else if (key < keyForUpd)
          {
            // an entry is missing in update, remove it
            dataEntry.ResetDependendSets();
            // After RemoveAt the next entry moves to idxData, so the index is not advanced.
            Data.RemoveAt(idxData);
            dataEntry = GetEntry(Data, idxData); ;
          }
          else
          {
            // entry not yet in the list, add it
            Data.Add(updateEntry);
            updateEntry.ResetDependendSets();
            updateEntry.AfterLoadFromDb();

            idxData++;
            idxUpdate++;
            updateEntry = GetEntry(updatedData, idxUpdate);
          }
        }
      }
    }

    /// <summary>
    /// Return entry of a list. Caution if index is not valid then return default(T)
    /// </summary>
    /// <param name="list">List where entries should be taken from.</param>
    /// <param name="idxData">Read entry from this index.</param>
    /// <returns>Entry or default(T) if idxData is to big.</returns>
    private T GetEntry(PocoSortedList<T> list, int idxData)
    {
      if (idxData >= list.Count())
        return default(T);

      return list[idxData];
    }

    #endregion
    /// <summary>
    /// Provides the cache data for SQL statements.
    /// </summary>
    /// <returns>Returns the cache data. Caution: Set read-only!</returns>
    public IEnumerable<T> GetData()
    {
      // Returns the live list, not a copy. Changes made through it alter the cache directly.
      return Data;
    }

    #region dynamic Linq
    public IEnumerable<T> Where(Expression<Func<T, bool>> expression)
    {
      return Data.AsQueryable().Where(expression);
    }
    internal IEnumerable<T> Where(string where)
    {
      return Data.AsQueryable().Where(where);
    }
    public T Single(Expression<Func<T, bool>> where)
    {
      return Data.AsQueryable().Single(where);
    }
    public T First()
    {
      return Data.AsQueryable().First();
    }
    public T First(Expression<Func<T, bool>> where)
    {
      return Data.AsQueryable().First(where);
    }
    public T FirstOrDefault()
    {
      return Data.AsQueryable().FirstOrDefault();
    }
    public T FirstOrDefault(Expression<Func<T, bool>> where)
    {
      return Data.AsQueryable().FirstOrDefault(where);
    }

    public IEnumerable<TResult> Select<TResult>(Expression<Func<T, TResult>> selector)
    {
      return Data.AsQueryable().Select(selector);
    }
    public IQueryable<T> Distinct(IEqualityComparer<T> comparer)
    {
      return Data.AsQueryable().Distinct(comparer);
    }
    public int Count()
    {
      return Data.Count;
    }
    public int Count(Expression<Func<T, bool>> where)
    {
      return Data.AsQueryable().Count(where);
    }
    public bool All(Expression<Func<T, bool>> where)
    {
      return Data.AsQueryable().All(where);
    }
    public bool Any(Expression<Func<T, bool>> where)
    {
      return Data.AsQueryable().Any(where);
    }
    #endregion

    /// <summary>
    /// Remove entity from repositories data.
    /// </summary>
    /// <param name="entity"></param>
    public void Remove(T entity)
    {
      Data.Remove(entity);
    }

    /// <summary>
    /// Add single entity to repository
    /// </summary>
    /// <param name="entity"></param>
    public void Add(T entity)
    {
      // An entity already in the cache is ignored, so adding it twice is harmless.
      if (Data.IndexOf(entity) < 0)
      {
        Data.Add(entity);

        if (!entity.HasId())
        {
          // set sorting on UnitOfWork.SaveChanges()
          SortRequired = true;
        }
      }
    }

    public T GetById(int id)
    {
      return Data.GetPoco(id);
    }
    public void SetUpdateRequired(IEnumerable<int> keysOfDeletedEntities)
    {
      UpdateInfo.SetUpdateRequired(keysOfDeletedEntities);
    }

    /// <summary>
    /// Resets all references in POCOs in this repository
    /// </summary>
    public void ResetReferencesInPocos()
    {
      foreach (var poco in Data)
      {
        poco.ResetReferences();
      }
    }
  }
}
