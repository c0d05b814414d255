/*
 * One numbered language version of a node, with its field values, timestamps, publish and deletion
 * state, and the relations it uses and is used by. Each property marked [Computed] is left out
 * when Dapper.Contrib builds inserts and updates, so only the plain columns are written.
 */
using Dapper.Contrib.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RallaTro.IO.Data.DataModels
{
    public class NodeVersionDataModel : BaseDataModel
    {
        public Guid NodeId { get; set; }

        public int VersionNumber { get; set; }

        [Computed]
        public List<NodeFieldDataModel> Fields { get; set; } = new List<NodeFieldDataModel>();

        /// <summary>
        /// Created and LastChange both default to the local DateTime.Now at construction.
        /// </summary>
        public DateTime Created { get; set; } = DateTime.Now;

        public DateTime LastChange { get; set; } = DateTime.Now;

        /// <summary>
        /// The Language object is not written; LanguageId is the stored link to it.
        /// </summary>
        [Computed]
        public LanguageDataModel Language { get; set; }

        public Guid LanguageId { get; set; }

        public bool IsPublished { get; set; }

        public bool IsDeleted { get; set; }
        public Guid DeletedBy { get; set; }
        public DateTime DeletedAt { get; set; }

        [Computed]
        public List<RelationDataModel> Used { get; set; } = new List<RelationDataModel>();
        [Computed]
        public List<RelationDataModel> UsedBy { get; set; } = new List<RelationDataModel>();
        [Computed]
        public string Url { get; set; }

        public override NodeVersionDataModel Clone()
        {
            // Fields, Used and UsedBy are rebuilt as new lists from each item's Clone. Language is
            // cloned only when it is set.
            return new NodeVersionDataModel
            {
                Id = this.Id,
                Name = this.Name,
                NodeId = this.NodeId,
                VersionNumber = this.VersionNumber,
                Fields = this.Fields.Select(f => f.Clone()).ToList(),
                Created = this.Created,
                LastChange = this.LastChange,
                Language = this.Language?.Clone(),
                LanguageId = this.LanguageId,
                IsPublished = this.IsPublished,
                IsDeleted = this.IsDeleted,
                DeletedBy = this.DeletedBy,
                DeletedAt = this.DeletedAt,
                Used = this.Used.Select(u => u.Clone()).ToList(),
                UsedBy = this.UsedBy.Select(u => u.Clone()).ToList(),
            };
        }
    }
}
