/*
 * An exception that pairs a failure value with a message and an optional inner exception.
 */
using System;

namespace Bribenia.Services;

public sealed class PlanningProposalStoreException : Exception
{
    /// <summary>
    /// It is read-only and set once in the constructor.
    /// </summary>
    public PlanningProposalStoreFailure Failure { get; }

    public PlanningProposalStoreException(PlanningProposalStoreFailure failure, string message, Exception? innerException = null)
        : base(message, innerException)
    {
        Failure = failure;
    }
}
