using System.Collections.Generic;
using System.Linq;
using Bribenia.Models;

namespace Bribenia.Services
{
    // ---------------------------------------------------------------------------
    // Resultado de la validación con criterio de INGENIERO de costos:
    // le da los WORDS/CÓDIGOS correctos de su propia familia.
    // ---------------------------------------------------------------------------

    public sealed class ResourceReuseResult
    {
        public ResourceReuseVerdict Verdict { get; init; }
        public string Name { get; init; } = "";

        /// <summary>Regla de la BIBLIOTECA que lo rechaza (vacío si acepta).</summary>
        public string Rule { get; init; } = "";
        /// <summary>
        /// Empty defaults keep these non-null when nothing in the library matches.
        /// </summary>
        public string ExistingName { get; init; } = "";
        public string ExistingCode { get; init; } = "";
        public string Message { get; init; } = "";

        /// <summary>
        /// Only the Rejected verdict counts; every other verdict reads as accepted here.
        /// </summary>
        public bool IsRejected => Verdict == ResourceReuseVerdict.Rejected;
    }

    public sealed class ResourceReuseReport
    {
        /// <summary>
        /// The list reference is fixed, so callers add rejections to it instead of replacing it.
        /// </summary>
        public List<ResourceReuseResult> Rejected { get; } = new List<ResourceReuseResult>();
        public bool HasRejections => Rejected.Count > 0;
        /// <summary>
        /// One line per rejected resource, in insertion order; an empty list yields an empty string
        /// rather than null.
        /// </summary>
        public string RejectionMessage => string.Join("\n",
            Rejected.Select(r => r.Message));
    }
}
