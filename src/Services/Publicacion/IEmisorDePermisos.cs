namespace Bribenia.Services.Publicacion;

/// <summary>
/// Contract to request a permission and to revoke one by licence, id and revocation token.
/// </summary>
public interface IEmisorDePermisos
{
    Task<RespuestaDePermiso> PedirPermisoAsync(PedidoDePermiso pedido, CancellationToken ct);

    Task<ResultadoDeRevocacion> RevocarAsync(string licencia, string id, string tokenDeRevocacion, CancellationToken ct);
}
