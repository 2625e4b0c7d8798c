/*
 * Declares a three-state write result and a read, write and delete string contract.
 */
namespace Bribenia.Services;

internal enum EscrituraDelAlmacen
{
    Hecha,
    NoEsta,
    NoSeGuardo
}

internal interface IMarcaDePruebaEnRegistro
{
    string Leer();
    void Escribir(string valor);
    void Eliminar();
}
