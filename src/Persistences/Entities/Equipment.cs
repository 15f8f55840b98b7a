/*
 * Entity for one registered projector. It holds a display name, a device name limited to 24
 * characters, network identifiers, login credentials and port as strings, and an optional link to
 * the Schedule it belongs to. The Equipments table declares ON DELETE SET NULL on ScheduleId, so a
 * projector outlives a deleted schedule with a null ScheduleId.
 */
using SignageWin.IO;
using System;
using System.Xml.Serialization;

namespace SignageWin.Persistences.Entities
{
    /// <summary>
    /// 機器設定情報を表します。
    /// </summary>
    [Serializable]
    public class Equipment : EntityBase
    {
        /// <summary>
        /// 既定のコンストラクタです。
        /// </summary>
        public Equipment()
        {
            // Projectors therefore start with Original false even when created outside
            // RegProjectorList.
            Original = false;
        }

        /// <summary>
        /// 識別子
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// スケジュール識別子
        /// </summary>
        public int? ScheduleId { get; set; }

        /// <summary>
        /// 機器名
        /// </summary>
        public string Name { get; set; }


        /// <summary>
        /// 機器名
        /// </summary>
        [System.ComponentModel.DataAnnotations.MaxLength(24)]
        public string DeviceName { get; set; }

        /// <summary>
        /// ネットワーク識別子
        /// </summary>
        public string NetworkId { get; set; }

        /// <summary>
        /// MACアドレス
        /// </summary>
        public string MacAddress { get; set; }

        /// <summary>
        /// IPアドレス
        /// </summary>
        public string IpAddress { get; set; }

        /// <summary>
        /// ログインID
        /// </summary>
        public string LoginId { get; set; }

        /// <summary>
        /// パスワード
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// ポート番号
        /// </summary>
        public string PortNumber { get; set; }

        /// <summary>
        /// プロジェクタの初期状態
        /// </summary>
        public bool Original { get; set; }


        /// <summary>
        /// 親の参照
        /// </summary>
        public virtual Schedule Schedule { get; set; }

        /// <summary>
        /// 属する型の文字列を返します。
        /// </summary>
        public override string GetTypeString()
        {
            return null;
        }
    }
}
