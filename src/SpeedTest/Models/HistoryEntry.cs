/*
 * Immutable record for one benchmark test result: start time, target, test identifiers, average,
 * minimum and maximum throughput in megabytes per second, iteration count and status.
 */
using System;

namespace SpeedTest.Models
{
    /// <summary>
    /// Record equality compares every positional value, so two identical rows are equal.
    /// </summary>
    public sealed record HistoryEntry(long IdBenchmarkRun,
                        DateTime StartedLocal,
                        string Target,
                        string TestCode,
                        string Test,
                        double AverageMegabytesPerSecond,
                        double MinimumMegabytesPerSecond,
                        double MaximumMegabytesPerSecond,
                        int Iterations,
                        string Status);
}
