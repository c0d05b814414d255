/*
 * A user account: its user type, email, password and login code hashes with their salts, and a
 * reset-password hash and salt. It also holds expiry and login times, lock state, group mappings,
 * field values, permissions and relations. The indexer reads a field by its Guid, and Clone
 * rebuilds every list from its items' Clone results.
 */
using Dapper.Contrib.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RallaTro.IO.Data.DataModels
{
    public class UserDataModel : BaseDataModel
    {
        public Guid UserTypeId { get; set; }
        public UserTypeDataModel? UserType { get; set; }


        public string Email { get; set; }

        public string? PasswordHash { get; set; }

        public string? PasswordSalt { get; set; }

        public string? LoginCodeHash { get; set; }

        public string? LoginCodeSalt { get; set; }

        /// <summary>
        /// LoginCodeExpire, ResetPasswordExpire, Created and LastLogin all default to one fixed
        /// date set in their initializers, not DateTime.MinValue.
        /// </summary>
        public DateTime LoginCodeExpire { get; set; } = new DateTime(1990, 1, 1);

        public string? ResetPasswordHash { get; set; }

        public string? ResetPasswordSalt { get; set; }

        public DateTime ResetPasswordExpire { get; set; } = new DateTime(1990, 1, 1);

        public DateTime Created { get; set; } = new DateTime(1990, 1, 1);

        public DateTime LastLogin { get; set; } = new DateTime(1990, 1, 1);

        public bool IsLocked { get; set; }

        public List<GroupUserDataModel> GroupMapping { get; set; } = new List<GroupUserDataModel>();

        public List<UserFieldDataModel> Fields { get; set; } = new List<UserFieldDataModel>();

        /// <summary>
        /// Looks up the user's value of that field by FieldId, and returns null when none matches.
        /// </summary>
        public UserFieldDataModel this[Guid fieldId]
        {
            get
            {
                // FirstOrDefault scans in list order, so when two entries share a FieldId the
                // earlier one is returned.
                return Fields.FirstOrDefault(f => f.FieldId == fieldId);
            }
        }

        public string AccessPermissions { get; set; }

        /// <summary>
        /// Used and UsedBy are [Computed], so Dapper.Contrib leaves them out when it writes a user.
        /// </summary>
        [Computed]
        public List<RelationDataModel> Used { get; set; } = new List<RelationDataModel>();

        [Computed]
        public List<RelationDataModel> UsedBy { get; set; } = new List<RelationDataModel>();

        public override UserDataModel Clone()
        {
            // UserType is cloned only when it is set. Guid, string, bool and DateTime values are
            // copied as they are, and each of the four lists gets a new List instance.
            return new UserDataModel
            {
                Id = this.Id,
                Name = this.Name,
                UserTypeId = this.UserTypeId,
                UserType = this.UserType?.Clone(),
                Email = this.Email,
                PasswordHash = this.PasswordHash,
                PasswordSalt = this.PasswordSalt,
                LoginCodeHash = this.LoginCodeHash,
                LoginCodeSalt = this.LoginCodeSalt,
                LoginCodeExpire = this.LoginCodeExpire,
                ResetPasswordHash = this.ResetPasswordHash,
                ResetPasswordSalt = this.ResetPasswordSalt,
                ResetPasswordExpire = this.ResetPasswordExpire,
                Created = this.Created,
                LastLogin = this.LastLogin,
                IsLocked = this.IsLocked,
                GroupMapping = this.GroupMapping.Select(g => g.Clone()).ToList(),
                Fields = this.Fields.Select(f => f.Clone()).ToList(),
                AccessPermissions = this.AccessPermissions,
                Used = this.Used.Select(u => u.Clone()).ToList(),
                UsedBy = this.UsedBy.Select(u => u.Clone()).ToList(),
            };
        }
    }
}
