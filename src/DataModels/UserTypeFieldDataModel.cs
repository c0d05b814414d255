/*
 * Describes a field inside a group and stores its settings as one JSON string, which the Settings
 * property turns into a list on read and back into a string on write.
 */
using System.Text.Json;

namespace RallaTro.IO.Data.DataModels;

public class UserTypeFieldDataModel : BaseDataModel
{
    public Guid GroupId { get; set; }
    public int SortOrder { get; set; }
    public string Type { get; set; } = null!;

    public string? SettingsRaw { get; set; }

    public List<UserTypeFieldSettingsDataModel> Settings
    {
        // Each read deserializes a new list, so changes to that list are lost unless the list is
        // assigned back; a null or empty SettingsRaw yields an empty list.
        get => !string.IsNullOrEmpty(SettingsRaw)
            ? JsonSerializer.Deserialize<List<UserTypeFieldSettingsDataModel>>(SettingsRaw)!
            : new List<UserTypeFieldSettingsDataModel>();
        set => SettingsRaw = JsonSerializer.Serialize(value);
    }
    
    public override UserTypeFieldDataModel Clone()
    {
        return new UserTypeFieldDataModel
        {
            Id = Id,
            Name = Name,
            GroupId = GroupId,
            SortOrder = SortOrder,
            Type = Type,
            SettingsRaw = SettingsRaw
        };
    }
}
