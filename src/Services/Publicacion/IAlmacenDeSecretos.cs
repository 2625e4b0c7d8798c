namespace Bribenia.Services.Publicacion;

/// <summary>
/// Contract to save, read and forget a user-and-secret pair under a name.
/// </summary>
public interface IAlmacenDeSecretos
{
    bool Guardar(string nombre, string usuario, string secreto);

    (string Usuario, string Secreto)? Leer(string nombre);

    bool Olvidar(string nombre);
}
