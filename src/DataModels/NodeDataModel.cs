/*
 * A node in a tree, with its parent Guid (Guid.Empty when unset), path, URL, sort position, type
 * flags, deletion data, versions and node type. DataType turns the IsDataSet and IsMedia flags
 * into one TypeEnum value. Clone builds a new instance: it copies ParentIds into a new list and
 * rebuilds Versions from each version's Clone.
 */
using Dapper.Contrib.Extensions;
using RallaTro.IO.Data.Enums;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RallaTro.IO.Data.DataModels
{
    public class NodeDataModel : BaseDataModel
    {
        public Guid ParentId { get; set; } = Guid.Empty;

        /// <summary>
        /// [Computed] tells Dapper.Contrib to leave this list out of the inserts and updates it
        /// builds.
        /// </summary>
        [Computed]
        public List<Guid> ParentIds { get; set; } = new List<Guid>();

        public string Path { get; set; }

        public string Url { get; set; }

        public int SortOrder { get; set; }

        public bool HasChildren { get; set; }

        public bool IsMedia { get; set; }
        public bool IsDataSet { get; set; }

        /// <summary>
        /// Deletion is recorded as a flag together with DeletedBy and DeletedAt, not by removing
        /// the node object.
        /// </summary>
        public bool IsDeleted { get; set; }
        public Guid DeletedBy { get; set; }
        public DateTime DeletedAt { get; set; }

        public List<NodeVersionDataModel> Versions { get; set; } = new List<NodeVersionDataModel>();

        public Guid NodeTypeId { get; set; }

        public NodeTypeDataModel NodeType { get; set; }

        public TypeEnum DataType
        {
            get
            {
                // IsDataSet is checked before IsMedia, so a node with both flags set reports
                // DataSet, and a node with neither reports Content.
                if (IsDataSet)
                {
                    return TypeEnum.DataSet;
                }
                if (IsMedia)
                {
                    return TypeEnum.Media;
                }
                return TypeEnum.Content;
            }
        }

        public override NodeDataModel Clone()
        {
            // NodeType is cloned only when it is set, so a node without a loaded type gives a
            // clone whose NodeType is null.
            return new NodeDataModel
            {
                Id = this.Id,
                Name = this.Name,
                Path = this.Path,
                Url = this.Url,
                SortOrder = this.SortOrder,
                HasChildren = this.HasChildren,
                ParentId = this.ParentId,
                IsMedia = this.IsMedia,
                IsDataSet = this.IsDataSet,
                IsDeleted = this.IsDeleted,
                DeletedAt = this.DeletedAt,
                DeletedBy = this.DeletedBy,
                ParentIds = this.ParentIds.ToList(),
                NodeType = this.NodeType?.Clone(),
                Versions = this.Versions.Select(v => v.Clone()).ToList(),
                NodeTypeId = this.NodeTypeId
            };
        }
    }
}
