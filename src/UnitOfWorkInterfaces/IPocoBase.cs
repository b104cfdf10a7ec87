/*
 * Contract between the unit of work and each entity. It covers identity and row version, and flags
 * for attaching, detaching and deleting, with stacks recorded on delete. It also declares state
 * save and restore, and hooks around save, delete and load. Entities implement it through
 * PocoBase; Konto, for example, overrides AfterSave.
 */
using System.Collections.Generic;
using Rendazo.MeinGeld.DatabaseAccess.ModelInterfaces;

namespace Rendazo.MeinGeld.DatabaseAccess.UnitOfWorkInterfaces
{
/// <summary>
/// What the unit of work calls on an entity; PocoBase implements it.
/// </summary>
public interface IPocoBase
{
    int GetId();

    bool HasId();

    bool IsNew { get; set; }

    IUnitOfWork UnitOfWork { get; set; }

    string TableName { get; }

    string RowVersionColumnName { get; }

    long RowVersion { get; }

    void UpdateRowVersion(long rowVersion);

    bool Attaching { get; set; }

    bool Detaching { get; set; }

    bool IsDeleted { get; set; }

    bool IsDeletedNotYetSaved { get; set; }

    string? DeleteStack { get; set; }

    string? DeleteSaveStack { get; set; }

    string? ExceptionInfo { get; }

    Dictionary<string, int>? FieldIdxDict { get; }

    void SavePocoState();

    void RestorePocoState();

    void DropSavedState();

    void CopyFromWithPreserveChanges(IPocoBase other);

    void AfterSave(IStateInfo stateInfo);

    void BeforeDelete();

    void AfterDelete();

    void AfterLoadFromDb();

    /// <summary>
    /// Returns the entities this one links to, chosen by LinkedEntityType as ManyToOne or
    /// ForeignKey. Each comes with its id property name and value.
    /// </summary>
    IEnumerable<ILinkedEntity> GetLinkedEntities(LinkedEntityType linkedEntityType, bool skipNullSets);

    void AddToRepository();

    void ResetDependendSets();

    void ResetReferences();

    void UpdateNavPropsOnDelete();
}
}
