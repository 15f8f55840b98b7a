using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace SignageWin.Persistences.Entities
{
    /// <summary>
    /// タイムテーブルモデルクラス
    /// </summary>
    [Serializable]
    public class ScheduleEquipment
    {
        /// <summary>
        /// スケジュールID
        /// </summary>
        [Column(Order = 1)]
        [System.ComponentModel.DataAnnotations.Key]
        public int ScheduleId { get; set; }

        /// <summary>
        /// 機器ID
        /// </summary>
        [Column(Order = 2)]
        [System.ComponentModel.DataAnnotations.Key]
        public int EquipmentId { get; set; }
        /// <summary>
        /// Relation
        /// <summary>
        public virtual Schedule Schedule { get; set; }
        /// <summary>
        /// Relation
        /// <summary>
        public virtual Equipment Equipment { get; set; }
    }
}
