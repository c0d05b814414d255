/*
 * Describes a node type: its groups of fields, its place in a type tree through ParentId,
 * ParentIds, Path and SortOrder, and flags for what kind of type it is. Created and LastChange
 * default to the local time at construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace RallaTro.IO.Data.DataModels
{
    public class NodeTypeDataModel : BaseDataModel
    {
        /// <summary>
        /// DateTime.Now is local time, so these defaults depend on the machine's time zone.
        /// </summary>
        public DateTime Created { get; set; } = DateTime.Now;
        public DateTime LastChange { get; set; } = DateTime.Now;


        public List<NodeTypeGroupDataModel> Groups { get; set; } = new List<NodeTypeGroupDataModel>();
        public Guid ParentId { get; set; } = Guid.Empty;
        public List<Guid> ParentIds { get; set; } = new List<Guid>();
        /// <summary>
        /// Read-only and always equal to Name, so Clone needs no separate assignment for it.
        /// </summary>
        public string InternalName => Name;
        public bool IsReusableGroupType { get; set; }
        public bool IsDataSetType { get; set; }
        public bool IsNodeType { get; set; }
        public bool IsMediaType { get; set; }
        public bool IsFolder { get; set; }
        public bool HasChildren { get; set; }
        public int SortOrder { get; set; }

        public string Path { get; set; }





        /// <summary>
        /// Groups are cloned one by one, and ParentIds is copied into a list of its own.
        /// </summary>
        public override NodeTypeDataModel Clone()
        {
            // Created and LastChange are assigned after the initializer runs. The clone therefore
            // keeps the source's times instead of a fresh DateTime.Now.
            return new NodeTypeDataModel
            {
                Name = this.Name,
                Id = this.Id,
                Created = this.Created,
                LastChange = this.LastChange,
                IsReusableGroupType = this.IsReusableGroupType,
                IsDataSetType = this.IsDataSetType,
                IsNodeType = this.IsNodeType,
                IsMediaType = this.IsMediaType,
                IsFolder = this.IsFolder,
                HasChildren = this.HasChildren,
                ParentId = this.ParentId,
                ParentIds = this.ParentIds.ToList(),
                Path = this.Path,
                SortOrder = this.SortOrder,
                Groups = this.Groups.Select(g => g.Clone()).ToList(),
            };
        }
    }
}
