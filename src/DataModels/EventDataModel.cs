/*
 * Records one event tied to a node and its node type and to a user and their user type. Each event
 * carries a type string, a timestamp, a data string and a Sent flag.
 */
using System;

namespace RallaTro.IO.Data.DataModels
{
    public class EventDataModel : BaseDataModel
    {
        public Guid NodeId { get; set; }
        public Guid NodeTypeId { get; set; }

        public Guid UserId { get; set; }
        public Guid UserTypeId { get; set; }

        public string Type { get; set; }

        public DateTime TimeStamp { get; set; }

        public string Data { get; set; }

        public bool Sent { get; set; }

        public override EventDataModel Clone()
        {
            return this;
        }
    }
}
