/*
 * A repeatable component of one node type with its field values. Fields has no initializer and
 * starts null.
 */
using System;
using System.Collections.Generic;

namespace RallaTro.IO.Data.DataModels
{
    public class RepeatableComponentsDataModel 
    {
        public Guid Id { get; set; }

        public Guid NodeTypeId { get; set; }

        public List<RepeatableComponentFieldDataModel> Fields { get; set; }
    }
}
