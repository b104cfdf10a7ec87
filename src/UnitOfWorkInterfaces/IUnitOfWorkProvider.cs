/*
 * Hands out units of work by name and notification method; the overloads without a name refer to
 * NameOfDefaultUnitOfWork. The create flag chooses whether a missing unit of work is made. The
 * example sets ModelSetInfos right after constructing the provider.
 */
using System;
using System.Collections.Generic;
using Rendazo.MeinGeld.DatabaseAccess.ModelInterfaces;

namespace Rendazo.MeinGeld.DatabaseAccess.UnitOfWorkInterfaces
{
/// <summary>
/// Hands out named units of work, each bound to the thread that created it.
/// </summary>
public interface IUnitOfWorkProvider
{
    IModelSetInfos? ModelSetInfos { get; set; }

    string NameOfDefaultUnitOfWork { get; set; }

    event Action? DataSaved;

    IUnitOfWork GetUnitOfWork();

    IUnitOfWork GetUnitOfWork(bool create);

    IUnitOfWork GetUnitOfWork(NotificationMethod notificationMethod);

    IUnitOfWork GetUnitOfWork(NotificationMethod notificationMethod, bool create);

    /// <summary>
    /// Unlike the unnamed overloads, the named ones may return null.
    /// </summary>
    IUnitOfWork? GetUnitOfWork(string name, NotificationMethod notificationMethod);

    IUnitOfWork? GetUnitOfWork(string name, NotificationMethod notificationMethod, bool create);

    bool IsUnitOfWorkDefault(IUnitOfWork? unitOfWorkToCheck);

    void InformUnitOfWorksAboutChanges(IEnumerable<string> entitySetNames);
}
}
