/*
 * One field value inside a node version. It records the field it fills, an optional data set row,
 * the raw and final value, and default and fallback values with their fallback language. It also
 * holds a sort order and a ToDelete flag.
 */
using System;
using System.Text.Json.Serialization;

namespace RallaTro.IO.Data.DataModels
{
    public class NodeFieldDataModel : BaseDataModel
    {
        public Guid FieldId { get; set; }

        public Guid DataSetRowId { get; set; }

        public string FinalValue { get; set; }

        public string Value { get; set; }

        /// <summary>
        /// HasValue is true on every new instance until code sets it to false.
        /// </summary>
        public bool HasValue { get; set; } = true;

        public bool Required { get; set; }

        public string? DefaultValue { get; set; }

        public string? FallbackValue { get; set; }

        public LanguageDataModel? FallbackLanguage { get; set; }

        public Guid VersionId { get; set; }

        public int SortOrder { get; set; }

        public bool ToDelete { get; set; }

        /// <summary>
        /// VersionNumber and NodeId are left out of JSON in both directions, yet Clone still copies
        /// them. An in-memory clone keeps them, while a serialize and deserialize round trip loses
        /// them.
        /// </summary>
        [JsonIgnore]
        public int VersionNumber { get; set; }

        [JsonIgnore]
        public Guid NodeId { get; set; }

        public override NodeFieldDataModel Clone()
        {
            // FallbackLanguage is cloned only when it is set; every other value is copied over as
            // it is.
            return new NodeFieldDataModel
            {
                Id = this.Id,
                Name = this.Name,
                FieldId = this.FieldId,
                DataSetRowId = this.DataSetRowId,
                FinalValue = this.FinalValue,
                Value = this.Value,
                HasValue = this.HasValue,
                Required = this.Required,
                DefaultValue = this.DefaultValue,
                FallbackValue = this.FallbackValue,
                FallbackLanguage = this.FallbackLanguage?.Clone(),
                VersionId = this.VersionId,
                SortOrder = this.SortOrder,
                ToDelete = this.ToDelete,
                VersionNumber = this.VersionNumber,
                NodeId = this.NodeId,
            };
        }
    }
}
