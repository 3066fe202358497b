/*
 * Counts how often named activities start and finish, and keeps per-activity statistics on
 * duration and memory at completion in one list guarded by a single lock. RecordActivityStart and
 * RecordActivityEnd each hand their update to a new thread. An end compares the elapsed time and
 * the process memory against two thresholds. A completion that crosses a threshold is counted
 * under a separate suffixed entry, is withdrawn from the base entry's start count, and leads to a
 * debug message. OutputActivities renders every entry, sorted by id, as a string or appends it to
 * a file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using log4net;
using System.Diagnostics;
using LordeVan.XStream.Library.Logging;

namespace LordeVan.XStream.Library.Logging
{
    public sealed class ActivityLogger
    {
        /// <summary>
        /// Appended to an activity id to name the entry that counts its completions over the RAM or
        /// execution-time threshold, so "load" gains a sibling entry "load_UnhealthyRAM".
        /// </summary>
        public const string _keywordUnhealthy_RAM = "_UnhealthyRAM";
        public const string _keywordUnhealthy_Execution = "_UnhealthyExecution";

        private DateTime _loggingStartedAt { get; set; }

        private List<ActivityLoggerEntry> _activityEntries { get; set; }

        private string _identity { get; set; }
        /// <summary>
        /// A threshold of zero or below turns its check off, because each check first tests for a
        /// value above zero.
        /// </summary>
        private int _ramUnhealthyThreshold { get; set; }
        private int _executionTimeUnhealthyThreshold { get; set; }
        private ILog _logger { get; set; }

        /// <summary>
        /// Guards _activityEntries and the entries it holds. Worker threads and OutputActivities
        /// take it, and ReportUnhealthyStatus runs only while it is held.
        /// </summary>
        private object _activityListLockObj = new object();

        public ActivityLogger(string identity, ILog logger, int ramUnhealthyThreshold, int executionTimeUnhealthyThreshold)
        {
            _identity = identity;
            _logger = logger;
            _activityEntries = new List<ActivityLoggerEntry>();
            _loggingStartedAt = DateTime.Now;
            _ramUnhealthyThreshold = ramUnhealthyThreshold;
            _executionTimeUnhealthyThreshold = executionTimeUnhealthyThreshold;
        }

        public void RecordActivityStart(string activityId)
        {
            // Each call hands its work to a new thread, so the caller never waits on the lock, but
            // a start and its matching end may be applied out of order; an end handled first finds
            // no entry and is only logged. The time is taken at the call, not when the lock is got.
            DateTime startedAt = DateTime.Now;
            Thread task = new Thread(() =>
            {
                lock (_activityListLockObj)
                {
                    ActivityLoggerEntry activity = _activityEntries.FirstOrDefault(entry => entry.ActivityId.Equals(activityId));
                    if (activity == null)
                    {
                        // A repeated start before its end overwrites LastStartTime, so the
                        // duration is measured from the most recent start.
                        activity = new ActivityLoggerEntry(activityId) { LastStartTime = startedAt, TimesStarted = 1 };
                        _activityEntries.Add(activity);
                    }
                    else
                    {
                        activity.LastStartTime = startedAt;
                        activity.TimesStarted++;
                    }
                }
            });
            task.Start();
        }

        public void RecordActivityEnd(string activityId)
        {
            // The end time is taken on the caller's thread, so waiting for the lock does not
            // lengthen the measured duration.
            DateTime endedAt = DateTime.Now;
            Thread task = new Thread(() =>
            {
                lock (_activityListLockObj)
                {
                    ActivityLoggerEntry activity = _activityEntries.FirstOrDefault(entry => entry.ActivityId.Equals(activityId));
                    if (activity != null)
                    {
                        // The cast truncates fractional milliseconds: a start at 10:00:00.000 and
                        // an end at 10:00:01.2507 give 1250.
                        int durationInMs = (int)(endedAt.Subtract(activity.LastStartTime)).TotalMilliseconds;
                        // Memory is sampled when the worker thread runs, not when
                        // RecordActivityEnd was called.
                        int workingMemory = DiagnosticUtility.GetTrueMemoryForProcess(Process.GetCurrentProcess());
                        bool isHealthy = true;

                        // With a threshold of 500 and a sample of 620, this completion is
                        // unhealthy and is counted under "id_UnhealthyRAM".
                        if (_ramUnhealthyThreshold > 0 && workingMemory > _ramUnhealthyThreshold)
                        {
                            isHealthy = false;
                            //Record RAM condition
                            ActivityLoggerEntry ramActivity = _activityEntries.FirstOrDefault(entry => entry.ActivityId.Equals(activityId + _keywordUnhealthy_RAM));
                            if (ramActivity == null)
                            {
                                // The new entry is seeded from this single completion with
                                // TimesCompleted 1, so later calls to UpdateMemoryData and
                                // UpdateDurationData average correctly. LastStartTime here is the
                                // processing time, not the activity's own start.
                                ramActivity = new ActivityLoggerEntry(activityId + _keywordUnhealthy_RAM) { LastStartTime = DateTime.Now, TimesStarted = 1, TimesCompleted = 1, AverageDuration = durationInMs, ShortestDuration = durationInMs, LongestDuration = durationInMs, AverageWorkingMemoryUponCompletion = workingMemory, LargestWorkingMemoryUponCompletion = workingMemory, SmallestWorkingMemoryUponCompletion = workingMemory };
                                _activityEntries.Add(ramActivity);
                            }
                            else
                            {
                                // Both counters rise before the update calls, because those
                                // methods divide by TimesCompleted and treat the new value as the
                                // latest completion.
                                ramActivity.TimesStarted++;
                                ramActivity.TimesCompleted++;
                                ramActivity.UpdateMemoryData(workingMemory);
                                ramActivity.UpdateDurationData(durationInMs);
                            }
                        }
                        // This check is independent of the RAM check, so one completion can be
                        // counted in both unhealthy entries.
                        if (_executionTimeUnhealthyThreshold > 0 && durationInMs > _executionTimeUnhealthyThreshold)
                        {
                            isHealthy = false;
                            //Record Execution Time Condition
                            ActivityLoggerEntry executionTimeActivity = _activityEntries.FirstOrDefault(entry => entry.ActivityId.Equals(activityId + _keywordUnhealthy_Execution));
                            if (executionTimeActivity == null)
                            {
                                executionTimeActivity = new ActivityLoggerEntry(activityId + _keywordUnhealthy_Execution) { LastStartTime = DateTime.Now, TimesStarted = 1, TimesCompleted = 1, AverageDuration = durationInMs, ShortestDuration = durationInMs, LongestDuration = durationInMs, AverageWorkingMemoryUponCompletion = workingMemory, LargestWorkingMemoryUponCompletion = workingMemory, SmallestWorkingMemoryUponCompletion = workingMemory };
                                _activityEntries.Add(executionTimeActivity);
                            }
                            else
                            {
                                executionTimeActivity.TimesStarted++;
                                executionTimeActivity.TimesCompleted++;
                                executionTimeActivity.UpdateMemoryData(workingMemory);
                                executionTimeActivity.UpdateDurationData(durationInMs);
                            }
                        }

                        // Only healthy completions feed the base entry's statistics, and
                        // TimesCompleted is raised first for the averaging formula.
                        if (isHealthy)
                        {
                            activity.TimesCompleted++;
                            activity.UpdateMemoryData(workingMemory);
                            activity.UpdateDurationData(durationInMs);
                        }
                        else
                        {
                            // An unhealthy run withdraws its start, so the base entry's counts
                            // describe healthy runs only. If the very first run is unhealthy,
                            // TimesStarted drops from 1 to 0 and the entry is removed; the next
                            // start then creates a fresh one.
                            activity.TimesStarted--;
                            if (activity.TimesStarted <= 0)
                            {
                                _activityEntries.Remove(activity);
                            }

                            // This is called inside the lock, so the list cannot change while it
                            // is scanned.
                            ReportUnhealthyStatus(activityId, workingMemory, durationInMs);
                        }
                    }
                    else
                    {
                        // This also covers an end processed before its start's thread has run, and
                        // an end for an entry removed above. With no logger, nothing is recorded.
                        _logger?.Error(string.Format("RecordActivityEnd was called for {0} but it had no entry in the starting record", activityId));
                    }
                }
            });
            task.Start();
        }

        public string OutputActivities()
        {
            // Stays null when there are no entries, and then no header or footer is produced.
            string returnValue = null;
            lock (_activityListLockObj)
            {
                if (_activityEntries != null && _activityEntries.Any())
                {
                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine(string.Format("Logging started @{0}", _loggingStartedAt));
                    // ToList copies the sorted sequence before appending, and the whole listing is
                    // built while the lock is held.
                    _activityEntries.OrderBy(x => x.ActivityId).ToList().ForEach(x => sb.AppendLine(x.ToString()));
                    sb.AppendLine(string.Format("Logging ended @{0}", DateTime.Now));
                    returnValue = sb.ToString();
                }
            }
            return returnValue;
        }

        public void OutputActivities(string fileName)
        {
            string output = OutputActivities();
            // The listing is appended, so repeated calls pile up successive snapshots in the same
            // file.
            File.AppendAllText(fileName, output);
        }

        private void ReportUnhealthyStatus(string activityId, int memoryUsage, int executionTime)
        {
            StringBuilder sb = new StringBuilder();
            foreach (var activity in _activityEntries)
            {
                // An entry with more starts than completions is treated as still running.
                // Unhealthy entries always have equal counts, so they are never listed, and the
                // activity just ended has already had its start withdrawn.
                if (activity.TimesCompleted < activity.TimesStarted)
                {
                    sb.Append(activity.ActivityId + ",");
                }
            }

            _logger?.Debug(string.Format("After execution of {0}, an unhealthy status ({1}MB/{2}ms) was detected.  Running Tasks: {3}", activityId, memoryUsage, executionTime, sb.ToString().TrimEnd(',')));
        }
    }

    /// <summary>
    /// Holds the counters and running statistics for one id. It has no locking of its own;
    /// ActivityLogger changes entries only under its lock.
    /// </summary>
    public sealed class ActivityLoggerEntry
    {
        public DateTime LastStartTime { get; set; }

        public string ActivityId { get; set; }

        public int TimesStarted { get; set; }

        public int TimesCompleted { get; set; }

        public int AverageDuration { get; set; }

        public int ShortestDuration { get; set; }

        public int LongestDuration { get; set; }

        public int LargestWorkingMemoryUponCompletion { get; set; }

        public int AverageWorkingMemoryUponCompletion { get; set; }

        public int SmallestWorkingMemoryUponCompletion { get; set; }

        public ActivityLoggerEntry(string activityId)
        {
            ActivityId = activityId;
            LastStartTime = DateTime.MinValue;
            TimesStarted = 0;
            TimesCompleted = 0;
            ShortestDuration = 0;
            LongestDuration = 0;
            AverageDuration = 0;
            LargestWorkingMemoryUponCompletion = 0;
            AverageWorkingMemoryUponCompletion = 0;
            SmallestWorkingMemoryUponCompletion = 0;
        }

        public override string ToString()
        {
            // The durations are the millisecond values passed in by RecordActivityEnd, printed
            // here without a unit.
            return string.Format("{0} completed {1}/{2} times.  Run-time info... Shortest - {3}, Longest - {4}, Average - {5}.  Memory @ completion... Smallest {6}MB, Largest {7}MB, Avg {8}MB",
                ActivityId,
                TimesCompleted,
                TimesStarted,
                ShortestDuration,
                LongestDuration,
                AverageDuration,
                SmallestWorkingMemoryUponCompletion,
                LargestWorkingMemoryUponCompletion,
                AverageWorkingMemoryUponCompletion);
        }

        public void UpdateMemoryData(int memoryUsage)
        {
            if (memoryUsage > LargestWorkingMemoryUponCompletion)
            {
                LargestWorkingMemoryUponCompletion = memoryUsage;
            }

            // The first completion always sets the minimum; otherwise the initial zero would stay
            // the smallest value forever.
            if (TimesCompleted <= 1 || memoryUsage < SmallestWorkingMemoryUponCompletion)
            {
                SmallestWorkingMemoryUponCompletion = memoryUsage;
            }

            // A running integer mean that expects TimesCompleted to already include this
            // completion. An average of 100 over 2 runs plus a new sample of 131 gives (200 + 131)
            // / 3 = 110, and the remainder is dropped on each update.
            AverageWorkingMemoryUponCompletion = (AverageWorkingMemoryUponCompletion * (TimesCompleted - 1) + memoryUsage) / TimesCompleted;
        }

        public void UpdateDurationData(int duration)
        {
            if (duration > LongestDuration)
            {
                LongestDuration = duration;
            }

            // The same first-completion rule as for memory, so a zero from the constructor never
            // stays as ShortestDuration.
            if (TimesCompleted <= 1 || duration < ShortestDuration)
            {
                ShortestDuration = duration;
            }

            // The same running mean as for memory: an average of 40 over 1 run plus a new duration
            // of 61 gives (40 + 61) / 2 = 50.
            AverageDuration = (AverageDuration * (TimesCompleted - 1) + duration) / TimesCompleted;
        }
    }
}
