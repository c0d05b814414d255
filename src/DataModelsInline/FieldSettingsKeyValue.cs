/*
 * Pairs a string key with a value of any type.
 */
using System.Text.Json.Serialization;

namespace RallaTro.IO.Data.DataModelsInline;

public class FieldSettingsKeyValue
{
    public string Key { get; set; } = null!;
    public object Value { get; set; } = null!;
}
