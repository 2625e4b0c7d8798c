namespace Bribenia.Services.Publicacion;

/// <summary>
/// Contract for a publishing destination: upload an object with progress, delete by key, fetch a
/// URL, and derive a key's public URL.
/// </summary>
public interface IDestinoDePublicacion
{
    string Nombre { get; }

    Task<ResultadoDeSubida> SubirAsync(ObjetoASubir objeto, IProgress<long> avance, CancellationToken ct);
    Task<ResultadoDeRevocacion> BorrarAsync(string clave, CancellationToken ct);

    /// <summary>
    /// Takes a full public URL, such as one built by UrlPublicaDe.
    /// </summary>
    Task<RespuestaTraida> TraerAsync(string urlPublica, CancellationToken ct);

    string UrlPublicaDe(string clave);
}
