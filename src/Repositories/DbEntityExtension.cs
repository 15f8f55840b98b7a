/*
 * Extension method on an Entity Framework DbEntityEntry that returns the named property entry, or
 * null when the entity has no property of that name. Repository.Save uses it to stamp CreatedAt
 * and UpdatedAt only on entities that have them.
 */
using System.Data.Entity.Infrastructure;
using System.Linq;

namespace SignageWin.Repositories {
    /// <summary>
    /// 「DbEntityExtension」の機能提供クラス
    /// </summary>
    static class DbEntityExtension {
        /// <summary>
        /// エンティティからプロパティを取得する
        /// </summary>
        /// <param name="entry"></param>
        /// <param name="propertyName"></param>
        /// <returns></returns>
        public static DbPropertyEntry GetProperty(this DbEntityEntry entry, string propertyName) {
            // The name is checked first so that a missing property gives null rather than a call
            // to Property with an unknown name.
            if (entry.CurrentValues.PropertyNames.Contains(propertyName)) {
                return entry.Property(propertyName);
            } else {
                return null;
            }
        }
    }
}
