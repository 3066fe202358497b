using System.Collections.Generic;
using System.Data;

namespace LordeVan.XStream.Library
{
    /// <summary>
    /// Schedule updates of a recurring export: the next run, or a failed attempt with its message.
    /// </summary>
    public class Recurrence
    {
        public void UpdateNextRun(int scheduleId, string note)
        {
            new CxtbllAccess().FetchSP("spXS_UpdateNextRun", new List<Parameter>
            {
                new Parameter("@ScheduleID", SqlDbType.Int, scheduleId),
                new Parameter("@Note", SqlDbType.VarChar, note, -1)
            });
        }

        public void UpdateAttemptFailed(int scheduleId, string message)
        {
            new CxtbllAccess().FetchSP("spXS_UpdateAttemptFailed", new List<Parameter>
            {
                new Parameter("@ScheduleID", SqlDbType.Int, scheduleId),
                new Parameter("@Message", SqlDbType.VarChar, message, -1)
            });
        }
    }
}
