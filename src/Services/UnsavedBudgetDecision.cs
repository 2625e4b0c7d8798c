/*
 * Three choices for unsaved budget changes; Save is the zero default.
 */
namespace Bribenia.Services;

public enum UnsavedBudgetDecision
{
    Save,
    Discard,
    Cancel
}
