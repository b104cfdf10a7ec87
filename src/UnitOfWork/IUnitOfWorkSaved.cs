/*
 * Lets a unit of work be told, under a name, that another one saved data.
 */
using Rendazo.MeinGeld.DatabaseAccess.UnitOfWorkInterfaces;

namespace Rendazo.MeinGeld.DatabaseAccess.UnitOfWork
{
internal interface IUnitOfWorkSaved
{
    string Name { get; }

    void OtherUnitOfWorkSaved(string nameOfOtherUnitOfWork, UnitOfWorkSavedEventArgs args);
}
}
