/*
 * One test's average, minimum and maximum throughput, its iteration count and its outcome, in the
 * shape DatabaseService.SaveResult stores.
 */
namespace SpeedTest.Models;

public sealed record BenchmarkResult(string Target, string TestCode, string Test, double AverageMegabytesPerSecond, double MinimumMegabytesPerSecond, double MaximumMegabytesPerSecond, int Iterations, string Status, bool IsSuccessful);
