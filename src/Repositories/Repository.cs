using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Linq;
using System.Linq.Expressions;
using SignageWin.Persistences.Entities;

namespace SignageWin.Repositories
{
    /// <summary>
    /// リポジトリ基本クラス
    /// </summary>
    /// <typeparam name="TContext"></typeparam>
    /// <typeparam name="TEntity"></typeparam>
    public class Repository<TContext, TEntity> : IRepository<TEntity>, IDisposable where TContext : DbContext,new()where TEntity : class
    {
        /// <summary>
        /// コンテキスト
        /// </summary>
        protected readonly DbContext _context;


        /// <summary>
        /// セット
        /// </summary>
        protected readonly IDbSet<TEntity> _set;


        /// <summary>
        /// Initializes a new instance of the <see cref="Repository"/> class.
        /// </summary>
        /// <param name="context">Context.</param>
        public Repository(DbContext context)
        {
            _context = context;
            _set = _context.Set<TEntity>();

        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Repository"/> class.
        /// </summary>
        public Repository() : this(new TContext())
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Repository"/> class.
        /// </summary>
        /// <param name="context">Context.</param>
        /// <param name="set">Set.</param>
        public Repository(DbContext context, IDbSet<TEntity> set)
        {
            _context = context;
            _set = set;
        }


        /// <summary>
        /// 指定したＰＫでエンティティを検索する
        /// </summary>
        /// <returns>The find.</returns>
        /// <param name="keyValues">Key values.</param>
        public virtual TEntity Find(params object[] keyValues)
        {
            return _set.Find(keyValues);
        }

        /// <summary>
        /// 全件検索する
        /// </summary>
        /// <returns>The all.</returns>
        public virtual IList<TEntity> ListAll()
        {
            return _set.ToList();

        }

        /// <summary>
        /// 条件に一致するすべてのエンティティを取得する
        /// </summary>
        /// <param name="predicate"></param>
        /// <returns></returns>
        public virtual IList<TEntity> FindAll(Expression<Func<TEntity, bool>> predicate)
        {
            return _set.Where(predicate).ToList();

        }

        /// <summary>
        /// 条件に一致する先頭のエンティティを取得する
        /// </summary>
        /// <param name="predicate"></param>
        /// <returns></returns>
        public virtual TEntity First(Expression<Func<TEntity, bool>> predicate)
        {
            return _set.First(predicate);

        }

        /// <summary>
        /// 条件に一致する最後のエンティティを取得する
        /// </summary>
        /// <param name="predicate"></param>
        /// <returns></returns>
        public virtual TEntity Last(Expression<Func<TEntity, bool>> predicate)
        {
            return _set.Where(predicate).ToList().Last();

        }

        /// <summary>
        /// 条件に一致するすべてのエンティティを取得する
        /// </summary>
        /// <param name="predicate"></param>
        /// <returns></returns>
        public virtual IEnumerable<TEntity> Where(Expression<Func<TEntity, bool>> predicate)
        {
            return _set.Where(predicate);

        }

        /// <summary>
        /// 条件に一致するシーケンスに要素が１つだけあるかどうかを確認し、存在する場合はその要素を返します。
        /// </summary>
        /// <param name="predicate"></param>
        /// <returns></returns>
        public virtual TEntity Single(Expression<Func<TEntity, bool>> predicate) {
            return _set.Single(predicate);

        }

        /// <summary>
        /// 条件に一致する指定したシーケンスの要素が 1 つの場合はその要素、それ以外の場合は既定値を返します
        /// </summary>
        /// <param name="predicate"></param>
        /// <returns></returns>
        public virtual TEntity SingleOrDefault(Expression<Func<TEntity, bool>> predicate) { 
            return _set.SingleOrDefault(predicate);
        }

        /// <summary>
        /// リポジトリからエンティティの数を返します。
        /// </summary>
        /// <returns></returns>
        public virtual int Count() {
            return _set.Count();
        }

        /// <summary>
        /// マッチするエンティティの数を返します。
        /// </summary>
        /// <param name="predicate"></param>
        /// <returns></returns>
        public virtual int Count(Expression<Func<TEntity, bool>> predicate) {
            return _set.Count(predicate);

        }

        /// <summary>
        /// マッチするエンティティが1つ以上あれば、trueを返します。
        /// </summary>
        /// <param name="predicate"></param>
        /// <returns></returns>
        public virtual bool Any(Expression<Func<TEntity, bool>> predicate) { 
            return _set.Any(predicate);
        }

        /// <summary>
        /// リポジトリにエンティティを追加します。
        /// </summary>
        /// <param name="entity"></param>
        public virtual void Add(EntityBase entity)
        {
            var enti = entity as TEntity;

            _set.Add(enti);
        }

     

        /// <summary>
        /// リポジトリからエンティティを削除します。
        /// </summary>
        /// <param name="entity"></param>
        public virtual void Remove(TEntity entity)
        {
            _set.Remove(entity);
        }

        /// <summary>
        /// 条件に一致するエンティティを削除します。
        /// </summary>
        /// <param name="predicate"></param>
        public virtual void Remove(Expression<Func<TEntity, bool>> predicate)
        {
            foreach (var entity in _set.Where(predicate))
            {
                _set.Remove(entity);
            }
        }

  

        /// <summary>
        /// DBに保存する
        /// </summary>
        public virtual void Save(bool automaticUpdateColumn = true)
        {
            DateTime _now = DateTime.Now;

            if (automaticUpdateColumn) {
                var entities = _context.ChangeTracker.Entries()
                .Where(x => x.State == EntityState.Added || x.State == EntityState.Modified);
               

                foreach (var entity in entities)
                {
                    //持っているプロパティのみで判定
                    var hasCreated = entity.GetProperty("CreatedAt");
                    var hasUpdated = entity.GetProperty("UpdatedAt");

                    // レコード追加
                    if (entity.State == EntityState.Added && hasCreated != null)
                    {
                        if (string.IsNullOrEmpty(((dynamic)entity.Entity).CreatedAt)) {
                            // 作成日時の設定
                            hasCreated.CurrentValue = _now.ToString("yyyy/MM/dd HH:mm:ss");

                            if (hasUpdated != null)
                            {
                                // 更新日時の設定
                                hasUpdated.CurrentValue = _now.ToString("yyyy/MM/dd HH:mm:ss");
                            }
                        }
      
                    }
                    // レコード編集
                    else if (entity.State == EntityState.Modified && hasUpdated != null)
                    {
                        // 更新日時の設定
                        hasUpdated.CurrentValue = _now.ToString("yyyy/MM/dd HH:mm:ss");
                    }
                }
            }

            _context.SaveChanges();
        }
       


        /// <summary>
        /// コンテキスト等開放
        /// </summary>
        public void Dispose()
        {
            _context.Dispose();
        }
    }

}
