using System.Text.Json;
using Bribenia.Models;
using Bribenia.Services;

namespace Bribenia.Services;

/// <summary>Un aporte tal como quedó escrito, antes de resolverlo contra el modelo vivo.</summary>
public sealed class AporteGuardado
{
    public long IdGuardado { get; init; }
    public long IdVivo { get; init; }
    public bool DescarteDeliberado { get; init; }
    /// <summary>
    /// Defaults to the unknown state, so a stored contribution never claims a link it has not
    /// checked.
    /// </summary>
    public EstadoDelElementoVinculado Estado { get; init; } = EstadoDelElementoVinculado.NoSePudoSaber;
}
