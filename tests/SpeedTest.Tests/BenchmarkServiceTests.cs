/*
 * Runs BenchmarkService against the drive that holds the temp folder and collects every progress
 * report through Recorder, then checks the order, the targets and the success of the results, and
 * that no SpeedTest-*.tmp file is left in the temp folder. One test cancels from inside the result
 * callback once the write result arrives. Another points a DriveInfo at /sys so that its tests
 * fail while the next drive still completes. Recorder adds each report synchronously on the worker
 * thread, so its list is complete once RunAsync has been awaited.
 */
using SpeedTest.Models;
using SpeedTest.Services;
using Xunit;

namespace SpeedTest.Tests;

public sealed class BenchmarkServiceTests
{
    /// <summary>
    /// Single throws unless exactly one drive is named like the temp folder's root. On that drive
    /// FolderOn picks the temp folder itself, which is where TemporaryFiles looks for leftovers.
    /// </summary>
    private static readonly DriveInfo TempDrive = DriveInfo.GetDrives().Single(d => d.Name == Path.GetPathRoot(Path.GetTempPath()));

    [Fact]
    public async Task RunReportsRamWriteAndReadAndLeavesNoFile()
    {
        Recorder<BenchmarkResult> results = new();

        await new BenchmarkService().RunAsync([TempDrive], new Recorder<string>(), results, CancellationToken.None);

        // The order follows RunAsync: RAM first, then write and read for each drive.
        Assert.Equal(new[] { "RAM", "WRITE", "READ" }, results.Items.Select(r => r.TestCode));
        Assert.Equal(new[] { "RAM", TempDrive.Name, TempDrive.Name }, results.Items.Select(r => r.Target));
        Assert.All(results.Items, r =>
        {
            Assert.True(r.IsSuccessful);
            Assert.True(r.Iterations > 0);
            // A lower bound of double.Epsilon means the minimum must be strictly positive and no
            // higher than the average.
            Assert.InRange(r.MinimumMegabytesPerSecond, double.Epsilon, r.AverageMegabytesPerSecond);
            Assert.InRange(r.MaximumMegabytesPerSecond, r.AverageMegabytesPerSecond, double.MaxValue);
        });
        // The finally block in RunAsync deletes the file after the read passes.
        Assert.Empty(TemporaryFiles());
    }

    [Fact]
    public async Task CancelledRunThrowsAndLeavesNoFile()
    {
        using CancellationTokenSource cancellation = new();
        // Cancels once the file is written, so the read passes meet the cancelled token.
        Recorder<BenchmarkResult> results = new(r => { if (r.TestCode == "WRITE") cancellation.Cancel(); });

        // Cancel runs on the worker thread inside Report, right after the WRITE result is
        // recorded. The first read pass then throws in TimePasses. ThrowsAnyAsync also accepts
        // TaskCanceledException, which derives from OperationCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new BenchmarkService().RunAsync([TempDrive], new Recorder<string>(), results, cancellation.Token));

        // Measure catches only I/O and access errors, so the cancellation escapes and no READ
        // result is reported.
        Assert.Equal(new[] { "RAM", "WRITE" }, results.Items.Select(r => r.TestCode));
        Assert.Empty(TemporaryFiles());
    }

    [Fact]
    public async Task UnwritableDriveFailsAndTheRunGoesOn()
    {
        // Mono maps every DriveInfo to "/" here, so the drive is pointed at /sys, where no file
        // can be made.
        DriveInfo unwritable = new("/");
        // Replaces the private path field through reflection, and the assertions below expect the
        // result's Target to read /sys.
        typeof(DriveInfo).GetField("path", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.SetValue(unwritable, "/sys");
        Recorder<BenchmarkResult> results = new();

        await new BenchmarkService().RunAsync([unwritable, TempDrive], new Recorder<string>(), results, CancellationToken.None);

        // The failed drive still reports both tests: the write fails to create the file and the
        // read then fails to open it, and each failure becomes a result rather than an exception.
        Assert.Equal(new[] { "RAM", "WRITE", "READ", "WRITE", "READ" }, results.Items.Select(r => r.TestCode));
        BenchmarkResult failed = results.Items[1];
        // Measure's catch gives zero iterations, and Status holds the exception message, which is
        // expected to name the path.
        Assert.Equal(("/sys", false, 0), (failed.Target, failed.IsSuccessful, failed.Iterations));
        Assert.Contains("/sys", failed.Status);
        // Skipping RAM and the failed write and read leaves the temp drive's two results, which
        // must succeed.
        Assert.All(results.Items.Skip(3), r => Assert.True(r.IsSuccessful));
    }

    /// <summary>
    /// The pattern matches the names RunAsync gives its files.
    /// </summary>
    private static string[] TemporaryFiles() => Directory.GetFiles(Path.GetTempPath(), "SpeedTest-*.tmp");

    /// <summary>Keeps each report as it is made, on the reporting thread.</summary>
    private sealed class Recorder<T>(Action<T>? onReport = null) : IProgress<T>
    {
        public List<T> Items { get; } = [];

        public void Report(T value)
        {
            Items.Add(value);
            // The callback runs after the add, so the cancelling test's WRITE result is already
            // recorded when Cancel fires.
            onReport?.Invoke(value);
        }
    }
}
