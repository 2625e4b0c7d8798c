/*
 * Four nested levels numbered 1 to 4; the default value 0 names no member.
 */
namespace Bribenia.Services;

public enum NivelDeEsquema
{
    SoloCapitulos = 1,
    HastaSubcapitulos = 2,
    HastaPartidas = 3,
    Todo = 4
}
