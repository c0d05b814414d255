/*
 * One key with a value of any type, as held in a field's JSON settings.
 */
namespace RallaTro.IO.Data.DataModels;

public class UserTypeFieldSettingsDataModel
{
    public string Key { get; set; } = null!;
    public object Value { get; set; } = null!;
}
