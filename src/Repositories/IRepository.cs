/*
 * Generic data-access contract for an entity class that queries with LINQ expression predicates
 * and offers Add, Remove and a separate Save.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
namespace SignageWin.Repositories
{
	public interface IRepository<TEntity> where TEntity : class
	{
		/// <summary>
		/// The key values are passed as params, so a composite key is given as several arguments.
		/// </summary>
		TEntity Find(params object[] keyValues);
		IList<TEntity> ListAll();
		TEntity First(Expression<Func<TEntity, bool>> predicate);
		TEntity Last(Expression<Func<TEntity, bool>> predicate);
		IList<TEntity> FindAll(Expression<Func<TEntity, bool>> predicate);
		IEnumerable<TEntity> Where(Expression<Func<TEntity, bool>> predicate);
		TEntity Single(Expression<Func<TEntity, bool>> predicate);
		TEntity SingleOrDefault(Expression<Func<TEntity, bool>> predicate);
		int Count();
		int Count(Expression<Func<TEntity, bool>> predicate);
		bool Any(Expression<Func<TEntity, bool>> predicate);
		/// <summary>
		/// Add takes any EntityBase rather than TEntity, so the type parameter does not limit what
		/// can be added.
		/// </summary>
		void Add(Persistences.Entities.EntityBase entity);
		void Remove(TEntity entity);
		void Remove(Expression<Func<TEntity, bool>> predicate);
		void Save(bool automaticUpdateColumn = true);
	}
}
