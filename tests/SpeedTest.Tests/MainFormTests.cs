/*
 * Drives MainForm on the shared UI thread from Ui and reads its private controls by name through
 * reflection. Each test sets its own XDG_DATA_HOME folder so that history.db starts empty. Dispose
 * closes the form, restores es-ES and deletes the folder. The tests cover a full run on the temp
 * drive, switching language, checking that every culture's resources hold each key in Keys, and
 * upgrading an older history file that has no TestCode column. The Spanish expected texts assume
 * es-ES is in effect, and Dispose resets it because one test switches to another language.
 */
using System.Globalization;
using System.Reflection;
using System.Resources;
using Microsoft.Data.Sqlite;
using SpeedTest.Forms;
using SpeedTest.Models;
using SpeedTest.Services;
using Xunit;
using static SpeedTest.Tests.Ui;

namespace SpeedTest.Tests;

public sealed class MainFormTests : IDisposable
{
    /// <summary>
    /// Every key here must be non-empty in each culture's own resource set.
    /// </summary>
    private static readonly string[] Keys = ["AppTitle", "AppSubtitle", "TestsTab", "History", "Drives", "SelectAll", "ClearSelection", "DiskHint10", "Results", "RunTests", "Cancel", "Reset", "Ready", "Running", "Completed", "Cancelled", "TestFailed", "NoHistory", "HistoryTitle", "HistoryCount", "EvolutionChart", "GlobalScore", "Target", "Test", "Average", "Minimum", "Maximum", "Status", "Date", "Run", "MemoryCopy", "SequentialWrite", "SequentialRead"];

    // history.db lies under XDG_DATA_HOME on Mono, so each test has its own.
    private readonly string _dataHome = Path.Combine(Path.GetTempPath(), $"SpeedTest.Tests-{Guid.NewGuid():N}");
    /// <summary>
    /// Stays null until Open, so Dispose's null check covers tests that never open the form.
    /// </summary>
    private MainForm? _form;

    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets a fresh folder. The variable is
    /// process-wide, which is safe only because test parallelization is turned off.
    /// </summary>
    public MainFormTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);

    public void Dispose()
    {
        // The form is closed on the thread that created it.
        Run(() =>
        {
            _form?.Close();
            LocalizationService.SetCulture(CultureInfo.GetCultureInfo("es-ES"));
        });
        if (Directory.Exists(_dataHome))
            Directory.Delete(_dataHome, true);
    }

    [Fact]
    public void RunFillsResultsAndHistoryListsCountsAndScoresIt()
    {
        Open();
        // The root is, for example, "/" or "C:\"; only the drive item whose text starts with the
        // root and a space is checked.
        string root = Path.GetPathRoot(Path.GetTempPath());
        Run(() =>
        {
            CheckedListBox drives = Field<CheckedListBox>(_form!, "drivesCheckedListBox");
            for (int i = 0; i < drives.Items.Count; i++)
                drives.SetItemChecked(i, drives.Items[i].ToString()!.StartsWith(root + " "));
            Field<Button>(_form!, "runButton").PerformClick();
        });
        // runButton becomes enabled again when the run ends; the wait gives up after 120 seconds.
        Assert.True(WaitFor(() => Field<Button>(_form!, "runButton").Enabled, 120));

        string[][] results = Run(() => Cells("resultsGrid"));
        // Column 0 holds the target, column 1 the localized test name and column 5 the status.
        Assert.Equal(new[] { "RAM", root, root }, results.Select(r => r[0]));
        Assert.Equal(new[] { "Copia de memoria", "Escritura secuencial", "Lectura secuencial" }, results.Select(r => r[1]));
        Assert.All(results, r => Assert.Equal("Completado", r[5]));

        Run(() => Field<TabControl>(_form!, "mainTabControl").SelectedTab = Field<TabPage>(_form!, "historyTabPage"));
        // All three results belong to the first run, so each history row shows "#1".
        Assert.Equal(new[] { "#1", "#1", "#1" }, Run(() => Cells("historyGrid")).Select(r => r[1]));
        Assert.Equal("1 ejecuciones guardadas", Run(() => Field<Label>(_form!, "historySubtitleLabel").Text));
        // Parsed with the invariant culture, so the score label must use a dot as the decimal
        // separator.
        Assert.True(double.Parse(Run(() => Field<Label>(_form!, "globalScoreLabel").Text), NumberStyles.Number, CultureInfo.InvariantCulture) > 0);
    }

    [Fact]
    public void ChoosingALanguageRelabelsWindowGridsAndHistory()
    {
        DatabaseService database = new();
        database.Initialize();
        // The stored test name and status are Spanish, yet French text is expected below, so the
        // history grid must not show the stored strings as they are.
        database.SaveResult(database.StartRun(), new BenchmarkResult("/", "WRITE", "Escritura secuencial", 400, 300, 500, 10, "Completado", true));
        Open();

        // The assertions below expect index 3 to select French.
        Run(() => Field<ComboBox>(_form!, "languageComboBox").SelectedIndex = 3);

        Assert.Equal("Test de vitesse de la RAM et des disques", Run(() => Field<Label>(_form!, "subtitleLabel").Text));
        Assert.Equal("Cible", Run(() => Field<DataGridView>(_form!, "resultsGrid").Columns[0].HeaderText));
        Assert.Equal("Exécution", Run(() => Field<DataGridView>(_form!, "historyGrid").Columns[1].HeaderText));
        string[] row = Run(() => Cells("historyGrid")).Single();
        Assert.Equal(("Écriture séquentielle", "Terminé"), (row[3], row[7]));
    }

    [Fact]
    public void EachCultureHoldsEveryKey()
    {
        // Reads LocalizationService's private static ResourceManager.
        ResourceManager manager = (ResourceManager)typeof(LocalizationService).GetField("Resources", BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null)!;
        foreach (LanguageOption language in FlagFactory.CreateLanguages())
        {
            // English is the neutral file; each other culture has its own satellite.
            CultureInfo own = language.Code == "EN" ? CultureInfo.InvariantCulture : language.Culture.Parent;
            // tryParents is false, so a key missing from a satellite is reported as missing
            // instead of being filled in from the English file.
            ResourceSet? strings = manager.GetResourceSet(own, true, false);
            Assert.NotNull(strings);
            Assert.All(Keys, key => Assert.False(string.IsNullOrEmpty(strings!.GetString(key)), $"{language.Code} lacks {key}"));
        }
    }

    [Fact]
    public void InitializeAddsAndFillsTestCodeInAnOldHistoryFile()
    {
        // Builds the folder under the test's data home where DatabaseService opens history.db.
        string folder = Path.Combine(_dataHome, "RenriTra", "SpeedTest");
        Directory.CreateDirectory(folder);
        using (SqliteConnection connection = new($"Data Source={Path.Combine(folder, "history.db")}"))
        {
            connection.Open();
            using SqliteCommand create = connection.CreateCommand();
            // Creates the older schema, where BenchmarkResult has no TestCode column.
            create.CommandText = """
CREATE TABLE BenchmarkRun (IdBenchmarkRun INTEGER PRIMARY KEY AUTOINCREMENT, StartedUtc TEXT NOT NULL, CompletedUtc TEXT NULL);
CREATE TABLE BenchmarkResult (IdBenchmarkResult INTEGER PRIMARY KEY AUTOINCREMENT, FKBenchmarkRun INTEGER NOT NULL,
    Target TEXT NOT NULL, TestName TEXT NOT NULL, AverageMegabytesPerSecond REAL NOT NULL, MinimumMegabytesPerSecond REAL NOT NULL,
    MaximumMegabytesPerSecond REAL NOT NULL, Iterations INTEGER NOT NULL, Status TEXT NOT NULL, IsSuccessful INTEGER NOT NULL DEFAULT(0));
INSERT INTO BenchmarkRun (StartedUtc) VALUES ($started);
""";
            create.Parameters.AddWithValue("$started", DateTime.UtcNow.ToString("O"));
            create.ExecuteNonQuery();
            // The test names are stored in several languages, and two different languages both
            // name a write.
            foreach ((string target, string name) in new[] { ("RAM", "Memory copy"), ("/", "Escritura secuencial"), ("/", "Sequenzielles Schreiben"), ("/", "Lectura secuencial") })
            {
                using SqliteCommand insert = connection.CreateCommand();
                // $name fills both TestName and Status.
                insert.CommandText = "INSERT INTO BenchmarkResult (FKBenchmarkRun, Target, TestName, AverageMegabytesPerSecond, MinimumMegabytesPerSecond, MaximumMegabytesPerSecond, Iterations, Status) VALUES (1, $target, $name, 1, 1, 1, 1, $name);";
                insert.Parameters.AddWithValue("$target", target);
                insert.Parameters.AddWithValue("$name", name);
                insert.ExecuteNonQuery();
            }
        }

        DatabaseService database = new();
        database.Initialize();

        // Initialize must add TestCode and derive each value from the stored name, whatever its
        // language.
        Assert.Equal(new[] { "RAM", "WRITE", "WRITE", "READ" }, database.GetHistory().Select(e => e.TestCode));
    }

    /// <summary>Builds the window as Program does.</summary>
    private void Open() => _form = Run(() =>
    {
        DatabaseService database = new();
        database.Initialize();
        MainForm form = new(database);
        form.Show();
        return form;
    });

    /// <summary>
    /// Null cell values become empty strings, so each row is a plain string array.
    /// </summary>
    private string[][] Cells(string grid) =>
        Field<DataGridView>(_form!, grid).Rows.Cast<DataGridViewRow>()
            .Select(r => r.Cells.Cast<DataGridViewCell>().Select(c => c.Value?.ToString() ?? "").ToArray()).ToArray();
}
