/*
 * Runs disk and memory benchmarks on the drives the user checks, shows each result as it arrives,
 * and keeps a per-run history with a chart and a combined score. A run click opens a run record in
 * the database, streams results into the results grid and saves each one under that run, then
 * closes the record and reloads the history. Every history reload feeds the history grid, the
 * chart and the global score from the same list of entries. A language change relabels all visible
 * text and rebuilds the history rows, because their test names and status text are localized when
 * the rows are built. The cancellation source is non-null only while a run is in progress, and
 * several handlers use that to tell a running state from an idle one.
 */
using System.ComponentModel;
using SpeedTest.Services;

namespace SpeedTest.Forms;

public partial class MainForm : Form
{
  private readonly BenchmarkService _benchmark = new();
  private readonly DatabaseService _database;
  private readonly BindingList<BenchmarkResultRow> _rows = new();
  private readonly BindingList<HistoryRow> _historyRows = new();
  /// <summary>
  /// Last list read from the database; the grid, the chart and the global score are all computed
  /// from it.
  /// </summary>
  private IReadOnlyList<Models.HistoryEntry> _historyEntries = [];
  /// <summary>
  /// Non-null only between the start and the end of a run; ApplyLocalization, the cancel button and
  /// form closing depend on that.
  /// </summary>
  private CancellationTokenSource? _cancellation;

  public MainForm(DatabaseService database)
  {
    _database = database;
    // Both grids must get their columns before ApplyLocalization, which sets header text by column
    // index; events are wired last so no handler fires during setup.
    InitializeComponent();
    ConfigureResultsGrid();
    ConfigureHistoryGrid();
    PopulateLanguages();
    PopulateDrives();
    ApplyLocalization();
    LoadHistory();
    WireEvents();
  }

  private void WireEvents()
  {
    runButton.Click += RunButton_Click;
    cancelButton.Click += CancelButton_Click;
    resetButton.Click += ResetButton_Click;
    selectAllButton.Click += SelectAllButton_Click;
    clearButton.Click += ClearButton_Click;
    languageComboBox.SelectedIndexChanged += LanguageComboBox_SelectedIndexChanged;
    languageComboBox.DrawItem += LanguageComboBox_DrawItem;
    mainTabControl.DrawItem += MainTabControl_DrawItem;
    mainTabControl.SelectedIndexChanged += MainTabControl_SelectedIndexChanged;
    FormClosing += MainForm_FormClosing;
    LocalizationService.LanguageChanged += LocalizationService_LanguageChanged;
  }

  private void ConfigureResultsGrid()
  {
    resultsGrid.AutoGenerateColumns = false;
    // Column order must match the header keys in ApplyLocalization, which labels columns by
    // position.
    resultsGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(BenchmarkResultRow.Target), FillWeight = 70 });
    resultsGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(BenchmarkResultRow.Test), FillWeight = 115 });
    resultsGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(BenchmarkResultRow.Average), FillWeight = 72 });
    resultsGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(BenchmarkResultRow.Minimum), FillWeight = 65 });
    resultsGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(BenchmarkResultRow.Maximum), FillWeight = 65 });
    resultsGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(BenchmarkResultRow.Status), FillWeight = 85 });
    resultsGrid.DataSource = _rows;
    StyleGrid(resultsGrid);
  }

  private void ConfigureHistoryGrid()
  {
    historyGrid.AutoGenerateColumns = false;
    // Column order must match the historyColumns array in ApplyLocalization.
    historyGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(HistoryRow.Date), FillWeight = 90 });
    historyGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(HistoryRow.Run), FillWeight = 43 });
    historyGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(HistoryRow.Target), FillWeight = 50 });
    historyGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(HistoryRow.Test), FillWeight = 100 });
    historyGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(HistoryRow.Average), FillWeight = 65 });
    historyGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(HistoryRow.Minimum), FillWeight = 58 });
    historyGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(HistoryRow.Maximum), FillWeight = 58 });
    historyGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(HistoryRow.Status), FillWeight = 80 });
    historyGrid.DataSource = _historyRows;
    StyleGrid(historyGrid);
  }

  private static void StyleGrid(DataGridView grid)
  {
    grid.EnableHeadersVisualStyles = false;
    grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(226, 232, 240);
    grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.FromArgb(30, 41, 59);
    grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = Color.FromArgb(203, 213, 225);
    grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = Color.FromArgb(15, 23, 42);
    grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI Semibold", 9F);
    grid.DefaultCellStyle.BackColor = Color.White;
    grid.DefaultCellStyle.ForeColor = Color.FromArgb(30, 41, 59);
    grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(219, 234, 254);
    grid.DefaultCellStyle.SelectionForeColor = Color.FromArgb(30, 41, 59);
    grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(248, 250, 252);
    grid.GridColor = Color.FromArgb(226, 232, 240);
  }

  private void PopulateLanguages()
  {
    foreach (var item in FlagFactory.CreateLanguages())
      languageComboBox.Items.Add(item);
    // Needs at least two language items, or setting index 1 throws. The change handler is not
    // attached yet, so this choice does not call SetCulture.
    languageComboBox.SelectedIndex = 1;
  }

  private void PopulateDrives()
  {
    // Only drives that are ready and are fixed or removable are listed, so optical and network
    // drives never appear.
    foreach (var drive in DriveInfo.GetDrives().Where(d => d.IsReady && d.DriveType is DriveType.Fixed or DriveType.Removable))
    {
      // Bytes to GiB by three divisions by 1024; for example, 53,687,091,200 free bytes show as
      // 50.0 GB.
      var free = drive.AvailableFreeSpace / 1024.0 / 1024.0 / 1024.0;
      var index = drivesCheckedListBox.Items.Add(new DriveListItem(drive, $"{drive.Name}  {drive.VolumeLabel}  ·  {free:N1} GB"));
      // Fixed drives start checked and removable drives start unchecked.
      drivesCheckedListBox.SetItemChecked(index, drive.DriveType == DriveType.Fixed);
    }
  }

  private async void RunButton_Click(object? sender, EventArgs e)
  {
    // The checked drives are read before SetRunning disables the list, so later changes to the
    // checks cannot affect this run.
    var drives = drivesCheckedListBox.CheckedItems.Cast<DriveListItem>().Select(x => x.Drive).ToList();
    SetRunning(true);
    _rows.Clear();
    _cancellation = new CancellationTokenSource();

    // The run record is opened before the try block so the finally block can always close it,
    // whether the run completes, is cancelled or fails.
    var runId = _database.StartRun();
    try
    {
      // A Progress created on the UI thread posts its callbacks back to that thread, so these
      // lambdas can update controls and the bound list directly.
      var logProgress = new Progress<string>(message => statusLabel.Text = message);
      var resultProgress = new Progress<Models.BenchmarkResult>(result =>
      {
        _rows.Add(BenchmarkResultRow.From(result));
        // Each result is saved as soon as it arrives, so the results recorded before a cancel or
        // failure are kept under this run.
        _database.SaveResult(runId, result);
      });
      // Cancellation is expected to arrive as an OperationCanceledException and gets its own
      // status; any other exception is shown with its message instead of escaping this async void
      // handler.
      await _benchmark.RunAsync(drives, logProgress, resultProgress, _cancellation.Token);
      statusLabel.Text = LocalizationService.Get("Completed");
    }
    catch (OperationCanceledException)
    {
      statusLabel.Text = LocalizationService.Get("Cancelled");
    }
    catch (Exception ex)
    {
      statusLabel.Text = string.Format(LocalizationService.Get("TestFailed"), ex.Message);
    }
    finally
    {
      _database.CompleteRun(runId);
      SetRunning(false);
      _cancellation.Dispose();
      // Clearing the field marks the form idle again, so a later language change is allowed to
      // reset the status text.
      _cancellation = null;
      LoadHistory();
    }
  }

  private void SetRunning(bool running)
  {
    runButton.Enabled = !running;
    resetButton.Enabled = !running;
    drivesCheckedListBox.Enabled = !running;
    selectAllButton.Enabled = !running;
    clearButton.Enabled = !running;
    cancelButton.Enabled = running;
    // The marquee style shows activity with no known total; the value is reset so the bar does not
    // keep leftover progress.
    progressBar.Style = running ? ProgressBarStyle.Marquee : ProgressBarStyle.Blocks;
    progressBar.Value = 0;
    if (running) statusLabel.Text = LocalizationService.Get("Running");
  }

  private void LoadHistory()
  {
    _historyEntries = _database.GetHistory();
    // Events are paused while the list is refilled so the grid does not redraw on each Add, and
    // ResetBindings then refreshes it once.
    _historyRows.RaiseListChangedEvents = false;
    _historyRows.Clear();
    foreach (var entry in _historyEntries)
      _historyRows.Add(HistoryRow.From(entry));
    _historyRows.RaiseListChangedEvents = true;
    _historyRows.ResetBindings();
    historySubtitleLabel.Text = _historyRows.Count == 0
      ? LocalizationService.Get("NoHistory")
      : string.Format(LocalizationService.Get("HistoryCount"), _historyEntries.Select(x => x.IdBenchmarkRun).Distinct().Count());
    performanceChart.SetData(_historyEntries);
    UpdateGlobalScore();
  }

  private void UpdateGlobalScore()
  {
    // Only entries with iterations count. The latest run is the one with the highest id, not the
    // most recent date.
    var latest = _historyEntries
      .Where(x => x.Iterations > 0)
      .GroupBy(x => x.IdBenchmarkRun)
      .OrderByDescending(x => x.Key)
      .FirstOrDefault();
    if (latest is null)
    {
      globalScoreLabel.Text = "—";
      return;
    }

    var ram = AverageFor(latest, "RAM");
    var write = AverageFor(latest, "WRITE");
    var read = AverageFor(latest, "READ");

    // The score is the geometric mean of the three averages and needs all three. For example, RAM
    // 8000, write 1000 and read 1000 give a cube root of 8,000,000,000, which is 2000.
    globalScoreLabel.Text = ram is null || write is null || read is null
      ? "—"
      : $"{Math.Pow(ram.Value * write.Value * read.Value, 1.0 / 3):N0}";
  }

  /// <summary>
  /// Returns the mean average throughput of the entries with the given test code and at least one
  /// iteration, or null when there are none.
  /// </summary>
  private static double? AverageFor(IEnumerable<Models.HistoryEntry> entries, string code)
  {
    var values = entries
      .Where(x => x.TestCode == code && x.Iterations > 0)
      .Select(x => x.AverageMegabytesPerSecond)
      .ToArray();
    return values.Length == 0 ? null : values.Average();
  }

  /// <summary>
  /// Does nothing when no run is active, because the source is null then.
  /// </summary>
  private void CancelButton_Click(object? sender, EventArgs e) => _cancellation?.Cancel();
  private void ResetButton_Click(object? sender, EventArgs e)
  {
    _rows.Clear();
    statusLabel.Text = LocalizationService.Get("Ready");
    progressBar.Value = 0;
    // Reset checks every listed drive, removable ones included, unlike the defaults set at
    // startup.
    SetAllDrivesChecked(true);
  }
  private void SelectAllButton_Click(object? sender, EventArgs e) => SetAllDrivesChecked(true);
  private void ClearButton_Click(object? sender, EventArgs e) => SetAllDrivesChecked(false);

  private void SetAllDrivesChecked(bool value)
  {
    for (var i = 0; i < drivesCheckedListBox.Items.Count; i++)
      drivesCheckedListBox.SetItemChecked(i, value);
  }

  private void MainTabControl_SelectedIndexChanged(object? sender, EventArgs e)
  {
    // The history is re-read each time its tab is opened, so it reflects runs finished since the
    // last load.
    if (mainTabControl.SelectedTab == historyTabPage)
      LoadHistory();
  }

  private void MainTabControl_DrawItem(object? sender, DrawItemEventArgs e)
  {
    // Tabs are painted by this handler, so their color and text come only from here. The brush and
    // font are created and disposed on each paint.
    var page = mainTabControl.TabPages[e.Index];
    var selected = e.Index == mainTabControl.SelectedIndex;
    var backColor = selected ? Color.FromArgb(37, 99, 235) : Color.FromArgb(226, 232, 240);
    var foreColor = selected ? Color.White : Color.FromArgb(51, 65, 85);

    using var background = new SolidBrush(backColor);
    using var font = new Font("Segoe UI Semibold", 9F);
    e.Graphics.FillRectangle(background, e.Bounds);
    TextRenderer.DrawText(e.Graphics, page.Text, font, e.Bounds, foreColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
  }

  private void LanguageComboBox_SelectedIndexChanged(object? sender, EventArgs e)
  {
    // SetCulture is expected to raise LanguageChanged, which relabels the form through the handler
    // below.
    if (languageComboBox.SelectedItem is Models.LanguageOption item)
      LocalizationService.SetCulture(item.Culture);
  }

  private void LanguageComboBox_DrawItem(object? sender, DrawItemEventArgs e)
  {
    e.DrawBackground();
    // An index of -1 can reach this handler when there is no item to draw; then only the
    // background and the focus rectangle are painted.
    if (e.Index >= 0 && languageComboBox.Items[e.Index] is Models.LanguageOption item)
    {
      var y = e.Bounds.Top + 2;
      // The flag is drawn at 24×24 from the left edge, and the code text starts at 36 pixels, past
      // the flag.
      e.Graphics.DrawImage(item.Flag, e.Bounds.Left + 5, y, 24, 24);
      using var brush = new SolidBrush(e.ForeColor);
      e.Graphics.DrawString(item.Code, e.Font ?? Font, brush, e.Bounds.Left + 36, e.Bounds.Top + 6);
    }
    e.DrawFocusRectangle();
  }

  private void LocalizationService_LanguageChanged(object? sender, EventArgs e)
  {
    ApplyLocalization();
    // History rows hold localized test names and status text captured when they were built, so
    // they must be rebuilt after a language change.
    LoadHistory();
  }

  private void ApplyLocalization()
  {
    titleLabel.Text = LocalizationService.Get("AppTitle");
    Text = $"{titleLabel.Text} · v{VersionInfo.AppVersion}";
    subtitleLabel.Text = LocalizationService.Get("AppSubtitle");
    testTabPage.Text = LocalizationService.Get("TestsTab");
    historyTabPage.Text = LocalizationService.Get("History");
    drivesLabel.Text = LocalizationService.Get("Drives");
    selectAllButton.Text = LocalizationService.Get("SelectAll");
    clearButton.Text = LocalizationService.Get("ClearSelection");
    hintLabel.Text = LocalizationService.Get("DiskHint10");
    resultsLabel.Text = LocalizationService.Get("Results");
    runButton.Text = LocalizationService.Get("RunTests");
    cancelButton.Text = LocalizationService.Get("Cancel");
    resetButton.Text = LocalizationService.Get("Reset");
    historyTitleLabel.Text = LocalizationService.Get("HistoryTitle");
    chartTitleLabel.Text = LocalizationService.Get("EvolutionChart");
    globalCaptionLabel.Text = LocalizationService.Get("GlobalScore");
    // The status is reset to "Ready" only when idle, so a running status is not overwritten during
    // a run.
    if (_cancellation is null)
      statusLabel.Text = LocalizationService.Get("Ready");
    string[] resultColumns = ["Target", "Test", "Average", "Minimum", "Maximum", "Status"];
    for (var i = 0; i < resultColumns.Length; i++)
      resultsGrid.Columns[i].HeaderText = LocalizationService.Get(resultColumns[i]);
    string[] historyColumns = ["Date", "Run", "Target", "Test", "Average", "Minimum", "Maximum", "Status"];
    for (var i = 0; i < historyColumns.Length; i++)
      historyGrid.Columns[i].HeaderText = LocalizationService.Get(historyColumns[i]);
    performanceChart.SetLabels("RAM", LocalizationService.Get("SequentialWrite"), LocalizationService.Get("SequentialRead"), LocalizationService.Get("NoHistory"));
    // The tab captions are painted by hand, so the control must be redrawn to show the new text.
    mainTabControl.Invalidate();
  }

  private void MainForm_FormClosing(object? sender, FormClosingEventArgs e)
  {
    // Cancels any active run before the form goes away.
    _cancellation?.Cancel();
    // LanguageChanged is a static event, so without this unsubscribe it would keep a reference to
    // the closed form and call into it.
    LocalizationService.LanguageChanged -= LocalizationService_LanguageChanged;
  }

  private string LocalizedTest(string testCode, string fallback) =>
    testCode switch
    {
      "RAM" => LocalizationService.Get("MemoryCopy"),
      "WRITE" => LocalizationService.Get("SequentialWrite"),
      "READ" => LocalizationService.Get("SequentialRead"),
      _ => fallback
    };

  protected override void Dispose(bool disposing)
  {
    // Disposes the form's component container only on an explicit dispose, not from a finalizer.
    if (disposing) components?.Dispose();
    base.Dispose(disposing);
  }

  private sealed record DriveListItem(DriveInfo Drive, string Label)
  {
    /// <summary>
    /// CheckedListBox shows each item's ToString, so this controls the drive text shown in the
    /// list.
    /// </summary>
    public override string ToString() => Label;
  }

  private sealed record BenchmarkResultRow(string Target, string Test, string Average, string Minimum, string Maximum, string Status)
  {
    /// <summary>
    /// A failed result shows a dash in all three speed columns and keeps its status text.
    /// </summary>
    public static BenchmarkResultRow From(Models.BenchmarkResult result) =>
      new(result.Target, result.Test, result.IsSuccessful ? $"{result.AverageMegabytesPerSecond:N0}" : "—", result.IsSuccessful ? $"{result.MinimumMegabytesPerSecond:N0}" : "—", result.IsSuccessful ? $"{result.MaximumMegabytesPerSecond:N0}" : "—", result.Status);
  }

  private sealed record HistoryRow(string Date, string Run, string Target, string Test, string Average, string Minimum, string Maximum, string Status)
  {
    public static HistoryRow From(Models.HistoryEntry entry)
    {
      // The "g" format gives the current culture's short date and short time.
      var local = entry.StartedLocal.ToString("g");
      var run = $"#{entry.IdBenchmarkRun}";
      var test = entry.TestCode switch
      {
        "RAM" => LocalizationService.Get("MemoryCopy"),
        "WRITE" => LocalizationService.Get("SequentialWrite"),
        "READ" => LocalizationService.Get("SequentialRead"),
        _ => entry.Test
      };
      // Entries with no iterations show dashes and their stored status; the others show the
      // localized "Completed" text instead of their stored status.
      return new(local, run, entry.Target, test, entry.Iterations > 0 ? $"{entry.AverageMegabytesPerSecond:N0}" : "—", entry.Iterations > 0 ? $"{entry.MinimumMegabytesPerSecond:N0}" : "—", entry.Iterations > 0 ? $"{entry.MaximumMegabytesPerSecond:N0}" : "—", entry.Iterations > 0 ? LocalizationService.Get("Completed") : entry.Status);
    }
  }
}
