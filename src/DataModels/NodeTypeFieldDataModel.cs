/*
 * A field inside a node type group. Its settings are stored as JSON text in SettingsRaw and
 * exposed as a typed list through Settings, so Clone only needs to copy the string.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace RallaTro.IO.Data.DataModels
{
    public class NodeTypeFieldDataModel : BaseDataModel
    {
        public Guid GroupId { get; set; }

        public string Type { get; set; }

        public int SortOrder { get; set; }

        public string SettingsRaw { get; set; }

        public List<NodeTypeFieldSettingsDataModel> Settings
        {
            // Deserializes on every read, so each read returns a new list. Changing that list
            // leaves SettingsRaw as it was until the list is assigned back. A null or empty
            // SettingsRaw gives an empty list.
            get
            {
                if (string.IsNullOrEmpty(this.SettingsRaw))
                {
                    return new List<NodeTypeFieldSettingsDataModel>();
                }
                return JsonSerializer.Deserialize<List<NodeTypeFieldSettingsDataModel>>(this.SettingsRaw);
            }
            set
            {
                // Assigning null stores the JSON text null, which a later read turns back into a
                // null list.
                this.SettingsRaw = JsonSerializer.Serialize(value);
            }
        }

        public override NodeTypeFieldDataModel Clone()
        {
            return new NodeTypeFieldDataModel
            {
                GroupId = this.GroupId,
                Type = this.Type,
                SortOrder = this.SortOrder,
                SettingsRaw = this.SettingsRaw,
                Id = this.Id,
                Name = this.Name,
            };
        }
    }
}
