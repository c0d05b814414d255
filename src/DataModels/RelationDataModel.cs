/*
 * Links a source, a version of that source and its type to a target and its type through a field,
 * all by Guid and type string, with camelCase JSON names.
 */
using Dapper.Contrib.Extensions;
using System;
using System.Text.Json.Serialization;

namespace RallaTro.IO.Data.DataModels
{
    public class RelationDataModel : BaseDataModel
    {
        [JsonPropertyName("sourceId")]
        public Guid SourceId { get; set; }

        [JsonPropertyName("sourceVersionId")]
        public Guid SourceVersionId { get; set; }

        [JsonPropertyName("sourceType")]
        public string SourceType { get; set; }

        [JsonPropertyName("targetId")]
        public Guid TargetId { get; set; }

        [JsonPropertyName("targetType")]
        public string TargetType { get; set; }

        [JsonPropertyName("fieldId")]
        public Guid FieldId { get; set; }

        /// <summary>
        /// These four name and path values are [Computed], so Dapper.Contrib does not write them.
        /// Nothing here excludes them from JSON, so they still serialize under default naming.
        /// </summary>
        [Computed]
        public string SourceName { get; set; }

        [Computed]
        public string SourcePath { get; set; }

        [Computed]
        public string TargetName { get; set; }

        [Computed]
        public string TargetPath { get; set; }

        public override RelationDataModel Clone()
        {
            return this;
        }
    }
}
