using System.Diagnostics;
using SpeedTest.Models;

namespace SpeedTest.Services;

/// <summary>
/// Measures RAM copy speed and sequential disk write and read speed off the UI thread.
/// </summary>
public sealed class BenchmarkService
{
    // DiskHint10 tells the user these figures: ten timed passes over 64 MB, in memory and in a
    // temporary file on each drive.
    private const int Passes = 10;
    private const int Megabytes = 64;
    private const int Megabyte = 1024 * 1024;

    /// <summary>
    /// RAM first, then each drive in the order given. Each result is reported as soon as it is
    /// done; a cancelled token throws OperationCanceledException between passes.
    /// </summary>
    public Task RunAsync(List<DriveInfo> drives, IProgress<string> logProgress, IProgress<BenchmarkResult> resultProgress, CancellationToken token) =>
        Task.Run(() =>
        {
            logProgress.Report(LocalizationService.Get("MemoryCopy"));
            resultProgress.Report(Measure("RAM", "RAM", "MemoryCopy", MeasureRam, token));
            foreach (DriveInfo drive in drives)
            {
                string path = Path.Combine(FolderOn(drive), $"SpeedTest-{Guid.NewGuid():N}.tmp");
                try
                {
                    logProgress.Report($"{drive.Name} · {LocalizationService.Get("SequentialWrite")}");
                    resultProgress.Report(Measure(drive.Name, "WRITE", "SequentialWrite", t => MeasureWrite(path, t), token));
                    logProgress.Report($"{drive.Name} · {LocalizationService.Get("SequentialRead")}");
                    resultProgress.Report(Measure(drive.Name, "READ", "SequentialRead", t => MeasureRead(path, t), token));
                }
                finally
                {
                    // Runs on cancellation too, so no temporary file is left behind.
                    if (File.Exists(path))
                        File.Delete(path);
                }
            }
        }, token);

    /// <summary>
    /// The system temp folder when it lies on the drive, else the drive's root.
    /// </summary>
    private static string FolderOn(DriveInfo drive)
    {
        string temp = Path.GetTempPath();
        return string.Equals(Path.GetPathRoot(temp), drive.RootDirectory.FullName, StringComparison.OrdinalIgnoreCase) ? temp : drive.RootDirectory.FullName;
    }

    /// <summary>
    /// An I/O error or denied access gives a failed result with the error's message, so the run
    /// goes on with the next test.
    /// </summary>
    private static BenchmarkResult Measure(string target, string testCode, string testKey, Func<CancellationToken, double[]> passes, CancellationToken token)
    {
        string test = LocalizationService.Get(testKey);
        try
        {
            double[] speeds = passes(token);
            return new(target, testCode, test, speeds.Average(), speeds.Min(), speeds.Max(), speeds.Length, LocalizationService.Get("Completed"), true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new(target, testCode, test, 0, 0, 0, 0, ex.Message, false);
        }
    }

    private static double[] MeasureRam(CancellationToken token)
    {
        byte[] source = new byte[Megabytes * Megabyte];
        byte[] destination = new byte[source.Length];
        return TimePasses(Megabytes, token, () => Buffer.BlockCopy(source, 0, destination, 0, source.Length));
    }

    private static double[] MeasureWrite(string path, CancellationToken token)
    {
        byte[] block = new byte[Megabyte];
        return TimePasses(Megabytes, token, () =>
        {
            using FileStream stream = new(path, FileMode.Create, FileAccess.Write, FileShare.None, Megabyte);
            for (int i = 0; i < Megabytes; i++)
                stream.Write(block, 0, block.Length);
            // Flushing to the device keeps the operating system's cache out of the write time.
            stream.Flush(true);
        });
    }

    private static double[] MeasureRead(string path, CancellationToken token)
    {
        byte[] block = new byte[Megabyte];
        return TimePasses(Megabytes, token, () =>
        {
            using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read, Megabyte);
            while (stream.Read(block, 0, block.Length) > 0)
            {
            }
        });
    }

    /// <summary>
    /// Times each pass over the given megabytes and returns its MB/s.
    /// </summary>
    private static double[] TimePasses(int megabytes, CancellationToken token, Action pass)
    {
        double[] speeds = new double[Passes];
        for (int i = 0; i < Passes; i++)
        {
            token.ThrowIfCancellationRequested();
            Stopwatch watch = Stopwatch.StartNew();
            pass();
            speeds[i] = megabytes / watch.Elapsed.TotalSeconds;
        }

        return speeds;
    }
}
