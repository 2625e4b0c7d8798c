using System;
using System.IO;
using Bribenia.Helpers;

namespace Bribenia.Services;

/// <summary>Sello de enlace corrupto: marca editada, truncada o de una forma desconocida.
/// El detalle viaja en <see cref="Exception.Data"/>.</summary>
public sealed class LinkSealFormatException : IOException
{
    public LinkSealFormatException(string detail, Exception? innerException = null)
        : base(L10n.Get("L_LinkSeal_FileInvalid"), innerException)
    {
        // The detail goes into Data, so the message stays the localised, user-facing text.
        Data["LinkSealDetail"] = detail;
    }
}
