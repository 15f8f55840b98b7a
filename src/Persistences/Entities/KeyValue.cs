using System;
using System.ComponentModel.DataAnnotations;

namespace SignageWin.Persistences.Entities
{
    /// <summary>
    /// システム設定を扱う永続クラスです。
    /// </summary>
    /// <versio n="1.0.0.0" date="2013/07/11">[added] : クラスを新規作成。</versio>
    public class KeyValue
    {
        /// <summary>
        /// 名前を取得/設定します。
        /// </summary>
        [Key]
        public String Key { get; set; }

        /// <summary>
        /// 内容を取得/設定します。
        /// </summary>
        public String Value { get; set; }
    }
}
