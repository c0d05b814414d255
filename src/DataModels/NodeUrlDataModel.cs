/*
 * Maps a node to a URL in one language through NodeId and LanguageId; Url may be null. Clone
 * copies all five values into a new instance.
 */
using System;

namespace RallaTro.IO.Data.DataModels
{
    public class NodeUrlDataModel : BaseDataModel
    {
        public string? Url { get; set; }

        public Guid LanguageId { get; set; }

        public Guid NodeId { get; set; }

        public override NodeUrlDataModel Clone()
        {
            return new NodeUrlDataModel
            {
                Id = this.Id,
                Name = this.Name,
                Url = this.Url,
                LanguageId = this.LanguageId,
                NodeId = this.NodeId,
            };
        }

    }

}
