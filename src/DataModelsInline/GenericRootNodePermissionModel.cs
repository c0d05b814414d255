/*
 * Gives create, read, update, delete, publish and version rights on one root node, which is found
 * by an optional id and item id and may be limited to one language.
 */
using RallaTro.IO.Data.DataModels;
using System.Text.Json.Serialization;

namespace RallaTro.IO.Data.DataModelsInline;

public class GenericRootNodePermissionModel
{
    [JsonPropertyName("id")]
    public Guid? Id { get; set; }

    [JsonPropertyName("itemId")]
    public Guid? ItemId { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; }

    [JsonPropertyName("path")]
    public string Path { get; set; }

    [JsonPropertyName("create")]
    public bool Create { get; set; }

    [JsonPropertyName("read")]
    public bool Read { get; set; }

    [JsonPropertyName("update")]
    public bool Update { get; set; }

    [JsonPropertyName("delete")]
    public bool Delete { get; set; }

    [JsonPropertyName("publish")]
    public bool Publish { get; set; }

    [JsonPropertyName("language")]
    public LanguageDataModel? Language { get; set; }

    /// <summary>
    /// This value is computed from Language and written to JSON as an empty string when there is no
    /// language; it is not read back when JSON is deserialized.
    /// </summary>
    [JsonPropertyName("languageName")]
    public string LanguageName => Language?.Name ?? string.Empty;

    [JsonPropertyName("deleteVersion")]
    public bool DeleteVersion { get; set; }

    [JsonPropertyName("createVersion")]
    public bool CreateVersion { get; set; }
}
