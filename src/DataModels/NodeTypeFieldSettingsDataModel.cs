/*
 * A setting as a key with an untyped value. When System.Text.Json reads such a value back, it
 * arrives as a JsonElement.
 */
namespace RallaTro.IO.Data.DataModels
{
    public class NodeTypeFieldSettingsDataModel
    {
        public string Key { get; set; }
        public object? Value { get; set; }
    }
}
