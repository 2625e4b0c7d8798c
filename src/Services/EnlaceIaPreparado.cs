using System.Collections.Generic;
using Bribenia.Models;
using Bribenia.Services.Pertenencia;

namespace Bribenia.Services;

/// <summary>Todo lo que el Ejecutor necesita de la hoja para construir un enlace IA, en una pieza
///  y con una forma fija.</summary>
public sealed record EnlaceIaPreparado(McpCellSelection Selection,
                                       int Epoch,
                                       long ScheduleId,
                                       int ColumnIndex,
                                       string RowHash,
                                       string[] RowValues,
                                       List<string> UniqueIds,
                                       List<long> ElementIds,
                                       string StableToken,
                                       double ComputedQuantity,
                                       List<long> MaterialIds,
                                       string WallTypeHash,
                                       SelloDeEnlace Sello);
