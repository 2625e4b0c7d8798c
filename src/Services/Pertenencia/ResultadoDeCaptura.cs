/*
 * Pairs an optional capture with an optional rejection reason.
 */
using Bribenia.Models;

namespace Bribenia.Services.Pertenencia;

public sealed record ResultadoDeCaptura(CapturaDeTabla? Captura, MotivoDePertenencia? Motivo);
