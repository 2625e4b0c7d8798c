/*
 * Signals a malformed planning constraint sheet: an IOException with a keyed message and the
 * specific detail stored in Data.
 */
using System.IO;
using Bribenia.Helpers;

namespace Bribenia.Services;
public sealed class PlanningConstraintsFormatException : IOException
{
    public PlanningConstraintsFormatException(string detail, Exception? inner = null)
        : base(L10n.Get("L_PlanConstraint_FileInvalid"), inner)
    {
        Data["PlanningConstraintDetail"] = detail;
    }
}
