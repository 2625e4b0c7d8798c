/*
 * Lists account edit errors; None is the zero, default value.
 */
namespace Bribenia.Services;

public enum AccountEditError
{
    None,
    MissingCode,
    MissingName,
    DuplicateCode,
    AmbiguousPreviousCode,
    MissingAccount
}
