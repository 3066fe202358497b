/*
 * Runs an async body over every item of a sequence with at most dop items in progress at once, and
 * returns a task that completes when every partition has drained. Partitioner splits the source
 * into dop partitions, and each one is worked through in order on its own Task.Run. Failures from
 * body are logged and the item is skipped, so the returned task does not fault because of them.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Linq;
using log4net;

namespace LordeVan.XStream.Library.Internal
{
    public static class IEnumerableExtensions
    {
        private static readonly notLog4Net _log = new notLog4Net(typeof(ReoptimizationProcessor));
        public static Task ForEachAsync<T>(this IEnumerable<T> source, Int32 dop, Func<T, Task> body)
        {
            // With dop 4 and ten items, four partition loops run side by side, so at most four
            // body calls are awaited at the same moment.
            return Task.WhenAll(
                from partition in Partitioner.Create(source).GetPartitions(dop)
                select Task.Run(async delegate {
                    // Disposing the partition enumerator when its loop ends releases its hold on
                    // the shared source enumerator.
                    using (partition)
                        while (partition.MoveNext()) {

                            try
                            {
                                await body(partition.Current);
                            }
                            catch(AggregateException aggregateException)
                            {
                                // This handler comes before the general one, so each inner
                                // exception gets its own log entry as well as the wrapper.
                                _log.Error("AggregateException from ForEachAsync() " + aggregateException.Message, aggregateException);
                                foreach (var exception in aggregateException.InnerExceptions)
                                {
                                    _log.Error("AggregateException : InnerExceptions from ForEachAsync() " + exception.Message, exception);
                                }
                                continue;
                            }
                            catch (Exception exception)
                            {
                                // An awaited failure arrives unwrapped; the partition goes on with its next item.
                                _log.Error("Exception from ForEachAsync() " + exception.Message, exception);
                            }
                            
                        }
                            
                        
                    }));
        }
    }
}
