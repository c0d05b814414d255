/*
 * A named group that carries an access permissions string.
 */
namespace RallaTro.IO.Data.DataModels
{
    public class GroupDataModel : BaseDataModel
    {
        public string AccessPermissions { get; set; }

        public override GroupDataModel Clone()
        {
            return this;
        }
    }
}
