using Bribenia.Models;

namespace Bribenia.Views
{
    /// <summary>Una partida del MISMO presupuesto que tiene como recurso el componente abierto.</summary>
    public sealed class UsoEnPartida
    {
        /// <summary>
        /// The item may be null; Codigo, Nombre and Titulo then fall back to empty text instead of
        /// failing.
        /// </summary>
        public UsoEnPartida(BudgetItem partida, double cantidad, double importe)
        {
            Partida = partida;
            Cantidad = cantidad;
            Importe = importe;
        }

        public BudgetItem? Partida { get; }

        public double Cantidad { get; }

        /// <summary>Importe EN ESE presupuesto: rendimiento × precio del recurso × medición.</summary>
        public double Importe { get; }

        /// <summary>
        /// Empty code makes Titulo show only the name, so no leading spaces appear.
        /// </summary>
        public string Codigo => Partida?.Code ?? "";

        public string Nombre => Partida?.DisplayName ?? "";

        /// <summary>Código + nombre: el dato reconocible para el aparejador.</summary>
        public string Titulo => !string.IsNullOrWhiteSpace(Codigo) ? Codigo + "  " + Nombre : Nombre;
    }
}
