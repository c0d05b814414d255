/*
 * One user's value for one field, with a final value, an optional default, a Required flag and
 * HasValue, which is true on a new instance. Clone carries over Id, Name, UserId, FieldId and
 * Value.
 */
using System;

namespace RallaTro.IO.Data.DataModels
{
    public class UserFieldDataModel : BaseDataModel
    {
        public Guid UserId { get; set; }

        public Guid FieldId { get; set; }

        public string Value { get; set; }

        public bool HasValue { get; set; } = true;
        public string FinalValue { get; set; }

        public string? DefaultValue { get; set; }

        public bool Required { get; set; }

        public override UserFieldDataModel Clone()
        {
            return new UserFieldDataModel
            {
                Id = this.Id,
                Name = this.Name,
                UserId = this.UserId,
                FieldId = this.FieldId,
                Value = this.Value,
            };
        }
    }
}
