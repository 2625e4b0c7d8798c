using Autodesk.Revit.DB;
using Bribenia.Helpers;

namespace Bribenia.Services.Pertenencia;

/// <summary>
/// La consulta de elementos vivos sobre un documento del anfitrión: cada UniqueId da su ElementId y su nombre,
/// o que ya no está; un documento que ya no vale no responde. El estado del documento es el que lleva
/// <see cref="RevitDocumentContext"/>.
/// </summary>
public sealed class ConsultaDeElementos : IConsultaDeElementos
{
    private readonly Document _doc;

    public ConsultaDeElementos(Document doc, string modelKey)
    {
        _doc = doc;
        ModelKey = modelKey;
    }

    public string ModelKey { get; }

    public EstadoDelDocumento Documento => RevitDocumentContext.Read(_doc);

    public ConsultaDeElemento Consultar(string uniqueId)
    {
        if (!RevitVivo.EstaVivo(_doc)) return new ConsultaDeElemento(EstadoDeConsulta.SinRespuesta);
        var elemento = _doc.GetElement(uniqueId);
        return elemento is null
            ? new ConsultaDeElemento(EstadoDeConsulta.Borrado)
            : new ConsultaDeElemento(EstadoDeConsulta.Vivo, elemento.Id.Value, elemento.Name ?? "");
    }
}
