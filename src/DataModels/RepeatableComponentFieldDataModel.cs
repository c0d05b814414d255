/*
 * A field Guid with its string value inside a repeatable component.
 */
using System;

namespace RallaTro.IO.Data.DataModels
{
    public class RepeatableComponentFieldDataModel
    {
        public Guid FieldId { get; set; }

        public string Value { get; set; }
    }
}
