/*
 * Keeps benchmark history in a SQLite file named history.db under the local application data
 * folder. Initialize creates the tables and adds and backfills TestCode where it is missing.
 * StartRun returns a run id that SaveResult needs for each result row, and CompleteRun stamps that
 * run's end time. GetHistory reads runs and their results back. Each public method opens its own
 * connection through Open and disposes it, so calls share no connection state.
 */
using Microsoft.Data.Sqlite;
using SpeedTest.Models;
using System.Data;

namespace SpeedTest.Services;

public sealed class DatabaseService
{
    private readonly string _connectionString;

    public DatabaseService()
    {
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenriTra", "SpeedTest");
        Directory.CreateDirectory(folder);
        _connectionString = $"Data Source={Path.Combine(folder, "history.db")}";
    }

    /// <summary>
    /// The other methods assume both tables exist. Each step is repeatable, so calling this on
    /// every start changes nothing once the schema is current.
    /// </summary>
    public void Initialize()
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
CREATE TABLE IF NOT EXISTS BenchmarkRun (
    IdBenchmarkRun INTEGER PRIMARY KEY AUTOINCREMENT,
    StartedUtc TEXT NOT NULL,
    CompletedUtc TEXT NULL
);

CREATE TABLE IF NOT EXISTS BenchmarkResult (
    IdBenchmarkResult INTEGER PRIMARY KEY AUTOINCREMENT,
    FKBenchmarkRun INTEGER NOT NULL,
    Target TEXT NOT NULL,
    TestCode TEXT NOT NULL DEFAULT(''),
    TestName TEXT NOT NULL,
    AverageMegabytesPerSecond REAL NOT NULL,
    MinimumMegabytesPerSecond REAL NOT NULL,
    MaximumMegabytesPerSecond REAL NOT NULL,
    Iterations INTEGER NOT NULL,
    Status TEXT NOT NULL,
    IsSuccessful INTEGER NOT NULL DEFAULT(0),
    FOREIGN KEY (FKBenchmarkRun) REFERENCES BenchmarkRun(IdBenchmarkRun)
);
CREATE INDEX IF NOT EXISTS IX_BenchmarkResult_FKBenchmarkRun
    ON BenchmarkResult(FKBenchmarkRun);
""";
        command.ExecuteNonQuery();
        // CREATE TABLE IF NOT EXISTS leaves an existing table as it is, so a BenchmarkResult table
        // without TestCode would stay without it; this step adds and fills that column.
        EnsureTestCodeColumn(connection);
    }

    public long StartRun()
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // last_insert_rowid is per connection, and this SELECT runs on the same connection right
        // after the INSERT, so ExecuteScalar returns this run's new id.
        command.CommandText = "INSERT INTO BenchmarkRun (StartedUtc) VALUES ($started); SELECT last_insert_rowid();";
        // Round-trip "O" text of a UTC time has a fixed width and ends in Z, so it sorts in time
        // order, which GetHistory's ORDER BY StartedUtc relies on.
        command.Parameters.AddWithValue("$started", DateTime.UtcNow.ToString("O"));
        return (long)(command.ExecuteScalar() ?? 0L);
    }

    /// <summary>
    /// Foreign keys are switched on in Open, so a runId with no matching BenchmarkRun row makes
    /// this insert fail.
    /// </summary>
    public void SaveResult(long runId, BenchmarkResult result)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
INSERT INTO BenchmarkResult (
    FKBenchmarkRun, Target, TestCode, TestName,
    AverageMegabytesPerSecond, MinimumMegabytesPerSecond, MaximumMegabytesPerSecond,
    Iterations, Status, IsSuccessful)
VALUES (
    $run, $target, $testCode, $test,
    $average, $minimum, $maximum,
    $iterations, $status, $successful);
""";
        command.Parameters.AddWithValue("$run", runId);
        command.Parameters.AddWithValue("$target", result.Target);
        command.Parameters.AddWithValue("$testCode", result.TestCode);
        command.Parameters.AddWithValue("$test", result.Test);
        command.Parameters.AddWithValue("$average", result.AverageMegabytesPerSecond);
        command.Parameters.AddWithValue("$minimum", result.MinimumMegabytesPerSecond);
        command.Parameters.AddWithValue("$maximum", result.MaximumMegabytesPerSecond);
        command.Parameters.AddWithValue("$iterations", result.Iterations);
        command.Parameters.AddWithValue("$status", result.Status);
        command.Parameters.AddWithValue("$successful", result.IsSuccessful);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// An unknown id updates zero rows without error; a second call overwrites the first completion
    /// time.
    /// </summary>
    public void CompleteRun(long runId)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "UPDATE BenchmarkRun SET CompletedUtc=$completed WHERE IdBenchmarkRun=$id;";
        command.Parameters.AddWithValue("$completed", DateTime.UtcNow.ToString("O"));
        command.Parameters.AddWithValue("$id", runId);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns one entry per result, newest run first and results in insertion order within a run;
    /// the inner join leaves out runs that have no results.
    /// </summary>
    public IReadOnlyList<HistoryEntry> GetHistory()
    {
        List<HistoryEntry> entries = [];
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
SELECT r.IdBenchmarkRun, r.StartedUtc, d.Target, d.TestCode, d.TestName,
       d.AverageMegabytesPerSecond, d.MinimumMegabytesPerSecond,
       d.MaximumMegabytesPerSecond, d.Iterations, d.Status
FROM BenchmarkRun r
INNER JOIN BenchmarkResult d ON d.FKBenchmarkRun = r.IdBenchmarkRun
ORDER BY r.StartedUtc DESC, d.IdBenchmarkResult;
""";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            DateTime startedUtc = DateTime.Parse(reader.GetString(1));
            entries.Add(new HistoryEntry(reader.GetInt64(0), startedUtc.ToLocalTime(), reader.GetString(2), reader.GetString(3), reader.GetString(4), reader.GetDouble(5), reader.GetDouble(6), reader.GetDouble(7), reader.GetInt32(8), reader.GetString(9)));
        }

        return entries;
    }

    /// <summary>
    /// Works on Initialize's open connection, so the check, the ALTER and the backfill share it.
    /// </summary>
    private static void EnsureTestCodeColumn(SqliteConnection connection)
    {
        using var inspect = connection.CreateCommand();
        inspect.CommandText = "PRAGMA table_info(BenchmarkResult);";
        using (var reader = inspect.ExecuteReader())
        {
            bool exists = false;
            while (reader.Read())
                exists |= string.Equals(reader.GetString(1), "TestCode", StringComparison.OrdinalIgnoreCase);
            reader.Close();

            if (!exists)
            {
                using var add = connection.CreateCommand();
                // The default puts an empty string in every existing row, which is what the
                // backfill below selects.
                add.CommandText = "ALTER TABLE BenchmarkResult ADD COLUMN TestCode TEXT NOT NULL DEFAULT('');";
                add.ExecuteNonQuery();
            }
        }

        using var migrate = connection.CreateCommand();
        // Backfills only rows whose TestCode is empty, so rerunning it on every start leaves coded
        // rows alone. RAM rows get RAM, names matching a write word in several languages get
        // WRITE, and all others get READ. lower() folds only ASCII, so "Écrit" has its own pattern.
        migrate.CommandText = """
UPDATE BenchmarkResult
SET TestCode = CASE
    WHEN Target = 'RAM' THEN 'RAM'
    WHEN lower(TestName) LIKE '%writ%'
      OR lower(TestName) LIKE '%escrit%'
      OR lower(TestName) LIKE '%schreib%'
      OR lower(TestName) LIKE '%écrit%'
      OR TestName LIKE '%Écrit%'
      OR lower(TestName) LIKE '%escriptura%'
      OR lower(TestName) LIKE '%scrittura%' THEN 'WRITE'
    ELSE 'READ'
END
WHERE TestCode = '';
""";
        // Example: Target 'C:' with TestName 'Sequential Write' lowers to 'sequential write',
        // contains 'writ' and becomes WRITE.
        migrate.ExecuteNonQuery();
    }

    private SqliteConnection Open()
    {
        SqliteConnection connection = new(_connectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA foreign_keys=ON;";
        command.ExecuteNonQuery();
        return connection;
    }
}
