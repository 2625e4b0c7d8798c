using System;
using Bribenia.Models;

namespace Bribenia.Services
{
    /// <summary>
    /// One result row per schedule item, comparing planned duration and hours with what site photos
    /// show; nullable fields stay null when the photos cannot fix a value.
    /// </summary>
    public class RealPerformanceRow
    {
        public string ItemCode { get; set; } = "";
        public string Name { get; set; } = "";
        public RealPerformanceStatus Status { get; set; }
        public string Reason { get; set; } = "";

        public int FotosQueLoCubren { get; set; }
        public double GapMedioDias { get; set; }

        /// <summary>
        /// Each real date is paired with a plus-or-minus uncertainty in days, since photos only
        /// bound when work started or finished.
        /// </summary>
        public DateTime? InicioReal { get; set; }
        public double InicioIncertidumbreDias { get; set; }
        public DateTime? FinReal { get; set; }
        public double FinIncertidumbreDias { get; set; }
        public int? DuracionRealDias { get; set; }
        public double DuracionIncertidumbreDias { get; set; }

        public int PlanDuracionDias { get; set; }
        /// <summary>
        /// Null when no real duration is known, so a percent difference cannot be formed.
        /// </summary>
        public double? DeltaDuracionPercent { get; set; }

        public string Unit { get; set; } = "";
        public double? RendimientoReal { get; set; }
        public double PlanHH { get; set; }
        /// <summary>
        /// Null whenever the real productivity is unknown.
        /// </summary>
        public double? HHRealEstimada { get; set; }

        /// <summary>Porcentaje de avance actual (0..100).</summary>
        public double PctActual { get; set; }

        /// <summary>Días hábiles transcurridos desde InicioReal hasta el último registro.</summary>
        public int? DiasHabilesEnCurso { get; set; }

        /// <summary>Día en que se estima completar el 100%.</summary>
        public DateTime? ProyeccionFinEstimada { get; set; }

        /// <summary>Rango de incertidumbre en días (±) para la proyección.</summary>
        public double ProyeccionIncertidumbreDias { get; set; }
    }
}
