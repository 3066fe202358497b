using System.Collections.Generic;
using System.Data;

namespace LordeVan.XStream.Library
{
    /// <summary>
    /// A class that works off queue entries (rows of spGetPendingQueueEntries).
    /// </summary>
    public interface IQueueEntryProcessor
    {
        notLog4Net Log { get; }
        CxtbllAccess objSyradexBll { get; }
    }

    public static class QueueEntryProcessorExtensions
    {
        /// <summary>
        /// Records when the entry was first attempted; later calls keep the first time.
        /// </summary>
        public static void MarkOriginalAttempt(this IQueueEntryProcessor processor, DataRow row)
        {
            processor.objSyradexBll.FetchSP("spXS_MarkOriginalAttempt", new List<Parameter> { new Parameter("@QueueID", SqlDbType.Int, int.Parse(row["QueueID"].ToString())) });
        }

        /// <summary>
        /// An empty result completes the entry. Any other result is recorded as a failed attempt
        /// that leaves the entry pending, counted unless attemptsAtProcessingHadError is set; with
        /// completeEntry the entry is completed with the result whatever it says. The status values
        /// are stored with the result.
        /// </summary>
        public static void CompleteQueueEntryProcessing(this IQueueEntryProcessor processor, DataRow row, string result, bool attemptsAtProcessingHadError = false, int status = 0, int statusLevel = 0, int statusCode = 0, bool completeEntry = false)
        {
            bool success = string.IsNullOrEmpty(result);
            if (!success)
            {
                processor.Log.Warn("Queue entry " + row["QueueID"] + ": " + result);
            }
            processor.objSyradexBll.FetchSP("spXS_CompleteQueueEntry", new List<Parameter>
            {
                new Parameter("@QueueID", SqlDbType.Int, int.Parse(row["QueueID"].ToString())),
                new Parameter("@Result", SqlDbType.VarChar, result, -1),
                new Parameter("@Completed", SqlDbType.Bit, success || completeEntry),
                new Parameter("@CountAttempt", SqlDbType.Bit, !success && !attemptsAtProcessingHadError),
                new Parameter("@Status", SqlDbType.Int, status),
                new Parameter("@StatusLevel", SqlDbType.Int, statusLevel),
                new Parameter("@StatusCode", SqlDbType.Int, statusCode)
            });
        }
    }
}
