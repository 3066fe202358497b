// Stand-in for Enterprise Library's Transient Fault Handling block (not served on NuGet here):
// only the members XStream calls, with a real retry loop.
using System;
using System.Data.SqlClient;
using System.Threading;

namespace Microsoft.Practices.EnterpriseLibrary.TransientFaultHandling
{
    public interface ITransientErrorDetectionStrategy
    {
        bool IsTransient(Exception ex);
    }

    public class RetryingEventArgs : EventArgs
    {
        public RetryingEventArgs(int currentRetryCount, TimeSpan delay, Exception lastException)
        {
            CurrentRetryCount = currentRetryCount;
            Delay = delay;
            LastException = lastException;
        }

        public int CurrentRetryCount { get; private set; }
        public TimeSpan Delay { get; private set; }
        public Exception LastException { get; private set; }
    }

    /// <summary>
    /// Decides, after the given number of failures, whether to retry and after what delay.
    /// </summary>
    public abstract class RetryStrategy
    {
        protected RetryStrategy(int retryCount)
        {
            RetryCount = retryCount;
        }

        public int RetryCount { get; private set; }

        public bool ShouldRetry(int currentRetryCount, out TimeSpan delay)
        {
            delay = TimeSpan.Zero;
            if (currentRetryCount >= RetryCount)
            {
                return false;
            }
            delay = GetDelay(currentRetryCount);
            return true;
        }

        protected abstract TimeSpan GetDelay(int currentRetryCount);
    }

    public class Incremental : RetryStrategy
    {
        private readonly TimeSpan initialInterval;
        private readonly TimeSpan increment;

        public Incremental(int retryCount, TimeSpan initialInterval, TimeSpan increment) : base(retryCount)
        {
            this.initialInterval = initialInterval;
            this.increment = increment;
        }

        protected override TimeSpan GetDelay(int currentRetryCount)
        {
            return TimeSpan.FromMilliseconds(initialInterval.TotalMilliseconds + increment.TotalMilliseconds * currentRetryCount);
        }
    }

    public class ExponentialBackoff : RetryStrategy
    {
        private readonly TimeSpan minBackoff;
        private readonly TimeSpan maxBackoff;
        private readonly TimeSpan deltaBackoff;
        private readonly bool firstFastRetry;

        /// <summary>
        /// name is ignored here; the library's strategy keeps it as its Name.
        /// </summary>
        public ExponentialBackoff(string name, int retryCount, TimeSpan minBackoff, TimeSpan maxBackoff, TimeSpan deltaBackoff, bool firstFastRetry) : base(retryCount)
        {
            this.minBackoff = minBackoff;
            this.maxBackoff = maxBackoff;
            this.deltaBackoff = deltaBackoff;
            this.firstFastRetry = firstFastRetry;
        }

        protected override TimeSpan GetDelay(int currentRetryCount)
        {
            if (currentRetryCount == 0 && firstFastRetry)
            {
                return TimeSpan.Zero;
            }
            // The library randomizes deltaBackoff by about 20% either way on each call; this stub
            // uses it exactly, so the delays repeat from run to run.
            double delta = (Math.Pow(2.0, currentRetryCount) - 1.0) * deltaBackoff.TotalMilliseconds;
            return TimeSpan.FromMilliseconds(Math.Min(minBackoff.TotalMilliseconds + delta, maxBackoff.TotalMilliseconds));
        }
    }

    /// <summary>
    /// Runs an action, retrying it while the detection strategy calls the failure transient and
    /// the retry strategy allows another try; otherwise the exception reaches the caller.
    /// </summary>
    public class RetryPolicy
    {
        public RetryPolicy(ITransientErrorDetectionStrategy errorDetectionStrategy, RetryStrategy retryStrategy)
        {
            ErrorDetectionStrategy = errorDetectionStrategy;
            RetryStrategy = retryStrategy;
        }

        public event EventHandler<RetryingEventArgs> Retrying;

        public ITransientErrorDetectionStrategy ErrorDetectionStrategy { get; private set; }
        public RetryStrategy RetryStrategy { get; private set; }

        public void ExecuteAction(Action action)
        {
            ExecuteAction<object>(() => { action(); return null; });
        }

        public TResult ExecuteAction<TResult>(Func<TResult> func)
        {
            for (int retryCount = 0; ; retryCount++)
            {
                TimeSpan delay;
                try
                {
                    return func();
                }
                catch (Exception ex)
                {
                    if (!ErrorDetectionStrategy.IsTransient(ex) || !RetryStrategy.ShouldRetry(retryCount, out delay))
                    {
                        throw;
                    }
                    Retrying?.Invoke(this, new RetryingEventArgs(retryCount + 1, delay, ex));
                }
                if (delay > TimeSpan.Zero)
                {
                    Thread.Sleep(delay);
                }
            }
        }
    }

    public class RetryPolicy<T> : RetryPolicy where T : ITransientErrorDetectionStrategy, new()
    {
        public RetryPolicy(RetryStrategy retryStrategy) : base(new T(), retryStrategy)
        {
        }
    }

    /// <summary>
    /// SQL errors that a later try may not meet: throttling, failover, dropped connections and
    /// timeouts.
    /// </summary>
    public class SqlDatabaseTransientErrorDetectionStrategy : ITransientErrorDetectionStrategy
    {
        private static readonly int[] TransientNumbers = { 40501, 40197, 40613, 49918, 49919, 49920, 10928, 10929, 10053, 10054, 10060, 233, 64, 20, -2 };

        public bool IsTransient(Exception ex)
        {
            if (ex is TimeoutException)
            {
                return true;
            }
            var sqlException = ex as SqlException;
            if (sqlException == null)
            {
                return false;
            }
            foreach (SqlError error in sqlException.Errors)
            {
                if (Array.IndexOf(TransientNumbers, error.Number) >= 0)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
