/*
 * Tests for how a plan is captured, exchanged, patched and restored, each starting from the same
 * five-row `Sample()` plan with computed dates. `Snapshot` freezes those rows into a
 * `PlanningReviewSnapshot`, and most tests then feed it to an exchange, import, patch or calendar
 * service and check the diagnostics, differences or recalculated dates that come back. The date
 * assertions depend on `Mon` being a Monday and on weekends being skipped by the calendar in
 * `Sample()`.
 */
using System.Collections.ObjectModel;
using System.Text;
using System.Text.Json;
using ClosedXML.Excel;
using Bribenia.Models;
using Bribenia.Services;
using Xunit;

namespace Bribenia.Tests;

public class PlanningExchangeTests
{
    /// <summary>
    /// 2025-03-03 is a Monday, and every expected date below is an offset from it, so changing it
    /// shifts all the work-day arithmetic.
    /// </summary>
    private static readonly DateTime Mon = new(2025, 3, 3);

    /// <summary>
    /// Two summary rows, each followed by depth-1 tasks with stable ids a, b and c. Row 5's link
    /// text mixes a valid token (3FC+1), a row that does not exist (9) and an unreadable token
    /// (zz), and several tests overwrite it first.
    /// </summary>
    private static (List<PlanningEntry> Entries, WorkCalendar Calendar) Sample()
    {
        var cal = new WorkCalendar { ProjectStart = Mon };
        var rows = new ObservableCollection<PlanningEntry>
        {
            new() { RowId = 1, IsSummary = true, Name = "Obra gruesa" },
            new() { RowId = 2, StableId = "a", Name = "Excavación", Depth = 1, Duration = 3 },
            new() { RowId = 3, StableId = "b", Name = "Hormigón", Depth = 1, Duration = 2, Predecessors = "2" },
            new() { RowId = 4, IsSummary = true, Name = "Terminaciones" },
            new() { RowId = 5, StableId = "c", Name = "Pintura", Depth = 1, Duration = 2, Predecessors = "3FC+1;9;zz" },
        };
        // Dates are computed here, so callers get rows that already have start and end dates.
        new PlanningService(cal).RecalculateDates(rows);
        // The returned list is new, but its entries are the same objects as the collection's, so
        // tests that edit rows are editing the planned entries.
        return (rows.ToList(), cal);
    }

    /// <summary>
    /// Captures a 60-day horizon from `Mon` under snapshot id "p1".
    /// </summary>
    private static PlanningReviewSnapshot Snapshot(List<PlanningEntry> rows, WorkCalendar cal) =>
        PlanningRevisionService.CaptureForHorizon("p1", rows, cal, null, Mon, Mon.AddDays(60));

    // Two summary rows are captured; the fingerprint follows content and the bad links become diagnostics.
    [Fact]
    public void SnapshotFingerprintFollowsContent()
    {
        var (rows, cal) = Sample();
        var snapshot = Snapshot(rows, cal);
        // Only 3→2 and the 3FC+1 part of row 5 become dependencies, so the count is 2.
        Assert.Equal(2, snapshot.Dependencies.Count);
        // Token 9 gives `MissingPredecessor` and zz gives `InvalidDependencyToken`. Kinds are
        // sorted so the assertion does not depend on the order in which the diagnostics were
        // produced.
        Assert.Equal(new[] { PlanningSnapshotDiagnosticKind.InvalidDependencyToken, PlanningSnapshotDiagnosticKind.MissingPredecessor },
            snapshot.Diagnostics.Select(d => d.Kind).OrderBy(k => k));
        var hash = PlanningRevisionService.Compute(snapshot).Sha256;
        // A second capture of unchanged rows must give the same hash.
        Assert.Equal(hash, PlanningRevisionService.Compute(Snapshot(rows, cal)).Sha256);
        // `Workers` is not part of the link or date text, yet changing it must still change the
        // hash.
        rows[2].Workers = 4;
        Assert.NotEqual(hash, PlanningRevisionService.Compute(Snapshot(rows, cal)).Sha256);
    }

    // The exchange document validates; an edited copy previews its differences as patches.
    [Fact]
    public void ExchangeDocumentValidatesAndImportPreviewReportsDifferences()
    {
        var (rows, cal) = Sample();
        // Only the valid link is kept, so the document validates without dependency diagnostics.
        rows[4].Predecessors = "3FC+1";
        var snapshot = Snapshot(rows, cal);
        var document = PlanningExchangeFactory.Create(snapshot, "1.0", Mon, "e1");
        Assert.True(PlanningExchangeValidator.Validate(document).IsValid);
        // Summary rows have no stable id and are left out of the exported tasks.
        Assert.Equal(new[] { "a", "b", "c" }, document.Tasks.Select(t => t.StableId));
        // Records are copied with `with`, so `document` itself still holds duration 2 for b.
        var edited = document with { Tasks = document.Tasks.Select(t => t.StableId == "b" ? t with { DurationWorkDays = 5 } : t).ToList() };
        var preview = PlanningImportService.Preview(edited, snapshot);
        Assert.True(preview.IsValid);
        // Only one difference is editable: b's duration, 2 → 5, which also yields exactly one
        // patch.
        var change = Assert.Single(preview.Differences, d => d.Editable);
        Assert.Equal(("b", "DurationWorkDays", "2", "5"), (change.TargetStableId, change.Field, change.Before, change.After));
        Assert.Equal(5, Assert.Single(preview.Patches).Duration.Value);
        // The engine's dates for the change differ from the file's, so they are flagged too.
        Assert.Contains(preview.Diagnostics, d => d.Kind == PlanningExchangeDiagnosticKind.DerivedDateMismatch);
    }

    // A third-party CSV mapped to tasks; a column the options do not name is listed as ignored.
    [Fact]
    public void ExternalCsvPreviewsMappedRowsAndListsUnknownColumns()
    {
        // This test and the patch test replace row 5's links with "3" so the plan holds only valid
        // links.
        var (rows, cal) = Sample();
        rows[4].Predecessors = "3";
        var snapshot = Snapshot(rows, cal);
        // Columns map source fields to zero-based CSV column indexes (Id=0, Dur=1). Color is not
        // named and must be reported rather than imported.
        var options = new PlanningExternalCsvSourceOptions
        {
            Delimiter = ";", UseCurrentCalendar = true,
            Columns = new Dictionary<string, int> { ["SourceId"] = 0, ["Duration"] = 1 }
        };
        // The first line is a header. Two data rows follow, X1 with duration 4 and X2 with
        // duration 2.
        var table = PlanningExternalCsvAdapter.Parse(Encoding.UTF8.GetBytes("Id;Dur;Color\nX1;4;red\nX2;2;blue\n"), options);
        var maps = new Dictionary<string, string> { ["X1"] = "a", ["X2"] = "b" };
        // X1→a changes a from 3 to 4 days, while X2→b matches b's current 2 days, so there is only
        // one patch, for a.
        var preview = PlanningExternalCsvAdapter.Preview(table, options, snapshot, "ext", maps);
        Assert.True(preview.IsValid);
        Assert.Equal("a", Assert.Single(preview.Patches).StableId);
        Assert.Contains(preview.Differences, d => d.Field == "IgnoredColumn[3]:Color" && d.IgnoredReason == "UnmappedColumnNotImported");
        // Dropping the X2 mapping leaves a data row with no target, which must be reported as
        // `InvalidMapping`.
        var bad = PlanningExternalCsvAdapter.Preview(table, options, snapshot, "ext", new Dictionary<string, string> { ["X1"] = "a" });
        Assert.Contains(bad.Diagnostics, d => d.Kind == PlanningExchangeDiagnosticKind.InvalidMapping);
    }

    // The connector's calendar change becomes a validated patch; a stale revision is refused.
    [Fact]
    public void CalendarChangeFromConnectorBuildsAPatchAndRefusesStaleRevision()
    {
        var (rows, cal) = Sample();
        var snapshot = Snapshot(rows, cal);
        // The revision the connector must echo is a hash of the captured calendar, so any later
        // calendar edit makes old requests stale.
        var original = AiCalendarChangeService.CaptureConfiguration(snapshot.Calendar);
        var revision = AiCalendarChangeService.ComputeHash(original);
        // The JSON carries the current revision, a reason, work days 1–6 and one added holiday on
        // 2025-03-10.
        using var json = JsonDocument.Parse($$"""{"revision_calendario":"{{revision}}","motivo":"sábados","dias_laborables":[1,2,3,4,5,6],"agregar_feriados":["2025-03-10"]}""");
        var (change, reason) = McpCalendarContract.Parse(json.RootElement, original);
        Assert.Equal("sábados", reason);
        var patch = AiCalendarChangeService.BuildPatch(change, snapshot);
        Assert.True(PlanningCalendarPatchService.Validate(patch).IsValid);
        var rebuilt = PlanningCalendarPatchService.RebuildPersistentCalendar(patch);
        // Day 6 in the request maps to Saturday.
        Assert.Contains(DayOfWeek.Saturday, rebuilt.WorkDays);
        Assert.Equal(new[] { new DateTime(2025, 3, 10) }, rebuilt.CustomHolidays);

        // A revision that does not match the hash must be refused before any other field, such as
        // horas_dia, is applied.
        using var stale = JsonDocument.Parse("""{"revision_calendario":"0000","motivo":"x","horas_dia":9}""");
        var refused = Assert.Throws<McpCalendarRequestException>(() => McpCalendarContract.Parse(stale.RootElement, original));
        // The refusal carries status 409 with code "stale_calendar".
        Assert.Equal((409, "stale_calendar"), (refused.Status, refused.Code));
    }

    // A patch is simulated on a clone and the engine moves the successor; the source rows stay.
    [Fact]
    public void PatchSimulationRecalculatesACloneOnly()
    {
        var (rows, cal) = Sample();
        // With links a→b→c, the cycle patch below closes a loop.
        rows[4].Predecessors = "3";
        var snapshot = Snapshot(rows, cal);
        // Sets a's duration to 5 and sets the patch's bool field to true. Fields left as default
        // are unchanged.
        var patch = new PlanningTaskPatch("a", FieldChange<int>.Set(5), FieldChange<bool>.Set(true), default, default, default, default, default);
        var result = PlanningPatchApplier.ApplyToClone(snapshot, new[] { patch });
        // The message lists the diagnostics so that a failure shows why.
        Assert.True(result.IsValid, string.Join(",", result.Diagnostics.Select(d => d.Kind + d.Token)));
        var b = result.Entries.Single(e => e.StableId == "b");
        // a runs Mon–Fri (5 days), so b starts the following Monday, `Mon`+7. `rows[1]` still has
        // 3 days, which proves only the clone was changed.
        Assert.Equal((Mon.AddDays(7), 3), (b.StartDate, rows[1].Duration));
        // `Entries[0]` is the first summary row. It ends with b, whose 2 days from `Mon`+7 end on
        // `Mon`+8.
        Assert.Equal(Mon.AddDays(8), result.Entries[0].EndDate);
        Assert.Equal(2, PlanningDurationCalculator.CalculateWorkDays(30, 2, 8));
        // Making a depend on c, while c already depends on b and b on a, closes the cycle a→b→c→a,
        // so the simulation must be invalid.
        var cycle = new PlanningTaskPatch("a", default, default, default,
            FieldChange<IReadOnlyList<StableDependency>>.Set(new[] { new StableDependency("c", PredecessorType.FC, 0) }), default, default, default);
        Assert.False(PlanningPatchApplier.ApplyToClone(snapshot, new[] { cycle }).IsValid);
    }

    // Edit, structure and calendar snapshots tell a change and put the old values back.
    [Fact]
    public void UndoSnapshotsRestoreEntryAndCalendar()
    {
        var (rows, cal) = Sample();
        var entry = rows[2];
        // Snapshots are taken before the edits so `ApplyTo` can restore duration 2, predecessors
        // "2" and the holiday list.
        var edit = PlanningEditSnapshot.Capture(entry);
        var calendar = WorkCalendarSnapshot.Capture(cal);
        entry.Duration = 9;
        entry.Predecessors = "";
        cal.CustomHolidays.Add(Mon.AddDays(1));
        Assert.True(edit.DiffersFrom(entry) && calendar.DiffersFrom(cal));
        edit.ApplyTo(entry);
        calendar.ApplyTo(cal);
        Assert.Equal((2, "2"), (entry.Duration, entry.Predecessors));
        Assert.False(calendar.DiffersFrom(cal));
        // The milestone is inserted before the structure snapshot, so the snapshot includes it.
        // Only the later rename has to count as a change.
        rows.Insert(2, new PlanningEntry { RowId = 6, StableId = "m", IsMilestone = true, Name = "Hito" });
        var structure = PlanningStructureSnapshot.Capture(rows);
        rows[2].Name = "Otro";
        Assert.True(structure.DiffersFrom(rows));
    }

    // View preferences are saved to the data folder and read back; a later schema is not overwritten.
    [Fact]
    public void ViewPreferencesRoundTripAndKeepAFutureFile()
    {
        // Each run uses a fresh temporary folder, so a file saved by another run cannot affect it.
        var folder = Directory.CreateTempSubdirectory().FullName;
        var prefs = new CronogramaViewPreferences { LeftPanelWidthDip = 420, DurationUnit = "hours" };
        prefs.Columns["Name"] = new CronogramaColumnPreference { WidthDip = 200, Visible = false };
        Assert.True(CronogramaViewPreferencesService.Save(prefs, folder));
        var loaded = CronogramaViewPreferencesService.Load(folder);
        Assert.True(loaded.CanSave);
        Assert.Equal((420d, "hours", false), (loaded.Preferences.LeftPanelWidthDip, loaded.Preferences.DurationUnit, loaded.Preferences.Columns["Name"].Visible));
        // The search covers subdirectories, so the test does not depend on where under the folder
        // the service puts the file.
        var file = Directory.GetFiles(folder, "cronograma-view.json", SearchOption.AllDirectories).Single();
        // A file with a later schema version must load with `CanSave` false, and Save must then
        // return false.
        File.WriteAllText(file, """{"Version":99}""");
        Assert.False(CronogramaViewPreferencesService.Load(folder).CanSave);
        Assert.False(CronogramaViewPreferencesService.Save(prefs, folder));
    }

    // The exchange file is written as xlsx and csv and read back to the same tasks and links.
    [Fact]
    public void ExchangeFileIsWrittenAndReadBack()
    {
        var (rows, cal) = Sample();
        // Row 5 gets a CC link, so both the plain 3→2 link (FC) and the CC link go through the
        // codecs.
        rows[4].Predecessors = "3CC+1";
        var document = PlanningExchangeFactory.Create(Snapshot(rows, cal), "1.0", Mon, "e1", includeCalendar: true);
        var fromXlsx = PlanningExchangeExcelCodec.Read(PlanningExchangeExcelCodec.Write(document));
        Assert.Equal(document.Tasks, fromXlsx.Tasks);
        Assert.Equal(document.Dependencies, fromXlsx.Dependencies);
        Assert.Equal(document.CalendarExceptions, fromXlsx.CalendarExceptions);
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "plan.csv");
        PlanningExchangeCsvCodec.WriteAtomic(document, path);
        var fromCsv = PlanningExchangeCsvCodec.Read(path);
        Assert.Equal(document.Tasks, fromCsv.Tasks);
        // Dependencies come back in capture order: row 3's FC link first, then row 5's CC link.
        Assert.Equal(new[] { "FC", "CC" }, fromCsv.Dependencies.Select(d => d.Type));
        Assert.True(PlanningExchangeValidator.ValidateCsv(fromCsv).IsValid);
    }

    // Zones, stages, constraints and deadlines go to hidden sheets beside _Planning and come back;
    // a record whose row identity no longer matches is refused.
    [Fact]
    public void ClassificationAndConstraintSheetsRoundTrip()
    {
        var (rows, _) = Sample();
        using var book = new XLWorkbook();
        var planning = book.Worksheets.Add("_Planning");
        // Data starts at sheet row 2, with RowId in column 1 and StableId in column 13, which is
        // where the sheet writers look up row identity.
        for (var i = 0; i < rows.Count; i++)
        {
            planning.Cell(i + 2, 1).Value = rows[i].RowId;
            planning.Cell(i + 2, 13).Value = rows[i].StableId;
        }
        var zone = PlanningClassification.Create("Torre A");
        rows[2].SetClassification(zone, PlanningClassification.Create("Etapa 1"));
        rows[4].SetDateConstraint(PlanningDateConstraint.StartNoEarlierThan, Mon.AddDays(14));
        rows[4].DeadlineDate = Mon.AddDays(30);
        PlanningClassificationSheet.Write(book, rows);
        PlanningConstraintSheet.Write(book, rows);
        // Fresh entries keep only RowId, StableId and IsSummary, so anything asserted after
        // `Apply` must have come from the hidden sheets.
        var fresh = rows.Select(e => new PlanningEntry { RowId = e.RowId, StableId = e.StableId, IsSummary = e.IsSummary }).ToList();
        PlanningClassificationSheet.Apply(book, fresh);
        PlanningConstraintSheet.Apply(book, fresh);
        Assert.Equal((zone, "Etapa 1"), (fresh[2].Zone, fresh[2].Stage?.Label));
        Assert.Equal((PlanningDateConstraint.StartNoEarlierThan, Mon.AddDays(14), Mon.AddDays(30)),
            (fresh[4].DateConstraint, fresh[4].ConstraintDate, fresh[4].DeadlineDate));
        // The stored record still names b, so a row whose StableId no longer matches must be
        // refused.
        fresh[2].StableId = "other";
        Assert.Throws<PlanningClassificationFormatException>(() => PlanningClassificationSheet.Apply(book, fresh));

        // The budget's own save writes them and its open reads them back through the view-model;
        // a row linked to an item takes the item's name.
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "plan.qtk");
        var chapter = new BudgetChapter { Code = "01", Name = "Obra" };
        chapter.Items.Add(new BudgetItem { Code = "1.1", CustomName = "Muros", TypeName = "Muro", Unit = "m2", Quantity = 1, UnitCost = 10 });
        var muros = new PlanningEntry { RowId = 1, StableId = "a", ItemCode = "1.1", Duration = 5 };
        muros.SetClassification(zone, PlanningClassification.Create("Etapa 1"));
        muros.SetDateConstraint(PlanningDateConstraint.FixedStart, Mon.AddDays(14));
        muros.DeadlineDate = Mon.AddDays(30);
        new ExportService().SaveToFile(new[] { chapter }, path, new ExportService.BudgetFileMetadata(),
            planningEntries: new[] { muros }, workCalendar: new WorkCalendar { ProjectStart = Mon });
        // The file is opened and saved once before the read below, so the planning data must
        // survive a full open-and-save cycle.
        ExportTests.OpenAndSave(path);
        var back = ExportTests.OpenAndSave(path).PlanningEntries.Single();
        Assert.Equal(("Muros", zone, "Etapa 1", PlanningDateConstraint.FixedStart, Mon.AddDays(30)),
            (back.Name, back.Zone, back.Stage?.Label, back.DateConstraint, back.DeadlineDate));
        // The fixed start puts the task on `Mon`+14, a Monday, and its 5 work days end on Friday,
        // `Mon`+18.
        Assert.Equal((Mon.AddDays(14), Mon.AddDays(18)), (back.StartDate, back.EndDate));
    }
}
