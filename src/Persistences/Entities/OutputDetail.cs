/*
 * Records the status of one Output on one piece of equipment, with OutputId and EquipmentId paired
 * with their navigation properties; timestamps are kept as strings. Like Output, GetTypeString
 * throws NotSupportedException.
 */
using System;


namespace SignageWin.Persistences.Entities
{
    public class OutputDetail : EntityBase
    {
        public int Id { get; set; }
        public int OutputId { get; set; }
        public int EquipmentId { get; set; }
        public OutputStatus Status { get; set; }
        public string CreatedAt { get; set; }
        public string UpdatedAt { get; set; }
        public virtual Output Output { get; set; }
        public virtual Equipment Equipment { get; set; }
        public override string GetTypeString()
        {
            throw new NotSupportedException();
        }
    }
}
