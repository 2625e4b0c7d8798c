namespace Bribenia.Services.Publicacion;

// Los mensajes que nombran IDestinoDePublicacion e IEmisorDePermisos. Esas interfaces no tienen
// implementación ni llamador: nada lee ni escribe todavía un campo de estos mensajes.

public sealed record ObjetoASubir;

public sealed record ResultadoDeSubida;

public sealed record ResultadoDeRevocacion;

public sealed record RespuestaTraida;

public sealed record PedidoDePermiso;

public sealed record RespuestaDePermiso;
