using System;
using System.Xml.Serialization;

namespace SignageWin.Persistences.Entities
{
    /// <summary>
    /// 色設定情報を表します。
    /// </summary>
    [Serializable]
    public class ColorSetting : EntityBase
    {
        /// <summary>
        /// 識別子
        /// </summary>
        public int Id { get; set; }
        
        /// <summary>
        /// 名前
        /// </summary>
        public string Label { get; set; }

        /// <summary>
        /// 属する型の文字列を返します。
        /// </summary>
        public override string GetTypeString()
        {
            return null;
        }
    }
}
