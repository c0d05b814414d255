/*
 * Marks one area, found by id, as enabled or disabled, using lower-case JSON names.
 */
using System.Text.Json.Serialization;

namespace RallaTro.IO.Data.DataModelsInline;

public class AreaPermissionModel
{
    [JsonPropertyName("id")]
    public Guid Id { get; set; }

    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; }
}
