/*
 * A group of fields inside a node type, with its type string, sort order, owning node type Guid
 * and a value string. Clone rebuilds the fields from each field's Clone.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RallaTro.IO.Data.DataModels
{
    public class NodeTypeGroupDataModel : BaseDataModel
    {
        public string Type { get; set; }

        public int SortOrder { get; set; }

        public Guid NodeTypeId { get; set; }

        /// <summary>
        /// Fields has no initializer and may be null. Clone keeps null through ?. and otherwise
        /// copies the fields into a List.
        /// </summary>
        public IEnumerable<NodeTypeFieldDataModel> Fields { get; set; }

        public string Value { get; set; }

        public override NodeTypeGroupDataModel Clone()
        {
            return new NodeTypeGroupDataModel
            {
                Type = this.Type,
                SortOrder = this.SortOrder,
                NodeTypeId = this.NodeTypeId,
                Fields = this.Fields?.Select(f => f.Clone()).ToList(),
                Id = this.Id,
                Name = this.Name,
                Value = this.Value,
            };
        }
    }
}
