/*
 * Holds a user type with its groups, parent id and parent id list, and Clone builds a copy that
 * shares neither list with the source.
 */
using System.Text.Json;

namespace RallaTro.IO.Data.DataModels;

public class UserTypeDataModel : BaseDataModel
{
    public bool AccessBackend { get; set; }

    /// <summary>
    /// InternalName has no storage of its own and always returns Name, so Clone does not set it.
    /// </summary>
    public string InternalName => Name;
    public List<UserTypeGroupDataModel> Groups { get; set; } = new();

    public Guid ParentId { get; set; } = Guid.Empty;

    public List<Guid> ParentIds { get; set; } = new();

    public int SortOrder { get; set; }
    
    /// <summary>
    /// Groups are deep-copied, and the clone gets its own copy of the ParentIds list.
    /// </summary>
    public override UserTypeDataModel Clone()
    {
        return new UserTypeDataModel
        {
            Id = Id,
            Name = Name,
            SortOrder = SortOrder,
            ParentId = ParentId,
            ParentIds = ParentIds.ToList(),
            Groups = Groups?.Select(g => g.Clone()).ToList() ?? new List<UserTypeGroupDataModel>(),
            AccessBackend = AccessBackend
        };
    }
}
