using System.Data.Entity;
using SignageWin.Persistences.Entities;

namespace SignageWin.Repositories
{
    /// <summary>
    /// 「PlayListDetailRepository」の機能提供クラス
    /// </summary>
    public class PlayListDetailRepository : Repository<SignageContext, PlayListDetail>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Repository"/> class.
        /// </summary>
        /// <param name="context">Context.</param>
        public PlayListDetailRepository(DbContext context) : base(context)
        {

        }

        public PlayListDetailRepository() : this(new SignageContext())
        {

        }
    }
}
