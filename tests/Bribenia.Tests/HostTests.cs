/*
 * Exercises the Revit-side services against an in-memory model built by Obra: the geometry probe,
 * the technical-sheet writer, the per-document generation tracker, selection restoring, the
 * schedule identity reader and its cache, stable cell references and the opening recapture
 * request. Most tests build an Obra, run one service, then compare the model's element ids,
 * parameters or settings with their earlier state to show that temporary changes were rolled back.
 * The identity reader is used either directly or through StableCellEventHandler, whose queued jobs
 * run only when the external event is raised.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Bribenia.Helpers;
using Bribenia.Models;
using Bribenia.Services;
using Xunit;
using App = Autodesk.Revit.ApplicationServices.Application;

namespace Bribenia.Tests;

public class HostTests
{
    /// <summary>
    /// Built-in instance comments parameter that every test wall carries, starting empty; the
    /// identity reader's checks look at its value.
    /// </summary>
    private static readonly InternalDefinition Comentarios =
        new("Comentarios", SpecTypeId.String.Text, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);

    /// <summary>A model with walls (Marca A/B/A..., Largo 10, 20, 30... ft) and an itemized schedule of them.</summary>
    private sealed class Obra
    {
        public readonly App App = new();
        public readonly Document Doc;
        public readonly Category Muros = new(-2000011, "Muros");
        public readonly InternalDefinition Marca = new("Marca", SpecTypeId.String.Text), Largo = new("Largo", SpecTypeId.Length);
        public readonly List<Element> Muro = new();
        public readonly ViewSchedule Tabla;
        public readonly View Planta;

        /// <summary>
        /// muros sets how many walls to create; copiaDe gives the new schedule an earlier Obra's
        /// schedule UniqueId, so two models share it.
        /// </summary>
        public Obra(int muros = 3, Obra? copiaDe = null)
        {
            Doc = new Document(App, "Obra", "/obras/obra.rvt");
            var marca = Doc.Add(new ParameterElement(Marca)).Id;
            var largo = Doc.Add(new ParameterElement(Largo)).Id;
            // Wall i gets Marca A for even i and B for odd i, and Largo 10*(i+1) ft. Its box is 10
            // ft long from x = 12*i, so walls never overlap. With three walls: A 10 ft, B 20 ft, A
            // 30 ft.
            for (int i = 0; i < muros; i++)
            {
                var e = Doc.Add(new Element { Category = Muros });
                e.AddParameter(Comentarios, "");
                e.AddParameter(Marca, i % 2 == 0 ? "A" : "B");
                e.AddParameter(Largo, 10.0 * (i + 1));
                e.BoundingBox = new BoundingBoxXYZ { Min = new XYZ(i * 12, 0, 0), Max = new XYZ(i * 12 + 10, 1, 3) };
                Muro.Add(e);
            }
            Tabla = Doc.Add(new ViewSchedule(Muros.Id) { Name = "Muros" }, copiaDe?.Tabla.UniqueId);
            Planta = Doc.Add(new View { Name = "Planta 1" });
            // Fields are added inside a transaction; the identity tests expect Marca as field 0
            // and Largo as field 1.
            using var t = new Transaction(Doc, "campos");
            t.Start();
            Tabla.Definition.AddField(new SchedulableField(ScheduleFieldType.Instance, marca));
            Tabla.Definition.AddField(new SchedulableField(ScheduleFieldType.Instance, largo));
            t.Commit();
            // The plan view becomes the active view of the active UI document, whose selection the
            // selection test drives.
            App.ActiveUIDocument = new UIDocument(Doc, Planta);
        }

        public UIApplication Ui => new(App);
        /// <summary>
        /// Every element id in collector order; equal lists before and after a run show that
        /// nothing was left added or deleted.
        /// </summary>
        public List<long> Ids() => new FilteredElementCollector(Doc).ToElementIds().Select(i => i.Value).ToList();
    }

    /// <summary>
    /// Links elements to a budget item by UniqueId, which is how the services find an item's
    /// elements.
    /// </summary>
    private static BudgetItem Partida(params Element[] elementos)
        => new() { CustomName = "Muro", LinkedElementUniqueIds = elementos.Select(e => e.UniqueId).ToList() };

    // The probe counts each element's triangles once, and a family instance empty at coarse is
    // recovered at fine.
    [Fact]
    public void GeometryProbeCountsTrianglesOnceAndRecoversFineGeometry()
    {
        var o = new Obra(1);
        // At coarse detail the wall has two faces of 2 triangles, an empty solid and a nested
        // instance with a 3-triangle mesh, which makes the expected 7.
        o.Muro[0].SetGeometry(ViewDetailLevel.Coarse, new Solid(1, new Face(2), new Face(2)),
            new Solid(0), new GeometryInstance(new GeometryElement(new Mesh(3))));
        var viga = o.Doc.Add(new FamilyInstance { Category = new Category(-2001320, "Armazón estructural") });
        // The beam has geometry only at fine detail, so at coarse it counts as having no mesh and
        // becomes the one retry candidate.
        viga.SetGeometry(ViewDetailLevel.Fine, new Mesh(10));

        var r = GeometryProbe.Run(o.Doc, new[] { ("1.1", Partida(o.Muro[0], viga)), ("1.2", Partida(o.Muro[0])) },
            ViewDetailLevel.Coarse);

        // Two distinct elements overall; item 1.2 repeats the wall already counted under 1.1, so
        // its row shows 0 triangles.
        Assert.Equal((2, 7, 2), (r.Elementos, r.Triangles, r.Rows.Count));
        Assert.Equal((2, 1, 7, 10), (r.Rows[0].Elementos, r.Rows[0].SinMalla, r.Rows[0].Triangles, r.Rows[0].TrianglesFino));
        Assert.Equal((1, 0), (r.Rows[1].Elementos, r.Rows[1].Triangles));
        Assert.Equal((1, 1, 10), (r.Reintento!.Candidatos, r.Reintento.Recuperados, r.Reintento.Triangles));
        // Probing at fine detail gives no retry report at all, not an empty one.
        Assert.Null(GeometryProbe.Run(o.Doc, new[] { ("1.1", Partida(viga)) }, ViewDetailLevel.Fine).Reintento);
    }

    // The sheet takes the schedule's rows, groups the item's elements by a field with their
    // lengths, captures two isometric views, writes the PDF and leaves the model as it was.
    [Fact]
    public void TechnicalSheetIsWrittenAsPdfAndTheModelIsLeftUntouched()
    {
        var o = new Obra();
        o.Doc.Add(new ViewFamilyType(ViewFamily.ThreeDimensional));
        o.Doc.Add(new FillPatternElement(new FillPattern("Sólido", true)));
        o.Doc.Add(new Element { Category = new Category(-2000240, "Niveles", false, CategoryType.Annotation) });
        string? status = null;
        var handler = new TechnicalSheetEventHandler();
        handler.Setup(o.Doc, s => status = s);
        // A random six-character suffix keeps the PDF name distinct between runs.
        var sheet = new TechnicalSheet { ItemCode = "E01", ItemName = "Muro test" + Guid.NewGuid().ToString("N")[..6] };
        // Taken after the setup additions, so only elements left behind by the handler would
        // change the list.
        var before = o.Ids();

        // Execute's retry dialog needs WPF, which does not load here: its one pass runs directly.
        typeof(TechnicalSheetEventHandler).GetMethod("RunOnce", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .Invoke(handler, new object[] { o.Ui, sheet, o.Tabla.Id, o.Muro.Select(m => m.Id.Value).ToList(), true,
                new List<long> { o.Planta.Id.Value }, "Marca", "Largo", new List<long>() });

        // Expected output: the item code and the name with spaces turned into underscores, under
        // the user's Documents folder.
        var pdf = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Bribenia", "Fichas",
            "Ficha_E01_" + sheet.ItemName.Replace(' ', '_') + ".pdf");
        try
        {
            Assert.Equal("Ficha técnica generada: " + Path.GetFileName(pdf), status);
            Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(pdf), 0, 4));
            Assert.Equal(new[] { "Marca", "Largo" }, sheet.ScheduleHeaders);
            // Row 1 is the second wall: Marca B, and 20 ft shown in metres as 6.096.
            Assert.Equal(new[] { "B", "6.096" }, sheet.ScheduleRows[1]);
            Assert.Equal(new[] { ("A", 2), ("B", 1) }, sheet.Despiece.Select(g => (g.Label, g.Count)));
            // Walls 0 and 2 share Marca A. Their 30 ft and 10 ft appear as 9.14 and 3.05, longest
            // first. The total 12.192 m is stored rounded, so it equals 12.19 to nine places.
            Assert.Equal(new[] { (9.14, 1), (3.05, 1) }, sheet.Despiece[0].Rows.Select(r => (r.Length, r.Count)));
            Assert.Equal(12.19, sheet.Despiece[0].TotalValue, 9);
            // The two automatic 3D captures come first, then the plan view passed in the
            // selected-views list.
            Assert.Equal(new[] { TechnicalSheetImageKind.Auto3D, TechnicalSheetImageKind.Auto3D, TechnicalSheetImageKind.SelectedView },
                sheet.Images.Select(i => i.Kind));
            // No override remains on the plan view for a wall, so any override the handler applied
            // was removed.
            Assert.Null(o.Planta.GetElementOverrides(o.Muro[0].Id).ProjectionLineColor);
            Assert.Equal(before, o.Ids());
        }
        finally { File.Delete(pdf); }
    }

    // Wrappers of one open model share its generation; a change advances it, a temporary read's
    // own transactions do not, and a closed and reopened document starts a new lifetime.
    [Fact]
    public void DocumentGenerationFollowsChangesClosingAndReopening()
    {
        var o = new Obra(1);
        // A document the tracker has not registered reads as default until EnsureOpenInApiContext
        // registers it.
        Assert.Equal(default, RevitDocumentContext.Read(o.Doc));
        Assert.True(RevitDocumentContext.EnsureOpenInApiContext(o.Doc));
        var first = RevitDocumentContext.Read(o.Doc);
        // NewWrapper gives a second object for the same open document; once registered, it reads
        // the same state as the first.
        var otro = o.Doc.NewWrapper();
        Assert.Equal(default, RevitDocumentContext.Read(otro));
        Assert.True(RevitDocumentContext.EnsureOpenInApiContext(otro));
        Assert.Equal(first, RevitDocumentContext.Read(otro));
        Assert.True(RevitDocumentContext.IsSameInApiContext(otro, o.Doc));

        using (var scope = RevitDocumentContext.BeginTemporaryRead(otro))
            Assert.False(RevitDocumentContext.RecordChange(o.Doc, new[] { scope.TransactionName("leer") }));
        Assert.Equal(first, RevitDocumentContext.Read(o.Doc));
        Assert.True(RevitDocumentContext.RecordChange(otro, new[] { "Muro" }));
        Assert.Equal(first.Generacion + 1, RevitDocumentContext.Read(o.Doc).Generacion);

        // MarkClosed clears the state for every wrapper. Registering again yields a new Instancia,
        // so earlier readings no longer match.
        RevitDocumentContext.MarkClosed(o.Doc);
        Assert.Equal(default, RevitDocumentContext.Read(otro));
        Assert.True(RevitDocumentContext.EnsureOpenInApiContext(o.Doc));
        Assert.NotEqual(first.Instancia, RevitDocumentContext.Read(o.Doc).Instancia);

        // Once the document itself is closed, registration fails, comparisons are false and
        // starting a temporary read throws.
        o.Doc.Close();
        Assert.False(RevitDocumentContext.EnsureOpenInApiContext(o.Doc));
        Assert.False(RevitDocumentContext.IsSameInApiContext(o.Doc, otro));
        Assert.Throws<InvalidOperationException>(() => RevitDocumentContext.BeginTemporaryRead(o.Doc));
    }

    // The user's selection comes back after a temporary read, but never over a new selection
    // nor after the document changed.
    [Fact]
    public void SelectionIsRestoredAfterATemporaryReadOnlyWhenNothingMoved()
    {
        var o = new Obra(2);
        var sel = o.App.ActiveUIDocument!.Selection;
        IList<Reference> Pick(Element e) => new List<Reference> { new(e) };

        // First case: the selection is cleared during the read and comes back on Dispose.
        sel.SetReferences(Pick(o.Muro[0]));
        var scope = RevitReadSelectionScope.Capture(o.Doc)!;
        sel.SetElementIds(new List<ElementId>());
        scope.Dispose();
        Assert.Equal(o.Muro[0].Id, Assert.Single(sel.GetReferences()).ElementId);

        // Second case: the user picks another wall meanwhile, and Dispose keeps that new pick.
        scope = RevitReadSelectionScope.Capture(o.Doc)!;
        sel.SetReferences(Pick(o.Muro[1]));
        scope.Dispose();
        Assert.Equal(o.Muro[1].Id, Assert.Single(sel.GetReferences()).ElementId);

        // Third case: a change recorded for the document during the scope stops the restore, so
        // the cleared selection stays empty.
        scope = RevitReadSelectionScope.Capture(o.Doc)!;
        sel.SetElementIds(new List<ElementId>());
        RevitDocumentContext.RecordChange(o.Doc, new[] { "otro" });
        scope.Dispose();
        Assert.Empty(sel.GetReferences());
    }

    /// <summary>
    /// Queues one read on the handler and raises the event at once, so body is set before
    /// returning. allCells asks for every cell rather than only the stamp column. Passing a handler
    /// lets a test reuse one that had a refused request.
    /// </summary>
    private static ScheduleBody? ReadThroughHandler(Obra o, bool allCells = true, StableCellEventHandler? handler = null)
    {
        handler ??= new StableCellEventHandler();
        var ev = ExternalEvent.Create(handler);
        ScheduleBody? body = null;
        Assert.True(handler.TryEnqueue(ev, reader =>
        {
            // The handler raises this flag for the whole job, before the reader starts.
            Assert.True(StableCellEventHandler.ReadingTemporaryIdentity);
            body = reader.ReadBody(o.Tabla, o.Doc, allCells);
        }));
        ev.Run(o.Ui);
        return body;
    }

    // The identity read returns each row with its element's UniqueId and the columns' field ids,
    // and rolls everything back: no parameter, binding, schedule or value is left, and the user's
    // shared-parameter file setting is restored.
    [Fact]
    public void ScheduleIdentityReadGivesEachRowItsElementAndLeavesNoTrace()
    {
        var o = new Obra();
        // A user setting that the reader must put back after pointing at its own parameter file.
        o.App.SharedParametersFilename = "/usuario/params.txt";
        var before = o.Ids();

        var body = ReadThroughHandler(o)!;

        // The stamp column is appended after the schedule's fields with field id -1. Row 0 holds
        // the headers, so data rows start at 1.
        Assert.Equal(new[] { "Marca", "Largo", IdentityStampPolicy.NombreDelParametro }, body.ColumnNames);
        Assert.Equal(new[] { 0, 1, -1 }, body.ColumnFieldIds!);
        Assert.Equal(2, body.IdColumnIndex);
        Assert.Equal(o.Muro.Select(m => m.UniqueId), body.Rows.Skip(1).Select(r => r[2]));
        // Wall 0: Marca A, and 10 ft shown in metres as 3.048.
        Assert.Equal(new[] { "A", "3.048" }, body.Rows[1][..2]);
        Assert.Equal(before, o.Ids());
        Assert.All(o.Muro, m => Assert.Null(m.get_Parameter(IdentityStampPolicy.GuidParametro)));
        Assert.Equal("/usuario/params.txt", o.App.SharedParametersFilename);
        // Still only the two original fields, so the temporary stamp field was removed.
        Assert.Equal(2, o.Tabla.Definition.GetFieldCount());

        // A refused request takes its job back: it never runs on a later event.
        var handler = new StableCellEventHandler();
        var ev = ExternalEvent.Create(handler);
        bool ran = false;
        // Refusing makes TryEnqueue return false. The later successful read through the same
        // handler is what shows the job was dropped.
        ev.Refusing = true;
        Assert.False(handler.TryEnqueue(ev, _ => ran = true));
        ev.Refusing = false;
        Assert.NotNull(ReadThroughHandler(o, true, handler));
        Assert.False(ran);
    }

    // The short read keeps only the id cell of stamped rows; the cache serves it again until the
    // table's element count changes, and never serves a short read to a full request.
    [Fact]
    public void IdentityCacheFollowsTheTableSizeAndTheCellsAsked()
    {
        var o = new Obra(2);
        var reader = new ScheduleIdentityReader();
        // A default read is short: the Marca and Largo cells are null and only the stamp cell
        // holds the UniqueId.
        var corta = reader.ReadBody(o.Tabla, o.Doc)!;
        Assert.Equal(new[] { null, null, o.Muro[0].UniqueId }, corta.Rows[1]);
        Assert.Same(corta, reader.ReadBody(o.Tabla, o.Doc));
        // The 2 matches the table's element count and true asks for all cells; only a short body
        // is cached so far.
        Assert.False(reader.TieneEnCache(o.Tabla.UniqueId, 2, true));
        var completa = reader.ReadBody(o.Tabla, o.Doc, true)!;
        // A cached full body also answers a later short request.
        Assert.Same(completa, reader.ReadBody(o.Tabla, o.Doc));
        // A third wall changes the count, so the next read is fresh: a header plus three rows.
        o.Doc.Add(new Element { Category = o.Muros }).AddParameter(Comentarios, "");
        Assert.Equal(4, reader.ReadBody(o.Tabla, o.Doc)!.Rows.Count);

        // A copy of the model repeats the schedule's UniqueId: its body is its own.
        var copia = new Obra(3, o);
        // copia has three walls and o's schedule UniqueId, yet row 1 holds copia's own first wall.
        Assert.Equal(copia.Muro[0].UniqueId, reader.ReadBody(copia.Tabla, copia.Doc)!.Rows[1][2]);
    }

    // Tables the reader must not stamp give no body: read-only models, grouped elements; a comment
    // equal to the element's own UniqueId is reported and left alone; a leftover binding is purged.
    [Fact]
    public void IdentityReadRefusesWhatItMustNotTouchAndPurgesLeftovers()
    {
        var o = new Obra(2);
        // Each refusal case is set and undone before the next, so one condition applies at a time.
        o.Doc.IsReadOnly = true;
        Assert.Null(new ScheduleIdentityReader().ReadBody(o.Tabla, o.Doc));
        o.Doc.IsReadOnly = false;
        o.Muro[1].GroupId = new ElementId(5);
        Assert.Null(new ScheduleIdentityReader().ReadBody(o.Tabla, o.Doc));
        o.Muro[1].GroupId = ElementId.InvalidElementId;

        using (var t = new Transaction(o.Doc, "comentario"))
        {
            t.Start();
            // Writing the wall's own UniqueId into its comment makes it look like a stamp left
            // behind.
            o.Muro[0].get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)!.Set(o.Muro[0].UniqueId);
            t.Commit();
        }
        var reader = new ScheduleIdentityReader();
        Assert.NotNull(reader.ReadBody(o.Tabla, o.Doc));
        // The read still succeeds but reports one suspicious comment, with that wall's id as the
        // sample, and leaves the comment as written.
        Assert.Equal((1, o.Muro[0].Id.Value), (reader.UltimoResiduo!.ComentariosSospechosos, Assert.Single(reader.UltimoResiduo.Muestra)));
        Assert.Equal(o.Muro[0].UniqueId, o.Muro[0].get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)!.AsString());

        // A binding left by an interrupted session.
        var file = Path.GetTempFileName();
        // The temporary file starts with the policy's header, so it can be opened as a shared
        // parameter file.
        File.WriteAllText(file, IdentityStampPolicy.CabeceraDelArchivoDeParametros());
        o.App.SharedParametersFilename = file;
        var def = o.App.OpenSharedParameterFile()!.Groups.Create("Bribenia").Definitions.Create(
            new ExternalDefinitionCreationOptions(IdentityStampPolicy.NombreDelParametro, SpecTypeId.String.Text) { GUID = IdentityStampPolicy.GuidParametro });
        var cats = o.App.Create.NewCategorySet();
        cats.Insert(o.Muros);
        // Binds the stamp parameter to walls, as an interrupted read would leave it. The next read
        // purges it and counts one purged parameter.
        using (var t = new Transaction(o.Doc, "resto")) { t.Start(); o.Doc.ParameterBindings.Insert(def, o.App.Create.NewInstanceBinding(cats), GroupTypeId.IdentityData); t.Commit(); }
        reader = new ScheduleIdentityReader();
        Assert.NotNull(reader.ReadBody(o.Tabla, o.Doc));
        Assert.Equal(1, reader.UltimoResiduo!.ParametrosPurgados);
        Assert.Null(SharedParameterElement.Lookup(o.Doc, IdentityStampPolicy.GuidParametro));
        File.Delete(file);
    }

    // A stable cell token survives the formula text, and the read policy finds the cell's value by
    // field and element, in the order of its checks.
    [Fact]
    public void StableCellTokenResolvesToTheLiveValueByFieldAndElement()
    {
        var o = new Obra();
        var reader = new ScheduleIdentityReader();
        // Points at field 1 (Largo) of the third wall, whose 30 ft reads as 9.144 m.
        var cell = new StableCellReference("obra", o.Tabla.UniqueId, 1, o.Muro[2].UniqueId, "Muros", "Largo", "Muro 3");
        var token = StableCellToken.Build(cell);
        // The shared reference pattern finds the token inside formula text, and its three captured
        // groups decode back to an equal cell.
        var m = TableRefHelper.RefPattern.Match("=" + token + "*2");
        Assert.True(StableCellToken.TryDecode(m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value, out var decoded));
        Assert.Equal(cell, decoded);

        var tabla = new TablaParaCeldaEstable(o.Tabla.UniqueId, true, false);
        Func<ScheduleBody?> cuerpo = () => reader.ReadBody(o.Tabla, o.Doc, true);
        // Each failure comes from one change: another model key, a non-itemized table, a field id
        // the body lacks, or field 0, whose cell is the text "A" rather than a number.
        Assert.Equal(9.144, StableCellReadPolicy.Leer(cell, "obra", tabla, cuerpo).Value);
        Assert.Equal(StableCellValueFailure.ModelMismatch, StableCellReadPolicy.Leer(cell, "otra", tabla, cuerpo).Failure);
        Assert.Equal(StableCellValueFailure.ScheduleNotItemized, StableCellReadPolicy.Leer(cell, "obra", tabla with { Itemizada = false }, cuerpo).Failure);
        Assert.Equal(StableCellValueFailure.MissingColumn, StableCellReadPolicy.Leer(cell with { FieldId = 7 }, "obra", tabla, cuerpo).Failure);
        Assert.Equal(StableCellValueFailure.InvalidValue, StableCellReadPolicy.Leer(cell with { FieldId = 0 }, "obra", tabla, cuerpo).Failure);
        // A body marked as lacking data-row cells cannot resolve any cell.
        var shortBody = reader.ReadBody(o.Tabla, o.Doc)! with { CeldasDeFilasDeDatos = false };
        Assert.Equal(StableCellValueFailure.MissingDataCells, StableCellValueResolver.Resolve(shortBody, cell).Failure);

        // A 40,000-character value does not stop a prospective formula from being stored; a NaN
        // input does stop it.
        Assert.True(StableCellFormulaPolicy.CanStoreProspective("=" + token, new Dictionary<string, string> { ["x"] = new string('m', 40_000) }));
        Assert.False(StableCellFormulaPolicy.CanStore("=1", new Dictionary<string, double> { ["a"] = double.NaN }, null));
    }

    // The measurement snapshot sees any progress change; the opening recapture runs only while
    // the same document and opening hold when its turn comes; the fix report tallies per item.
    [Fact]
    public async Task MeasurementSnapshotRecaptureRequestAndIdentityFixReport()
    {
        var item = new BudgetItem();
        item.ElementProgress[7] = 40;
        // The snapshot still matches until the progress history changes.
        var snap = ElementMeasurementSnapshot.Capture(item);
        Assert.True(snap.Matches(item));
        item.ElementProgressHistory.Add(new ElementProgressRecord { ModelKey = "m", UniqueId = "u", ProgressPercent = 50 });
        Assert.False(snap.Matches(item));

        var o = new Obra(1);
        var chapters = new List<BudgetChapter> { new(), new() };
        chapters[0].Items.Add(item);
        var request = new OpeningRecaptureRequest(o.Doc, "/p/a.xlsx", chapters, 3);
        // The path compares without regard to case. Another wrapper, a reordered chapter list, or
        // a new item in any chapter makes it a different opening.
        Assert.True(request.IsCurrent(o.Doc, "/P/A.xlsx", chapters, false, 3));
        Assert.False(request.IsCurrent(o.Doc.NewWrapper(), "/p/a.xlsx", chapters, false, 3));
        Assert.False(request.IsCurrent(o.Doc, "/p/a.xlsx", chapters.AsEnumerable().Reverse(), false, 3));
        chapters[1].Items.Add(new BudgetItem());
        Assert.False(request.IsSameOpening("/p/a.xlsx", chapters, false, 3));

        bool current = true, recaptured = false;
        // The scheduler marks the state stale before running the job, so the job sees it as not
        // current. It returns false and the recapture callback is never called.
        var ran = await request.RunAsync(job => { current = false; return Task.FromResult(job()); }, () => current, () => recaptured = true);
        Assert.False(ran || recaptured);

        var fix = new IdentityFixResult();
        fix.Items.Add(new IdentityItemOutcome(item, ResultadoDeVinculoIdentidad.Resuelto));
        fix.Items.Add(new IdentityItemOutcome(new BudgetItem(), ResultadoDeVinculoIdentidad.SaltadoPorGuard));
        fix.Items.Add(new IdentityItemOutcome(new BudgetItem(), ResultadoDeVinculoIdentidad.SinIdentidad));
        // Both skip kinds count as skipped, only one of them under SaltadosPorGuard, and none
        // under SaltadosPorModelo.
        Assert.Equal((1, 2, 1, 0), (fix.Corregidos, fix.Saltados, fix.SaltadosPorGuard, fix.SaltadosPorModelo));
        Assert.Equal(ResultadoDeVinculoIdentidad.Resuelto, fix.De(item).Resultado);
    }
}
