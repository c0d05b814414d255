/*
 * Records one run of a job under its key: whether it succeeded, its message, a stack trace and
 * when it ran.
 */
using System;

namespace RallaTro.IO.Data.DataModels
{
    public class CronJobHistoryDataModel : BaseDataModel
    {
        public string JobKey { get; set; }

        public bool Success { get; set; }

        public string Message { get; set; }

        public string StackTrace { get; set; }

        public DateTime TimeStamp { get; set; }

        public override CronJobHistoryDataModel Clone()
        {
            return this;
        }
    }
}
