/*
 * Links a user to a group by their Guids and keeps the user's email alongside.
 */
using System;

namespace RallaTro.IO.Data.DataModels
{
    public class GroupUserDataModel : BaseDataModel
    {
        public Guid UserId { get; set; }

        public Guid GroupId { get; set; }

        public string Email { get; set; }

        public override GroupUserDataModel Clone()
        {
            return this;
        }
    }
}
