/*
 * Tests for how a budget line stays tied to schedule rows and model elements. They cover link
 * seals and their canonical text, classifying and locating the sealed row, reading plans that take
 * one capture per table, verification sessions that publish members and quantities, and progress
 * tickets that write weighted per-element progress. The first half works on in-memory views
 * (Vista, Cuerpo) over a three-element document. The Obra class builds walls, a schedule and a
 * BudgetViewModel, so that sync, progress and reopening are driven through the view model and its
 * queued read event. The fixtures are internal so that McpTests can reuse them.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Bribenia.Helpers;
using Bribenia.Models;
using Bribenia.Services;
using Bribenia.Services.Pertenencia;
using Bribenia.ViewModels;
using Xunit;
using App = Autodesk.Revit.ApplicationServices.Application;

namespace Bribenia.Tests;

public class PertenenciaTests
{
    /// <summary>
    /// Model is the key that the seals, the lines and the element query all share. Tabla pairs it
    /// with Suid, and the ! relies on Crear accepting these values, since it returns null for a
    /// blank id.
    /// </summary>
    internal const string Model = "M";
    internal const string Suid = "0b3c1f2e-1234-4a5b-8c9d-0123456789ab-0001e240";
    internal const string U1 = "1a2b3c4d-0000-4000-8000-000000000001-00000101";
    internal const string U2 = "1a2b3c4d-0000-4000-8000-000000000002-00000102";
    const string U3 = "1a2b3c4d-0000-4000-8000-000000000003-00000103";
    static readonly ClaveDeTabla Tabla = ClaveDeTabla.Crear(Model, Suid)!;
    // The schedule's elements in a stand-in model, read by the program's element query.
    static readonly Document Modelo = CrearModelo();
    /// <summary>
    /// Doc reads the document state afresh on each access. Tests that need another generation make
    /// a with-copy of it.
    /// </summary>
    static EstadoDelDocumento Doc => RevitDocumentContext.Read(Modelo);
    static IConsultaDeElementos Consulta() => new ConsultaDeElementos(Modelo, Model);

    static Document CrearModelo()
    {
        // Registers three elements under the unique ids U1 to U3 and opens the document in the API
        // context, so they can be looked up by unique id.
        var doc = new Document(new App(), "M", "/m.rvt");
        foreach (var uid in new[] { U1, U2, U3 }) doc.Add(new Element(), uid);
        RevitDocumentContext.EnsureOpenInApiContext(doc);
        return doc;
    }

    // A grouped schedule: field 10 is the level it groups by, field 30 the volume.
    internal static VistaDeTabla Vista(string[][]? filas = null, bool itemizada = false, int[]? agrupadores = null,
        int[]? visibles = null, int[]? calculados = null)
    {
        // The defaults give a definition that is not itemized, with fields 10 and 30 visible, 10
        // as the only grouping field and no calculated field. The casts throw if creation is
        // rejected, which fails the test at once.
        var def = ((CreacionDeDefinicion.Creada)DefinicionViva.Crear(
            itemizada, false, visibles ?? [10, 30], agrupadores ?? [10], calculados ?? [])).Definicion;
        filas ??= [["Nivel 1", "12.5"], ["Nivel 2", "7"]];
        // Each raw row gets its own empty BudgetItem. The default rows put Nivel 1 at 12.5 and
        // Nivel 2 at 7.
        var creada = VistaDeTabla.Desde(Tabla, def, filas.Select(f => new FilaCruda(f, new BudgetItem())).ToList());
        return ((CreacionDeVista.Creada)creada).Vista;
    }

    // The elements under the groups, one per row, with their UniqueId column.
    internal static ScheduleBody Cuerpo() => new(
        [[U1, "Nivel 1", "5"], [U2, "Nivel 1", "7.5"], [U3, "Nivel 2", "7"]], 0, ["Id", "Nivel", "Volumen"], true, 0, [-1, 10, 30], 0);

    /// <summary>
    /// The seal for the grouped row whose field 10 value is Nivel 1 in Tabla.
    /// </summary>
    internal static SelloDeEnlace SelloNivel1()
        => ((CreacionDeSello.Creado)SelloDeEnlace.FilaAgrupada(Tabla, [ValorDeAgrupador.Crear(10, "Nivel 1")!])).Sello;

    /// <summary>
    /// A line already sealed to that row: schedule Suid with id 7, column field 30, and base
    /// quantity 12.5, which is U1's 5 plus U2's 7.5 in Cuerpo. It also has a planning entry,
    /// because progress needs one.
    /// </summary>
    static BudgetItem Partida() => new()
    {
        Code = "1.1", SourceModelKey = Model, SourceScheduleUniqueId = Suid, SourceScheduleIdValue = 7,
        SourceColumnFieldId = 30, LinkedBaseQuantity = 12.5, SourceLinkSeal = SelloNivel1().Serializar(),
        PlanningData = new PlanningEntry(),
    };

    static (SesionDeComprobacion Sesion, ContextoVigente Contexto, CapturaDeTabla Captura) Capturar(
        BudgetItem item, SesionDeComprobacion? sesion = null)
    {
        // Runs a reading plan for this one line and feeds the pass the default view and body with
        // the same document state twice, since a differing second state is reported as
        // ContextoCambio. A session can be passed in to read again within it.
        sesion ??= new SesionDeComprobacion();
        var leidas = PlanDeLectura.Crear([item]).Ejecutar(sesion,
            (t, pasada) => pasada.RecibirCaptura(t, Vista(), Cuerpo(), Doc, Doc, Consulta(), true));
        // Freezes a context for model M from the current document state and returns it with the
        // table's capture.
        return (sesion, sesion.Ahora(new Dictionary<string, EstadoDelDocumento> { [Model] = Doc }), leidas[Tabla].Captura!);
    }

    // Publishes the members, opens a progress ticket and prepares 50% / 100% on the two elements.
    static (BudgetItem Item, SesionDeComprobacion Sesion, ContextoVigente Contexto, TicketDeAvance Ticket,
        List<ElementProgressEntry> Entradas, ResultadoDeVerificacion Fresca, CambioDeAvance Cambio) Preparado()
    {
        var item = Partida();
        var (sesion, contexto, captura) = Capturar(item);
        // Publishing must succeed before the ticket is opened, and the assertion stops the fixture
        // at this point if it fails.
        Assert.True(sesion.Publicar([sesion.Verificar(item, captura, contexto)], contexto, () => { }));
        var ticket = sesion.AbrirAvance(item, contexto, out _)!;
        // The ticket's entries are keyed by the elements' unique ids, so each one is found below
        // by U1 or U2.
        var entradas = ticket.CrearEntradas();
        entradas.Single(e => e.UniqueId == U1).ProgressPercent = 50;
        entradas.Single(e => e.UniqueId == U2).ProgressPercent = 100;
        // Without a fresh reading no change is prepared.
        Assert.Null(sesion.PrepararAvance(ticket, item, entradas, contexto, out _));
        // A second capture in the same session supplies the fresh verification that the call above
        // lacked.
        var fresca = sesion.Verificar(item, Capturar(item, sesion).Captura, contexto);
        var cambio = sesion.PrepararAvance(ticket, item, entradas, fresca, contexto, out _)!;
        return (item, sesion, contexto, ticket, entradas, fresca, cambio);
    }

    // A seal is written in one canonical form and read back equal.
    [Fact]
    public void SealRoundTripsInItsCanonicalForm()
    {
        var sello = SelloNivel1();
        string texto = sello.Serializar();
        // The canonical text is the qtk-link/1; prefix, then compact JSON with keys n, m, s and g
        // in this order and no spaces. The group value is kept as given.
        Assert.Equal("qtk-link/1;{\"n\":1,\"m\":\"M\",\"s\":\"" + Suid + "\",\"g\":[[10,\"Nivel 1\"]]}", texto);
        Assert.Equal(sello, Assert.IsType<LecturaDeSello.Vigente>(LecturaDeSello.Leer(texto)).Sello);
        // The data-row kind keeps the number 2 that stored seals carry.
        Assert.Equal(NaturalezaDelVinculo.FilaIndividual, SelloDeEnlace.NaturalezaDelPreflight(LinkKind.DataRow, true));
        // A non-grouped seal for a single data row serializes with n equal to 2.
        var fila = ((CreacionDeSello.Creado)SelloDeEnlace.NoAgrupada(NaturalezaDelVinculo.FilaIndividual, Tabla)).Sello;
        Assert.StartsWith("qtk-link/1;{\"n\":2,", fila.Serializar());
    }

    [Fact]
    public void SealChangedByOneByteIsNotComparable()
    {
        // Each case alters the canonical text slightly, and no deviation is normalized. An unknown
        // n, an added space or a trailing space is Malformado, another version after the slash is
        // VersionDesconocida, and a different first character is NoEsUnSello.
        string texto = SelloNivel1().Serializar();
        (string, MotivoNoCotejable)[] casos =
        [
            (texto.Replace("\"n\":1", "\"n\":5"), MotivoNoCotejable.Malformado),
            (texto.Replace(",\"m\"", ", \"m\""), MotivoNoCotejable.Malformado),
            (texto + " ", MotivoNoCotejable.Malformado),
            (texto.Replace("/1;", "/2;"), MotivoNoCotejable.VersionDesconocida),
            ("x" + texto[1..], MotivoNoCotejable.NoEsUnSello),
        ];
        foreach (var (cambiado, motivo) in casos)
            Assert.Equal(motivo, Assert.IsType<LecturaDeSello.NoCotejable>(LecturaDeSello.Leer(cambiado)).Motivo);
    }

    // The line's link is classified from its seal, its table and a leading stable cell.
    [Fact]
    public void LinkIsClassifiedBySealTableAndStableCell()
    {
        var item = Partida();
        // The sealed line, with no formula, classifies as an MCP link with the no-formula form.
        var ctx = ContextoDelVinculo.DesdePartida(item);
        Assert.Equal((OrigenDelVinculo.EnlaceMcp, FormaDeLaCantidad.SinFormula), (ctx.Origen, ctx.Forma));
        // The line's seal is matched against the live view, and the Nivel 1 group is found by
        // identity at row 0.
        var decision = LocalizadorDeGrupo.Decidir(ctx, LecturaDeSello.DesdePartida(item), new CreacionDeVista.Creada(Vista()));
        Assert.Equal(0, Assert.IsType<DecisionDeLocalizacion.PorIdentidad>(decision).Fila.Indice);
        // A whole-table seal for model N instead of M belongs to another link, so the classifier
        // abstains with SelloDeOtroVinculo.
        var otra = ((CreacionDeSello.Creado)SelloDeEnlace.NoAgrupada(NaturalezaDelVinculo.TablaEntera, ClaveDeTabla.Crear("N", Suid)!)).Sello;
        Assert.Equal(MotivoDeAbstencion.SelloDeOtroVinculo,
            Assert.IsType<ClasificacionDelVinculo.Desconocido>(ClasificadorDeVinculo.Clasificar(ctx, new LecturaDeSello.Vigente(otra), null)).Motivo);
        // With no seal and no formula, there is no group identity to go on.
        Assert.Equal(MotivoDeAbstencion.SinIdentidadDeGrupo,
            Assert.IsType<ClasificacionDelVinculo.Desconocido>(ClasificadorDeVinculo.Clasificar(ctx, new LecturaDeSello.Ausente(), null)).Motivo);
        // Unsealed, an absolute formula that starts with a stable cell of this table and field delegates to it.
        item.QuantityFormula = "=" + StableCellToken.Build(new StableCellReference(Model, Suid, 30, U1, "Muros", "Volumen", "Nivel 1")) + "*2";
        var conCelda = ContextoDelVinculo.DesdePartida(item);
        Assert.Equal(FormaDeLaCantidad.Absoluta, conCelda.Forma);
        Assert.Equal(Delegacion.CeldaEstablePrimaria,
            Assert.IsType<ClasificacionDelVinculo.NoAgrupado>(ClasificadorDeVinculo.Clasificar(conCelda, new LecturaDeSello.Ausente(), null)).Delegacion);
    }

    // Re-sync publishes the located group row with its live quantity.
    [Fact]
    public void GroupResyncPublishesTheLocatedRow()
    {
        var item = Partida();
        // The row is found by its key even though it moved to index 1. "13,25 m³" is read as 13.25
        // for both the live base and the published quantity.
        var r = Assert.IsType<ResultadoDeSyncDeGrupo.Fila>(SyncDeGrupo.Resolver(item,
            () => new CreacionDeVista.Creada(Vista([["Nivel 2", "7"], ["Nivel 1", "13,25 m³"]]))));
        Assert.Equal((1, 13.25, 13.25), (r.Localizada.Indice, r.BaseViva, r.FilaPublicada.Quantity));
        // Several sources and no formula: it abstains before any capture.
        item.MergedScheduleIds = [9];
        var abstencion = SyncDeGrupo.Resolver(item, () => throw new InvalidOperationException());
        Assert.Equal(MotivoDeAbstencion.MultiAporteSinTerminoBase, Assert.IsType<ResultadoDeSyncDeGrupo.Abstencion>(abstencion).Motivo);
    }

    [Fact]
    public void GroupRowIsLocatedOnlyUnderTheSealedGrouping()
    {
        var sello = SelloNivel1();
        // Returns why Localizar abstains for a view. Each case changes one aspect of the default
        // view.
        MotivoDeAbstencion Motivo(VistaDeTabla v) => Assert.IsType<DecisionDeLocalizacion.Abstenerse>(
            LocalizadorDeGrupo.Localizar(sello, new CreacionDeVista.Creada(v))).Motivo;
        // A group row that matches twice is not told apart by position.
        Assert.Equal(MotivoDeAbstencion.ClaveRepetida, Motivo(Vista([["Nivel 1", "5"], [" Nivel 1", "7"]])));
        Assert.Equal(MotivoIdentidad.Ambiguo,
            McpGroupedRowIdentityResolver.Resolve(Cuerpo(), Vista([["Nivel 1", "5"], ["Nivel 1", "7"]]), 0).Motivo);
        // Matching is case-sensitive, so nivel 1 is not found.
        Assert.Equal(MotivoDeAbstencion.GrupoNoEncontrado, Motivo(Vista([["nivel 1", "5"]])));
        // Each remaining case moves the definition away from the sealed grouping: itemized, an
        // added grouping field 20, field 10 calculated, or field 10 hidden with rows that keep
        // only the volume.
        Assert.Equal(MotivoDeAbstencion.TablaAhoraItemizada, Motivo(Vista(itemizada: true)));
        Assert.Equal(MotivoDeAbstencion.AgrupacionCambio, Motivo(Vista(agrupadores: [10, 20])));
        Assert.Equal(MotivoDeAbstencion.AgrupadorConValorCalculado, Motivo(Vista(calculados: [10])));
        Assert.Equal(MotivoDeAbstencion.AgrupadorOculto, Motivo(Vista([["12.5"]], visibles: [30])));
    }

    // A snapshot is one reading, copied, and refused whole when a row does not fit.
    [Fact]
    public void ScheduleSnapshotIsACopyOfOneReading()
    {
        var def = ((CreacionDeDefinicion.Creada)DefinicionViva.Crear(false, false, [10, 30], [10], [])).Definicion;
        var celdas = new List<string> { "Nivel 1", "12.5" };
        var vista = ((CreacionDeVista.Creada)VistaDeTabla.Desde(Tabla, def, [new FilaCruda(celdas, new BudgetItem())])).Vista;
        // Changing the source list after creation leaves the view unchanged, so Desde keeps its
        // own copy of the cells.
        celdas[0] = "Nivel 9";
        Assert.Equal(("Nivel 1", "12.5"), (vista.Celda(0, 10), vista.Celda(0, 30)));
        // The row hash follows the captured text, so it differs from the hash of a view built with
        // Nivel 9.
        Assert.NotEqual(Vista([["Nivel 9", "12.5"]]).HashDeFila(0), vista.HashDeFila(0));
        // One row of the wrong width rejects the whole view with AnchoDistinto, not just that row.
        Assert.Equal(MotivoDeCapturaInvalida.AnchoDistinto, Assert.IsType<CreacionDeVista.Rechazada>(
            VistaDeTabla.Desde(Tabla, def, [new FilaCruda(celdas, new BudgetItem()), new FilaCruda(["x"], new BudgetItem())])).Motivo);
        // A field listed twice among the visible fields rejects the definition, and a blank
        // schedule id gives no table key.
        Assert.IsType<CreacionDeDefinicion.Rechazada>(DefinicionViva.Crear(false, false, [10, 10], [10], []));
        Assert.Null(ClaveDeTabla.Crear(Model, " "));
        // Group values are trimmed but stay case-sensitive.
        Assert.Equal(ValorDeAgrupador.Crear(10, " Nivel 1 "), ValorDeAgrupador.Crear(10, "Nivel 1"));
        Assert.NotEqual(ValorDeAgrupador.Crear(10, "nivel 1"), ValorDeAgrupador.Crear(10, "Nivel 1"));
    }

    // The plan reads each sealed table once; a pass takes one capture per table.
    [Fact]
    public void ReadingPlanTakesOneCapturePerTable()
    {
        // Two lines sealed to the same table, plus an unlinked manual line, produce a plan with
        // Tabla alone.
        var plan = PlanDeLectura.Crear([Partida(), Partida(), new BudgetItem { Code = "manual" }]);
        Assert.Equal([Tabla], plan.Tablas);
        var sesion = new SesionDeComprobacion();
        var pasada = sesion.NuevaPasada();
        // Within one pass, a second capture of the same table is refused as CapturaRepetida. Each
        // later case starts a new pass, so only its own fault is reported.
        Assert.NotNull(pasada.RecibirCaptura(Tabla, Vista(), Cuerpo(), Doc, Doc, Consulta(), true).Captura);
        Assert.Equal(MotivoDePertenencia.CapturaRepetida, pasada.RecibirCaptura(Tabla, Vista(), Cuerpo(), Doc, Doc, Consulta(), true).Motivo);
        Assert.Equal(MotivoDePertenencia.ContextoCambio, sesion.NuevaPasada()
            .RecibirCaptura(Tabla, Vista(), Cuerpo(), Doc, Doc with { Generacion = 2 }, Consulta(), true).Motivo);
        Assert.Equal(MotivoDePertenencia.CapturaIncompleta, sesion.NuevaPasada()
            .RecibirCaptura(Tabla, Vista(), Cuerpo() with { CeldasNoLeidas = 1 }, Doc, Doc, Consulta(), true).Motivo);
        // A reader that throws is caught and reported for its table as ConsultaFallida, instead of
        // escaping Ejecutar.
        Assert.Equal(MotivoDePertenencia.ConsultaFallida, plan.Ejecutar(sesion, (_, _) => throw new IOException())[Tabla].Motivo);
    }

    // Verified members of the located group are published into the line.
    [Fact]
    public void VerifiedMembersArePublishedIntoTheLine()
    {
        var item = Partida();
        var (sesion, contexto, captura) = Capturar(item);
        // The check confirms the captured members under the located group, and its live quantity
        // 12.5 is that group row's volume.
        var r = sesion.Verificar(item, captura, contexto);
        Assert.True(r.Exito);
        Assert.Equal(12.5, r.CantidadViva);
        Assert.True(sesion.Publicar([r], contexto, () => { }));
        // Publishing writes the members' unique ids and their element ids from the document, and
        // marks the identity resolved.
        Assert.Equal([U1, U2], item.LinkedElementUniqueIds);
        Assert.Equal([Modelo.GetElement(U1)!.Id.Value, Modelo.GetElement(U2)!.Id.Value], item.LinkedElementIds);
        Assert.True(item.IdentityResolved);
        // A context for generation 2 of the document refuses the check and the earlier result
        // alike, so nothing is published.
        var otroDocumento = sesion.Ahora(new Dictionary<string, EstadoDelDocumento> { [Model] = Doc with { Generacion = 2 } });
        Assert.Equal(MotivoDePertenencia.ContextoCambio, sesion.Verificar(item, captura, otroDocumento).Motivo);
        Assert.False(sesion.Publicar([r], otroDocumento, () => { }));
    }

    // A ticket's change writes the weighted per-element progress, once.
    [Fact]
    public void ProgressTicketAppliesTheWeightedPercentOnce()
    {
        // The 80 comes from weighting each element's percent by its volume, 5 for U1 and 7.5 for
        // U2.
        var (item, sesion, contexto, ticket, entradas, fresca, cambio) = Preparado();
        Assert.Equal(80, cambio.Porcentaje, 9); // (5 x 50 + 7.5 x 100) / 12.5
        // Applying writes the line's percent and one history entry for each of the two elements.
        Assert.True(sesion.AplicarAvance(cambio, item, contexto, () => { }));
        Assert.Equal(80, item.PlanningData!.ProgressPercent, 9);
        Assert.Equal(2, item.ElementProgressHistory.Count);
        // Applied twice, or prepared again from the spent ticket: refused.
        Assert.False(sesion.AplicarAvance(cambio, item, contexto, () => { }));
        Assert.Null(sesion.PrepararAvance(ticket, item, entradas, fresca, contexto, out _));
    }

    // Progress is authorized for every line or for none.
    [Fact]
    public void ProgressAuthorizationCoversEveryLineOrNone()
    {
        var (item, sesion, contexto, _, _, _, cambio) = Preparado();
        Assert.True(sesion.AplicarAvance(cambio, item, contexto, () => { }));
        var capitulo = new BudgetChapter { Code = "1" };
        capitulo.Items.Add(item);
        capitulo.Items.Add(new BudgetItem { Code = "1.2" });
        // Prevalidar checks each line's progress against the session. The new line without
        // planning adds no block here.
        var autorizado = AvanceAutorizado.Prevalidar([capitulo], sesion, () => contexto, out var bloqueos);
        Assert.Empty(bloqueos);
        Assert.Equal(80, autorizado.Porcentajes[item.Id], 9);
        // TryValidar repeats the check on the chapters as they stand when it is called.
        Assert.True(autorizado.TryValidar([capitulo], out _));
        // Without a session, the manual path cannot confirm the line's progress, so it returns
        // null with a Pendiente block.
        Assert.Null(AvanceAutorizado.PrevalidarManuales([capitulo], out bloqueos));
        Assert.Equal(MotivoDePertenencia.Pendiente, Assert.Single(bloqueos).Motivo);
        // A percent edited after authorization no longer matches, so validation fails with
        // AvanceDesalineado.
        item.PlanningData!.ProgressPercent = 10;
        Assert.False(autorizado.TryValidar([capitulo], out bloqueos));
        Assert.Equal(MotivoDePertenencia.AvanceDesalineado, Assert.Single(bloqueos).Motivo);
    }

    /// <summary>
    /// A model with three walls and an itemized schedule of their Marca (field 0) and Volumen (field 1), and a
    /// budget with one line linked to each wall's row (volumes 5, 7.5 and 12).
    /// </summary>
    sealed class Obra
    {
        public readonly Document Doc;
        public readonly UIApplication Ui;
        public readonly List<Element> Muros = new();
        public readonly ViewSchedule Tabla;
        public readonly BudgetViewModel Vm;
        public readonly List<BudgetItem> Partidas = new();

        public Obra()
        {
            var app = new App();
            Doc = new Document(app, "Obra", Path.Combine(Directory.CreateTempSubdirectory().FullName, "obra.rvt"));
            var categoria = new Category(-2000011, "Muros");
            var marca = new InternalDefinition("Marca", SpecTypeId.String.Text);
            var volumen = new InternalDefinition("Volumen", SpecTypeId.String.Text);
            // The two parameter elements' ids become schedule fields 0 (Marca) and 1 (Volumen), in
            // this order.
            var campos = new[] { Doc.Add(new ParameterElement(marca)).Id, Doc.Add(new ParameterElement(volumen)).Id };
            foreach (var (nombre, cantidad) in new[] { ("M1", "5"), ("M2", "7.5"), ("M3", "12") })
            {
                var muro = Doc.Add(new Element { Category = categoria });
                muro.AddParameter(marca, nombre);
                muro.AddParameter(volumen, cantidad);
                Muros.Add(muro);
            }
            Tabla = Doc.Add(new ViewSchedule(categoria.Id) { Name = "Muros" });
            // Schedule definition edits happen inside a started transaction that is then
            // committed.
            using (var t = new Transaction(Doc, "campos"))
            {
                t.Start();
                foreach (var campo in campos) Tabla.Definition.AddField(new SchedulableField(ScheduleFieldType.Instance, campo));
                t.Commit();
            }
            app.ActiveUIDocument = new UIDocument(Doc, Doc.Add(new View3D()));
            Ui = new UIApplication(app);
            Vm = new BudgetViewModel(Doc, Ui);
            // Each wall gets its own linked line. HasUnsavedChanges is then cleared, so tests can
            // see whether a sync marks the budget as changed.
            foreach (var muro in Muros) Partidas.Add(Vincular(muro, Tabla.UniqueId));
            Vm.HasUnsavedChanges = false;
        }

        public BudgetItem Vincular(Element muro, string tabla)
        {
            // Creates a line in the first chapter and seals it to a single data row of the given
            // schedule. It copies the wall's Marca as the name and its Volumen, parsed with the
            // invariant culture, as both quantity and base.
            var item = Vm.CreateChildInChapter(Vm.Chapters[0])!;
            var sello = SelloDeEnlace.NoAgrupada(NaturalezaDelVinculo.FilaIndividual, ClaveDeTabla.Crear(Doc.ProjectInformation.UniqueId, tabla)!);
            item.CustomName = muro.LookupParameter("Marca")!.AsString()!;
            item.Quantity = item.LinkedBaseQuantity = double.Parse(muro.LookupParameter("Volumen")!.AsString()!, System.Globalization.CultureInfo.InvariantCulture);
            item.SourceModelKey = Doc.ProjectInformation.UniqueId;
            item.SourceScheduleUniqueId = tabla;
            // A schedule id that resolves to no element is stored as -1.
            item.SourceScheduleIdValue = Doc.GetElement(tabla)?.Id.Value ?? -1;
            // Column field 1 is Volumen.
            item.SourceColumnFieldId = 1;
            item.SourceLinkSeal = ((CreacionDeSello.Creado)sello).Sello.Serializar();
            item.LinkedElementUniqueIds = [muro.UniqueId];
            return item;
        }

        /// <summary>
        /// Sets a wall's volume text inside its own transaction.
        /// </summary>
        public void Cambiar(Element muro, string volumen)
        {
            using var t = new Transaction(Doc, "volumen");
            t.Start();
            muro.LookupParameter("Volumen")!.Set(volumen);
            t.Commit();
        }

        // The host runs the queued read at its next idle moment.
        public void Sincronizar(IEnumerable<BudgetItem>? partidas = null)
        {
            // The sync call returns true once the read is accepted. The lines change when
            // EventoDeLectura runs.
            Assert.True(Vm.SincronizarCantidades(partidas));
            Vm.EventoDeLectura.Run(Ui);
        }
    }

    // Through "Sincronizar cantidades": a wall's volume changes in the model, the sync takes it into its line
    // as one undoable edit and publishes the line's member; the other lines keep theirs.
    [Fact]
    public void SyncTakesTheModelsQuantityIntoTheLine()
    {
        var o = new Obra();
        // Only wall M1 changes, from 5 to 6.25.
        o.Cambiar(o.Muros[0], "6.25");
        o.Sincronizar();
        var item = o.Partidas[0];
        Assert.Equal((6.25, 6.25), (item.Quantity, item.LinkedBaseQuantity));
        Assert.Equal([o.Muros[0].Id.Value], item.LinkedElementIds);
        // The sync marks the budget as unsaved and leaves no diagnostic lines.
        Assert.True(item.IdentityResolved && o.Vm.HasUnsavedChanges);
        Assert.Equal([7.5, 12], o.Partidas.Skip(1).Select(p => p.Quantity));
        Assert.Empty(o.Vm.DiagnosticoDeLectura);
        // One undo brings the quantity back to 5, so the sync was recorded as a single edit.
        o.Vm.UndoCommand.Execute(null);
        Assert.Equal(5, o.Vm.Chapters[0].Items[0].Quantity);
    }

    // The sync's diagnostic: a row whose quantity cannot be read keeps the line's quantity and is listed with
    // its failure; a line whose schedule is gone is listed with its abstention text.
    [Fact]
    public void LinesTheSyncCannotReadKeepTheirQuantityAndAreListed()
    {
        var o = new Obra();
        // The text n/d cannot be read as a number.
        o.Cambiar(o.Muros[1], "n/d");
        // This line is sealed to a wall's unique id instead of a schedule's, so it has no table to
        // capture.
        var huerfana = o.Vincular(o.Muros[2], o.Muros[2].UniqueId);
        o.Sincronizar();
        // Both failing lines keep their quantities: 7.5 for M2 and 12 for the orphan line.
        Assert.Equal([5, 7.5, 12, 12], o.Partidas.Append(huerfana).Select(p => p.Quantity));
        // Each diagnostic line reads code, name, then either the failure reason or the localized
        // abstention text.
        Assert.Equal([$"{o.Partidas[1].Code} M2: {MotivoDePertenencia.GrupoNoVerificable}",
            $"{huerfana.Code} M3: {L10n.Get("L_Pert_Abst_SinCaptura")}"], o.Vm.DiagnosticoDeLectura);
        // A failure on one line does not stop the good line from being verified.
        Assert.True(o.Partidas[0].IdentityResolved);
    }

    // "Actualizar elementos registrados": the line's saved elements, and its quantity, are read again from the
    // model; only the lines asked for are read.
    [Fact]
    public void UpdatingSavedElementsRereadsOnlyTheLinesAsked()
    {
        var o = new Obra();
        // The saved element id is set to one that does not belong to the wall, so a reread must
        // replace it.
        o.Partidas[0].LinkedElementIds = [999];
        o.Cambiar(o.Muros[0], "5.5");
        o.Cambiar(o.Muros[1], "8");
        // Only the first line is passed in. M2's volume changed too, yet its line keeps 7.5
        // because it was not asked for.
        Assert.True(o.Vm.PuedeActualizarElementosGuardados(o.Partidas[0]));
        o.Sincronizar([o.Partidas[0]]);
        Assert.Equal([o.Muros[0].Id.Value], o.Partidas[0].LinkedElementIds);
        Assert.Equal((5.5, 7.5), (o.Partidas[0].Quantity, o.Partidas[1].Quantity));
    }

    // Through "Avance físico: vincular a 4D": the line's element takes the percentage through a progress
    // ticket, and "Deshacer avance físico (0 %)" brings it back to 0 %.
    [Fact]
    public void PhysicalProgressGoesThroughATicketAndIsUndoneToZero()
    {
        var o = new Obra();
        var item = o.Partidas[1];
        // A fresh planning entry lets a progress ticket open for this line.
        item.PlanningData = new PlanningEntry();
        // Both 40 % and then 0 % leave exactly one history entry, so the undo to 0 % replaces the
        // earlier entry instead of adding one. The percent is keyed by the wall's element id.
        foreach (var porcentaje in new[] { 40.0, 0 })
        {
            Assert.True(o.Vm.AvanceFisico(item, porcentaje));
            o.Vm.EventoDeLectura.Run(o.Ui);
            Assert.Equal(porcentaje, item.PlanningData.ProgressPercent);
            Assert.Equal(porcentaje, Assert.Single(item.ElementProgressHistory).ProgressPercent);
            Assert.Equal(porcentaje, item.ElementProgress[o.Muros[1].Id.Value]);
        }
        // Without planning no ticket opens, and nothing is written.
        o.Partidas[0].PlanningData = null;
        // The return value is not checked here. The point is that the queued run writes no
        // history.
        o.Vm.AvanceFisico(o.Partidas[0], 50);
        o.Vm.EventoDeLectura.Run(o.Ui);
        Assert.Empty(o.Partidas[0].ElementProgressHistory);
    }

    // After opening: a budget saved with a line's physical progress is opened again; once the host runs the
    // opening pass, the line's check is published for the opening and its progress is authorized.
    [Fact]
    public void OpeningPassAuthorizesTheSavedProgress()
    {
        var o = new Obra();
        var item = o.Partidas[1];
        // The planning entry references the line and is registered in PlanningEntries as well as
        // on the line.
        var plan = new PlanningEntry { ItemCode = item.Code, BudgetReference = item };
        item.PlanningData = plan;
        o.Vm.PlanningEntries.Add(plan);
        o.Vm.AvanceFisico(item, 40);
        o.Vm.EventoDeLectura.Run(o.Ui);
        // The budget is saved as an xlsx beside the model, then reopened in a new view model over
        // a new wrapper of the same document.
        o.Vm.CurrentFilePath = Path.Combine(Path.GetDirectoryName(o.Doc.PathName)!, "obra.xlsx");
        o.Vm.SaveBudgetCommand.Execute(null);

        var abierto = new BudgetViewModel(o.Doc.NewWrapper(), o.Ui);
        abierto.OpenLinkedFile(o.Vm.CurrentFilePath);
        var modelo = new Dictionary<string, EstadoDelDocumento> { [o.Doc.ProjectInformation.UniqueId] = RevitDocumentContext.Read(o.Doc) };
        // Authorizes the reopened budget's progress against a context built from the document's
        // current state.
        AvanceAutorizado? Autorizado(out IReadOnlyList<BloqueoDeAvance> bloqueos) => AvanceAutorizado.Prevalidar(abierto.Chapters,
            abierto.SesionDeComprobacion, () => abierto.SesionDeComprobacion.Ahora(modelo), out bloqueos);
        // Before the opening pass runs, the saved 40 % is unverified and blocked as Pendiente.
        Assert.Null(Autorizado(out var bloqueos));
        Assert.Equal(MotivoDePertenencia.Pendiente, Assert.Single(bloqueos).Motivo);
        // Running the queued opening pass publishes the check. After it, 40 % is authorized and
        // there is no diagnostic.
        abierto.EventoDeLectura.Run(o.Ui);
        Assert.Equal(40, Autorizado(out bloqueos)!.Porcentajes[item.Id], 9);
        Assert.Empty(abierto.DiagnosticoDeLectura);
    }

    // Through the sync: a schedule grouped by Marca (not itemized, Volumen totalled) gives a line sealed to
    // the group "M1" the group's live total, and its members are the group's walls.
    [Fact]
    public void SyncTakesAGroupedRowsTotal()
    {
        var o = new Obra();
        using (var t = new Transaction(o.Doc, "agrupar"))
        {
            t.Start();
            // M2 is renamed M1, so group M1 holds the first two walls.
            o.Muros[1].LookupParameter("Marca")!.Set("M1");
            var def = o.Tabla.Definition;
            // Not itemized, grouped by field 0 and totalling field 1, the schedule has one row for
            // each Marca.
            def.IsItemized = false;
            def.AddSortGroupField(new ScheduleSortGroupField(def.GetField(0).FieldId));
            def.GetField(1).DisplayType = ScheduleFieldDisplayType.Totals;
            t.Commit();
        }
        var item = o.Partidas[0];
        // The line is resealed to group M1 of the same table, in place of its single-row seal.
        item.SourceLinkSeal = ((CreacionDeSello.Creado)SelloDeEnlace.FilaAgrupada(ClaveDeTabla.Crear(item.SourceModelKey, o.Tabla.UniqueId)!,
            [ValorDeAgrupador.Crear(0, "M1")!])).Sello.Serializar();
        o.Cambiar(o.Muros[0], "6");
        o.Sincronizar([item]);
        // After M1's wall changes to 6, the group total is 6 + 7.5 = 13.5, and the members are
        // both walls of the group, compared in any order.
        Assert.Equal(13.5, item.Quantity);
        Assert.Equal(o.Muros.Take(2).Select(m => m.UniqueId).Order(), item.LinkedElementUniqueIds.Order());
    }
}
