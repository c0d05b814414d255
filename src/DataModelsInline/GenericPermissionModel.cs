/*
 * Holds a set of permissions in JSON form: an administrator flag, blob access, rights per root
 * node for content, media and datasets, and enabled areas.
 */
using System.Text.Json.Serialization;

namespace RallaTro.IO.Data.DataModelsInline;

public class GenericPermissionModel
{
    [JsonPropertyName("isAdministrator")]
    public bool IsAdministrator { get; set; }
    
    [JsonPropertyName("blobAccess")]
    public bool BlobAccess { get; set; }

    /// <summary>
    /// Each list starts empty when the object is constructed, so it is not null when the JSON
    /// leaves it out.
    /// </summary>
    [JsonPropertyName("content")]
    public List<GenericRootNodePermissionModel> Content { get; set; } = new();
    
    [JsonPropertyName("media")]
    public List<GenericRootNodePermissionModel> Media { get; set; } = new();

    [JsonPropertyName("datasets")]
    public List<GenericRootNodePermissionModel> DataSets { get; set; } = new();
    
    [JsonPropertyName("areas")]
    public List<AreaPermissionModel> Areas { get; set; } = new();
}
