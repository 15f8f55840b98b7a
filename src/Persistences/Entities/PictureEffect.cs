using System;
using System.ComponentModel.DataAnnotations;
using System.Xml.Serialization;

namespace SignageWin.Persistences.Entities
{
    /// <summary>
    /// 画像効果情報を表します。
    /// </summary>
    [Serializable]
    public class PictureEffect : EntityBase
    {
        /// <summary>
        /// 識別子
        /// </summary>
        public int Id { get; set; }
        
        /// <summary>
        /// 名前
        /// </summary>
        public string Name { get; set; }
        
        /// <summary>
        /// ラベル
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
