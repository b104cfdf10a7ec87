using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rendazo.MeinGeld.DatabaseAccess.UnitOfWorkInterfaces;

namespace Rendazo.MeinGeld.DatabaseAccess.UnitOfWork
{
/// <summary>
/// The live entities of T in a unit of work: its repository's, less those deleted; read anew on each enumeration.
/// </summary>
internal class ActiveEntities4Performance<T> : IActiveEntities<T> where T : class, IPocoBase
{
    private readonly IUnitOfWork _unitOfWork;

    public ActiveEntities4Performance(IUnitOfWork unitOfWork)
    {
        _unitOfWork = unitOfWork;
    }

    public IEnumerator<T> GetEnumerator()
    {
        // ToList takes a snapshot of the filtered entities. Callers may then add or delete through
        // the repository while enumerating without invalidating the enumerator.
        return _unitOfWork.GetRepository<T>().GetAll().Where(e => !e.IsDeletedNotYetSaved && !e.IsDeleted).ToList().GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }
}
}
