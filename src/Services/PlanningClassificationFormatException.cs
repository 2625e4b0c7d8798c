/*
 * Signals a malformed classification sheet: an IOException whose message is looked up by key, with
 * the specific failure detail kept in Data.
 */
using System.IO;
using Bribenia.Helpers;

namespace Bribenia.Services;
public sealed class PlanningClassificationFormatException : IOException
{
    public PlanningClassificationFormatException(string detail, Exception? inner = null)
        : base(L10n.Get("L_PlanClassification_FileInvalid"), inner)
    {
        Data["PlanningClassificationDetail"] = detail;
    }
}
