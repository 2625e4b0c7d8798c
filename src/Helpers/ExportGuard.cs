namespace Bribenia.Helpers;

/// <summary>La causa de un fallo al escribir un archivo, dicha para el usuario.</summary>
public static class ExportGuard
{
    private const int SharingViolation = 32, LockViolation = 33, DiskFull = 112;

    /// <param name="path">El archivo que se escribía, si se conoce.</param>
    public static string DescribeCause(Exception ex, string? path)
    {
        var archivo = string.IsNullOrEmpty(path) ? "el archivo" : $"'{Path.GetFileName(path)}'";
        var io = ex as IOException ?? ex.InnerException as IOException;
        int code = io is null ? 0 : io.HResult & 0xFFFF;
        return ex switch
        {
            _ when code is SharingViolation or LockViolation =>
                $"{archivo} está abierto en otra aplicación. Ciérrelo y vuelva a intentarlo.",
            _ when code == DiskFull => "No queda espacio en el disco.",
            UnauthorizedAccessException => $"No hay permiso para escribir {archivo}.",
            DirectoryNotFoundException => "La carpeta de destino no existe.",
            PathTooLongException => "La ruta del archivo es demasiado larga.",
            _ => ex.Message,
        };
    }
}
