/*
 * Represents one Outputs row together with its Schedule and its OutputDetail children; EndFlag
 * matches the column added by Version5, where existing rows were set to 1. GetTypeString throws
 * NotSupportedException, so an Output must not be passed to code that asks an entity for its type
 * string.
 */
using System;
using System.Collections.Generic;

namespace SignageWin.Persistences.Entities
{
    public class Output : EntityBase
    {
        public int Id{ get; set; }
        public int ScheduleId { get; set; }
        public string OutputMethod { get; set; }
        public string CreatedAt { get; set; }
        public string UpdatedAt { get; set; }
        public bool EndFlag { get; set; }
        public virtual Schedule Schedule { get; set; }
        public virtual ICollection<OutputDetail> OutputDetails { get; set; }

        public override string GetTypeString()
        {
            throw new NotSupportedException();
        }
    }
}
