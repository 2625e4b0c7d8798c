using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace Bribenia.Services.Pertenencia
{
    /// <summary>
    /// Sello que guarda en la partida el vínculo con su origen: la naturaleza del vínculo,
    /// la tabla y los agrupadores. Se persiste con prefijo y versión, en una única forma canónica.
    /// </summary>
    public sealed class SelloDeEnlace : IEquatable<SelloDeEnlace>
    {
        /// <summary>Prefijo literal del sello persistido.</summary>
        public const string Prefijo = "qtk-link/";
        public const int VersionVigente = 1;

        public NaturalezaDelVinculo Naturaleza { get; }
        public ClaveDeTabla Tabla { get; }
        public IReadOnlyList<ValorDeAgrupador> Agrupadores { get; }

        private SelloDeEnlace(NaturalezaDelVinculo naturaleza, ClaveDeTabla tabla,
            ValorDeAgrupador[] agrupadores)
        {
            Naturaleza = naturaleza;
            Tabla = tabla;
            // A read-only wrapper over the private array, so callers cannot change the groupers
            // after creation.
            Agrupadores = System.Array.AsReadOnly(agrupadores);
        }

        /// <summary>
        /// El vínculo nombra una fila y el conjunto de agrupadores que la identifican.
        /// Exige al menos un agrupador, ninguno nulo y sin campos repetidos.
        /// </summary>
        public static CreacionDeSello FilaAgrupada(ClaveDeTabla tabla,
            System.Collections.Generic.IReadOnlyList<ValorDeAgrupador> agrupadores)
        {
            if (tabla is null) return new CreacionDeSello.Rechazado(MotivoDeSelloInvalido.TablaAusente);
            if (agrupadores is null) return new CreacionDeSello.Rechazado(MotivoDeSelloInvalido.SinAgrupadores);
            // The caller's list is copied, so later changes to it do not reach the sello.
            var arr = agrupadores.ToArray();
            if (arr.Length == 0) return new CreacionDeSello.Rechazado(MotivoDeSelloInvalido.SinAgrupadores);
            if (arr.Any(a => a is null)) return new CreacionDeSello.Rechazado(MotivoDeSelloInvalido.AgrupadorInvalido);
            // Groupers are distinguished only by FieldId; two different values for the same field
            // count as a repetition.
            if (arr.Select(a => a.FieldId).Distinct().Count() != arr.Length)
                return new CreacionDeSello.Rechazado(MotivoDeSelloInvalido.AgrupadorRepetido);
            return new CreacionDeSello.Creado(new SelloDeEnlace(NaturalezaDelVinculo.FilaAgrupada, tabla, arr));
        }

        /// <summary>
        /// Sello sin agrupadores para fila de dato, pie de grupo o tabla entera. La naturaleza
        /// agrupada se rechaza aquí por carecer de agrupadores; las naturalezas desconocidas también.
        /// </summary>
        public static CreacionDeSello NoAgrupada(NaturalezaDelVinculo naturaleza, ClaveDeTabla tabla)
        {
            switch (naturaleza)
            {
                // A grouped kind without groupers would break the rule LeerV1 enforces, so it is
                // refused here rather than serialized.
                case NaturalezaDelVinculo.FilaAgrupada:
                    return new CreacionDeSello.Rechazado(MotivoDeSelloInvalido.SinAgrupadores);
                case NaturalezaDelVinculo.FilaIndividual:
                case NaturalezaDelVinculo.PieDeGrupo:
                case NaturalezaDelVinculo.TablaEntera:
                    if (tabla is null) return new CreacionDeSello.Rechazado(MotivoDeSelloInvalido.TablaAusente);
                    return new CreacionDeSello.Creado(new SelloDeEnlace(naturaleza, tabla, System.Array.Empty<ValorDeAgrupador>()));
                default:
                    return new CreacionDeSello.Rechazado(MotivoDeSelloInvalido.NaturalezaDesconocida);
            }
        }

        /// <summary>
        /// Naturaleza que correspondería al sello según el tipo de vínculo que resolvió y según
        /// si la tabla está itemizada: itemizada da fila de dato, sin itemizar da fila agrupada.
        /// Null para los demás tipos de vínculo.
        /// </summary>
        public static NaturalezaDelVinculo? NaturalezaDelPreflight(LinkKind kindDelResolvedorQueDioOk, bool tablaItemizada)
        {
            switch (kindDelResolvedorQueDioOk)
            {
                // Whether the table is itemized decides between a data-row sello and a grouped
                // sello. Only the grouped one needs FilaAgrupada with groupers.
                case LinkKind.DataRow: return tablaItemizada ? NaturalezaDelVinculo.FilaIndividual : NaturalezaDelVinculo.FilaAgrupada;
                case LinkKind.Subtotal: return NaturalezaDelVinculo.PieDeGrupo;
                case LinkKind.WholeTable: return NaturalezaDelVinculo.TablaEntera;
                default: return null;
            }
        }

        /// <summary>
        /// Writes "qtk-link/1;" followed by JSON with keys n, m, s, g in that order. A table with
        /// no groupers ends in ",\"g\":[]}". The key order and spelling must stay in step with
        /// LeerV1.
        /// </summary>
        public string Serializar()
        {
            var sb = new StringBuilder(Prefijo);
            sb.Append(VersionVigente.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(';');
            // The kind is persisted as its enum integer, so renumbering NaturalezaDelVinculo would
            // change the meaning of stored sellos. LeerV1 accepts only 1 to 4.
            sb.Append("{\"n\":").Append(((int)Naturaleza).ToString(System.Globalization.CultureInfo.InvariantCulture));
            sb.Append(",\"m\":"); Escribir(sb, Tabla.ModelKey);
            sb.Append(",\"s\":"); Escribir(sb, Tabla.ScheduleUniqueId);
            sb.Append(",\"g\":[");
            for (int i = 0; i < Agrupadores.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append('[').Append(Agrupadores[i].FieldId.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(',');
                Escribir(sb, Agrupadores[i].Valor);
                sb.Append(']');
            }
            sb.Append("]}");
            return sb.ToString();
        }

        /// <summary>Cadena JSON escapada con el único cuidado que los datos necesitan: comillas y controles.</summary>
        private static void Escribir(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (var c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    default:
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4", System.Globalization.CultureInfo.InvariantCulture));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        /// <summary>Igualdad por valores: naturaleza, tabla y agrupadores uno a uno y en orden.</summary>
        public bool Equals(SelloDeEnlace otro)
        {
            if (otro is null) return false;
            // Groupers are compared position by position, so the same pairs in a different order
            // give sellos that are not equal.
            if (Naturaleza != otro.Naturaleza || !Tabla.Equals(otro.Tabla)) return false;
            if (Agrupadores.Count != otro.Agrupadores.Count) return false;
            for (int i = 0; i < Agrupadores.Count; i++)
                if (!Agrupadores[i].Equals(otro.Agrupadores[i])) return false;
            return true;
        }

        public override bool Equals(object obj) => Equals(obj as SelloDeEnlace);

        public override int GetHashCode()
        {
            var h = new HashCode();
            h.Add(Naturaleza);
            h.Add(Tabla);
            // The hash covers the groupers in order, to match Equals.
            foreach (var a in Agrupadores) h.Add(a);
            return h.ToHashCode();
        }

        /// <summary>Lectura de la versión 1: el texto debe ser exactamente la forma que produce Serializar.</summary>
        internal static LecturaDeSello LeerV1(string textoCompleto, string json)
        {
            LecturaDeSello Mal() => new LecturaDeSello.NoCotejable(MotivoNoCotejable.Malformado);
            try
            {
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.ValueKind != JsonValueKind.Object) return Mal();
                var props = doc.RootElement.EnumerateObject().ToArray();
                // The property names and their order are fixed because the canonical text always
                // writes n, m, s, g in that order. A duplicate or reordered key fails here, before
                // the ordinal comparison.
                if (props.Length != 4 || props[0].Name != "n" || props[1].Name != "m" || props[2].Name != "s" || props[3].Name != "g")
                    return Mal();
                var n = props[0].Value; var m = props[1].Value; var s = props[2].Value; var g = props[3].Value;
                // Only the four kinds that exist are accepted. The numeric check comes before
                // TryGetInt32 because that call throws on a non-number element.
                if (n.ValueKind != JsonValueKind.Number || !n.TryGetInt32(out int naturaleza) || naturaleza < 1 || naturaleza > 4)
                    return Mal();
                if (m.ValueKind != JsonValueKind.String || s.ValueKind != JsonValueKind.String || g.ValueKind != JsonValueKind.Array)
                    return Mal();
                var tabla = ClaveDeTabla.Crear(m.GetString(), s.GetString());
                if (tabla is null) return Mal();

                var agrupadores = new List<ValorDeAgrupador>();
                foreach (var par in g.EnumerateArray())
                {
                    if (par.ValueKind != JsonValueKind.Array || par.GetArrayLength() != 2) return Mal();
                    // Negative field ids are rejected. Values that do not fit an Int32 also fail
                    // through TryGetInt32.
                    if (par[0].ValueKind != JsonValueKind.Number || !par[0].TryGetInt32(out int fieldId) || fieldId < 0) return Mal();
                    if (par[1].ValueKind != JsonValueKind.String) return Mal();
                    var a = ValorDeAgrupador.Crear(fieldId, par[1].GetString());
                    if (a is null) return Mal();
                    agrupadores.Add(a);
                }
                var nat = (NaturalezaDelVinculo)naturaleza;
                // La naturaleza fila-agrupada exige agrupadores y las demás no admiten ninguno.
                if (nat == NaturalezaDelVinculo.FilaAgrupada != agrupadores.Count > 0) return Mal();
                // Building through the public factories applies the same rules as creation: a null
                // table, a null grouper or a repeated FieldId is rejected here as malformed.
                var creado = (nat == NaturalezaDelVinculo.FilaAgrupada
                    ? FilaAgrupada(tabla, agrupadores)
                    : NoAgrupada(nat, tabla)) as CreacionDeSello.Creado;
                if (creado is null) return Mal();
                // Solo se admite la forma canónica exacta, byte a byte, que escribe Serializar.
                if (!string.Equals(creado.Sello.Serializar(), textoCompleto, StringComparison.Ordinal)) return Mal();
                return new LecturaDeSello.Vigente(creado.Sello);
            }
            catch (Exception ex) when (ex is JsonException || ex is ArgumentException || ex is InvalidOperationException || ex is FormatException)
            {
                return Mal();
            }
        }

        /// <summary>Lectura de un sello malformado.</summary>
        internal static LecturaDeSello SelloMalformado() => new LecturaDeSello.NoCotejable(MotivoNoCotejable.Malformado);
    }

    /// <summary>
    /// Lo que dice el sello persistido: ausente, vigente o no cotejable con su motivo
    /// (no es un sello, versión desconocida o malformado).
    /// </summary>
    public abstract record LecturaDeSello
    {
        private LecturaDeSello() { }

        /// <summary>La celda está vacía.</summary>
        public sealed record Ausente : LecturaDeSello;
        public sealed record Vigente(SelloDeEnlace Sello) : LecturaDeSello;
        public sealed record NoCotejable(MotivoNoCotejable Motivo) : LecturaDeSello;

        /// <summary>
        /// Lee el texto persistido:
        ///
        /// - vacío o en blanco: Ausente;
        /// - sin el prefijo del sello: NoCotejable(NoEsUnSello);
        /// - sin versión, o versión no canónica (no dígitos, ceros a la izquierda): Malformado;
        /// - versión distinta de 1: NoCotejable(VersionDesconocida);
        /// - versión 1: el cuerpo debe ser la forma canónica del emisor.
        /// </summary>
        public static LecturaDeSello Leer(string textoPersistido)
        {
            // Whitespace-only text is treated as an empty cell, not as a foreign text.
            if (string.IsNullOrWhiteSpace(textoPersistido)) return new LecturaDeSello.Ausente();
            if (!textoPersistido.StartsWith(SelloDeEnlace.Prefijo, StringComparison.Ordinal))
                return new LecturaDeSello.NoCotejable(MotivoNoCotejable.NoEsUnSello);
            var resto = textoPersistido.Substring(SelloDeEnlace.Prefijo.Length);
            int puntoYComa = resto.IndexOf(';');
            // A result of 0 means "qtk-link/;" with an empty version, and -1 means there is no
            // separator. Both count as malformed rather than as an unknown version.
            if (puntoYComa <= 0) return new LecturaDeSello.NoCotejable(MotivoNoCotejable.Malformado);
            var versionTexto = resto.Substring(0, puntoYComa);
            // Solo dígitos ASCII y sin ceros a la izquierda; cualquier otra forma es malformada.
            if (!versionTexto.All(c => c >= '0' && c <= '9') || (versionTexto.Length > 1 && versionTexto[0] == '0'))
                return new LecturaDeSello.NoCotejable(MotivoNoCotejable.Malformado);
            // The full text is passed along with the body so that LeerV1 can run the canonical
            // comparison against everything, prefix and version included.
            if (versionTexto == "1") return SelloDeEnlace.LeerV1(textoPersistido, resto.Substring(puntoYComa + 1));
            return new LecturaDeSello.NoCotejable(MotivoNoCotejable.VersionDesconocida);
        }

        public static LecturaDeSello DesdePartida(Models.BudgetItem item) => Leer(item.SourceLinkSeal);
    }
}
