
/*
 * Describes a group of fields that belongs to a user type, and Clone copies it, cloning each field
 * through the field's own Clone.
 */
namespace RallaTro.IO.Data.DataModels;

public class UserTypeGroupDataModel : BaseDataModel
{
    public string Type { get; set; }
    public int SortOrder { get; set; }
    public Guid UserTypeId { get; set; }
    public IEnumerable<UserTypeFieldDataModel> Fields { get; set; }
    public string Value { get; set; }
    
    /// <summary>
    /// Fields stays null when the source is null.
    /// </summary>
    public override UserTypeGroupDataModel Clone()
    {
        return new UserTypeGroupDataModel
        {
            Id = Id,
            Name = Name,
            Type = Type,
            SortOrder = SortOrder,
            UserTypeId = UserTypeId,
            Value = Value,
            Fields = Fields?.Select(f => f.Clone()).ToList()
        };
    }
}
