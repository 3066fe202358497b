/*
 * Builds exponential-backoff retry policies from the transient fault handling library, and a SQL
 * transient error detection strategy decides which failures are retried. Callers either pass the
 * count, maximum delay and delta in seconds, or use the parameterless overload, which reads the
 * shared Settings object whose values are fixed in code. NumberOfTries exposes the configured
 * retry count as a static field.
 */
using Microsoft.Practices.EnterpriseLibrary.TransientFaultHandling;
using System;

namespace LordeVan.XStream.Library
{
    public static class RetryPolicyFactory
    {
        public static RetryPolicy MakeSQLRetryPolicy(int count, double maxBackOff, double delta)
        {
           return Exponential(new SQLTransientErrorDetectionStrategy(), count, maxBackOff, delta);
        }

        /// <summary>
        /// Initialised once when the type is first used. Its properties are read at each call, so
        /// later changes affect later calls of the parameterless MakeSQLRetryPolicy.
        /// </summary>
        public static RetryPolicyFactorySetting.retryPolicySQLSetting Settings = RetryPolicyFactorySetting.getRetryPolicySQLSetting();
        private static RetryPolicy Exponential(ITransientErrorDetectionStrategy strategy,  int retryCount, double maxBackoffDelayInSeconds, double delta)
        {
            var maxBackoff = TimeSpan.FromSeconds(maxBackoffDelayInSeconds);
            var stepDeltaBackoff = TimeSpan.FromSeconds(delta);
            var immediateFirstRetry = TimeSpan.FromSeconds(0);
            // Minimum backoff is zero and firstFastRetry is true, so the first retry runs without
            // waiting. Later delays are derived from delta and capped at maxBackoff.
            var exponentialBackoff = new ExponentialBackoff("exponentialBackoff", retryCount, immediateFirstRetry, maxBackoff, stepDeltaBackoff, firstFastRetry: true);
            return new RetryPolicy(strategy, exponentialBackoff);
        }
        public static RetryPolicy MakeSQLRetryPolicy()
        {
            return Exponential(new SQLTransientErrorDetectionStrategy(),
                Settings.SQLRetryPolicyCount,
                Settings.SQLPolicyMaxDelayInSec,
                Settings.SQLRetryPolicyDelta);
        }
    }

    public class RetryPolicyFactorySetting
    {
        public static retryPolicySQLSetting getRetryPolicySQLSetting()
        {
            // Retry count 5, maximum delay 5 seconds and delta 300 seconds; these are constants
            // and are not read from configuration.
            return new retryPolicySQLSetting()
            {
                SQLRetryPolicyCount = 5,
                SQLPolicyMaxDelayInSec = 5,
                SQLRetryPolicyDelta = 300
            };
        }

        public class retryPolicySQLSetting
        {
            public int SQLRetryPolicyCount { get; set; }
            public double SQLPolicyMaxDelayInSec { get; set; }
            public double SQLRetryPolicyDelta { get; set; }        
        }
    }

    public class NumberOfTries
    {
        public NumberOfTries()
        {
        }
        

        /// <summary>
        /// Copied once during type initialisation, so later changes to Settings.SQLRetryPolicyCount
        /// are not seen here.
        /// </summary>
        public static int SQLRetryPolicyCount= RetryPolicyFactory.Settings.SQLRetryPolicyCount ;
    }
}
