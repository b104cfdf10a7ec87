using System.Collections.Generic;

namespace Rendazo.MeinGeld.DatabaseAccess.UnitOfWorkInterfaces
{
/// <summary>
/// How a unit of work hears of the saves of the other units of work of its provider.
/// </summary>
public enum NotificationMethod
{
    NoNotification,
    RecordEntityChangesAndWaitForInformRepositoriesCall,
    InformRepositoriesWithBackgroundPriority,
    InformRepositoriesWithThreadPool
}

public interface IUnitOfWorkNotificationList
{
    IEnumerable<string> GetNamesOfChangedEntities();

    void ClearNamesOfChangedEntities();
}
}
