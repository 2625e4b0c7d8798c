/*
 * Lists reasons a proposal store operation can fail; NotLoaded is the zero default.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Bribenia.Models;

namespace Bribenia.Services;

public enum PlanningProposalStoreFailure
{
    NotLoaded,
    Corrupt,
    UnsupportedVersion,
    InvalidData,
    ConcurrentChange,
    IoError
}
