/*
 * Keeps one repository per entity type for a single adapter, creating EntityRepository<T> on the
 * first Get for that type and returning the same instance afterwards. GetRepositorybyEntityName
 * scans the cached repositories by their TypeName. After Dispose the dictionary is null: Get and
 * the name lookup return null and Add does nothing, while enumeration needs an undisposed cache.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;
using Rendazo.MeinGeld.DatabaseAccess.ModelInterfaces;
using Rendazo.MeinGeld.DatabaseAccess.RepositoryInterfaces;
using Rendazo.MeinGeld.DatabaseAccess.UnitOfWorkInterfaces;

namespace Rendazo.MeinGeld.DatabaseAccess.UnitOfWork
{
    internal class RepositoryCache : IEnumerable<IEntityRepository>,IDisposable
    {
        /// <summary>
        /// Keys are the Type objects of the entity types.
        /// </summary>
        private Dictionary<object, IEntityRepository> _repositories;
        private IObjectContextAdapter _objectContext;


        public RepositoryCache(IObjectContextAdapter objectContext)
        {
            _repositories = new Dictionary<object, IEntityRepository>();
            _objectContext = objectContext;
        }

        /// <summary>
        /// The unitOfWork is used only when the repository is first created; later calls with
        /// another unit of work get the first one's repository. The as-cast succeeds because Add is
        /// called only from here with an EntityRepository&lt;T&gt;.
        /// </summary>
        public IEntityRepository<T> Get<T>(IUnitOfWork unitOfWork) where T : class, IPocoBase
        {
            if (_repositories == null)
                return null;

            IEntityRepository repository;
            if (!_repositories.TryGetValue(typeof(T), out repository))
            {
                repository = CreateRepository<T>(unitOfWork);
                Add<T>(repository);
            }

            return repository as EntityRepository<T>;
        }

        private IEntityRepository CreateRepository<T>(IUnitOfWork unitOfWork) where T : class, IPocoBase
        {
            return new EntityRepository<T>(_objectContext, unitOfWork);
        }

        private void Add<T>(IEntityRepository repository)
        {
            _repositories?.Add(typeof(T), repository);
        }

        // This implementation may seem weird, but this is because
        // Microsoft recommends to implement both the generic and 
        // non-generic version of IEnumerator when implementing
        // IEnumerable and IEnumerable<T>
        public IEnumerator<IEntityRepository> GetEnumerator()
        {
            foreach (var repo in _repositories.Values)
                yield return repo;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _repositories.Values.GetEnumerator();
        }

        public IEntityRepository GetRepositorybyEntityName(string changedEntitySetName)
        {
            if (_repositories == null)
                return null;

            foreach (IEntityRepository repo in _repositories.Values)
            {
                // Case-insensitive; the first match in dictionary order wins, and null means no
                // match.
                if (string.Compare(repo.TypeName, changedEntitySetName, StringComparison.OrdinalIgnoreCase) == 0)
                    return repo;
            }
            return null;
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Only drops references: the repositories and the adapter are not disposed here.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _repositories?.Clear();
                _repositories = null;
                _objectContext = null;
            }
        }
    }
}
